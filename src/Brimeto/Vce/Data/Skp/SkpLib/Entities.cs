/*
 * Wraps a native entities handle and moves drawing elements between it and managed wrappers. Each
 * Get method uses the same two-step native pattern: ask for a count, allocate an IntPtr array of
 * that size, fetch the handles into it, then wrap each handle in its managed type. An invalid
 * wrapper or any failing call gives an empty array, never null. Each Add method collects handles
 * only from elements whose IsValid is true, and it calls the native add only when at least one
 * remains. The handle is set once in the constructor, and Dispose only clears it without any
 * native release call.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class Entities : SKPObject
    {
        /// <summary>
        /// Takes an existing native handle, such as the one Group.Entities fetches; this wrapper
        /// never creates the collection itself.
        /// </summary>
        internal Entities(IntPtr entities_ref)
        {
            m_Handle = entities_ref;
        }

        /// <summary>
        /// Returns true with the native box corners only when the wrapper is valid and the native
        /// call reports ERROR_NONE; otherwise it returns false.
        /// </summary>
        public bool GetBoundingBox(out Geometry.Point3D min, out Geometry.Point3D max)
        {
            // Both outputs are assigned before the native call, so every return path leaves them
            // set (as C# requires for out parameters), and a failure leaves them
            // Point3D.Undefined.
            min = Geometry.Point3D.Undefined;
            max = Geometry.Point3D.Undefined;

            SkpboundingBox3D bounds;
            if (IsValid && EntitiesAPI.GetBoundingBox(m_Handle, out bounds) == SkpResult.ERROR_NONE)
            {
                min = new Geometry.Point3D(bounds.Min.X, bounds.Min.Y, bounds.Min.Z);
                max = new Geometry.Point3D(bounds.Max.X, bounds.Max.Y, bounds.Max.Z);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the instance through the native call using a temporary native string, then names it
        /// through instance.Name only when name is non-null and non-empty; an invalid wrapper does
        /// nothing.
        /// </summary>
        public void AddInstance(ComponentInstance instance, string name)
        {
            if (IsValid)
            {
                IntPtr s;
                // The native string created here is released straight after the add, so it lives
                // for that one call only.
                UtilAPI.CreateString(out s);
                Brimeto.Vce.Data.Skp.SkpLib.EntitiesAPI.AddInstance(m_Handle, instance.Handle, ref s);
                UtilAPI.ReleaseString(ref s);

                if (!String.IsNullOrEmpty(name))
                    instance.Name = name;
            }
        }

        public ComponentInstance[] GetInstances()
        {
            if (IsValid)
            {
                uint numInstances = 0;
                // Count first, then fetch into an array of exactly that size; the fetch also
                // writes a count back into the same variable.
                if (EntitiesAPI.GetNumInstances(m_Handle, out numInstances) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] instances = new IntPtr[numInstances];
                    if (EntitiesAPI.GetInstances(m_Handle, numInstances, instances, out numInstances) == SkpResult.ERROR_NONE)
                    {
                        List<ComponentInstance> instanceList = new List<ComponentInstance>();
                        // Every slot of the array becomes one ComponentInstance, in the order the
                        // native call filled them.
                        foreach (IntPtr instance_ref in instances)
                        {
                            instanceList.Add(new ComponentInstance(instance_ref));
                        }
                        return instanceList.ToArray();
                    }
                }
            }
            // Reached when the wrapper is invalid or either native call fails, so callers always
            // get an array.
            return new ComponentInstance[0];
        }

        public void AddPoints(GuidePoint[] points)
        {
            if (IsValid)
            {
                // Invalid points are skipped: three points with one invalid send a count of 2 and
                // a two-element handle array.
                List<IntPtr> handles = new List<IntPtr>();
                for (int i = 0; i < points.Length; i++)
                {
                    if (points[i].IsValid)
                        handles.Add(points[i].Handle);
                }
                // With no valid points the native call is skipped entirely, so an empty or
                // all-invalid input changes nothing.
                if (handles.Count > 0)
                    EntitiesAPI.AddPoints(m_Handle, (uint)handles.Count, handles.ToArray());
            }
        }

        public void AddEdges(Edge[] edges)
        {
            if (IsValid)
            {
                // Same filtering as AddPoints: only edges with IsValid true are passed on, and
                // nothing is sent when none are valid.
                List<IntPtr> handles = new List<IntPtr>();
                for (int i = 0; i < edges.Length; i++)
                {
                    if (edges[i].IsValid)
                        handles.Add(edges[i].Handle);
                }
                if (handles.Count > 0)
                    EntitiesAPI.AddEdges(m_Handle, (uint)handles.Count, handles.ToArray());
            }
        }

        /// <summary>
        /// Same count-then-fetch pattern as GetInstances, wrapping each handle in a GuidePoint.
        /// </summary>
        public GuidePoint[] GetPoints()
        {
            if (IsValid)
            {
                uint numGuidePoint = 0;
                if (EntitiesAPI.GetNumGuidePoints(m_Handle, out numGuidePoint) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] guidePoints = new IntPtr[numGuidePoint];
                    if (EntitiesAPI.GetGuidePoints(m_Handle, numGuidePoint, guidePoints, out numGuidePoint) == SkpResult.ERROR_NONE)
                    {
                        List<GuidePoint> points = new List<GuidePoint>();
                        foreach (IntPtr point_ref in guidePoints)
                        {
                            points.Add(new GuidePoint(point_ref));
                        }
                        return points.ToArray();
                    }
                }
            }
            return new GuidePoint[0];
        }

        public Edge[] GetEdges()
        {
            if (IsValid)
            {
                uint num_edges = 0;
                // The same true argument goes to both the count call and the fetch call; changing
                // one without the other would size the buffer for a different query.
                if (EntitiesAPI.GetNumEdges(m_Handle, true, out num_edges) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] edges = new IntPtr[num_edges];
                    if (EntitiesAPI.GetEdges(m_Handle, true, num_edges, edges, out num_edges) == SkpResult.ERROR_NONE)
                    {
                        List<Edge> s_edges = new List<Edge>();
                        foreach (IntPtr edge_handle in edges)
                        {
                            s_edges.Add(new Edge(edge_handle));
                        }
                        return s_edges.ToArray();
                    }
                }
            }
            return new Edge[0];
        }

        /// <summary>
        /// Adds faces with the same valid-only filtering as AddEdges.
        /// </summary>
        public void AddFace(Face[] faces)
        {
            if (IsValid)
            {
                List<IntPtr> handles = new List<IntPtr>();
                for (int i = 0; i < faces.Length; i++)
                {
                    if (faces[i].IsValid)
                        handles.Add(faces[i].Handle);
                }
                if (handles.Count > 0)
                    EntitiesAPI.AddFaces(m_Handle, (uint)handles.Count, handles.ToArray());
            }
        }

        /// <summary>
        /// Count-then-fetch as above; each handle becomes a Face wrapper that only stores the
        /// handle.
        /// </summary>
        public Face[] GetFaces()
        {
            if (IsValid)
            {
                uint numFaces = 0;
                if (EntitiesAPI.GetNumFaces(m_Handle, out numFaces) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] faces = new IntPtr[numFaces];
                    if (EntitiesAPI.GetFaces(m_Handle, numFaces, faces, out numFaces) == SkpResult.ERROR_NONE)
                    {
                        List<Face> faceList = new List<Face>();
                        foreach (IntPtr face_ref in faces)
                        {
                            faceList.Add(new Face(face_ref));
                        }
                        return faceList.ToArray();
                    }
                }
            }
            return new Face[0];
        }

        /// <summary>
        /// Adds curves with valid-only filtering; the count passed is the number of valid curves,
        /// not curves.Length.
        /// </summary>
        public void AddCureves(Curve[] curves)
        {
            if (IsValid)
            {
                List<IntPtr> cureves = new List<IntPtr>();
                for (int i = 0; i < curves.Length; i++)
                {
                    if (curves[i].IsValid)
                        cureves.Add(curves[i].Handle);
                }
                if (cureves.Count > 0)
                    EntitiesAPI.AddCurves(m_Handle, (uint)cureves.Count, cureves.ToArray());
            }
        }

        /// <summary>
        /// Count-then-fetch as above, wrapping each handle in a Curve.
        /// </summary>
        public Curve[] GetCurves()
        {
            if (IsValid)
            {
                uint num_curves = 0;
                if (EntitiesAPI.GetNumCurves(m_Handle, out num_curves) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] curves = new IntPtr[num_curves];
                    if (EntitiesAPI.GetCurves(m_Handle, num_curves, curves, out num_curves) == SkpResult.ERROR_NONE)
                    {
                        List<Curve> curveList = new List<Curve>();
                        foreach (IntPtr curve_ref in curves)
                        {
                            curveList.Add(new Curve(curve_ref));
                        }
                        return curveList.ToArray();
                    }
                }
            }
            return new Curve[0];
        }

        /// <summary>
        /// Passes the group handle straight to the native add without checking the group itself and
        /// without returning a result; an invalid wrapper does nothing.
        /// </summary>
        public void AddGroup(Group group)
        {
            if (IsValid)
                EntitiesAPI.AddGroup(m_Handle, group.Handle);
        }

        /// <summary>
        /// Count-then-fetch as above, wrapping each handle in a Group.
        /// </summary>
        public Group[] GetGroups()
        {
            if (IsValid)
            {
                uint num_groups = 0;
                if (EntitiesAPI.GetNumGroups(m_Handle, out num_groups) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] groups = new IntPtr[num_groups];
                    if (EntitiesAPI.GetGroups(m_Handle, num_groups, groups, out num_groups) == SkpResult.ERROR_NONE)
                    {
                        List<Group> groupList = new List<Group>();
                        foreach (IntPtr group_ref in groups)
                        {
                            groupList.Add(new Group(group_ref));
                        }
                        return groupList.ToArray();
                    }
                }
            }
            return new Group[0];
        }

        /// <summary>
        /// Only clears the handle and makes no native call.
        /// </summary>
        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
