using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Snaps a ray hit on a mesh or a box to the corners and edges of the struck face, so a cursor
/// (measuring, anchoring) lands exactly on a model's corner or edge.
/// </summary>
public static class SnapUtils
{
    /// <summary>
    /// What a hit may snap to. Point: a corner of the struck face. Edge: an edge of it (the
    /// outline of a flat face, not the seams between its coplanar triangles). DiagLine also takes
    /// those seams (a quad's diagonal). CornerLine is corners and edges.
    /// </summary>
    [Flags]
    public enum SnapMode
    {
        None = 0,
        Point = 1,
        Edge = 2,
        DiagLine = Point | Edge | 4,
        CornerLine = Point | Edge
    }

    /// <summary>
    /// A corner or edge snaps when it is nearer the hit than this share of the hit's distance
    /// from the viewer (about two degrees of view).
    /// </summary>
    public const float SnapAngle = 0.035f;

    /// <summary>
    /// Two triangles sharing an edge count as one flat face when their normals are this close.
    /// </summary>
    private const float CoplanarDot = 0.9995f;

    /// <summary>
    /// The hit moved onto the nearest allowed corner, else the nearest allowed edge, when one is
    /// near enough. snapped tells which (None when the hit is returned as it was); for a corner
    /// p1 and p2 are the corner, for an edge they are its two ends (world space). A null hit, a
    /// hit on something with no faces, or None gives back the hit unchanged.
    /// </summary>
    public static PRIROVEXRaycastHit? SnapRaycast(PRIROVEXRaycastHit? hitInfo, SnapMode mode, out SnapMode snapped, out Vector3 p1, out Vector3 p2)
    {
        snapped = SnapMode.None;
        p1 = p2 = Vector3.zero;
        if (hitInfo == null || mode == SnapMode.None)
        {
            return hitInfo;
        }
        PRIROVEXRaycastHit hit = hitInfo.Value;
        List<Vector3[]> edges = _FaceEdges(hit, (mode & (SnapMode)4) != 0);
        if (edges == null || edges.Count == 0)
        {
            return hitInfo;
        }
        float snapDistance = Mathf.Max(hit.distance, 0.1f) * SnapAngle;

        if ((mode & SnapMode.Point) != 0)
        {
            float best = snapDistance;
            foreach (Vector3[] edge in edges)
            {
                foreach (Vector3 corner in edge)
                {
                    float d = Vector3.Distance(corner, hit.point);
                    if (d <= best)
                    {
                        best = d;
                        p1 = p2 = corner;
                        snapped = SnapMode.Point;
                    }
                }
            }
            if (snapped == SnapMode.Point)
            {
                hit.point = p1;
                return hit;
            }
        }

        if ((mode & SnapMode.Edge) != 0)
        {
            float best = snapDistance;
            Vector3 bestPoint = hit.point;
            foreach (Vector3[] edge in edges)
            {
                Vector3 onEdge = _ClosestPointOnSegment(hit.point, edge[0], edge[1]);
                float d = Vector3.Distance(onEdge, hit.point);
                if (d <= best)
                {
                    best = d;
                    bestPoint = onEdge;
                    p1 = edge[0];
                    p2 = edge[1];
                    snapped = SnapMode.Edge;
                }
            }
            if (snapped == SnapMode.Edge)
            {
                hit.point = bestPoint;
                return hit;
            }
        }
        return hitInfo;
    }

