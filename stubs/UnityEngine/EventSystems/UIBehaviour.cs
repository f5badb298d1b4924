// Stand-in for UnityEngine.EventSystems.UIBehaviour (no Unity here): the base of the UI and event
// system components. Its lifecycle methods are protected virtual so subclasses override them; the
// engine calls them by name like any MonoBehaviour message.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour()
        {
        }

        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }
}
