using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
[RequireComponent(typeof(MeshFilter), typeof(Collider))]
public partial class SimpleMeshCollider : MonoBehaviour
{
    /// <summary>
    /// Cached on first use of sharedMesh.
    /// </summary>
    MeshFilter _mf;
    /// <summary>
    /// Index array paired with _lastVerts and _root; Raycast reads them under lock, so they must
    /// always come from the same mesh.
    /// </summary>
    int[] _lastTris;
    Vector3[] _lastVerts;
    bool _isBuilding = false;
    bool _needRebuild = false;
    /// <summary>
    /// Index array of the last build started; a mesh whose triangles match it is not rebuilt.
    /// </summary>
    int[] _lastIdx;

    public Mesh sharedMesh
    {
        get
        {
            // Unity's overloaded equality makes "this == null" true for a destroyed component, so
            // this returns null instead of throwing.
            if (this == null || gameObject == null)
                return null;

            if (_mf == null)
            {
                _mf = GetComponent<MeshFilter>();
            }
            return _mf.sharedMesh;
        }
        set
        {
            // Assigning does not change the MeshFilter; it only starts a tree build from the given
            // mesh.
            RebuildTree (value);
        }
    }

    public Bounds bounds
    {
        // Mesh-local bounds; this throws when there is no shared mesh.
        get { return sharedMesh.bounds; }
    }

    private void Awake()
    {
        // Raycast uses this collider as a coarse pre-test, so one must exist.
        if (GetComponent<Collider>() == null)
        {
            gameObject.AddComponent<BoxCollider>();
        }
    }

    void OnEnable()
    {
        // Repeated enables cost little: RebuildTree returns early when the triangle indices are
        // unchanged.
        RebuildTree(sharedMesh);
    }

    void OnDisable()
    {
    }

    /// <summary>
    /// Binary spatial tree over triangle numbers. Inner nodes keep only triangles that straddle
    /// their split plane; leaves keep sets below 25 triangles or forced ones.
    /// </summary>
    class KDNode
    {
        // Node definitions for the Kd tree.
        private int[] triangles;            // The indices of the triangles encapsulated by this node
        private Bounds totalBounds;         // The bounds of this node and all its children
        private Bounds triBounds;           // The bounds of the triangles encapsulated by this node, and not its children
        private KDNode left;                // Triangles on the left side of this node
        private KDNode right;               // Triangles on the right side of this node
        const float epsilon = 1e-20f;   // If the triangle is edge-hit, or the ray is parallel to the triangle, we don't want a hit result.
        /// <summary>
        /// Scratch values shared by every node and every collider, so TestIntersection must not run
        /// on two threads at once.
        /// </summary>
        static Vector3 edge1;
        static Vector3 edge2;
        static Vector3 tVec;
        static Vector3 pVec;
        static Vector3 qVec;
        static float det = 0.0f;
        static float invDet = 0.0f;
        static float u = 0.0f;
        static float v = 0.0f;

        public void DrawGizmos(Transform transform)
        {
            if (triangles != null && triangles.Length > 0)
            {
                Gizmos.DrawWireCube (triBounds.center, triBounds.size);
            }

            if (left != null)
                left.DrawGizmos (transform);

            if (right != null)
                right.DrawGizmos (transform);
        }

