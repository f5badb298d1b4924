// Stand-in for UnityEngine.EventSystems.EventSystem (no Unity here): the current event system, the
// selected object, raycasts over every enabled raycaster (and the object the driver's last click
// pressed), and the frame tick that lets the active input module on the same object process its
// input.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        readonly List<BaseInputModule> m_Modules = new List<BaseInputModule>();
        BaseInputModule m_CurrentInputModule;
        GameObject m_CurrentSelected;
        bool m_SelectionGuard;
        readonly BaseEventData m_DummyData;

        [SerializeField]
        int m_DragThreshold = 10;

        protected EventSystem()
        {
            m_DummyData = new BaseEventData(this);
        }

        /// <summary>The first enabled event system; setting one makes it the first.</summary>
        public static EventSystem current
        {
            get { return s_Systems.Count > 0 ? s_Systems[0] : null; }
            set
            {
                if (value == null)
                {
                    return;
                }
                s_Systems.Remove(value);
                s_Systems.Insert(0, value);
            }
        }

        public int pixelDragThreshold
        {
            get { return m_DragThreshold; }
            set { m_DragThreshold = value; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_CurrentSelected; }
        }

        public bool alreadySelecting
        {
            get { return m_SelectionGuard; }
        }

        /// <summary>Collects the enabled input modules on this object.</summary>
        public void UpdateModules()
        {
            m_Modules.Clear();
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
            {
                if (module.IsActive())
                {
                    m_Modules.Add(module);
                }
            }
        }

        /// <summary>Deselects the old object and selects the new one, sending deselect/select.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                {
                    return;
                }
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, m_DummyData);
        }

        /// <summary>
        /// What the driver's last click pressed, and where the pointer was then: the stand-in lays
        /// out no UI, so no ray finds it, yet the finger is over it until the pointer moves.
        /// </summary>
        internal static GameObject s_Pressed;
        internal static Vector2 s_PressedAt;

        /// <summary>
        /// Clears the list (but for the object the last click pressed, while the pointer stays put),
        /// asks every enabled raycaster to append its hits, then orders them by
        /// distance (nearest first; a stable order, so a raycaster's own order is kept among equal
        /// distances), a higher draw depth first among equal distances.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            if (s_Pressed != null && s_Pressed.activeInHierarchy && eventData.position == s_PressedAt)
            {
                raycastResults.Add(new RaycastResult { gameObject = s_Pressed, screenPosition = eventData.position, worldPosition = s_Pressed.transform.position });
            }
            foreach (BaseRaycaster raycaster in BaseRaycaster.Active.ToArray())
            {
                if (raycaster == null || !raycaster.IsActive())
                {
                    continue;
                }
                raycaster.Raycast(eventData, raycastResults);
            }
            List<RaycastResult> sorted = raycastResults.OrderBy(r => r.distance).ThenByDescending(r => r.depth).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(sorted);
        }

        public bool IsPointerOverGameObject()
        {
            return IsPointerOverGameObject(PointerInputModule.kMouseLeftId);
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return m_CurrentInputModule != null && m_CurrentInputModule.IsPointerOverGameObject(pointerId);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this))
            {
                s_Systems.Add(this);
            }
            UpdateModules();
        }

        protected override void OnDisable()
        {
            if (m_CurrentInputModule != null)
            {
                m_CurrentInputModule.DeactivateModule();
                m_CurrentInputModule = null;
            }
            s_Systems.Remove(this);
            base.OnDisable();
        }

        void ChangeEventModule(BaseInputModule module)
        {
            if (m_CurrentInputModule == module)
            {
                return;
            }
            if (m_CurrentInputModule != null)
            {
                m_CurrentInputModule.DeactivateModule();
            }
            if (module != null)
            {
                module.ActivateModule();
            }
            m_CurrentInputModule = module;
        }

        /// <summary>
        /// Each frame (current event system only): ticks the modules, switches to the first module
        /// that wants to be active (or, with none, to the first supported one), and lets the
        /// current module process its input when it did not just change.
        /// </summary>
        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }
            m_Modules.RemoveAll(m => m == null || !m.IsActive());
            if (m_CurrentInputModule != null && !m_Modules.Contains(m_CurrentInputModule))
            {
                ChangeEventModule(null);
            }
            foreach (BaseInputModule module in m_Modules.ToArray())
            {
                module.UpdateModule();
            }
            bool changed = false;
            foreach (BaseInputModule module in m_Modules.ToArray())
            {
                if (module.IsModuleSupported() && module.ShouldActivateModule())
                {
                    if (m_CurrentInputModule != module)
                    {
                        ChangeEventModule(module);
                        changed = true;
                    }
                    break;
                }
            }
            if (m_CurrentInputModule == null)
            {
                foreach (BaseInputModule module in m_Modules.ToArray())
                {
                    if (module.IsModuleSupported())
                    {
                        ChangeEventModule(module);
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed && m_CurrentInputModule != null)
            {
                m_CurrentInputModule.Process();
            }
        }
    }
}
