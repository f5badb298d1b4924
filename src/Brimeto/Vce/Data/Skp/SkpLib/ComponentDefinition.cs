/*
 * Wraps a native component definition, which has a name, a description and its own entity
 * collection. Almost every geometry, instance and group operation is forwarded to the Entities
 * wrapper, which is rebuilt from the native handle on each access. Name and description setters
 * ignore null or empty text, so these wrappers never clear an existing value. Strings are read
 * through a created, filled and released native string, and written as UTF-8 bytes.
 */
using System;
using Brimeto.Vce.Geometry;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class ComponentDefinition : DrawingElement
    {
        internal ComponentDefinition(System.IntPtr component_ref)
        {
            m_Handle = component_ref;
        }
        public ComponentDefinition(string name)
        {
            // The name is applied only after the definition exists. A null or empty name leaves
            // the new definition with whatever default name the native side gives it.
            ComponentDefinitionAPI.Create(out m_Handle);
            if (!string.IsNullOrEmpty(name))
            {
                ComponentDefinitionAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(name));
            }
        }

        internal Entities Entities
        {
            get
            {
                // Each read calls GetEntities again and wraps the handle in a new Entities object.
                // Methods such as GetEdges and AddFace therefore each fetch the collection afresh.
                // If GetEntities fails, ep stays zero and the wrapper holds a zero handle.
                IntPtr ep = IntPtr.Zero;
                ComponentDefinitionAPI.GetEntities(m_Handle, out ep);
                return new Entities(ep);
            }
        }

        public string Name
        {
            get
            {
                System.IntPtr retval;
                if (UtilAPI.CreateString(out retval) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (ComponentDefinitionAPI.GetName(m_Handle, ref retval) == SkpResult.ERROR_NONE)
                        {
                            // Returning inside try still runs the finally, so the native string is
                            // released on every path once it has been created.
                            return GetString(retval);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref retval);
                    }
                }
                return string.Empty;
            }
            set
            {
                // An empty or null value is silently ignored rather than clearing the existing
                // name.
                if (string.IsNullOrEmpty(value))
                    return;
                ComponentDefinitionAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(value));
            }
        }

        public string Description
        {
            get
            {
                System.IntPtr retval;
                if (UtilAPI.CreateString(out retval) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (ComponentDefinitionAPI.GetDescription(m_Handle, ref retval) == SkpResult.ERROR_NONE)
                        {
                            return GetString(retval);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref retval);
                    }
                }
                return string.Empty;
            }
            set
            {
                // As with Name, an empty or null description leaves the current one in place.
                if (string.IsNullOrEmpty(value))
                    return;
                ComponentDefinitionAPI.SetDescription(m_Handle, UTF8Marshaler.ToBytes(value));
            }
        }

        public override IntPtr DrawingElementHandle
        {
            get { return ComponentDefinitionAPI.ToDrawingElement(m_Handle); }
        }

        #region Geometry Querries
        /// <summary>
        /// The box covers the definition's own entity collection and is computed by
        /// Entities.GetBoundingBox.
        /// </summary>
        public bool GetBoundingBox(out Point3D min, out Point3D max)
        {
            return Entities.GetBoundingBox(out min, out max);
        }
        #endregion

        #region Component Instance

        public void AddInstance(ComponentInstance instance, string name)
        {
            Entities.AddInstance(instance, name);
        }

        public ComponentInstance[] GetInstances()
        {
            return Entities.GetInstances();
        }

        #endregion Component Instance

        #region Geometry Entities
        public void AddGuidePoints(GuidePoint[] points)
        {
            Entities.AddPoints(points);
        }

        public void AddEdges(Edge[] edges)
        {
            Entities.AddEdges(edges);
        }

        public Edge[] GetEdges()
        {
            return Entities.GetEdges();
        }

        public void AddFace(Face[] faces)
        {
            Entities.AddFace(faces);
        }

        public Face[] GetFaces()
        {
            return Entities.GetFaces();
        }

        public void AddCureves(Curve[] curves)
        {
            Entities.AddCureves(curves);
        }

        public Curve[] GetCurves()
        {
            return Entities.GetCurves();
        }
        #endregion

        #region Group Entities
        /// <summary>
        /// The group is added to the collection before it is named. When name is null or empty, the
        /// group keeps its current name.
        /// </summary>
        public void AddGroup(Group group, string name)
        {
            Entities.AddGroup(group);
            if (!String.IsNullOrEmpty(name))
                group.Name = name;
        }

        public Group[] GetGroups()
        {
            return Entities.GetGroups();
        }
        #endregion
        public override void Dispose()
        {
            // Only the stored handle is cleared; wrappers returned earlier, such as Entities, are
            // not affected.
            m_Handle = System.IntPtr.Zero;
        }
    }
}
