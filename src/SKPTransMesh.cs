using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sorts the triangles of each transparent submesh back to front every frame, using one octree per
/// submesh that is built off the main thread.
/// </summary>
public class SKPTransMesh : MonoBehaviour
{
    private int[][] _indexes;
    private int[][] _indexesNew;
    private int[][] _triIndexesNew;
    private int[][] _triIndexesOld;
    private int[] _numTriangles;
    private OctTreeNode[] _trees;
    private int _rebuildVersion;

    List<int> _submeshes = new List<int>();

    // Per submesh, the traverse order of the last sort; all zeros until the first sort.
    int[][] _lastTraverseOrder;
    int[] _traverseOrderTmp = new int[8];

    void SKPLoadComplete()
    {
        MeshFilter mf = GetComponent<MeshFilter>();

        if (mf == null)
        {
            Destroy(this);
            return;
        }

        Material[] mtl = GetComponent<MeshRenderer>().sharedMaterials;
        _submeshes.Clear();
        for (int i = 0; i < mtl.Length; i++)
        {
            // Only materials whose shader sits in render queue 3000 are sorted; with none of them
            // the component removes itself.
            if (mtl[i].shader.renderQueue == 3000) _submeshes.Add(i);
        }

        if (_submeshes.Count == 0)
        {
            Destroy(this);
            return;
        }
        // Need to have a unique copy for shared mesh
        // Or transparents will change in ALL transparent meshes
        // that refer to the same mesh (suchas cubes.sfm)
        Mesh mesh = GameObject.Instantiate(mf.sharedMesh);
        mesh.MarkDynamic();
        GetComponent<MeshFilter>().sharedMesh = mesh;
        RebuildTree();
    }

