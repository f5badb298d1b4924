using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using UnityEngine;

public partial class PCEngine
{
    //! Class representing a group of points.
    public partial class PointGroup
    {
        /// <summary>
        /// Points buffered in memory before they are flushed to the group's dump file.
        /// </summary>
        private const int DumpLimit = 1000;

        //size in floats
        private static int SizeOfPointData = 8;

        private Bounds bounds;
        private string id;  //guid unique for each group. we use this as filename, since we may hit disk. 

        //! How many points are ltd to this group?
        private int ptCount;

        //! Edge length of a group's initial bounding box
        public const float  GroupSize = 5.0f;

        string _ptFile;
        bool _hasFile = false;

        //! Points not yet written to the dump file.
        List<PointData> pts;

        //! Constructor
        public PointGroup(PointData pt)
        {
            CommonSetup();

            //min bound is floor of position, max bound is min bound + group size
            Vector3 bndMin = new Vector3(
                Mathf.Floor(pt.pt.x),
                Mathf.Floor(pt.pt.y),
                Mathf.Floor(pt.pt.z));
            // Example: a point at (2.7, -0.3, 9.0) gives a box from (2, -1, 9) to (7, 4, 14).
            bounds.SetMinMax(bndMin,
                bndMin + GroupSize*Vector3.one);

            pts = new List<PointData>();
            AddPoint(pt);
        }

        //! Incarnate from  a list of points. Used  by the octree build
        public PointGroup(List<PointData> allPts)
        {
            CommonSetup();

            //calculate bounds
            bounds.SetMinMax(allPts[0].pt, allPts[0].pt);
            // Assumes a non-empty list; allPts[0] throws on an empty one.
            for(int i = 1; i < allPts.Count; ++i)
                bounds.Encapsulate(allPts[i].pt);

            ptCount = allPts.Count;
            pts = allPts;
        }

        //! Constructor from list of point groups
        public PointGroup(List<PointGroup> grps)
        {
            CommonSetup();

            // Bounds and count are taken from the sources before AppendGroup and Destroy act on
            // them; grps must not be empty.
            bounds = grps[0].bounds;
            ptCount = grps[0].ptCount;
            for(int i = 1; i < grps.Count; ++i)
            {
                bounds.Encapsulate(grps[i].bounds);
                ptCount += grps[i].ptCount;
            }

            foreach(var grp in grps)
            {
                AppendGroup(grp);
                // Each source's file is deleted once its data has been copied, so a group's data
                // lives in one file only.
                grp.Destroy();
            }
        }

        public Bounds Bound { get { return bounds; } }
        public Vector3 min  { get { return bounds.min; } }
        public bool Contains(PointData pt)  { return bounds.Contains(pt.pt); }

        //! Get the number of points
        public int PointCount { get { return ptCount; } }

        void CommonSetup()
        {
            id = System.Guid.NewGuid().ToString();
            _ptFile = Path.Combine(GetDumpFolderRoot(), id);
        }

        //! Add a point to the collection
        public void AddPoint(PointData pt)
        {
            // ptCount counts both buffered and flushed points.
            ptCount++;
            pts.Add(pt);

            //dump to disk
            if(pts.Count >= DumpLimit)
                AppendPointsToDumpFile();
        }

        //! Write all points to dump file
        void AppendPointsToDumpFile()
        {
            if(pts == null || pts.Count == 0)
                return;

            float[] file = new float[pts.Count * SizeOfPointData];
            for(int i = 0 ; i < pts.Count ; ++i)
            {
                file[i * SizeOfPointData + 0] = pts[i].pt.x;
                file[i * SizeOfPointData + 1] = pts[i].pt.y;
                file[i * SizeOfPointData + 2] = pts[i].pt.z;
                file[i * SizeOfPointData + 3] = pts[i].intensity;
                file[i * SizeOfPointData + 4] = pts[i].color.r;
                file[i * SizeOfPointData + 5] = pts[i].color.g;
                file[i * SizeOfPointData + 6] = pts[i].color.b;
                file[i * SizeOfPointData + 7] = pts[i].color.a;
            }

            // ByteLength is four bytes per float, so 1000 points come to 32000 bytes.
            var blen = System.Buffer.ByteLength(file);
            byte[] bytes = new byte[blen];
            System.Buffer.BlockCopy(file, 0, bytes, 0, blen);

            // The first flush creates or overwrites the file; later flushes append to it.
            if(!_hasFile)
            {
                PlatformUtils.WriteAllBytes(_ptFile, bytes);
                _hasFile = true;
            }
            else
            {
                PlatformUtils.AppendBytes(_ptFile, bytes);
            }

            pts.Clear();
        }

