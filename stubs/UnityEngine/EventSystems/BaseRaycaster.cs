// Stand-in for UnityEngine.EventSystems.BaseRaycaster (no Unity here): a raycaster registers itself
// while enabled, and EventSystem.RaycastAll asks every registered one in turn.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        /// <summary>The enabled raycasters, in the order they were enabled.</summary>
        internal static List<BaseRaycaster> Active
        {
            get { return s_Raycasters; }
        }

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        public abstract Camera eventCamera { get; }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Raycasters.Contains(this))
            {
                s_Raycasters.Add(this);
            }
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }
    }
}
