/*
 * Holds one triangle as three Unity points, V0, V1 and V2, stored in the order the constructor
 * receives them.
 */
using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    public struct Triangle3
    {
        public Vector3 V0;
        public Vector3 V1;
        public Vector3 V2;

        public Triangle3(Vector3 v0, Vector3 v1, Vector3 v2)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
        }
    }
}
