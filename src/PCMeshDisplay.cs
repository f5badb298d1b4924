using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

public partial class PCMeshDisplay : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances so the visible count is worked out once per frame, not once per
    /// mesh.
    /// </summary>
    static int visibleFrameCache = -1;

    PCEngine.PointGroup grp;
    MeshFilter mf;
    MeshRenderer mr;

    //! id assigned by PCEngine to sequence this mesh
    public int _id;
    //! max mip map this should have loaded
    public int _loadedMipMap = -1;
    //! the currently displayed mipmap
    public int _displayedMipMap = -1;
    bool _isLoaded = false;
    //! how many point meshes acutally exist
    int _numMeshes;
    //! how many point meshes are actually visible
    static int visibleMeshes;

    //! multiplyer. tested manually.
    public int PointScale = 2;

    bool _loading = false;

    //! corners of the group's box
    Vector3[] boundPts;

    public void Attach(PCEngine.PointGroup pg, int id, int numMeshes)
    {
        this.grp = pg;
        _id = id;
        _numMeshes = numMeshes;

        var bounds = grp.Bound;
        
        Vector3 bndSize = bounds.size;

        List<Vector3> pts = new List<Vector3>();
        pts.Add(bounds.min);
        for(int i = 0 ; i < 3 ; ++i)
        {
            var sz = Vector3.zero;
            sz[i] = bndSize[i];
            pts.Add(bounds.min + sz);
        }

        pts.Add(bounds.max);
        for(int i = 0 ; i < 3 ; ++i)
        {
            var sz = Vector3.zero;
            sz[i] = bndSize[i];
            pts.Add(bounds.max - sz);
        }

        // Stores the eight corners of the group's box, used to find how large the group looks on
        // screen.
        boundPts = pts.ToArray();
    }

    void Start()
    {
        if(grp == null)
        {
            // Destroy(this) removes only this component; a display never attached to a group does
            // nothing.
            Destroy(this);
            return;
        }
        
        mf = GetComponent<MeshFilter>();
        mr = GetComponent<MeshRenderer>();
    }

    void Update()
    {
        if(grp == null)
            return;

        if(Time.frameCount > visibleFrameCache)
        {
            visibleFrameCache = Time.frameCount;
            var pdrs = transform.parent.GetComponentsInChildren<PCMeshDisplay>();
            // The count is over sibling displays under the same parent.
            visibleMeshes = pdrs.Where(p => p.AreBoundsVisible()).Count();
        }

        // Round robin: each mesh acts on one frame out of every visibleMeshes, or every _numMeshes
        // when none are visible. The zero check prevents a modulo by zero.
        if((visibleMeshes > 0 && Time.frameCount % visibleMeshes != (_id % visibleMeshes)) ||
            (visibleMeshes == 0 && Time.frameCount % _numMeshes != _id))
            return;

        var bndVisible = AreBoundsVisible();
        // Hidden meshes free their vertex data, which is reloaded from disk when they show again.
        if(!bndVisible && _isLoaded)
        {
            UnloadMesh();
        }
        else if(!bndVisible && mr.enabled)
        {
            mr.enabled = false;
        }
        else if(bndVisible)
        {
            //find the number of points to load. check frustum cull and scale
            SetMipMapLevel(GetDesiredMipmap());
        }
    }

    void UnloadMesh()
    {
        var mesh = mf.sharedMesh;
        // The argument false drops vertices without keeping the vertex layout.
        mesh.Clear(false);

        mr.enabled = false;
        _isLoaded = false;

        // A value of -1 makes the next visible check load again.
        _loadedMipMap = _displayedMipMap = -1;
    }

    bool AreBoundsVisible()
    {
        // Camera.main is the camera used for culling.
        return GeometryUtility.TestPlanesAABB(
            GeometryUtility.CalculateFrustumPlanes(Camera.main), TransformBounds(transform, grp.Bound));
    }

    public static Bounds TransformBounds(Transform _transform, Bounds _localBounds )
 {
    var center = _transform.TransformPoint(_localBounds.center);

    // transform the local extents' axes
    var extents = _localBounds.extents;
    // Transforms each half-axis separately, so rotated bounds still give a world box that holds
    // the whole rotated box.
    var axisX = _transform.TransformVector(extents.x, 0, 0);
    var axisY = _transform.TransformVector(0, extents.y, 0);
    var axisZ = _transform.TransformVector(0, 0, extents.z);

    // sum their absolute value to get the world extents
    extents.x = Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x);
    extents.y = Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y);
    extents.z = Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z);

    return new Bounds { center = center, extents = extents };
 }

    #region mipmapping methods

    //! Determine the mip map from bounding box
    int GetDesiredMipmap()
    {
        // The eight corners are projected into screen pixels.
        var pts = boundPts.Select(p => Camera.main.WorldToScreenPoint(transform.TransformPoint(p))).ToArray();

        //now compute bounds for those 8 pts
        Bounds bnds = new Bounds();
        bnds.SetMinMax(pts[0], pts[0]);
        for(int i = 1 ; i < pts.Length ; ++i)
            bnds.Encapsulate(pts[i]);

        //calculate surface area of this bounds.
        float area = bnds.size.x * bnds.size.y;

        //if bounds are big, stay high, otherwise dont
        var ret = Mathf.Max(0, Mathf.Log(grp.PointCount * PointScale / area, 2));
        return (int)ret;
    }

    //! Load the mesh at a certain level
    void LoadMesh(int loadMipMap, int displayMipMap)
    {
        // Only one load runs at a time; a request made while loading is dropped and asked for
        // again on a later update.
        if(_loading)
            return;

        _loading = true;
        TaskPool.AddTask(() =>
            {
                // Reads disk on a pool thread; the skip 2^loadMipMap sets the level of the loaded
                // data.
                var mPoints = grp.GetAllPoints(1 << loadMipMap);
                // Building the mesh is sent to the main thread because Unity's mesh API is used
                // there.
                UiDispatcher.Instance().Dispatch(() =>
                    {
                        //create unity geometry data
                        _loading = false;

                        Vector3[] vertices = new Vector3[mPoints.Count];
                        int[] indices = new int[mPoints.Count];
                        Color[] colors = new Color[mPoints.Count];

                        for(int i = 0; i < mPoints.Count; ++i)
                        {
                            vertices[i] = mPoints[i].pt;
                            indices[i] = i;
                            // Black points with some intensity are shown in grey scaled from
                            // intensity, taken as 0 to 255.
                            if(mPoints[i].color == Color.black && mPoints[i].intensity > 0)
                                colors[i] = new Color(mPoints[i].intensity / 255.0f, mPoints[i].intensity / 255.0f, mPoints[i].intensity / 255.0f);
                            else
                                colors[i] = mPoints[i].color;
                        }

                        Mesh mesh = mf.sharedMesh;

                        //have to be careful about the mesh size here :
                        //  - if the first mesh to be loaded by this instance is not the most basic one, we'll hit an exception
                        //  - if the new one has more vertices than the old one, we have to set indices AFTER verts
                        if(mesh.vertexCount > vertices.Length)
                        {
                            mesh.SetIndices(indices, MeshTopology.Points, 0);
                            mesh.vertices = vertices;
                            mesh.colors = colors;
                        }
                        else
                        {
                            mesh.vertices = vertices;
                            mesh.SetIndices(indices, MeshTopology.Points, 0);
                            mesh.colors = colors;
                        }

                        _loadedMipMap = loadMipMap;
                        if(!_isLoaded)
                            mr.enabled = true;
                        _isLoaded = true;

                        if(displayMipMap == loadMipMap)
                            _displayedMipMap = displayMipMap;
                        else
                            UpdateMipMap(displayMipMap);
                    });
            });
    }

    //! Update the mip map sent to GPU
    void UpdateMipMap(int mipMap)
    {
        var mesh = mf.sharedMesh;

        //number of indices in each level = number of total points / skip factor
        //where skip = 2 ^ (mipMap - _loadedMipMap)
        int diff = 1 << (mipMap - _loadedMipMap);

        //we also know that total number of indices = point count / skip factor

        int cnt = mesh.vertexCount / diff;

        var indices = new int[cnt];
        for(int i = 0 ; i < cnt ; ++i)
            indices[i] = i * diff;

        mesh.SetIndices(indices, MeshTopology.Points, 0);
        _displayedMipMap = mipMap;
    }

    //! Check the mipmap load level
    void SetMipMapLevel(int mipMap)
    {
        // A finer level than the loaded data, or no data at all, needs a reload one level finer
        // than asked.
        if(mipMap < _loadedMipMap || _loadedMipMap == -1)
        {
            //load lower mip map
            LoadMesh(Mathf.Max(0, mipMap - 1), mipMap);
        }
        else if(mipMap > _loadedMipMap + 2)
        {
            //reload mesh, load at a mipmpap below desired. between load and display, there should only at the most one shift
            LoadMesh(Mathf.Max(0, mipMap - 1), mipMap);
        }
        else if(mipMap != _displayedMipMap && mipMap >= _loadedMipMap)
        {
            UpdateMipMap(mipMap);
        }
    }
    #endregion
}
