using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// The entity a hit test found and the point it was hit at.
    /// </summary>
    public class BuildingEntityHitTestContext
    {
        public BuildingEntityHitTestContext(ValnotecEntity entity, Vector3 position)
        {
            Entity = entity;
            Position = position;
        }

        public ValnotecEntity Entity { get; private set; }

        public Vector3 Position { get; private set; }
    }
}
