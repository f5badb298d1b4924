// Stand-in for the UnityEngine.EventSystems input modules (no Unity here): BaseInputModule and
// PointerInputModule with the protected helpers subclasses build on (pointer data per id, mouse
// state, enter/exit, move, drag, selection), and StandaloneInputModule, which turns the mouse and
// touches fed by the host into pointer events (press, release, click, enter/exit, drag) over
// EventSystem.RaycastAll and sends update-selected to the selected object.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected readonly List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();

        EventSystem m_EventSystem;
        BaseEventData m_BaseEventData;

        protected BaseInputModule()
        {
        }

        protected EventSystem eventSystem
        {
            get
            {
                if (m_EventSystem == null)
                {
                    m_EventSystem = GetComponent<EventSystem>();
                }
                return m_EventSystem;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (eventSystem != null)
            {
                eventSystem.UpdateModules();
            }
        }

        protected override void OnDisable()
        {
            if (eventSystem != null)
            {
                eventSystem.UpdateModules();
            }
            base.OnDisable();
        }

        public abstract void Process();

        public virtual bool ShouldActivateModule()
        {
            return enabled && gameObject.activeInHierarchy;
        }

        public virtual void DeactivateModule()
        {
        }

        public virtual void ActivateModule()
        {
        }

        public virtual void UpdateModule()
        {
        }

        public virtual bool IsModuleSupported()
        {
            return true;
        }

        public virtual bool IsPointerOverGameObject(int pointerId)
        {
            return false;
        }

        /// <summary>The first result that hit an object, or an empty result.</summary>
        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (RaycastResult candidate in candidates)
            {
                if (candidate.gameObject != null)
                {
                    return candidate;
                }
            }
            return new RaycastResult();
        }

        /// <summary>The nearest object that is g1 or one of its parents and also g2 or one of its parents.</summary>
        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null)
            {
                return null;
            }
            for (Transform t1 = g1.transform; t1 != null; t1 = t1.parent)
            {
                for (Transform t2 = g2.transform; t2 != null; t2 = t2.parent)
                {
                    if (t1 == t2)
                    {
                        return t1.gameObject;
                    }
                }
            }
            return null;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            if (m_BaseEventData == null)
            {
                m_BaseEventData = new BaseEventData(eventSystem);
            }
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        /// <summary>
        /// Moves the pointer's hover from its current object to newEnterTarget: exit is sent to the
        /// old object and its parents below the common root, enter to the new object and its parents
        /// below it. A null target exits everything hovered.
        /// </summary>
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                foreach (GameObject hovered in currentPointerData.hovered.ToArray())
                {
                    ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerExitHandler);
                }
                currentPointerData.hovered.Clear();
                if (newEnterTarget == null)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }
            if (currentPointerData.pointerEnter == newEnterTarget)
            {
                return;
            }
            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
            if (currentPointerData.pointerEnter != null)
            {
                for (Transform t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && t == commonRoot.transform)
                    {
                        break;
                    }
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }
            currentPointerData.pointerEnter = newEnterTarget;
            for (Transform t = newEnterTarget.transform; t != null; t = t.parent)
            {
                if (commonRoot != null && t == commonRoot.transform)
                {
                    break;
                }
                ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                currentPointerData.hovered.Add(t.gameObject);
            }
        }
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        public const int kMouseLeftId = -1;

        protected readonly Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();

        /// <summary>The pointer data for id, made when missing and create is set; true if it was made.</summary>
        protected bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            if (!m_PointerData.TryGetValue(id, out data) && create)
            {
                data = new PointerEventData(eventSystem) { pointerId = id };
                m_PointerData.Add(id, data);
                return true;
            }
            return false;
        }

        protected void RemovePointerData(PointerEventData data)
        {
            m_PointerData.Remove(data.pointerId);
        }

        protected PointerEventData GetLastPointerEventData(int id)
        {
            GetPointerData(id, out PointerEventData data, false);
            return data;
        }

        protected void CopyFromTo(PointerEventData from, PointerEventData to)
        {
            to.position = from.position;
            to.delta = from.delta;
            to.scrollDelta = from.scrollDelta;
            to.pointerCurrentRaycast = from.pointerCurrentRaycast;
            to.pointerEnter = from.pointerEnter;
        }

        public override bool IsPointerOverGameObject(int pointerId)
        {
            PointerEventData last = GetLastPointerEventData(pointerId);
            return last != null && last.pointerEnter != null;
        }

        protected virtual void ProcessMove(PointerEventData pointerEvent)
        {
            // The cursor lock state is not consulted here; Unity's ProcessMove treats a locked
            // cursor as being over nothing.
            HandlePointerExitAndEnter(pointerEvent, pointerEvent.pointerCurrentRaycast.gameObject);
        }

        static bool ShouldStartDrag(Vector2 pressPos, Vector2 currentPos, float threshold, bool useDragThreshold)
        {
            return !useDragThreshold || (pressPos - currentPos).sqrMagnitude >= threshold * threshold;
        }

        /// <summary>
        /// While the pointer moves with a drag target: begins the drag past the threshold, then
        /// cancels a pending press on another object and sends drag.
        /// </summary>
        protected virtual void ProcessDrag(PointerEventData pointerEvent)
        {
            // Unity also returns here while the cursor is locked, so no drag runs then; this stub
            // drags regardless of the lock.
            if (!pointerEvent.IsPointerMoving() || pointerEvent.pointerDrag == null)
            {
                return;
            }
            if (!pointerEvent.dragging && ShouldStartDrag(pointerEvent.pressPosition, pointerEvent.position, eventSystem.pixelDragThreshold, pointerEvent.useDragThreshold))
            {
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
                pointerEvent.dragging = true;
            }
            if (pointerEvent.dragging)
            {
                if (pointerEvent.pointerPress != pointerEvent.pointerDrag)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
                    pointerEvent.eligibleForClick = false;
                    pointerEvent.pointerPress = null;
                    pointerEvent.rawPointerPress = null;
                }
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.dragHandler);
            }
        }

        /// <summary>Exits every hovered object, forgets all pointers and clears the selection.</summary>
        protected void ClearSelection()
        {
            BaseEventData baseEventData = GetBaseEventData();
            foreach (PointerEventData pointer in m_PointerData.Values)
            {
                HandlePointerExitAndEnter(pointer, null);
            }
            m_PointerData.Clear();
            eventSystem.SetSelectedGameObject(null, baseEventData);
        }

        /// <summary>Deselects the selected object when the press lands on anything that would not select it.</summary>
        protected void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent)
        {
            GameObject selectHandlerGO = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo);
            if (selectHandlerGO != eventSystem.currentSelectedGameObject)
            {
                eventSystem.SetSelectedGameObject(null, pointerEvent);
            }
        }

        public class MouseButtonEventData
        {
            public PointerEventData.FramePressState buttonState;
            public PointerEventData buttonData;

            public bool PressedThisFrame()
            {
                return buttonState == PointerEventData.FramePressState.Pressed || buttonState == PointerEventData.FramePressState.PressedAndReleased;
            }

            public bool ReleasedThisFrame()
            {
                return buttonState == PointerEventData.FramePressState.Released || buttonState == PointerEventData.FramePressState.PressedAndReleased;
            }
        }

        protected class ButtonState
        {
            public PointerEventData.InputButton button { get; set; }

            public MouseButtonEventData eventData { get; set; } = new MouseButtonEventData();
        }

        protected class MouseState
        {
            readonly List<ButtonState> m_TrackedButtons = new List<ButtonState>();

            public ButtonState GetButtonState(PointerEventData.InputButton button)
            {
                ButtonState state = m_TrackedButtons.Find(b => b.button == button);
                if (state == null)
                {
                    state = new ButtonState { button = button };
                    m_TrackedButtons.Add(state);
                }
                return state;
            }

            public void SetButtonState(PointerEventData.InputButton button, PointerEventData.FramePressState stateForMouseButton, PointerEventData data)
            {
                ButtonState state = GetButtonState(button);
                state.eventData.buttonState = stateForMouseButton;
                state.eventData.buttonData = data;
            }
        }
    }

    /// <summary>
    /// This class overrides neither ShouldActivateModule nor ActivateModule, so being enabled on an
    /// active object is enough to become current, and activation selects nothing. Unity's
    /// StandaloneInputModule also wants input this frame (a press, a mouse move, a touch or its
    /// force flag), and on activation it selects the current or first selected object.
    /// </summary>
    public class StandaloneInputModule : PointerInputModule
    {
        readonly MouseState m_MouseButtons = new MouseState();
        bool m_MouseWasHeld;
        Vector2 m_LastMousePosition;

        protected StandaloneInputModule()
        {
        }

        public override void DeactivateModule()
        {
            base.DeactivateModule();
            ClearSelection();
        }

        /// <summary>
        /// Unity's Process also skips input while the application lacks focus, and with navigation
        /// events on it sends move, submit and cancel to the selected object; this stub sends none
        /// of those.
        /// </summary>
        public override void Process()
        {
            SendUpdateEventToSelectedObject();
            if (Input.touchCount > 0)
            {
                ProcessTouches();
            }
            else
            {
                ProcessMouse();
            }
        }

        bool SendUpdateEventToSelectedObject()
        {
            if (eventSystem.currentSelectedGameObject == null)
            {
                return false;
            }
            BaseEventData data = GetBaseEventData();
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
            return data.used;
        }

        /// <summary>
        /// The left mouse button as press and release edges (held now and not last frame, or the
        /// reverse), at Input.mousePosition, with what lies under it.
        /// </summary>
        MouseState ReadMouse()
        {
            // Only the left button is read here. Unity also tracks the right and middle buttons
            // with their own pointer data, and it takes press and release from GetMouseButtonDown
            // and GetMouseButtonUp alone, not also from a change in the held state.
            bool held = Input.GetMouseButton(0);
            bool pressed = Input.GetMouseButtonDown(0) || (held && !m_MouseWasHeld);
            bool released = Input.GetMouseButtonUp(0) || (m_MouseWasHeld && !held);
            m_MouseWasHeld = held;

            bool created = GetPointerData(kMouseLeftId, out PointerEventData leftData, true);
            leftData.Reset();
            Vector2 position = Input.mousePosition;
            if (created)
            {
                leftData.position = position;
            }
            leftData.delta = position - leftData.position;
            leftData.position = position;
            // Scroll is always zero, so no scroll event is ever sent; Unity reads
            // Input.mouseScrollDelta here and sends scroll up the hierarchy when it is nonzero.
            leftData.scrollDelta = Vector2.zero;
            leftData.button = PointerEventData.InputButton.Left;
            eventSystem.RaycastAll(leftData, m_RaycastResultCache);
            leftData.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();

            PointerEventData.FramePressState state = PointerEventData.FramePressState.NotChanged;
            if (pressed && released)
            {
                state = PointerEventData.FramePressState.PressedAndReleased;
            }
            else if (pressed)
            {
                state = PointerEventData.FramePressState.Pressed;
            }
            else if (released)
            {
                state = PointerEventData.FramePressState.Released;
            }
            m_MouseButtons.SetButtonState(PointerEventData.InputButton.Left, state, leftData);
            return m_MouseButtons;
        }

        /// <summary>
        /// The press and release sequence for one pointer: down (or the click target), click count,
        /// drag target; on release up, click when released over the pressed object, drop, end drag.
        /// </summary>
        void ProcessPressAndRelease(PointerEventData pointerEvent, bool pressed, bool released)
        {
            GameObject currentOverGo = pointerEvent.pointerCurrentRaycast.gameObject;
            if (pressed)
            {
                pointerEvent.eligibleForClick = true;
                pointerEvent.delta = Vector2.zero;
                pointerEvent.dragging = false;
                pointerEvent.useDragThreshold = true;
                pointerEvent.pressPosition = pointerEvent.position;
                pointerEvent.pointerPressRaycast = pointerEvent.pointerCurrentRaycast;
                DeselectIfSelectionChanged(currentOverGo, pointerEvent);
                if (pointerEvent.pointerEnter != currentOverGo)
                {
                    HandlePointerExitAndEnter(pointerEvent, currentOverGo);
                    pointerEvent.pointerEnter = currentOverGo;
                }
                GameObject newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.pointerDownHandler);
                if (newPressed == null)
                {
                    newPressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                }
                float time = Time.unscaledTime;
                if (newPressed == pointerEvent.lastPress && time - pointerEvent.clickTime < 0.3f)
                {
                    pointerEvent.clickCount++;
                }
                else
                {
                    pointerEvent.clickCount = 1;
                }
                pointerEvent.clickTime = time;
                pointerEvent.pointerPress = newPressed;
                pointerEvent.rawPointerPress = currentOverGo;
                pointerEvent.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
                if (pointerEvent.pointerDrag != null)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.initializePotentialDrag);
                }
            }
            if (released)
            {
                ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
                GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (pointerEvent.pointerPress != null && pointerEvent.pointerPress == clickHandler && pointerEvent.eligibleForClick)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerClickHandler);
                }
                else if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                {
                    ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.dropHandler);
                }
                pointerEvent.eligibleForClick = false;
                pointerEvent.pointerPress = null;
                pointerEvent.rawPointerPress = null;
                if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);
                }
                pointerEvent.dragging = false;
                pointerEvent.pointerDrag = null;
                if (currentOverGo != pointerEvent.pointerEnter)
                {
                    HandlePointerExitAndEnter(pointerEvent, null);
                    HandlePointerExitAndEnter(pointerEvent, currentOverGo);
                }
            }
        }

        /// <summary>Pointer events for the mouse; nothing is raycast while it is still and up.</summary>
        void ProcessMouse()
        {
            Vector2 position = Input.mousePosition;
            bool active = Input.GetMouseButton(0) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0) || m_MouseWasHeld
                || position != m_LastMousePosition;
            m_LastMousePosition = position;
            // Unity raycasts and moves the mouse pointer every frame, so its hover follows objects
            // that move under a still cursor; here hover changes only once the mouse moves or a
            // button is held or changes.
            if (!active)
            {
                return;
            }
            MouseState mouse = ReadMouse();
            MouseButtonEventData left = mouse.GetButtonState(PointerEventData.InputButton.Left).eventData;
            ProcessPressAndRelease(left.buttonData, left.PressedThisFrame(), left.ReleasedThisFrame());
            ProcessMove(left.buttonData);
            ProcessDrag(left.buttonData);
        }

        void ProcessTouches()
        {
            // Every touch is processed here, while Unity's touch loop skips indirect touches.
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch touch = Input.GetTouch(i);
                bool created = GetPointerData(touch.fingerId, out PointerEventData data, true);
                data.Reset();
                if (created)
                {
                    data.position = touch.position;
                }
                data.delta = touch.position - data.position;
                data.position = touch.position;
                data.button = PointerEventData.InputButton.Left;
                eventSystem.RaycastAll(data, m_RaycastResultCache);
                data.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
                m_RaycastResultCache.Clear();

                bool pressed = touch.phase == TouchPhase.Began;
                bool released = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
                ProcessPressAndRelease(data, pressed, released);
                if (released)
                {
                    HandlePointerExitAndEnter(data, null);
                    RemovePointerData(data);
                }
                else
                {
                    ProcessMove(data);
                    ProcessDrag(data);
                }
            }
        }
    }
}