    public void RebuildTree()
    {
        // Each rebuild bumps this version so that tree tasks started by an earlier rebuild drop
        // their result instead of overwriting newer trees.
        _rebuildVersion++;

        Material[] mtl = GetComponent<MeshRenderer>().sharedMaterials;
        Mesh mesh = GetComponent<MeshFilter>().sharedMesh;
        // The vertex array is copied once here so that the background task never touches the Mesh
        // itself.
        Vector3[] verts = mesh.vertices;

        _indexes = new int[mtl.Length][];
        _indexesNew = new int[mtl.Length][];
        _triIndexesNew = new int[mtl.Length][];
        _triIndexesOld = new int[mtl.Length][];

        _trees = new OctTreeNode[mtl.Length];
        _numTriangles = new int[mtl.Length];
        _lastTraverseOrder = new int[mtl.Length][];

        HashSet<int> desiredSubmeshes = new HashSet<int>(_submeshes); 
        for (int i = 0; i < mtl.Length; i++)
        {
            // Only transparent materials need triangle sorting
            int[] tris = mesh.GetTriangles(i);
            // Kept for every submesh, sorted or not, because GetOriginalTriangleIndex needs the
            // running triangle offset of all of them.
            _numTriangles[i] = tris.Length/3;
            if (desiredSubmeshes.Contains(i))
            {
                _indexes[i] = tris;
                _indexesNew[i] = new int[tris.Length];
                _triIndexesNew[i] = new int[tris.Length/3]; // One int per triangle
                _triIndexesOld[i] = new int[tris.Length/3]; // One int per triangle
                _lastTraverseOrder[i] = new int[8];
                int mySubMesh = i;
                // Captured per task so the checks below compare against the version current when
                // this task was queued.
                int myRebuidVersion = _rebuildVersion;
                TaskPool.AddTask(() =>
                {
                    // Find centers of triangles and encapsulate them in bound
                    Bounds bnd = new Bounds();
                    bool firstTime = true;
                    List<Vector4> center = new List<Vector4>();
                    for (int j = 0; j < tris.Length; j += 3)
                    {
                        int triNum = j / 3;
                        Vector4 ctr = TriangleCenter(verts, tris, triNum);
                        center.Add(ctr);
                        if (firstTime)
                        {
                            bnd.SetMinMax(ctr, ctr);
                            firstTime = false;
                        }
                        else
                        {
                            bnd.Encapsulate(ctr);
                        }
                    }

                    // Checked between steps so a stale build stops early rather than only at the
                    // end.
                    if (myRebuidVersion != _rebuildVersion) return; 
                    
                    // Stretch a little bit in each dimension to be extra safe
                    bnd.Expand(0.001f);
                    OctTreeNode tree = OctTreeNode.Build(bnd, center);

                    if (myRebuidVersion != _rebuildVersion) return; 

                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                    {
                        // Checked again on the main thread because a rebuild may have started
                        // while this callback was queued.
                        if (myRebuidVersion != _rebuildVersion) return;

                        _trees[mySubMesh] = tree;
                    });
                });
            }
        }
    }

    /// <summary>
    /// Maps a triangle index in the sorted mesh, counted across all submeshes, back to its index
    /// before sorting. Example: with submeshes of 10 and 5 triangles where only the second is
    /// sorted, index 12 returns _triIndexesNew[1][2]. Indexes outside any sorted submesh come back
    /// unchanged.
    /// </summary>
    public int GetOriginalTriangleIndex(int currTriangleIndex)
    {
        Mesh mesh = GetComponent<MeshFilter>().sharedMesh;

        int currOffset = 0;
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
            int[] newIndexes = _triIndexesNew[sub];
            if (newIndexes != null && currTriangleIndex - currOffset >= 0 && currTriangleIndex < currOffset + _numTriangles[sub])
            {
                return newIndexes[currTriangleIndex - currOffset];
            }
            currOffset += _numTriangles[sub];
        }
        return currTriangleIndex;
    }

    void Update()
    {
        if (_trees == null) return;

        // Have all relevant trees been generated?
        for (int i = 0; i < _submeshes.Count; i++)
        {
            // Sorting waits until every transparent submesh has its tree, because the trees arrive
            // one by one from background tasks.
            if (_trees[_submeshes[i]] == null)
                return;
        }

        Vector3 localCameraPos = transform.InverseTransformPoint(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition());
        Mesh mesh = GetComponent<MeshFilter>().sharedMesh;
        bool sortedMesh = false;
        for (int i = 0; i < _submeshes.Count; i++)
        {
            int submesh = _submeshes[i];
            int[] newTris = _indexesNew[submesh];
            int[] ogtris = _indexes[submesh];
            int[] newOrd = _triIndexesNew[submesh];
            int[] oldOrd = _triIndexesOld[submesh];
            int nx = 0;

            // Make sure our cached bits are still valid for the partial sort
            if (!_trees[submesh].bound.Contains(localCameraPos))
            {
                OctTreeNode.BuildTraverseOrder(_trees[submesh].bound.center - localCameraPos, _traverseOrderTmp);
                // Center of mass is not inside the camera bound
                // So as the camera moves, we need to figure out which side
                // we are getting closer to so sorting works
                if (ArrayHelper.ContentsEqual(_traverseOrderTmp, _lastTraverseOrder[submesh]))
                {
                    // For large models, we can cache results of traversal because
                    // we probably dont need to re-sort when we move a centimeter
                    continue;
                }
                Array.Copy(_traverseOrderTmp, _lastTraverseOrder[submesh], _traverseOrderTmp.Length);
            }
            // Writes original triangle numbers into newOrd, farthest first; nx ends at the count
            // written.
            _trees[submesh].Sort(newOrd, ref nx, ref localCameraPos);
            if (nx != newOrd.Length)
            {
                Debug.LogError(string.Format(
                    "Missed some triangles during sort: Loaded {0} of {1}", nx, newOrd.Length));
            }

            // reorder
            if (!ArrayHelper.ContentsEqual(oldOrd, newOrd))
            {
                // Need to do oldOrd <-- newOrd first so 'equals' test will pass
                Array.Copy(newOrd, oldOrd, oldOrd.Length);

                nx = 0;
                for (int j = 0; j < newOrd.Length; j++)
                {
                    int triangleIndex = newOrd[j];
                    newTris[nx++] = ogtris[triangleIndex * 3];
                    newTris[nx++] = ogtris[triangleIndex * 3 + 1];
                    newTris[nx++] = ogtris[triangleIndex * 3 + 2];
                }
                
                mesh.SetTriangles(newTris, submesh);
                sortedMesh = true;
            }
        }

        if (sortedMesh)
        {
            // Also update mesh if it was shared
            var msc = GetComponent<SimpleMeshCollider>();
            if (msc != null)
            {
                msc.sharedMesh = mesh;
            }
        }
    }

    Vector4 TriangleCenter(Vector3[] verts, int[] tris, int triIdx)
    {
        // The w component carries the triangle number so the octree can return it after points are
        // moved between nodes.
        Vector4 ret = (verts[tris[(triIdx * 3)]] + verts[tris[(triIdx * 3) + 1]] + verts[tris[(triIdx * 3) + 2]]) / 3;
        // Set .w to current tri number
        ret.w = triIdx;
        return ret;
    }

    private class OctTreeNode
    {
        public Bounds bound;
        List<Vector4> pts;
        int[] tris;
        OctTreeNode[] children;
        int[] _traverseOrder = new int[] { 0, 1, 2, 3, 4, 5, 6, 7 };

        /// <summary>
        /// Nodes whose bound diagonal squared falls under this become leaves, which stops
        /// subdivision of coincident points.
        /// </summary>
        public const float sqrMagTol = 0.0001f; // 1 cm squared
        public const int minTrisPerBucket = 1;

        public static OctTreeNode Build(Bounds bnd, List<Vector4> pts)
        {
            // Empty octants get no node; Sort skips null children.
            if (pts.Count == 0) return null;

            OctTreeNode ret = new OctTreeNode { bound = bnd };

            if (pts.Count == 1 || bnd.size.sqrMagnitude < sqrMagTol)
            {
                // This is a leaf. Won't hurt to sort tris in leaves, but I think it does hurt performance overall
                ret.pts = pts;
                // Leaves keep their triangles in insertion order; they are not sorted by distance.
                ret.tris = pts.Select(p => (int)p.w).ToArray();
                ret.children = null;
            }
            else
            {
                // Find overall bound
                bool firstTime = true;
                Bounds allBnd = new Bounds();
                foreach (Vector3 pt in pts)
                {
                    if (firstTime)
                    {
                        allBnd.SetMinMax(pt, pt);
                        firstTime = false;
                    }
                    else
                    {
                        allBnd.Encapsulate(pt);
                    }
                }
                allBnd.Expand(0.001f);

                // The node bound is shrunk to its points, so the bound passed in only decides
                // which points reach this node.
                ret.bound = allBnd;

                if (allBnd.size.sqrMagnitude < sqrMagTol)
                {
                    ret.pts = pts;
                    ret.tris = pts.Select(p => (int)p.w).ToArray();
                    ret.children = null;
                }
                else
                {

                    ret.children = new OctTreeNode[8];
                    // Partition tris into octants that share a center
                    Vector3 sz = allBnd.size / 2;
                    Vector3 rad = sz / 2;
                    Vector3 ctr = allBnd.center;
                    Bounds[] childBnd = new Bounds[8];
                    childBnd[0] = new Bounds(new Vector3(ctr.x + rad.x, ctr.y + rad.y, ctr.z + rad.z), sz);
                    childBnd[1] = new Bounds(new Vector3(ctr.x + rad.x, ctr.y + rad.y, ctr.z - rad.z), sz);
                    childBnd[2] = new Bounds(new Vector3(ctr.x + rad.x, ctr.y - rad.y, ctr.z + rad.z), sz);
                    childBnd[3] = new Bounds(new Vector3(ctr.x + rad.x, ctr.y - rad.y, ctr.z - rad.z), sz);
                    childBnd[4] = new Bounds(new Vector3(ctr.x - rad.x, ctr.y + rad.y, ctr.z + rad.z), sz);
                    childBnd[5] = new Bounds(new Vector3(ctr.x - rad.x, ctr.y + rad.y, ctr.z - rad.z), sz);
                    childBnd[6] = new Bounds(new Vector3(ctr.x - rad.x, ctr.y - rad.y, ctr.z + rad.z), sz);
                    childBnd[7] = new Bounds(new Vector3(ctr.x - rad.x, ctr.y - rad.y, ctr.z - rad.z), sz);
                    List<Vector4> childPts = new List<Vector4>(pts.Count);
                    for (int i = 0; i < 8; i++)
                    {
                        childPts.Clear();
                        // Children overlap slightly after expanding, so a point on a boundary goes
                        // to the first child that contains it.
                        childBnd[i].Expand(0.001f);
                        for (int j = 0; j < pts.Count; j++)
                        {
                            if (pts[j].w < 0) continue;
                            if (childBnd[i].Contains(pts[j]))
                            {
                                childPts.Add(pts[j]);
                                // Marks the point as taken; w below zero means it is skipped by
                                // later octants and by the leftover pass.
                                pts[j] = -Vector4.one;
                            }
                        }
                        // ToList hands the child its own copy, since childPts is reused for the
                        // next octant.
                        ret.children[i] = Build(childBnd[i], childPts.ToList());
                    }

                    // Anything left over needs to stay at this level
                    childPts.Clear();
                    for (int i = 0; i < pts.Count; i++)
                    {
                        if (pts[i].w >= 0) childPts.Add(pts[i]);
                    }

                    if (childPts.Count > 0)
                    {
                        ret.tris = childPts.Select(pt => (int)pt.w).ToArray();
                    }
                }
            }
            return ret;
        }



        // Sort all triangles by distance to the camera from most distant to closest
        public void Sort(int[] destTriangles, ref int currPos, ref Vector3 camPos)
        {
            // Do leftover triangles FIRST because they might be big and encompass lots of stuff
            if (tris != null)
            {
                // Leftovers are written before the children so they are drawn first, behind the
                // children's triangles.
                Array.Copy(tris, 0, destTriangles, currPos, tris.Length);
                currPos += tris.Length;
            }

            if (children != null) {
                // Which octant does the camera fall into? Traverse accordingly
                Vector3 cameraRay = bound.center - camPos;
                BuildTraverseOrder(cameraRay, _traverseOrder);
                for (int i = 0; i < 8; i++)
                {
                    int ti = _traverseOrder[i];
                    if (children[ti] != null)
                    {
                        children[ti].Sort(destTriangles, ref currPos, ref camPos);
                    }
                }
            }
        }


        // 8 cases. We use XORs as a fast way to build all 8 options as index:
        // +++ 7 ^111
        // ++- 6 ^110
        // +-+ 5 ^101
        // +-- 4 ^100
        // -++ 3 ^011
        // -+- 2 ^010
        // --+ 1 ^001
        // --- 0 ^000
        // .... root.center - cameraPos
        public static void BuildTraverseOrder(Vector3 cameraRay, int[] traverseOrder)
        {
            int order = 0;
            // Each axis where the camera is at or past the center flips the matching bit of the
            // octant index. Example: a ray of (-1, 2, -3) gives order 5, so octant 5 comes first
            // and octant 0 last.
            if (cameraRay.x <= 0) order |= 4;
            if (cameraRay.y <= 0) order |= 2;
            if (cameraRay.z <= 0) order |= 1;
            for (int i = 0; i < 8; i++)
            {
                // XOR with the same mask visits every octant exactly once, starting with the one
                // farthest from the camera.
                traverseOrder[i] = i ^ order;
            }
        }



    }
}