        //! append a group by copying all the files into a new one
        void AppendGroup(PointGroup grp)
        {
            // Disk data is copied first and buffered points are merged after, so the merged group
            // keeps file data ahead of memory data.
            if(_hasFile && grp._hasFile)
            {
                using(var dstStrm = PlatformUtils.AppendFile(_ptFile))
                using(var srcStrm = PlatformUtils.OpenFile(grp._ptFile))
                {
                    StreamUtils.CopyStream(srcStrm, dstStrm);
                }
            }
            else if(!_hasFile && grp._hasFile)
            {
                byte[] file;
                PlatformUtils.ReadAllBytes(grp._ptFile, out file);
                PlatformUtils.WriteAllBytes(_ptFile, file);

                _hasFile = true;
            }

            if(grp.pts != null && grp.pts.Count > 0)
            {
                if(pts == null)
                    pts = new List<PointData>();

                pts.AddRange(grp.pts);
            }
        }

        //! All data is received, so write to disk and clear buffer
        public void Finish()
        {
            AppendPointsToDumpFile();
            // After Finish the buffer is null, so AddPoint would throw; call it only once loading
            // is done.
            pts = null;
        }

        //! Remove the data file, clean up and disable this group
        public void Destroy()
        {
            if(_hasFile)
            {
                PlatformUtils.DeleteFile(_ptFile);
                _hasFile = false;
            }

            if(pts != null)
            {
                pts.Clear();
                pts = null;
            }
        }

        //! Read all points from disk
        public List<PointData> GetAllPoints(int skip = 1)
        {
            //read the file
            byte[] bytes = null;
            // Reads only the dump file, so it sees points only after they have been flushed.
            PlatformUtils.ReadAllBytes(_ptFile, out bytes);

            float[] file = new float[bytes.Length / 4];
            System.Buffer.BlockCopy(bytes, 0, file, 0, bytes.Length);

            var ret = new PointData[file.Length / SizeOfPointData];
            for(int i = 0 ; i < ret.Length ; ++i)
            {
                ret[i].pt.x = file[i * SizeOfPointData + 0];
                ret[i].pt.y = file[i * SizeOfPointData + 1];
                ret[i].pt.z = file[i * SizeOfPointData + 2];
                ret[i].intensity = file[i * SizeOfPointData + 3];
                ret[i].color.r = file[i * SizeOfPointData + 4];
                ret[i].color.g = file[i * SizeOfPointData + 5];
                ret[i].color.b = file[i * SizeOfPointData + 6];
                ret[i].color.a = file[i * SizeOfPointData + 7];
            }

            if(skip <= 1)
                return ret.ToList();

            // skip keeps every skip-th point. Example: with skip 4, points 0, 4, 8 and so on are
            // kept, about a quarter of the group.
            return ret.Where((pt, idx) => idx % skip == 0).ToList();
        }

        //! Split this group in to multiple and delete our own resources
        public List<PointGroup> SplitGroup()
        {
            List<PointGroup> ret = new List<PointGroup>();

            //read all points - expensive
            List<PointData> allPts = GetAllPoints();

            //new groups
            for(int i = 0; i < allPts.Count ; i += MaxPoints)
            {
                // Example: 150000 points give chunks of 65000, 65000 and 20000.
                int sz = Mathf.Min(allPts.Count - i, MaxPoints);
                // The new groups hold their points only in memory until Finish writes them to
                // their own files.
                PointGroup grp = new PointGroup(allPts.GetRange(i, sz));
                ret.Add(grp);
            }

            //destroy ourselves
            Destroy();

            return ret;
        }
    }
}
