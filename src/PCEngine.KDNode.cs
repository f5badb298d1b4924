using System;
using System.Linq;

using UnityEngine;

public partial class PCEngine
{
    //! K-D tree leaf
    private class KDNode
    {
        PointGroup grp;

        KDNode left;
        KDNode right;

        public KDNode(PointData pt)
        {
            grp = new PointGroup(pt);
        }

        //! Recursively add a point to this node
        public void AddPoint(PointData pt, int depth = 0)
        {
            // A point inside this node's box joins its group. Otherwise the side is chosen by
            // comparing one axis against the box minimum, and the axis turns x, y, z with depth.
            if(grp.Contains(pt))
            {
                //belongs to this node
                grp.AddPoint(pt);
            }
            else if(grp.min[depth] <= pt.pt[depth])
            {
                //belong to left
                if(left == null)
                    left = new KDNode(pt);
                else
                    left.AddPoint(pt, (depth+1) % 3);
            }
            else
            {
                //belongs to right
                if(right == null)
                    right = new KDNode(pt);
                else
                    right.AddPoint(pt, (depth+1) % 3);
            }
        }

        //! Apply the function to all non empty bins
        public void ForEach(Action<PointGroup> func)
        {
            // Every node holds a group because one is made in the constructor, so every node is
            // visited.
            func(grp);
            if(left != null) left.ForEach(func);
            if(right != null) right.ForEach(func);
        }
    }
}
