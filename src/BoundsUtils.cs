using UnityEngine;

//! \brief A set of utility functions for assisting with Bound objects.
public static class BoundsUtils
{
    //! \brief Takes the Min and Max points of the Bounds and converts them to a series of all 8 points of the rectangular prism shape it represents.
    public static Vector3[] GetBoundPts(this Bounds b)
    {
        // Order: bottom corners pt0..pt3, then pt5, pt6, pt4 (max), pt7 on top. Index 6 holds max,
        // not index 4.
        var pt0 = b.min;
        var pt4 = b.max;

        var pt1 = new Vector3(pt0.x, pt0.y, pt4.z);
        var pt2 = new Vector3(pt4.x, pt0.y, pt4.z);
        var pt3 = new Vector3(pt4.x, pt0.y, pt0.z);
        var pt5 = new Vector3(pt0.x, pt4.y, pt0.z);
        var pt6 = new Vector3(pt0.x, pt4.y, pt4.z);
        var pt7 = new Vector3(pt4.x, pt4.y, pt0.z);

        // Callers indexing corners depend on this order.
        return new[] { pt0, pt1, pt2, pt3, pt5, pt6, pt4, pt7 };
    }
}