        // Simple raycast
        public bool Raycast (Vector3[] pts, int[] idx, Ray localRay, ref PRIROVEXRaycastHit hitInfo, int depth = 0)
        {
            float distance = float.MaxValue;
            Vector2 bary;
            bool result = false;

            // First, test the triangle hit.
            if (triangles != null && triangles.Length > 0)
            {
                // If the ray hits the bounding cube, has a closer hit than any we've seen so far, and
                // we actually make an intersection with the triangle (not just an edge or corner hit)

                int t;
                // hitInfo.distance carries the closest hit so far across the whole walk, so boxes
                // beyond it are skipped; Contains keeps boxes the ray starts inside.
                if ((triBounds.IntersectRay(localRay, out distance) && distance < hitInfo.distance)
                    || triBounds.Contains(localRay.origin))
                {
                    for (t = 0; t < triangles.Length; t++)
                    {
                        int i = triangles[t];
                        // distance >= 0 drops hits behind the ray origin.
                        if (TestIntersection(pts[idx[i * 3]], pts[idx[i * 3 + 1]], pts[idx[i * 3 + 2]], localRay, out distance, out bary)
                            && distance >= 0f && distance < hitInfo.distance)
                        {
                            hitInfo.distance = distance;
                            hitInfo.triangleIndex = i;
                            hitInfo.barycentricCoordinate = bary;
                            result = true;
                        }
                    }
                }
            }
            int nextDepth = (depth % 3);

            // Next, test the left and right bounding cubes, doing a raycast if necessary
            bool hitresult1 = false;
            bool hitresult2 = false;
            // Both children are visited; a hit in one does not end the search, because only a
            // closer hit may replace it.
            if (right != null)
            {
                if ((right.totalBounds.IntersectRay(localRay, out distance) && distance < hitInfo.distance)
                    || right.totalBounds.Contains(localRay.origin))
                {
                    hitresult1 = right.Raycast(pts, idx, localRay, ref hitInfo, nextDepth + 1);
                }
            }

            if (left != null)
            {
                if ((left.totalBounds.IntersectRay(localRay, out distance) && distance < hitInfo.distance)
                    || left.totalBounds.Contains(localRay.origin))
                {
                    hitresult2 = left.Raycast(pts, idx, localRay, ref hitInfo, nextDepth + 1);
                }
            }

            return (result || hitresult1 || hitresult2);
        }

        // Trumbore triangle intersection algorithm
        public static bool TestIntersection(Vector3 pt0, Vector3 pt1, Vector3 pt2, Ray ray, out float dist, out Vector2 baryCoord)
        {
            baryCoord = new Vector2();
            dist = Mathf.Infinity;

            // Moller-Trumbore without the early division: u, v and dist stay scaled by det until a
            // hit is confirmed.
            edge1 = pt1 - pt0;
            edge2 = pt2 - pt0;

            pVec = Vector3.Cross(ray.direction, edge2);

            det = Vector3.Dot(edge1, pVec);
            // Negative determinants fail this test as well as near-zero ones, so a triangle whose
            // winding faces away from the ray never reports a hit.
            if (det < epsilon)
                return false;

            tVec = ray.origin - pt0;
            u = Vector3.Dot(tVec, pVec);
            // u is still scaled by det, so the 0..1 range check becomes 0..det. Example: det 2, u
            // 1.5 gives u/det 0.75, inside.
            if (u < 0.0f || u > det)
                return false;

            qVec = Vector3.Cross(tVec, edge1);
            v = Vector3.Dot(ray.direction, qVec);
            // u + v > det means the point lies beyond the third edge.
            if (v < 0.0f || u + v > det)
                return false;
            
            // localRay.direction is normalized, so after scaling this is a distance in mesh-local
            // units.
            dist = Vector3.Dot(edge2, qVec);

            invDet = 1.0f / det;
            dist *= invDet;
            baryCoord.x = u * invDet;
            baryCoord.y = v * invDet;
            return true;
        }

        // Compute the bounds of the triangle collider,
        // that's any triangle that is handled by this node
        public static void ComputeBounds(Vector3[] pts, int[] idx, int[] triangles, ref Bounds bounds)
        {
            // An empty list leaves bounds unchanged.
            if (triangles.Length == 0)
                return;

            // Seeded from a real vertex, because encapsulating into a default Bounds would always
            // include the local origin.
            bounds.SetMinMax(pts[idx[3*triangles[0]]], pts[idx[3*triangles[0]]]);
            bounds.Encapsulate(pts[idx[3*triangles[0] + 1]]);
            bounds.Encapsulate(pts[idx[3*triangles[0] + 2]]);
            for (int i = 1; i < triangles.Length; i++)
            {
                bounds.Encapsulate(pts[idx[3*triangles[i]]]);
                bounds.Encapsulate(pts[idx[3*triangles[i] + 1]]);
                bounds.Encapsulate(pts[idx[3*triangles[i] + 2]]);
            }
            // Grows the size by 0.001 on each axis, so a flat triangle set still gets a box with
            // some thickness.
            bounds.Expand(0.001f);
        }

