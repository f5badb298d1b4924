// Stand-in for the BoundBoxes Unity asset's BoundBoxes_BoundBox (no Unity here): the box of an
// object's meshes in the space the object sits in (its parent's), worked out from the meshes under
// it. Enabling the component is what shows the box; nothing is drawn here.
using UnityEngine;

public class BoundBoxes_BoundBox : MonoBehaviour
{
    /// <summary>
    /// The box around every mesh under this object, in its parent's space (so a model root turned
    /// from z up still has its height along y).
    /// </summary>
    public Bounds Bound;

    void Awake()
    {
        RebuildBoundingBox();
    }

    public void RebuildBoundingBox()
    {
        BoundsIn(transform, transform.parent, out Bound);
    }

    /// <summary>
    /// The box around the meshes under the transform (itself included), in the transform's
    /// space; false when there is no mesh with vertices.
    /// </summary>
    public static bool calculateBoundsSimple(Transform root, out Bounds bounds)
    {
        return BoundsIn(root, root, out bounds);
    }

    /// <summary>The box around the meshes under root, in the space of the given transform (world space for none).</summary>
    static bool BoundsIn(Transform root, Transform space, out Bounds bounds)
    {
        bounds = new Bounds();
        bool found = false;
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
        {
            Mesh mesh = filter.sharedMesh;
            if (mesh == null || mesh.vertexCount == 0)
                continue;
            Bounds local = mesh.bounds;
            Vector3 min = local.min;
            Vector3 max = local.max;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 p = filter.transform.TransformPoint(corner);
                p = space == null ? p : space.InverseTransformPoint(p);
                if (!found)
                {
                    bounds = new Bounds(p, Vector3.zero);
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(p);
                }
            }
        }
        return found;
    }
}
