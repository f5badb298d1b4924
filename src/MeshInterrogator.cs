/*
 * Inspects the spatial surface mesh built under SurfaceObserverManager. One path logs statistics
 * about its triangle meshes. The other raycasts into the surface collider, grows a cluster of
 * triangles around the hit triangle and fits a plane to that cluster. Start must run first,
 * because it creates the red unlit child object whose MeshFilter receives the selected triangles.
 * Both paths switch the surface observer into render mode. TriangleInfo and VertexInfo carry
 * geometry and vertex adjacency, plus processed and token flags that the flood fills set and
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class MeshInterrogator : MonoBehaviour {
  private int _modelLayer;
  private int _modelLayerMask;
  private int _meshLayer;
  private GameObject _meshDisplay;

  public MeshFilter[] renderers;

  private void Start() {
    // The display object is parented to this component, and SelectCoPlanarFace replaces its
    // sharedMesh with each new selection.
    _meshDisplay = new GameObject("Mesh Display", typeof(MeshFilter), typeof(MeshRenderer));
    _meshDisplay.transform.parent = this.transform;
    var mat = new Material(Shader.Find("Unlit/Color"));
    mat.color = Color.red;
    _meshDisplay.GetComponent<MeshRenderer>().material = mat;

    // Layers are looked up by name; NameToLayer returns -1 and GetMask returns 0 when a name is
    // not defined.
    _modelLayer = LayerMask.NameToLayer("Model");
    _modelLayerMask = LayerMask.GetMask("Model");
    _meshLayer = LayerMask.NameToLayer("SurfaceMesh");
  }

  private void PrintSurfaceDebugInfo() {
    // Finds the component implementing ISurfaceMeshConstructor under the observer manager; its
    // child MeshFilters, inactive ones included, are the surface meshes examined.
    var sm = SurfaceObserverManager.Instance().gameObject.GetComponentInChildren<ISurfaceMeshConstructor>() as MonoBehaviour;
    renderers = sm.gameObject.GetComponentsInChildren<MeshFilter>(true) ?? new MeshFilter[0];
    // Keeps only filters whose first submesh uses triangle topology; the query is lazy, so it is
    // re-run by each Count call and by the loop.
    var triMeshFilters = renderers.Where(m => (m.sharedMesh ?? m.mesh).GetTopology(0) == MeshTopology.Triangles);

    SurfaceObserverManager.Instance().SetRenderModeOn();

    if (triMeshFilters.Count() > 0) {
      Debug.Log(string.Format("Found {0} triangle meshes", triMeshFilters.Count()));
      foreach (var m in triMeshFilters) {
        if (m == null) continue;
        var mesh = m.sharedMesh ?? m.mesh;
        if (mesh == null) {
          Debug.Log(string.Format("  Mesh is null (.sharedMesh and .mesh)"));
        }
        else if (mesh.GetTopology(0) == MeshTopology.Triangles) {
          // The triangle count is the index count of submesh 0 divided by three, e.g. 36 indices
          // give 12 triangles; meshes on inactive objects are prefixed with (inactive).
          Debug.Log(string.Format("  {5}Mesh Info: {0} verts  {1} normals  {2} subMeshes  {3} ({4}) tris in 1st submesh",
                                  mesh.vertexCount, mesh.normals.Length, mesh.subMeshCount, mesh.GetTriangles(0).Length, mesh.GetTriangles(0).Length / 3,
                                  !m.gameObject.activeInHierarchy ? "(inactive) " : string.Empty)
          );
        }
        else {
          Debug.Log(string.Format("  Mesh has topology: {0}", mesh.GetTopology(0).ToString()));
        }
      }
    }
  }
  /// <summary>
  /// Formats a vector with three decimals, e.g. (1.000, 0.250, -2.000).
  /// </summary>
  private string Vec3(Vector3 v) { return string.Format("({0:0.000}, {1:0.000}, {2:0.000})", v.x, v.y, v.z); }
  /// <summary>
  /// Formats the distances from pos to the three indexed points of pts.
  /// </summary>
  private string Dist(Vector3 pos, Vector3[] pts, int idx0, int idx1, int idx2) { return string.Format("{0}, {1}, {2}", Vector3.Distance(pos, pts[idx0]), Vector3.Distance(pos, pts[idx1]), Vector3.Distance(pos, pts[idx2])); }

  /// <summary>
  /// Uses the triangle hit by currRay as a seed: builds adjacency, groups nearby triangles, fits a
  /// plane to them, shows them in the red display object and toasts the plane.
  /// </summary>
  private void SelectCoPlanarFace(Ray currRay) {
    var sm = SurfaceObserverManager.Instance().gameObject.GetComponentInChildren<ISurfaceMeshConstructor>() as MonoBehaviour;
    SurfaceObserverManager.Instance().SetRenderModeOn();

    RaycastHit rh;
    // The mask holds only the layer of the surface mesh constructor's object, so other colliders
    // are ignored; on a miss nothing is changed.
    if (!Physics.Raycast(currRay, out rh, Mathf.Infinity, 1 << sm.gameObject.layer)) return;
    var meshCollider = rh.collider as MeshCollider;
    // triangleIndex counts triangles in the collider's sharedMesh, so it matches the triInfo index
    // built from that mesh's triangles array below.
    var triIdx = rh.triangleIndex;
    var mesh = meshCollider.sharedMesh;
    var pts = mesh.vertices;
    var tris = mesh.triangles;

    // Vertex entries are created lazily, so a vertex that no triangle references stays null; the
    // reset loop below checks for that.
    var vertexInfo = new VertexInfo[mesh.vertexCount];
    var triInfo = new TriangleInfo[tris.Length / 3];
    for (int t = 0; t < triInfo.Length; ++t) {
      var ti = triInfo[t] = new TriangleInfo(pts, tris[t * 3], tris[t * 3 + 1], tris[t * 3 + 2]);
      for (int v = 0; v < 3; ++v) {
        var vi = vertexInfo[ti.verts[v]] ?? new VertexInfo();
        vi.adjTris.Add(ti);
        // The other two corners are reached with (v + 1) % 3 and (v + 2) % 3; the HashSets drop
        // repeats when several triangles share a neighbour.
        vi.adjVerts.Add(ti.verts[(v + 1) % 3]);
        vi.adjVerts.Add(ti.verts[(v + 2) % 3]);
        vertexInfo[ti.verts[v]] = vi;
      }
    }
    // Reference normal of the hit triangle, which the first pass compares against.
    var norm = triInfo[triIdx].norm;

    var newMesh = new Mesh();
    var idxMap = new Dictionary<int, int>();
    var newVerts = new List<Vector3>();
    var newTris = new List<int>();

    #region Adding Vertices / Triangles
    // Maps an original vertex index to its index in newVerts, appending the position only the
    // first time, so shared corners are stored once; e.g. adding (7,8,9) then (8,9,12) yields four
    // vertices and indices 0,1,2,1,2,3.
    VertexDelegate addVertex = (vidx) => {
      if (!idxMap.ContainsKey(vidx)) {
        idxMap[vidx] = newVerts.Count;
        newVerts.Add(pts[vidx]);
      }
      return idxMap[vidx];
    };
    #endregion

    {
      TriangleDelegate addTriangle = (ti) => {
        foreach (var idx in ti.verts) newTris.Add(addVertex(idx));
      };

      #region BFS to flood fill out mesh selection - IMPORTANT: Reset vertex processed when done

      // Breadth-first pass over triangles that share a vertex. It marks each triangle whose normal
      // has |dot| > 0.9 with the reference, roughly within 25.8 degrees, facing either way.
      // Marking on enqueue keeps a triangle from being queued twice.
      var toBeProcessed = new LinkedList<TriangleInfo>();
      toBeProcessed.AddLast(triInfo[triIdx]);
      triInfo[triIdx].mark();
      var cnt = 1;

      while (toBeProcessed.Count > 0) {
        var curr = toBeProcessed.First.Value;
        toBeProcessed.RemoveFirst();
        foreach (var vidx in curr.verts) {
          var vInfo = vertexInfo[vidx];
          if (vInfo.processed) continue;
          foreach (var adjidx in vInfo.adjTris) {
            if (adjidx.processed) continue;
            var dot = Vector3.Dot(adjidx.norm, norm);
            if (Mathf.Abs(dot) > 0.9) {
              toBeProcessed.AddLast(adjidx);
              adjidx.mark();
              cnt++;
            }
          }
        }
      }
      // Resets processed and token on every vertex and triangle, so the cluster pass starts from
      // cleared flags.
      foreach (var v in vertexInfo) if (v != null) v.clear();
      foreach (var t in triInfo) t.clear();
      #endregion

      #region Cluster growing with local constraints, then plane fit
      {
        string debug = string.Empty;

        var queue = new LinkedList<TriangleInfo>();
        var cnt1 = 1;

        queue.AddLast(triInfo[triIdx]);
        var res = new List<TriangleInfo>();
        // token holds the ring depth: the seed is 1, triangles reached through its vertices get 2,
        // and so on.
        triInfo[triIdx].token = 1;
        debug += triInfo[triIdx].norm.ToString();
        res.Add(triInfo[triIdx]);

        // Accumulators for the area-weighted normal sum, the sum of centres and the total area.
        var nn = triInfo[triIdx].norm * triInfo[triIdx].area;
        var mc = triInfo[triIdx].center;
        var mc_n = triInfo[triIdx].area;

        #region Cluster growing
        int maxRecursionDepth = 5;
        while (queue.Count > 0) {
          var curr = queue.First.Value;
          queue.RemoveFirst();
          foreach (var vidx in curr.verts) {
            var vInfo = vertexInfo[vidx];
            // A vertex is expanded only once and takes the depth of the triangle that reached it
            // first.
            if (vInfo.token > 0) continue;
            vInfo.token = curr.token;
            foreach (var adj in vInfo.adjTris) {
              if (adj.token > 0) continue;
              adj.token = vInfo.token + 1;
              // Triangles at depth 6 still receive a token, so they are never revisited, but they
              // are not queued, summed or added to the display mesh; growth therefore stops four
              // rings beyond the seed.
              if (adj.token <= maxRecursionDepth) {
                queue.AddLast(adj);
                res.Add(adj);
                debug += adj.norm.ToString();
                nn += (adj.norm * adj.area);
                mc += adj.center;
                mc_n += adj.area;
                addTriangle(adj);
                cnt1++;
              }
            }
          }
        }
        #endregion
        // Dividing by cnt1 * mc_n only scales the vector, so after normalizing it is the
        // area-weighted mean direction.
        nn = (nn / (cnt1 * mc_n)).normalized;
        // The plane point is the unweighted mean of the cluster triangles' centres.
        mc /= cnt1;

        var plane = new Plane(nn, mc);
        // The tolerance is the largest absolute distance of any cluster vertex from the fitted
        // plane, at least 0.002, then doubled; e.g. a worst vertex at 0.003 gives 0.006.
        var dist = 0.002f;
        foreach (var ti in res) {
          foreach (var vtx in ti.verts) {
            var v = pts[vtx];
            dist = Mathf.Max(dist, Mathf.Abs(plane.GetDistanceToPoint(v)));
          }
        }
        dist *= 2;

        // The display mesh holds the triangles passed to addTriangle, with compacted vertex
        // indices.
        newMesh.vertices = newVerts.ToArray();
        newMesh.triangles = newTris.ToArray();
        _meshDisplay.GetComponent<MeshFilter>().sharedMesh = newMesh;

        ToastPanel.Toast(string.Format("Avg normal: {0}  triNormal: {1}  PlaneEq: {2} +/- {3}", nn, norm, plane, dist), Color.white, 3f);
      }
      #endregion
    }
  }

  /// <summary>
  /// The unit normal comes from the cross product of the two edges at idx0, so it follows the
  /// winding order, and the area is half that product's length; a degenerate triangle gives a zero
  /// normal and zero area.
  /// </summary>
  private class TriangleInfo {
    public TriangleInfo(Vector3[] pts, int idx0, int idx1, int idx2) {
      processed = false;
      token = 0;
      var t0 = pts[idx1] - pts[idx0];
      var t1 = pts[idx2] - pts[idx0];
      var crs = Vector3.Cross(t0, t1);
      norm = crs.normalized;
      area = crs.magnitude / 2f;
      verts = new int[] { idx0, idx1, idx2 };
      center = (pts[idx0] + pts[idx1] + pts[idx2]) / 3f;
    }
    public Vector3 norm { get; private set; }
    public bool processed { get; private set; }
    public int[] verts { get; private set; }
    public float area { get; private set; }
    public Vector3 center { get; private set; }
    public void mark() { processed = true; }
    public void clear() { processed = false; token = 0; }
    public int token { get; set; }
  }
  /// <summary>
  /// Per-vertex adjacency: the triangles that use the vertex and the vertices that share an edge
  /// with it.
  /// </summary>
  private class VertexInfo {
    public VertexInfo() {
      adjVerts = new HashSet<int>();
      adjTris = new HashSet<TriangleInfo>();
      processed = false;
      token = 0;
    }
    public HashSet<int> adjVerts { get; private set; }
    public HashSet<TriangleInfo> adjTris { get; private set; }
    public bool processed { get; private set; }
    public void mark() { processed = true; }
    public void clear() { processed = false; token = 0; }
    public int token { get; set; }
  }

  #region Delegates and Function Pointers
  private delegate void TriangleDelegate(TriangleInfo ti);
  private delegate int VertexDelegate(int vtx);
  #endregion
}
