/*
 * Wraps a native face handle, either taken from an existing element or created from a polygon of
 * vertices, and exposes its geometry, materials, bounding edges and attached elements. Geometric
 * properties are read from native calls on every access, with no caching. Collection getters use
 * the same count-then-fetch pattern as Entities and return an empty array on failure. Dispose only
 * clears the handle.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class Face : DrawingElement
    {
        internal Face(IntPtr handle)
        {
            m_Handle = handle;
        }

        /// <summary>
        /// Creates a new native face from the vertices in the given order; each Point3D is copied
        /// field by field into an SkpPoint3D, and the count passed equals vertices.Length.
        /// </summary>
        public Face(Geometry.Point3D[] vertices)
        {
            List<SkpPoint3D> valnotecVertices = new List<SkpPoint3D>();
            foreach (Geometry.Point3D vertex in vertices)
            {
                SkpPoint3D valnotecVertex = new SkpPoint3D() { X = vertex.X, Y = vertex.Y, Z = vertex.Z };
                valnotecVertices.Add(valnotecVertex);
            }
            FaceAPI.CreateSimple(out m_Handle, valnotecVertices.ToArray(), (uint)valnotecVertices.Count);
        }

        /// <summary>
        /// Converts the face handle to its drawing-element handle through a native call on each
        /// read.
        /// </summary>
        public override IntPtr DrawingElementHandle
        {
            get { return FaceAPI.ToDrawingElement(m_Handle); }
        }

        public Geometry.Vector3D Normal
        {
            get
            {
                SkpVector3D normal;
                FaceAPI.GetNormal(m_Handle, out normal);
                return new Geometry.Vector3D(normal.X, normal.Y, normal.Z);
            }
        }

        public double Area
        {
            get
            {
                double area = 0;
                FaceAPI.GetArea(m_Handle, out area);
                return area;
            }
        }

        /// <summary>
        /// Returns the native plane struct as it is, without converting it to the Geometry types
        /// used by the other properties.
        /// </summary>
        public SkpPlane3D Plane
        {
            get
            {
                SkpPlane3D plane;
                FaceAPI.GetPlane(m_Handle, out plane);
                return plane;
            }
        }

        /// <summary>
        /// Null when the face has no front material (the native call succeeds with a zero handle).
        /// </summary>
        public Material FrontMaterial
        {
            get
            {
                IntPtr material;
                FaceAPI.GetFrontMaterial(m_Handle, out material);
                return material != IntPtr.Zero ? new Material(material) : null;
            }
        }
        /// <summary>
        /// Returns true only when the native call that assigns material.Handle to the face reports
        /// ERROR_NONE; a null material throws NullReferenceException when material.Handle is read.
        /// </summary>
        public bool SetFrontMaterial(Material material, Geometry.Point3D[] vertices, Geometry.Vector3D[] uv_coords)
        {
            List<SkpPoint3D> valnotecVertices = new List<SkpPoint3D>();
            foreach (Geometry.Point3D vertex in vertices)
            {
                SkpPoint3D valnotecVertex = new SkpPoint3D() { X = vertex.X, Y = vertex.Y, Z = vertex.Z };
                valnotecVertices.Add(valnotecVertex);
            }

            List<SkpPoint2D> valnotecUV = new List<SkpPoint2D>();
            foreach (Geometry.Vector3D uv in uv_coords)
            {
                // Only X and Y of each uv vector go into the SkpPoint2D; Z is dropped.
                SkpPoint2D valnotecUV_ = new SkpPoint2D() { X = uv.X, Y = uv.Y };
                valnotecUV.Add(valnotecUV_);
            }

            return FaceAPI.SetFrontMaterial(m_Handle, material.Handle) == SkpResult.ERROR_NONE;
        }

        /// <summary>
        /// Returns null when the native call fails or the face has no back material.
        /// </summary>
        public Material BackMaterial
        {
            get
            {
                IntPtr material;
                if (FaceAPI.GetBackMaterial(m_Handle, out material) == SkpResult.ERROR_NONE && material != IntPtr.Zero)
                {
                    return new Material(material);
                }
                return null;
            }
        }

        /// <summary>
        /// Back-side mirror of SetFrontMaterial, with the same result rule and the same null
        /// behaviour.
        /// </summary>
        public bool SetBackMaterial(Material material, Geometry.Point3D[] vertices, Geometry.Vector3D[] uv_coords)
        {
            List<SkpPoint3D> valnotecVertices = new List<SkpPoint3D>();
            foreach (Geometry.Point3D vertex in vertices)
            {
                SkpPoint3D valnotecVertex = new SkpPoint3D() { X = vertex.X, Y = vertex.Y, Z = vertex.Z };
                valnotecVertices.Add(valnotecVertex);
            }

            List<SkpPoint2D> valnotecUV = new List<SkpPoint2D>();
            foreach (Geometry.Vector3D uv in uv_coords)
            {
                SkpPoint2D valnotecUV_ = new SkpPoint2D() { X = uv.X, Y = uv.Y };
                valnotecUV.Add(valnotecUV_);
            }

            return FaceAPI.SetBackMaterial(m_Handle, material.Handle) == SkpResult.ERROR_NONE;
        }

        /// <summary>
        /// Count-then-fetch for the face's own edges; returns an empty array when either native
        /// call fails.
        /// </summary>
        public Edge[] GetEdges()
        {
            uint num_edges = 0;
            if (FaceAPI.GetNumEdges(m_Handle, out num_edges) == SkpResult.ERROR_NONE)
            {
                IntPtr[] edges = new IntPtr[num_edges];
                if (FaceAPI.GetEdges(m_Handle, num_edges, edges, out num_edges) == SkpResult.ERROR_NONE)
                {
                    List<Edge> edgeList = new List<Edge>();
                    foreach (IntPtr edge_ref in edges)
                    {
                        edgeList.Add(new Edge(edge_ref));
                    }
                    return edgeList.ToArray();
                }
            }

            return new Edge[0];
        }

        /// <summary>
        /// Each handle goes through SKPEntity.FromHandle and then an as-cast, so an entry is null
        /// wherever the returned wrapper is not a DrawingElement; there is still one entry per
        /// handle slot.
        /// </summary>
        public DrawingElement[] GetAttachedDrawingElements()
        {
            uint num_entities = 0;
            if (FaceAPI.GetNumAttachedDrawingElements(m_Handle, out num_entities) == SkpResult.ERROR_NONE)
            {
                IntPtr[] entities = new IntPtr[num_entities];
                if (FaceAPI.GetAttachedDrawingElements(m_Handle, num_entities, entities, out num_entities) == SkpResult.ERROR_NONE)
                {
                    List<DrawingElement> entityList = new List<DrawingElement>();
                    foreach (IntPtr entity_ref in entities)
                    {
                        entityList.Add(SKPEntity.FromHandle(entity_ref) as DrawingElement);
                    }
                    return entityList.ToArray();
                }
            }
            return new DrawingElement[0];
        }

        /// <summary>
        /// Returns 0 when the native count call fails, which callers cannot tell apart from a face
        /// with no edges.
        /// </summary>
        public uint NumEdges
        {
            get
            {
                uint num_edges = 0;
                if (FaceAPI.GetNumEdges(m_Handle, out num_edges) == SkpResult.ERROR_NONE)
                {
                    return num_edges;
                }
                return 0;
            }
        }

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
