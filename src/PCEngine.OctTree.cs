using System;
using System.Collections.Generic;

using UnityEngine;

public partial class PCEngine
{
    //! We use this to efficiently traverse the tree based on the camera direction
    private class OctTreeNode
    {
        public Bounds       bound;
        PointGroup          grp;
        OctTreeNode[]       children;

        //! Build a node and children if it has more than MaxPoints points.
        //! we build this to implement faster distance queries, since an arbitrary grid
        //! offsets creates empty bounding boxes
        public static OctTreeNode Build(Bounds bnd, List<PointGroup> grps)
        {
            if(grps.Count == 0)
                return null;

            var ret = new OctTreeNode() { bound = bnd };

            // A single group within the limit becomes a leaf with no split.
            if(grps.Count == 1 && grps[0].PointCount <= MaxPoints)
            {
                //leaf node
                ret.grp = grps[0];
                ret.children = null;
                return ret;
            }

            if(grps.Count == 1 && grps[0].PointCount > MaxPoints)
            {
                //force the issue
                grps = grps[0].SplitGroup();
            }

            int numPts = 0;
            foreach(var grp in grps)
                numPts += grp.PointCount;

            var bounds = bnd;
            ret.bound = bounds;

            //if num pts < threshold, build
            if(numPts <= PCEngine.MaxPoints)
            {
                // Merging deletes the source groups' files, so only the merged group stays live.
                ret.grp = new PointGroup(grps);
                ret.children = null;
                return ret;
            }

            //at this point there are guaranteed to be 2 or more point groups to insert
            //create child bounding boxes
            ret.children = new OctTreeNode[8];

            // Each child is half the parent on every axis, and its centre sits a quarter of the
            // parent's size from the parent centre. Example: a 10-unit box gives 5-unit children
            // centred 2.5 from the middle.
            var bndHalf = bounds.size / 2.0f;       //size / 2 = bounding box extents
            var bndOffset = bndHalf / 2.0f;         //offset into each quadrant

            Vector3 c = bounds.center;
            Bounds[] cBounds = new Bounds[8];
            cBounds[0] = new Bounds(new Vector3(c.x + bndOffset.x, c.y + bndOffset.y, c.z + bndOffset.z), bndHalf);
            cBounds[1] = new Bounds(new Vector3(c.x + bndOffset.x, c.y + bndOffset.y, c.z - bndOffset.z), bndHalf);
            cBounds[2] = new Bounds(new Vector3(c.x + bndOffset.x, c.y - bndOffset.y, c.z + bndOffset.z), bndHalf);
            cBounds[3] = new Bounds(new Vector3(c.x + bndOffset.x, c.y - bndOffset.y, c.z - bndOffset.z), bndHalf);

            cBounds[4] = new Bounds(new Vector3(c.x - bndOffset.x, c.y + bndOffset.y, c.z + bndOffset.z), bndHalf);
            cBounds[5] = new Bounds(new Vector3(c.x - bndOffset.x, c.y + bndOffset.y, c.z - bndOffset.z), bndHalf);
            cBounds[6] = new Bounds(new Vector3(c.x - bndOffset.x, c.y - bndOffset.y, c.z + bndOffset.z), bndHalf);
            cBounds[7] = new Bounds(new Vector3(c.x - bndOffset.x, c.y - bndOffset.y, c.z - bndOffset.z), bndHalf);

            //intersect each group with child groups
            List<PointGroup>[] childGrps = new List<PointGroup>[8];
            for(int i = 0; i < 8; ++i)
                childGrps[i] = new List<PointGroup>();

            for(int i = 0 ; i < grps.Count ; ++i)
            {
                var grp = grps[i];
                if(grp == null)
                    continue;

                for(int octant = 0; octant < 8; ++octant)
                {
                    // Each group goes to the first octant that contains the centre of its bounds,
                    // even if it spans several. Octants are tested in index order.
                    if(cBounds[octant].Contains(grp.Bound.center))
                    {
                        childGrps[octant].Add(grp);
                        // The slot is nulled so the group is not placed a second time by the
                        // fallback below.
                        grps[i] = null;
                        break;
                    }
                }

                //a few fall in the gap between the boxes. uncommon, so put them
                //in an arbitrary child
                if(grps[i] != null)
                {
                    // The index modulo 8 chooses the child.
                    childGrps[i % 8].Add(grps[i]);
                    grps[i] = null;
                }
            }

            //and recurse
            for(int octant = 0; octant < 8; ++octant)
                ret.children[octant] = Build(cBounds[octant], childGrps[octant]);

            return ret;
        }

        //! Apply the action to all non empty bins
        public void ForEach(Action<PointGroup> act)
        {
            if(grp != null)
                act(grp);

            if(children != null)
                for(int i = 0 ; i < 8 ; ++i)
                    if(children[i] != null)
                        children[i].ForEach(act);
        }

        int[]   _traverseOrder = new int[] { 0,1,2,3,4,5,6,7 };

        //! On the basis of camera view matrix, we build a quick array of index offsets
        //! to traverse the tree based on riewing direction
        public static void BuildTraverseOrder(Vector3 cameraRay, int[] traverseOrder)
        {
            int xor = 0;
            // Each axis whose ray component is zero or less flips one index bit: x is 4, y is 2, z
            // is 1. This matches the order of the children built above.
            if(cameraRay.x <= 0) xor |= 4;
            if(cameraRay.y <= 0) xor |= 2;
            if(cameraRay.z <= 0) xor |= 1;

            for(int i = 0 ; i < 8; ++i)
                traverseOrder[i] = (i ^ xor);
        }
    }
}
