/*
 * Static helpers for AR plane objects that share one static counter: each color request advances
 * it, ArePlanesDetected reads it, and callers reset it. ApplyPlaneColor tints a plane prefab's
 * material and particles with the next color in a fixed cycle. UpdateFadedEdgeMesh turns a
 * boundary polygon into a mesh with a transparent outer ring and an opaque inner ring.
 * AreVerticesListsEqual lets callers skip rebuilding when a boundary is unchanged.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;

public class MobilePlaneUtilities
{
    /// <summary>
    /// Number of colors handed out since the last reset; it only grows or returns to 0.
    /// </summary>
    static int s_PlaneCount = 0;

    static readonly Color[] k_PlaneColors = new Color[]
    {
            new Color(1.0f, 1.0f, 1.0f),
            new Color(0.956f, 0.262f, 0.211f),
            new Color(0.913f, 0.117f, 0.388f),
            new Color(0.611f, 0.152f, 0.654f),
            new Color(0.403f, 0.227f, 0.717f),
            new Color(0.247f, 0.317f, 0.709f),
            new Color(0.129f, 0.588f, 0.952f),
            new Color(0.011f, 0.662f, 0.956f),
            new Color(0f, 0.737f, 0.831f),
            new Color(0f, 0.588f, 0.533f),
            new Color(0.298f, 0.686f, 0.313f),
            new Color(0.545f, 0.764f, 0.290f),
            new Color(0.803f, 0.862f, 0.223f),
            new Color(1.0f, 0.921f, 0.231f),
            new Color(1.0f, 0.756f, 0.027f)
    };

    public static bool ArePlanesDetected
    {
        get
        {
            return s_PlaneCount > 0;
        }
    }

    public static void ResetPlanesDetected()
    {
        s_PlaneCount = 0;
    }

    public static Color GetNextPlaneColor()
    {
        // Post-increment with modulo cycles through the 15 colors: at count 16 this returns index
        // 1 and leaves the count at 17.
        return k_PlaneColors[(s_PlaneCount++) % k_PlaneColors.Length];
    }

    public static void ApplyPlaneColor(GameObject parent)
    {
        ApplyPlaneColor(parent, GetNextPlaneColor());
    }

    public static void ApplyPlaneColor(GameObject parent, Color gridColor)
    {
        var meshRenderer = parent.GetComponentInChildren<MeshRenderer>();

        if (meshRenderer != null)
        {
            // Reading material gives this renderer its own material instance, so each plane's
            // color and rotation stay separate.
            meshRenderer.material.SetColor("_GridColor", gridColor);

            // Choose random offset to prevent overlapping edges from appearing brighter.
            meshRenderer.material.SetFloat("_UvRotation", Random.Range(0.0f, 360.0f));

            // Particle start color is set only when a MeshRenderer was found.
            var particleSystem = parent.GetComponentInChildren<ParticleSystem>();
            if (particleSystem != null)
            {
                var main = particleSystem.main;
                main.startColor = new ParticleSystem.MinMaxGradient(gridColor);
            }
        }
    }

    /// <summary>
    /// Averages the vertices; an empty list returns the origin.
    /// </summary>
    static Vector3 GetPlaneCenter(List<Vector3> boundaryEdges)
    {
        if (boundaryEdges.Count == 0)
        {
            // Skip if we do not have the polygon data.
            return Vector3.zero;
        }

        Vector3 center = boundaryEdges[0];
        for (int i = 1; i < boundaryEdges.Count; ++i)
        {
            center += boundaryEdges[i];
        }
        return center * (1.0f/ boundaryEdges.Count);
    }

    /// <summary>
    /// Appends an inner ring to boundaryEdges, growing the caller's list from n to 2n vertices;
    /// outer vertices are clear and inner ones white, which fades the edge.
    /// </summary>
    public static void UpdateFadedEdgeMesh(Mesh mesh, List<Vector3> boundaryEdges)
    {
        // Create color for feathering
        Vector3 center = GetPlaneCenter(boundaryEdges);

        int numBoundaryVertices = boundaryEdges.Count;
        List<Color> colors = new List<Color>();
        for (int i = 0; i < numBoundaryVertices; ++i)
        {
            colors.Add(Color.clear);
        }

        // Set up initial positions for fully faded edge.
        for (int i = 0; i < numBoundaryVertices; ++i)
        {
            Vector3 loc = boundaryEdges[i];
            Vector3 norm = loc - center;
            // Inner vertices at least 1 unit from the center move 0.2 units inward, closer ones to
            // 80% of their distance: at distance 2 fade is 0.9 (1.8 from center), at 0.5 fade is
            // 0.8 (0.4).
            float fade = 1.0f - Mathf.Min((.2f / norm.magnitude), .2f);
            boundaryEdges.Add(fade * norm + center);
            colors.Add(Color.white);
        }

        // Generate triangles.
        List<int> triangles = new List<int>();

        // Center fan
        int centerOffset = 0;
        int boundsOffset = numBoundaryVertices;
        // Fans the inner ring from its first vertex into n-2 triangles; with fewer than 3 vertices
        // there is no fill.
        for (int i = 0; i < numBoundaryVertices - 2; i++)
        {
            triangles.Add(boundsOffset);
            triangles.Add(boundsOffset + (i + 1));
            triangles.Add(boundsOffset + (i + 2));
        }

        // Fade border
        for (int i = 0; i < numBoundaryVertices; i++)
        {
            // Each boundary edge gets two triangles joining outer i, i+1 to inner i, i+1, with
            // modulo closing the last edge; a square gives 2 fan plus 8 border triangles over 8
            // vertices.
            int curCenter = centerOffset + i;
            int nextCenter = centerOffset + ((i + 1) % numBoundaryVertices);

            int curBorder = boundsOffset + i;
            int nextBorder = boundsOffset + ((i + 1) % numBoundaryVertices);

            triangles.Add(curCenter);
            triangles.Add(nextCenter);
            triangles.Add(curBorder);

            triangles.Add(curBorder);
            triangles.Add(nextCenter);
            triangles.Add(nextBorder);
        }

        // Update the mesh.
        mesh.Clear();
        // Clearing first keeps old indices from pointing past the new vertex count; bounds are
        // recalculated so renderer and frustum tests see the new shape.
        mesh.SetVertices(boundaryEdges);
        mesh.SetIndices(triangles.ToArray(), MeshTopology.Triangles, 0);
        mesh.SetColors(colors);
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Compares in order using Unity's Vector3 inequality, which treats nearly equal vectors as
    /// equal; lists of different lengths are unequal at once.
    /// </summary>
    public static bool AreVerticesListsEqual(List<Vector3> firstList, List<Vector3> secondList)
    {
        if (firstList.Count != secondList.Count)
        {
            return false;
        }

        for (int i = 0; i < firstList.Count; i++) {
            if (firstList[i] != secondList[i]) {
                return false;
            }
        }

        return true;
    }
}
