using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

//! Engine for handling point cloud data.
public partial class PCEngine
{
    /// <summary>
    /// Upper bound on points per final group and per mesh; the hybrid and oct tree builds split any
    /// group above it.
    /// </summary>
    public const int MaxPoints = 65000;

    private Material        _ptMaterial;
    private KDNode          _tree;
    private int             _pointCount;
    private Bounds          _pointBounds;
    private HybridTreeNode  _finalTree;
    private static bool     s_dumpCleaned;

    //! One point of the cloud: position, intensity and colour.
    public struct PointData
    {
        public Vector3 pt;
        public float intensity;
        public Color color;
    }

    public PCEngine()
    {
        _ptMaterial = Resources.Load<Material>("PCEngine/PCMaterial");

        //clean up old files
        List<string> oldFiles;
        // Dump files from an earlier run are deleted when the first engine of this run starts, so
        // stale group files never mix with new ones and a cloud already shown keeps its files.
        if (s_dumpCleaned)
            return;
        s_dumpCleaned = true;
        PlatformUtils.GetFiles(GetDumpFolderRoot(), out oldFiles);
        if(oldFiles != null)
            foreach(var x in oldFiles) PlatformUtils.DeleteFile(x);
    }

    //! How many points are in this set?
    public int PointCount
    {
        get { return _pointCount; }
    }

    //! Add a point to the cloud.
    public void AddPoint(PointData pt)
    {
        ++_pointCount;

        if(_tree == null)
        {
            _tree = new KDNode(pt);
            // The first point seeds the bounds; a default Bounds would otherwise pull the origin
            // into the cloud's extent.
            _pointBounds.SetMinMax(pt.pt, pt.pt);
        }
        else
        {
            _pointBounds.Encapsulate(pt.pt);
            _tree.AddPoint(pt);
        }
    }

    //! All data has been transmitted.
    public void LoadComplete()
    {
        // With no points there is no tree, so _finalTree stays null; CreateUnityMeshes checks the
        // same field before touching it.
        if(_tree == null)
            return;

        //convert kd tree to list of non empty node. we'll generate a hybrid tree from this.
        List<PointGroup> grps = new List<PointGroup>();
        _tree.ForEach((PointGroup pg) =>
            {
                // Group bounds start at the floored point and extend GroupSize, so they can reach
                // past the raw points; the root box is widened to hold every group.
                _pointBounds.Encapsulate(pg.Bound);
                grps.Add(pg);
            });

        // Unity's Debug.Log is routed through the UI dispatcher because this may run off the main
        // thread.
        UiDispatcher.Instance().Dispatch(() =>
            {
                Debug.Log(string.Format("Created {0} Point Groups", grps.Count));
            });

        //build the HybridTree from list of point groups.
        _finalTree = HybridTreeNode.Build(_pointBounds, grps);

        // Finish flushes each surviving group's buffered points to its file and drops the buffer,
        // so meshes later read only from disk.
        _finalTree.ForEach(pg =>
            {
                pg.Finish();
            });

        //poke GC
        GC.Collect();
    }

    //! Coroutine to create the Unity meshes from the point cloud data
    public IEnumerator CreateUnityMeshes(Transform parent)
    {
        if(_tree == null)
            yield break;

        yield return null;

        int ret = 0;
        int minPts = PCEngine.MaxPoints, maxPts = 0;

        List<PointGroup> grps = new List<PointGroup>();
        _finalTree.ForEach(pg =>
            {
                grps.Add(pg);
            });

        foreach(var pg in grps)
        {
            minPts = Mathf.Min(minPts, pg.PointCount);
            maxPts = Mathf.Max(maxPts, pg.PointCount);
            PCEngine.CreateMeshFromPoints(parent, _ptMaterial, pg, 
                ret, grps.Count, string.Format("PCMesh{0}-{1}", ret, pg.PointCount));

            ++ret;
            // One mesh per frame spreads GameObject creation across frames.
            yield return null;
        }

        Debug.Log(string.Format("Created {3} meshes: min pts: {0}  max pts: {1}  avg pts: {2}", 
            minPts, maxPts, PointCount / ret, ret));
    }

    //! Create a Unity mesh from a PointGroup
    static void CreateMeshFromPoints(Transform parent, Material renderMat, PointGroup pg, int idx, int numMeshes, string objectName = "placeholder")
    {
        // PCMeshDisplay is added along with the filter and renderer so it can fetch both in Start.
        var go = new GameObject(objectName, new Type[] { typeof(MeshFilter), typeof(MeshRenderer), typeof(PCMeshDisplay) });
        go.transform.parent = parent;
        go.transform.localPosition = Vector3.zero;


        // The mesh starts empty; PCMeshDisplay fills it later at a level picked from screen size.
        var mesh = new Mesh();
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        go.GetComponent<MeshRenderer>().material = renderMat;

        var pdr = go.GetComponent<PCMeshDisplay>();
        pdr.Attach(pg, idx, numMeshes);
    }

    //! Path to our intermediate file get / put path
    static string GetDumpFolderRoot()
    {
        string userDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string ret = Path.Combine(userDir, "PCEngineDump");
        Directory.CreateDirectory(ret);
        return ret;
    }
}