        /// <summary>
        /// force turns this node into a leaf whatever its size; the caller sets it when a split put
        /// every triangle on one side.
        /// </summary>
        public static KDNode Build(Vector3[] pts, int[] idx, List<int> triangles, Bounds currBounds, int depth = 0, bool force = false)
        {
            // Build provides one key functionality:
            // It takes in an unstructured mesh and restructures it so that collision detection and hit logic is O(log n)

            // The way this function works, it will either split into left and right chunks,
            // or it will terminate at a leaf of the KD tree, where there are fewer than 25 triangles in the current sub-mesh

            if (triangles.Count == 0)
                return null;

            KDNode root = new KDNode();

            // 25 is actually a variable number, should be able to manipulate it to see if it affects performance
            if (triangles.Count < 25 || force)
            {
                root.triangles = triangles.ToArray();
                ComputeBounds (pts, idx, root.triangles, ref root.triBounds);
                root.totalBounds = root.triBounds;
            }
            else
            {
                // An inner node's box is the box handed down by its parent, which covers its
                // straddling triangles and both children.
                root.totalBounds = currBounds;

                // Find the axis (0,1,2 | x,y,z) along which we have the largest extent bias.
                // We do this to have the greatest possible differentiation when looking at the triangles in the space.
                float largestExtent = 0;
                // Longest axis wins; on ties the lower axis is kept, and if all extents are zero
                // the split is along x.
                int axis = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (currBounds.extents[i] > largestExtent)
                    {
                        largestExtent = currBounds.extents[i];
                        axis = i;
                    }
                }
                
                // Cutoff is the center of the triangle list in the bounds, divided into left and right (top and bottom)
                int cutoff = triangles.Count / 2;

                // Where we have entire bounds, find the middle of the axis so that we can classify
                // a triangle as completely to the left or right of the current node
                float mid = (currBounds.max[axis] + currBounds.min[axis]) / 2.0f;
                
                // cutoff only presizes the lists. The split is the spatial midpoint, not the
                // median triangle. Example: 100 triangles give capacities 50, 100 and 100.
                List<int> bothside = new List<int>(cutoff);
                List<int> left = new List<int>(cutoff*2);
                List<int> right = new List<int>(cutoff*2);
                Bounds leftBounds = new Bounds();
                Bounds rightBounds = new Bounds();
                Bounds bothsideBounds = new Bounds();
                bool boundsAddedLeft = false;
                bool boundsAddedRight = false;
                bool boundsAddedBoth = false;

                // For all the triangles, select the ones that are to the left, or to the right
                // A triangle is only to one side if all other points are on the same side of the axis-split
                foreach (int i in triangles)
                {
                    // Both side tests are strict, so a triangle with any vertex exactly at mid
                    // stays in this node.
                    Vector3 pt0 = pts [idx [i * 3]];
                    Vector3 pt1 = pts [idx [i * 3 + 1]];
                    Vector3 pt2 = pts [idx [i * 3 + 2]];

                    // Add triangle to the right side if it's on the right side
                    if (pt0[axis] > mid && pt1[axis] > mid && pt2[axis] > mid)
                    {
                        if (!boundsAddedRight)
                        {
                            // Seeded from the first vertex for the same reason as in
                            // ComputeBounds.
                            rightBounds.SetMinMax(pt0, pt0);
                            boundsAddedRight = true;
                        }

                        rightBounds.Encapsulate (pt0);
                        rightBounds.Encapsulate (pt1);
                        rightBounds.Encapsulate (pt2);
                        right.Add (i);

                    }

                    // Add triangle to the left side if it's on the left side
                    else if (pt0[axis] < mid && pt1[axis] < mid && pt2[axis] < mid)
                    {
                        if (!boundsAddedLeft)
                        {
                            leftBounds.SetMinMax(pt0, pt0);
                            boundsAddedLeft = true;
                        }

                        leftBounds.Encapsulate (pt0);
                        leftBounds.Encapsulate (pt1);
                        leftBounds.Encapsulate (pt2);
                        left.Add (i);
                    }

                    // Add triangle to the central collection of triangles that are on both sides of the bound
                    else
                    {
                        if (!boundsAddedBoth)
                        {
                            bothsideBounds.SetMinMax(pt0, pt0);
                            boundsAddedBoth = true;
                        }

                        bothsideBounds.Encapsulate (pt0);
                        bothsideBounds.Encapsulate (pt1);
                        bothsideBounds.Encapsulate (pt2);
                        bothside.Add (i);
                    }
                }
                
                // Expand all the bounds just a bit so that there can't be a divide by zero
                leftBounds.Expand (0.001f);
                rightBounds.Expand (0.001f);
                bothsideBounds.Expand (0.001f);

                // Update the children (which partition in space the left and right triangle sets cover)
                root.left = Build(pts, idx, left, leftBounds, axis + 1, left.Count == triangles.Count);
                // Child boxes are the tight boxes of each side's triangles and need not reach mid.
                // A side that received every triangle is forced to be a leaf.
                root.right = Build(pts, idx, right, rightBounds, axis + 1, right.Count == triangles.Count);

                // If there are triangles that span both halves of the space, put them in the
                // node's actual collider.
                if (bothside.Count > 0)
                {
                    // With no straddling triangles, triangles stays null and the node only routes
                    // the ray to its children.
                    root.triangles = bothside.ToArray();
                    root.triBounds = bothsideBounds;
                }
            }
            return root;
        }
    }

    private class OctNode
    {
        private Bounds bound;
        private Bounds triBounds;
        private int[] triangles;
        private OctNode[] children;
        public const float sqrMagTol = 0.0001f;

        public bool Raycast(Vector3[] pts, int[] idx, Ray localRay, ref PRIROVEXRaycastHit hitInfo)
        {
            float distance = float.MaxValue;
            Vector2 bary;
            bool result = false;

            // First, test the triangle hit.
            if (triangles != null && triangles.Length > 0)
            {
                // If the ray hits the bounding cube, has a closer hit than any we've seen so far, and
                // we actually make an intersection with the triangle (not just an edge or corner hit)
                int t;
                if ((triBounds.IntersectRay(localRay, out distance) && distance < hitInfo.distance)
                    || triBounds.Contains(localRay.origin))
                {
                    for (t = 0; t < triangles.Length; t++)
                    {
                        int i = triangles[t];
                        if (KDNode.TestIntersection(pts[idx[i * 3]], pts[idx[i * 3 + 1]], pts[idx[i * 3 + 2]], localRay, out distance, out bary)
                            && distance >= 0f
                            && distance < hitInfo.distance)
                        {
                            hitInfo.distance = distance;
                            hitInfo.triangleIndex = i;
                            hitInfo.barycentricCoordinate = bary;
                            result = true;
                        }
                    }
                }
            }

            bool hitResults = false;    // The above returns true if there's a hit on this node, this returns if the hit happened on this or any child
            if (children != null)
            {
                // children is either null or holds exactly eight slots, some of which may be null.
                for (int i = 0; i < 8; i++)
                {
                    var node = children[i];
                    if (node != null)
                    {
                        if ((node.bound.IntersectRay(localRay, out distance) && distance < hitInfo.distance)
                            || node.bound.Contains(localRay.origin))
                        {
                            var hit = node.Raycast(pts, idx, localRay, ref hitInfo);
                            hitResults |= hit;
                        }
                    }
                }
            }
            return result || hitResults;
        }

        public static OctNode Build(Vector3[] pts, int[] idx, List<int> triangles, Bounds currBounds, bool force = false)
        {
            // Build provides one key functionality:
            // It takes in an unstructured mesh and restructures it so that collision detection and hit logic is O(log n)

            // The way this function works, it will either split into eight child chunks,
            // or it will terminate at a leaf of the octree, where there are fewer than 5 triangles in the current sub-mesh

            if (triangles.Count == 0)
                return null;

            OctNode root;

            root = new OctNode ();
            root.bound = currBounds;

            Bounds bounds = new Bounds();
            // Stops at fewer than 5 triangles or a box whose diagonal is under 0.01 (squared
            // 0.0001).
            if (triangles.Count < 5 || currBounds.size.sqrMagnitude < sqrMagTol)
            {
                root.triangles = triangles.ToArray();
                KDNode.ComputeBounds (pts, idx, root.triangles, ref bounds);
                root.triBounds = bounds;
            }
            else
            {
                bool built = false;
                foreach (int i in triangles)
                {
                    Vector3 pt0 = pts [idx [i * 3]];
                    Vector3 pt1 = pts [idx [i * 3 + 1]];
                    Vector3 pt2 = pts [idx [i * 3 + 2]];

                    if (!built)
                    {
                        bounds.SetMinMax(pt0, pt0);
                        built = true;
                    }

                    bounds.Encapsulate (pt0);
                    bounds.Encapsulate (pt1);
                    bounds.Encapsulate (pt2);
                }
                bounds.Expand(0.001f);
                // The node box is replaced by the tight box of its triangles, padded by 0.001.
                root.bound = bounds;

                // All triangles fall within a tiny box; splitting further cannot separate them.
                if (bounds.size.sqrMagnitude < sqrMagTol)
                {
                    root.triangles = triangles.ToArray();
                    root.triBounds = bounds;
                    return root;
                }

                root.children = new OctNode[8];

                // Compute the bounds for each child
                Vector3 size = bounds.size / 2;
                // Each child box is half the parent size, centered a quarter size from the parent
                // center. Example: a size-4 box at the origin gives size-2 children centered at
                // plus or minus 1.
                Vector3 quarterSize = size / 2;
                Vector3 originalCenter = bounds.center;

                Bounds[] childrenBound = new Bounds[8];

                childrenBound [0] = new Bounds (new Vector3 (originalCenter.x + quarterSize.x, originalCenter.y + quarterSize.y, originalCenter.z + quarterSize.z), size);  // (1,1,1)
                childrenBound [1] = new Bounds (new Vector3 (originalCenter.x + quarterSize.x, originalCenter.y + quarterSize.y, originalCenter.z - quarterSize.z), size);  // (1,1,0)
                childrenBound [2] = new Bounds (new Vector3 (originalCenter.x + quarterSize.x, originalCenter.y - quarterSize.y, originalCenter.z + quarterSize.z), size);  // (1,0,1)
                childrenBound [3] = new Bounds (new Vector3 (originalCenter.x + quarterSize.x, originalCenter.y - quarterSize.y, originalCenter.z - quarterSize.z), size);    // (1,0,0)
                childrenBound [4] = new Bounds (new Vector3 (originalCenter.x - quarterSize.x, originalCenter.y + quarterSize.y, originalCenter.z + quarterSize.z), size);  // (0,1,1)
                childrenBound [5] = new Bounds (new Vector3 (originalCenter.x - quarterSize.x, originalCenter.y + quarterSize.y, originalCenter.z - quarterSize.z), size);        // (0,1,0)
                childrenBound [6] = new Bounds (new Vector3 (originalCenter.x - quarterSize.x, originalCenter.y - quarterSize.y, originalCenter.z + quarterSize.z), size);        // (0,0,1)
                childrenBound [7] = new Bounds (new Vector3 (originalCenter.x - quarterSize.x, originalCenter.y - quarterSize.y, originalCenter.z - quarterSize.z), size);              // (0,0,0)

                List<int> childCollection = new List<int> (triangles.Count);

                // For each child, check to see if all three points are within the new bounds
                // if so, remove from the tri collection for this node, add to the new child node
                for (int c = 0; c < 8; c++)
                {
                    childCollection.Clear ();
                    for (int t = 0; t < triangles.Count; t++)
                    {
                        int th = triangles [t];
                        // -1 marks a triangle already claimed by an earlier child. This writes
                        // into the caller's list.
                        if (th < 0)
                            continue;

                        Vector3 pt0 = pts[idx[th*3]];
                        Vector3 pt1 = pts[idx[th*3 + 1]];
                        Vector3 pt2 = pts[idx[th*3 + 2]];
                        // All three vertices must fall within the child box; a triangle that
                        // crosses child boxes stays in this node.
                        if (childrenBound [c].Contains (pt0) &&
                            childrenBound [c].Contains (pt1) &&
                            childrenBound [c].Contains (pt2))
                        {
                            childCollection.Add (th);
                            triangles [t] = -1;
                        }
                    }
                    // An empty collection yields a null child.
                    root.children [c] = Build (pts, idx, childCollection, childrenBound [c]);
                }

                // The following makes sure to maintain triangles that were not set to -1,
                // and thus remained unassigned to all the other triangles.
                int[] finalTris = triangles.Where (t => t >= 0).ToArray ();
                // Only triangles no child claimed remain here.
                if (finalTris.Length > 0)
                {
                    root.triangles = finalTris;
                    KDNode.ComputeBounds (pts, idx, finalTris, ref bounds);
                    root.triBounds = bounds;
                }

            }
            return root;
        }
    }

    private KDNode _root;
    void OnDrawGizmosSelected()
    {
        if (_root != null)
        {
            Gizmos.color = new Color (1f, 1f, 0f, 0.75f);
            Matrix4x4 backup = Gizmos.matrix;
            // The tree is in mesh-local space, so local-to-world is applied to the gizmos and the
            // previous matrix is restored.
            Gizmos.matrix *= transform.localToWorldMatrix;
            _root.DrawGizmos (transform);
            Gizmos.matrix = backup;
        }
    }

    /// <summary>
    /// maxDistance is in world units. Returns false until the first background build has set _root.
    /// </summary>
    public bool Raycast(Ray ray, out PRIROVEXRaycastHit hitInfo, float maxDistance)
    {
        hitInfo = new PRIROVEXRaycastHit();
        Collider cld = GetComponent<Collider> ();
        Mesh mesh = sharedMesh;
        if (_root == null || mesh == null)
            return false;

        // If the bounds of the collider don't contain the ray, at least for 1 unit
        // then there's no way we could ever make a clean hit.
        RaycastHit colliderHit;
        // Coarse rejection: the collider must be hit within maxDistance, or the ray must start
        // inside its bounds.
        if (!cld.Raycast (ray, out colliderHit, maxDistance) && !cld.bounds.Contains (ray.origin))
        {
            return false;
        }

        // We have to convert the ray into our local space.
        Vector3 localSource = transform.InverseTransformPoint(ray.origin);
        // The direction goes through a second transformed point, so scale and rotation both apply;
        // it is renormalized below.
        Vector3 localDest = transform.InverseTransformPoint(ray.GetPoint(1));
        Ray localRay = new Ray(localSource, (localDest - localSource).normalized);
        // The far end is transformed too, so scale carries into the limit: with uniform scale 2, a
        // world limit of 10 becomes 5 locally. float.MaxValue and infinity are passed through as
        // float.MaxValue instead of being pushed through GetPoint.
        float maxDist = maxDistance < float.MaxValue ? Vector3.Distance(transform.InverseTransformPoint(ray.GetPoint(maxDistance)), localRay.origin) : float.MaxValue;
        // Seeds the closest-hit-so-far distance that the tree walk prunes against.
        hitInfo.distance = maxDist;

        // Cache off some data, because we could get a race condition if we access
        // the tree while it's recomputing.
        int[] tris = null;
        Vector3[] verts = null;
        KDNode root = null;
        // The tree, indices and vertices are copied together so a finished rebuild cannot mix
        // them from two meshes.
        lock (this)
        {
            tris = _lastTris;
            verts = _lastVerts;
            root = _root;
        }
        bool hit = root.Raycast(verts, tris, localRay, ref hitInfo);
        
        if (hit)
        {
            hitInfo.simpleMeshCollider = this;
            hitInfo.transform = transform;

            // Convert the ray bary hit back into world space and encode it,
            // plus the distance to the hit.
            hitInfo.point = transform.TransformPoint(localRay.GetPoint(hitInfo.distance));
            hitInfo.distance = Vector3.Distance(hitInfo.point, ray.origin);

            // Calculate the normal of the hit triangle.
            // See http://mathworld.wolfram.com/Triangle.html, formulas 15 and 16 for more information.
            Vector3 a, b, c;
            a = verts[tris[hitInfo.triangleIndex*3]];
            b = verts[tris[hitInfo.triangleIndex*3 + 1]];
            c = verts[tris[hitInfo.triangleIndex*3 + 2]];

            // (c-b) x (a-b) points the same way as (b-a) x (c-a), the normal for winding a, b, c.
            // Normalizing the edges first only changes its length.
            Vector3 line1 = c - b;
            Vector3 line2 = a - b;
            Vector3 normal = Vector3.Cross(line1.normalized, line2.normalized).normalized;

            // A normal goes to world space by the inverse transpose, so it stays square to the face
            // under a non-uniform scale.
            hitInfo.normal = transform.worldToLocalMatrix.transpose.MultiplyVector(normal).normalized;
        }

        return hit;

    }

    private void RebuildTree(Mesh m)
    {
        if (m == null)
            return;

        // Only one build runs at a time. A request made meanwhile sets a flag, and BuildComplete
        // then rebuilds from the current sharedMesh, not from this m.
        if (_isBuilding)
        {
            _needRebuild = true;
            return;
        }
            
        _needRebuild = false;

        int[] idx = m.triangles;
        // Skipped when the triangle indices match the last build, even if the vertices have moved.
        if (_lastIdx != null && ArrayHelper.ContentsEqual (_lastIdx, idx))
        {
            return;
        }

        // Mesh data is read here on the main thread; the background task only uses these arrays.
        Vector3[] verts = m.vertices;
        Bounds bounds = m.bounds;
        _lastIdx = idx;

        _isBuilding = true;
        TaskPool.AddTask (() =>
        {
            // Triangle i uses indices idx[3i] to idx[3i+2]. Example: 300 indices give triangles 0
            // to 99.
            List<int> allTris = new List<int>(idx.Length / 3);
            int l = idx.Length / 3;
            for (int i = 0; i < l; i++)
            {
                allTris.Add (i);
            }

            KDNode root = KDNode.Build(verts, idx, allTris, bounds);
            // The tree, vertices and indices are swapped together under the same lock that Raycast
            // reads them under.
            lock (this)
            {
                _root = root;
                _lastTris = idx;
                _lastVerts = verts;
            }

            // BuildComplete is sent to the main thread, where _isBuilding and any follow-up
            // rebuild are handled.
            UnitySingleton<UiDispatcher>.Instance ().Dispatch (BuildComplete);
        });
    }

    void BuildComplete()
    {
        _isBuilding = false;
        if (_needRebuild)
        {
            RebuildTree (sharedMesh);
        }
    }
}