    /// <summary>
    /// The hit moved onto the line through pos along dir (the point of the line nearest to it).
    /// </summary>
    public static PRIROVEXRaycastHit? SnapToPointAlongLine(PRIROVEXRaycastHit hit, Vector3 pos, Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-12f)
        {
            return hit;
        }
        Vector3 unit = dir.normalized;
        hit.point = pos + unit * Vector3.Dot(hit.point - pos, unit);
        return hit;
    }

    private static Vector3 _ClosestPointOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float len2 = ab.sqrMagnitude;
        if (len2 < 1e-12f)
        {
            return a;
        }
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        return a + ab * t;
    }

    /// <summary>
    /// The edges (pairs of world points) of the face the hit struck: for a box, the four edges of
    /// the box side; for a mesh, the struck triangle's edges, less those shared with a coplanar
    /// neighbour unless withSeams.
    /// </summary>
    private static List<Vector3[]> _FaceEdges(PRIROVEXRaycastHit hit, bool withSeams)
    {
        BoxCollider box = hit.collider as BoxCollider;
        if (box != null && hit.simpleMeshCollider == null)
        {
            return _BoxFaceEdges(box, hit.normal);
        }

        Mesh mesh = null;
        Transform meshTransform = null;
        if (hit.simpleMeshCollider != null)
        {
            mesh = hit.simpleMeshCollider.sharedMesh;
            meshTransform = hit.simpleMeshCollider.transform;
        }
        else if (hit.collider is MeshCollider)
        {
            mesh = ((MeshCollider)hit.collider).sharedMesh;
            meshTransform = hit.collider.transform;
        }
        if (mesh == null)
        {
            return null;
        }
        Vector3[] verts = mesh.vertices;
        int[] tris = mesh.triangles;
        int tri = hit.triangleIndex;
        if (tri < 0 || tri * 3 + 2 >= tris.Length)
        {
            return null;
        }

        Vector3 a = verts[tris[tri * 3]];
        Vector3 b = verts[tris[tri * 3 + 1]];
        Vector3 c = verts[tris[tri * 3 + 2]];
        Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
        var edges = new List<Vector3[]>();
        foreach (Vector3[] edge in new[] { new[] { a, b }, new[] { b, c }, new[] { c, a } })
        {
            if (withSeams || !_IsSeam(verts, tris, tri, edge[0], edge[1], normal))
            {
                edges.Add(new[] { meshTransform.TransformPoint(edge[0]), meshTransform.TransformPoint(edge[1]) });
            }
        }
        return edges;
    }

    /// <summary>
    /// Another triangle has the same edge and lies in the same plane.
    /// </summary>
    private static bool _IsSeam(Vector3[] verts, int[] tris, int tri, Vector3 e0, Vector3 e1, Vector3 normal)
    {
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            if (i == tri * 3)
            {
                continue;
            }
            Vector3 a = verts[tris[i]];
            Vector3 b = verts[tris[i + 1]];
            Vector3 c = verts[tris[i + 2]];
            int shared = 0;
            foreach (Vector3 v in new[] { a, b, c })
            {
                if (v == e0 || v == e1)
                {
                    shared++;
                }
            }
            if (shared >= 2 && Mathf.Abs(Vector3.Dot(Vector3.Cross(b - a, c - a).normalized, normal)) >= CoplanarDot)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The four edges of the side of the box that faces along the hit normal.
    /// </summary>
    private static List<Vector3[]> _BoxFaceEdges(BoxCollider box, Vector3 worldNormal)
    {
        Transform t = box.transform;
        Vector3 localNormal = t.InverseTransformDirection(worldNormal);
        int axis = 0;
        for (int i = 1; i < 3; i++)
        {
            if (Mathf.Abs(localNormal[i]) > Mathf.Abs(localNormal[axis]))
            {
                axis = i;
            }
        }
        Vector3 half = box.size * 0.5f;
        int u = (axis + 1) % 3;
        int v = (axis + 2) % 3;
        Vector3[] corners = new Vector3[4];
        float[] us = { -1f, 1f, 1f, -1f };
        float[] vs = { -1f, -1f, 1f, 1f };
        for (int k = 0; k < 4; k++)
        {
            Vector3 local = Vector3.zero;
            local[axis] = Mathf.Sign(localNormal[axis]) * half[axis];
            local[u] = us[k] * half[u];
            local[v] = vs[k] * half[v];
            corners[k] = t.TransformPoint(box.center + local);
        }
        var edges = new List<Vector3[]>();
        for (int k = 0; k < 4; k++)
        {
            edges.Add(new[] { corners[k], corners[(k + 1) % 4] });
        }
        return edges;
    }
}
