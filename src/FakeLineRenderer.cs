/*
 * Keeps the line's points, end widths and end colours, and LateUpdate rebuilds the whole mesh from
 * them every frame so the quads follow the camera. SetVertexCount sizes the point list;
 * SetPosition can then set any index below that count. Vertices are worked out in world space and
 * stored local to this object, because the mesh is drawn with this object's transform.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A line drawn as a strip of quads in a mesh, with LineRenderer's calls: the points, the widths
/// and colours at the start and end, and the material. The quads turn to face the camera each
/// frame. Points are world positions with useWorldSpace, else positions local to this object.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class FakeLineRenderer : MonoBehaviour
{
    public bool useWorldSpace = true;

    private readonly List<Vector3> _positions = new List<Vector3>();
    private float _startWidth = 1f;
    private float _endWidth = 1f;
    private Color _startColor = Color.white;
    private Color _endColor = Color.white;
    private Mesh _mesh;

    public Material material
    {
        get { return _Renderer().material; }
        set { _Renderer().sharedMaterial = value; }
    }

    /// <summary>
    /// Growing pads the list with zero vectors, and shrinking drops points from the end.
    /// </summary>
    public void SetVertexCount(int count)
    {
        while (_positions.Count < count)
        {
            _positions.Add(Vector3.zero);
        }
        if (_positions.Count > count)
        {
            _positions.RemoveRange(count, _positions.Count - count);
        }
    }

    public void SetPosition(int index, Vector3 position)
    {
        _positions[index] = position;
    }

    public void SetWidth(float start, float end)
    {
        _startWidth = start;
        _endWidth = end;
    }

    public void SetColors(Color start, Color end)
    {
        _startColor = start;
        _endColor = end;
    }

    private static Color _Mix(Color a, Color b, float t)
    {
        return new Color(Mathf.Lerp(a.r, b.r, t), Mathf.Lerp(a.g, b.g, t), Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));
    }

    /// <summary>
    /// Gives a renderer without a material an Unlit/Color one, so the line always has something to
    /// draw with.
    /// </summary>
    private MeshRenderer _Renderer()
    {
        MeshRenderer oRenderer = GetComponent<MeshRenderer>();
        if (oRenderer.sharedMaterial == null)
        {
            oRenderer.sharedMaterial = new Material(Shader.Find("Unlit/Color"));
        }
        return oRenderer;
    }

    void LateUpdate()
    {
        _BuildMesh();
    }

    /// <summary>
    /// One quad per segment, as wide as the width at its ends, across the segment and the view
    /// direction.
    /// </summary>
    private void _BuildMesh()
    {
        if (_mesh == null)
        {
            _mesh = new Mesh();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }
        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var triangles = new List<int>();
        // With no main camera, the quads face the world origin.
        Vector3 eye = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        int count = _positions.Count;
        // With fewer than two points there is no segment, and the mesh ends up empty.
        for (int i = 0; i + 1 < count; i++)
        {
            Vector3 a = useWorldSpace ? _positions[i] : transform.TransformPoint(_positions[i]);
            Vector3 b = useWorldSpace ? _positions[i + 1] : transform.TransformPoint(_positions[i + 1]);
            // The quad's side runs across both the segment and the line of sight. When the camera
            // lies on the segment's line, this is zero and the quad has no width.
            Vector3 side = Vector3.Cross(b - a, eye - a).normalized;
            // The width and colour change with the point's index, not its distance along the line.
            // For example, with 3 points and widths 1 to 3, segment 0 runs from t 0 to 0.5, so
            // from width 1 to 2.
            float ta = (float)i / (count - 1);
            float tb = (float)(i + 1) / (count - 1);
            Vector3 wa = side * (Mathf.Lerp(_startWidth, _endWidth, ta) * 0.5f);
            Vector3 wb = side * (Mathf.Lerp(_startWidth, _endWidth, tb) * 0.5f);
            int first = vertices.Count;
            vertices.Add(transform.InverseTransformPoint(a - wa));
            vertices.Add(transform.InverseTransformPoint(a + wa));
            vertices.Add(transform.InverseTransformPoint(b + wb));
            vertices.Add(transform.InverseTransformPoint(b - wb));
            Color ca = _Mix(_startColor, _endColor, ta);
            Color cb = _Mix(_startColor, _endColor, tb);
            colors.Add(ca);
            colors.Add(ca);
            colors.Add(cb);
            colors.Add(cb);
            // The two triangles split the quad along its diagonal, from a - wa to b + wb.
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }
        // Clearing first keeps the old triangle indices from pointing past a shorter vertex list.
        _mesh.Clear();
        _mesh.SetVertices(vertices);
        _mesh.SetColors(colors);
        _mesh.triangles = triangles.ToArray();
        _mesh.RecalculateBounds();
    }
}
