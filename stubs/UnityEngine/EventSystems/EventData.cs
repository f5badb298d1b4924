// Stand-in for the UnityEngine.EventSystems event data (no Unity here): BaseEventData,
// PointerEventData and RaycastResult, plain data carried from the input modules and raycasters
// to the handlers.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        protected bool m_Used;

        public virtual bool used
        {
            get { return m_Used; }
        }

        public virtual void Reset()
        {
            m_Used = false;
        }

        public virtual void Use()
        {
            m_Used = true;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system argument is ignored here. Unity's BaseEventData keeps it and exposes
        /// currentInputModule and selectedObject through it, and neither exists in this stub.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public enum FramePressState
        {
            Pressed,
            Released,
            PressedAndReleased,
            NotChanged
        }

        GameObject m_PointerPress;

        public List<GameObject> hovered = new List<GameObject>();

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            eligibleForClick = false;
            pointerId = -1;
            position = Vector2.zero;
            delta = Vector2.zero;
            pressPosition = Vector2.zero;
            clickTime = 0f;
            clickCount = 0;
            scrollDelta = Vector2.zero;
            useDragThreshold = true;
            dragging = false;
            button = InputButton.Left;
        }

        public GameObject pointerEnter { get; set; }

        public GameObject lastPress { get; private set; }

        public GameObject rawPointerPress { get; set; }

        public GameObject pointerDrag { get; set; }

        public RaycastResult pointerCurrentRaycast { get; set; }

        public RaycastResult pointerPressRaycast { get; set; }

        public bool eligibleForClick { get; set; }

        public int pointerId { get; set; }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public Vector2 pressPosition { get; set; }

        public float clickTime { get; set; }

        public int clickCount { get; set; }

        public Vector2 scrollDelta { get; set; }

        public bool useDragThreshold { get; set; }

        public bool dragging { get; set; }

        public InputButton button { get; set; }

        /// <summary>The pressed object; setting a new one remembers the previous one as lastPress.</summary>
        public GameObject pointerPress
        {
            get { return m_PointerPress; }
            set
            {
                if (m_PointerPress == value)
                {
                    return;
                }
                lastPress = m_PointerPress;
                m_PointerPress = value;
            }
        }

        public Camera enterEventCamera
        {
            get { return pointerCurrentRaycast.module == null ? null : pointerCurrentRaycast.module.eventCamera; }
        }

        public bool IsPointerMoving()
        {
            return delta.sqrMagnitude > 0f;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("pointer " + pointerId + " " + button + " at " + position + " (delta " + delta + ")");
            sb.AppendLine("enter: " + pointerEnter + ", press: " + pointerPress + " (last " + lastPress + "), drag: " + pointerDrag);
            sb.AppendLine("eligibleForClick: " + eligibleForClick + ", dragging: " + dragging + ", clicks: " + clickCount);
            sb.AppendLine("current raycast: " + pointerCurrentRaycast);
            sb.Append("press raycast: " + pointerPressRaycast);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Unity's RaycastResult also has sortingLayer, sortingOrder, displayIndex, isValid and Clear,
    /// which this stub lacks.
    /// </summary>
    public struct RaycastResult
    {
        GameObject m_GameObject;

        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;

        public GameObject gameObject
        {
            get { return m_GameObject; }
            set { m_GameObject = value; }
        }

        public override string ToString()
        {
            // With no module or no object this gives "(none)", whereas Unity's ToString returns an
            // empty string for such an invalid result.
            if (module == null || gameObject == null)
            {
                return "(none)";
            }
            return gameObject.name + " via " + module.name + " at " + distance + " (" + worldPosition + ", normal " + worldNormal + ")";
        }
    }
}
