using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

public partial class PCEngine
{
    //! A hybrid tree to deal with the nesting path. a Quad tree breaks your neck since
    //! typically you're in a long hallway and you want to look at one end of it, but
    //! there's no way to evenly divide it into 8 bins at a time. KD tree helps you
    //! split unevenly, but splitting is slow. It's done one after the other, however an
    //! unwanted side effect is that it produces a huge amount of skewed boxes which are
    //! empty. A Hybrid approach offers the best of both : we chose either octtree or KD tree
    //! for splitting, based on the box and objects within it.
    class HybridTreeNode
    {
        public Bounds       bound;
        PointGroup          grp;            //group for leaf nodes
        HybridTreeNode      left;           //left for KD nodes, or half group for quad
        HybridTreeNode      right;          //right for KD nodes, or half group for quad
        OctTreeNode         _octree;        //for octtree nodes, we use the octtread structure

        int splitdim = -1;                  //dimension that we split in

        public static HybridTreeNode Build(Bounds bnd, List<PointGroup> grps)
        {
            HybridTreeNode ret = null;

            //check for empty groups
            if(grps.Count == 0)
                return ret;

            if(grps.Count == 1 && grps[0].PointCount <= MaxPoints)
            {
                //leaf node
                ret = new HybridTreeNode() { bound = bnd, grp = grps[0] };
                return ret;
            }

            //unsplittable group.
            if(grps.Count == 1 && grps[0].PointCount > MaxPoints)
            {
                //force the issue
                grps = grps[0].SplitGroup();
            }

            //find the dimension with max size and current box size
            Vector3 bndSize = bnd.size;
            // A box counts as even when its longest edge is under twice its shortest. Example: 10
            // by 6 by 6 goes to the oct tree, but 12 by 6 by 6 is halved along x.
            if(Mathf.Max(bndSize.x, bndSize.y, bndSize.z) < 2 * Mathf.Min(bndSize.x, bndSize.y, bndSize.z))
            {
                //not too skewed. split into 8 boxes
                ret = new HybridTreeNode() { bound = bnd };
                // The oct tree build does the grouping below, so the point count check here covers
                // only the halving branch.
                ret._octree = OctTreeNode.Build(bnd, grps);
            }
            else
            {
                //lopsided. split in equal halves

                //if the points in the current set of groups have a size equal to less
                //than threshold, just group em
                int numPts = 0;
                foreach(var grp in grps)
                    numPts += grp.PointCount;

                if(numPts <= PCEngine.MaxPoints)
                {
                    ret = new HybridTreeNode() { bound = bnd, grp = new PointGroup(grps) };
                    return ret;
                }

                //at this point we're guaranteed to
                //  have thresh pts,
                //  have atleast 2 raw point groups to insert, and
                //  have a skewed box

                ret = new HybridTreeNode() { bound = bnd };
                float max = -1;
                for(int i = 0 ; i < 3 ; ++i)
                {
                    if(bndSize[i] > max)
                    {
                        max = bndSize[i];
                        // Ties go to the lower axis because the test is strict.
                        ret.splitdim = i;
                    }
                }

                //ok, split the group in 2, in the dimension of max size
                bndSize[ret.splitdim] /= 2.0f;

                //split points into left and right identified by center in dimension of splitting
                List<PointGroup> grpLeft = new List<PointGroup>();
                List<PointGroup> grpRight = new List<PointGroup>();
                float center = bnd.center[ret.splitdim];

                foreach(var bin in grps)
                {
                    // Groups are sorted by their minimum on the split axis, so a group that
                    // crosses the centre goes left and can stick out past the left half's box.
                    if(bin.min[ret.splitdim] <= center)
                        grpLeft.Add(bin);
                    else
                        grpRight.Add(bin);
                }

                Vector3 offset = Vector3.zero;
                // Each half is centred a quarter of the parent's size from its centre on the split
                // axis.
                offset[ret.splitdim] = bndSize[ret.splitdim] / 2.0f;
                ret.left = Build(new Bounds(bnd.center - offset, bndSize), grpLeft);
                ret.right = Build(new Bounds(bnd.center + offset, bndSize), grpRight);
            }

            return ret;
        }

        //! Apply the action to all non empty bins
        public void ForEach(Action<PointGroup> act)
        {
            if(grp != null)
                act(grp);

            if(left != null)
                left.ForEach(act);

            if(right != null)
                right.ForEach(act);

            if(_octree != null)
                _octree.ForEach(act);
        }
    }
}
