using System.Text;
using UnityEngine;


namespace UnityEngine.EventSystems {
    public partial class TrackedInputModule : PointerInputModule {

        // The state object created by this input module
        protected readonly MouseState m_MouseState = new MouseState();

        // The object that takes scroll events while a finger is down, and the finger's last position
        protected GameObject m_oScrollHandler;
        protected Vector3? m_oLastFingerPosition;

        protected TrackedInputModule()
            : base() {
            Debug.Log("TrackedInputModule start...");
            }

        /// <summary>
        /// In stereo mode the standalone module on the same object is disabled so it cannot also
        /// process the mouse.
        /// </summary>
        protected override void Start() {
            base.Start();

            if(InputManager.Instance().IsStereo()) {
                StandaloneInputModule stdInputModule = GetComponent<StandaloneInputModule>();
                if(stdInputModule != null) {
                    stdInputModule.enabled = false;
                }
            }
        }


        /// <summary>
        /// Whether or not to use this input module versus the
        /// standard input module is determined in this function
        /// </summary>
        /// <returns></returns>
        public override bool ShouldActivateModule() {
            if(!base.ShouldActivateModule()) {
                return false;
            }
            // This module only activates when the camera is in stereo mode.
            return UnifiedCamera.Instance().IsStereo();
        }

        /// <summary>
        /// Called from the EventSystem when the input module is active.
        /// </summary>
        public override void Process() {
            GazeControl();
        }

        /// <summary>
        /// Returns the state for the button: pressed, released, or up.
        /// </summary>
        /// <param name="buttonCode"></param>
        /// <returns></returns>
        protected static PointerEventData.FramePressState StateForButton(string buttonCode) {

            // Here is an example of getting input in other ways besides Unity's Input system.  This may be
            // useful if you are using some other API for input or if you want custom logic

            bool pressed = InputManager.Instance().IsFingerPressed();
            bool released = InputManager.Instance().IsFingerReleased();

            // A press and release in the same frame must be reported as one combined state, so
            // that the click is not lost.
            if(pressed && released) {
                return PointerEventData.FramePressState.PressedAndReleased;
            }
            if(pressed) {
                return PointerEventData.FramePressState.Pressed;
            }
            if(released) {
                return PointerEventData.FramePressState.Released;
            }

            return PointerEventData.FramePressState.NotChanged;
        }

        /// <summary>
        /// Creates the pointer event based on a 3D cursor, the eye data, and the /// collider on the target object. Returns the MouseState for that pointer.
        /// </summary>
        /// <returns></returns>
        protected MouseState CreateGazePointerEvent(int id) {

            // First, we create a RaycastResult for the pointer event.  We can do this instead of
            // calling RaycastAll on the event system if we already have a Vector3 that represents the
            // cursor's 3D position, since that event system function also calls the parent class's
            // (BaseInputModule) RayCastAll function, which would set the pointerCurrentRaycast field.

            // We want to create a left mouse button pointer (id -1)
            // So we need to grab the pointer data associated with that id.
            //  If data for it doesn't exist, we want to create one, too
            PointerEventData leftData;
            // Pointer id -1 is the standard left-button id. Reusing it lets the base class
            // bookkeeping, such as kMouseLeftId lookups, find this data.
            bool created = this.GetPointerData(-1, out leftData, true);

            // Next, we have to re-initialize the current data with new values.
            // These values should be independent of previous frames.
            Vector2 viewportCenterPos = UnifiedCamera.Instance().GetViewCenter();
            // Reset and zeroed deltas make each frame's gaze pointer independent of the last one.
            // The position is always the view center.
            leftData.Reset();
            leftData.delta = Vector2.zero;
            leftData.position = viewportCenterPos;
            leftData.scrollDelta = Vector2.zero;
            // We're pretending we have a left mouse button click OF ID==0 in this implementation
            leftData.button = PointerEventData.InputButton.Left;

            // The raycast cache is shared, so it is cleared right after the first hit has been
            // taken.
            this.eventSystem.RaycastAll(leftData, m_RaycastResultCache);
            // Now let's find which of the raycast results (in the event data) to use
            RaycastResult firstResult = FindFirstRaycast(m_RaycastResultCache);
            leftData.pointerCurrentRaycast = firstResult;
            m_RaycastResultCache.Clear();

            // Now we'll get the right pointer data at id -2
            PointerEventData rightData;
            this.GetPointerData(-2, out rightData, true);

            // Copy this data into our right data (to start)
            base.CopyFromTo(leftData, rightData);
            // Right-button data mirrors the left each frame but is never pressed, which keeps the
            // MouseState complete for callers.
            rightData.button = PointerEventData.InputButton.Right;

            // Now we can set the state for the two most used data points: LeftMouseSButton and how the
            // input pointing device is doing
            m_MouseState.SetButtonState(PointerEventData.InputButton.Left, StateForButton("LeftClick"), leftData);
            m_MouseState.SetButtonState(PointerEventData.InputButton.Right, PointerEventData.FramePressState.NotChanged, rightData);

            return m_MouseState;
        }

        /// <summary>
        /// Controls gaze input.   This looks a great deal like the StandaloneInputModule's
        /// UpdateModule function.  But rather than the left/right mouse button we only
        /// for the left button.
        /// </summary>
        private void GazeControl() {


            // Get the button state
            MouseState mouseState = CreateGazePointerEvent(0 /* left */);
            var leftButtonState = mouseState.GetButtonState(PointerEventData.InputButton.Left);
            var pointerEvent = leftButtonState.eventData.buttonData;

            ProcessPress(
                pointerEvent,
                leftButtonState.eventData.PressedThisFrame(),
                leftButtonState.eventData.ReleasedThisFrame());

            // If there is a pointer down, set the scoll handler so that scroll wheel and trackpad events
            // come to that object instead of trying to go to a selected object (via the active scroll handler)
            if(InputManager.Instance().IsFingerPressed()) {
                // The scroll target is chosen on the press frame from the object under the gaze.
                // It stays fixed while the finger remains down.
                m_oScrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(pointerEvent.pointerCurrentRaycast.gameObject);
            }

            // Process move
            ProcessMove(leftButtonState.eventData.buttonData);

            // Process drag and set the active scroll handler
            if(InputManager.Instance().IsFingerDown()) {
                ProcessDrag(pointerEvent);

                // Scroll the list when the user has a finger down and moves it up/down
                Vector3? fingerDirection = InputManager.Instance().GetFingerPosition();
                // No scroll on the first down frame, because there is no previous position to
                // subtract yet.
                if(fingerDirection != null && m_oLastFingerPosition != null) {

                    // Delta position
                    Vector3 posDelta = (Vector3)m_oLastFingerPosition - (Vector3)fingerDirection;
                    float multiplier = 1500;

                    // Generate a scroll delta event
                    pointerEvent.scrollDelta = new Vector2(posDelta.x * multiplier, posDelta.y * multiplier);
                }
                m_oLastFingerPosition = fingerDirection;
            }
            else {
                // If we are not scrolling, deselect
                m_oScrollHandler = null;
                // Clearing the last position makes the next touch start with no scroll jump.
                m_oLastFingerPosition = null;
            }
            // If we have a scroll handler and it's getting events, we take over ScrollHandling
            if(m_oScrollHandler != null) {
                // The scroll event goes to the handler locked at press time rather than to
                // whatever the gaze is over now.
                ExecuteEvents.ExecuteHierarchy(m_oScrollHandler, pointerEvent, ExecuteEvents.scrollHandler);
            }
        }

        /// <summary>
        /// Handles the press and release of the gaze pointer.
        /// </summary>
        /// <param name="pointerEvent"></param>
        /// <param name="pressed"></param>
        /// <param name="released"></param>
        private void ProcessPress(PointerEventData pointerEvent, bool pressed, bool released) {
            // Follows the standalone input module press/release sequence, driven by the gaze ray
            // instead of the mouse.
            var currentOverGo = pointerEvent.pointerCurrentRaycast.gameObject;

            // PointerDown notification
            if(pressed) {
                pointerEvent.eligibleForClick = true;
                pointerEvent.delta = Vector2.zero;
                pointerEvent.dragging = false;
                pointerEvent.useDragThreshold = true;
                pointerEvent.pressPosition = pointerEvent.position;
                pointerEvent.pointerPressRaycast = pointerEvent.pointerCurrentRaycast;
                // Set before any handler runs, so that handlers see a fresh, non-dragging press.
                DeselectIfSelectionChanged(currentOverGo, pointerEvent);

                if(pointerEvent.pointerEnter != currentOverGo) {
                    HandlePointerExitAndEnter(pointerEvent, currentOverGo);
                    pointerEvent.pointerEnter = currentOverGo;
                }

                // search for the control that will receive the press
                // if we can't find a press handler set the press
                // handler to be what would receive a click.
                var newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.pointerDownHandler);

                // didnt find a press handler... search for a click handler
                if(newPressed == null) {
                    // A click-only target still counts as the pressed object, so a later release
                    // on it can fire a click.
                    newPressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                }

                float time = Time.unscaledTime;

                if(newPressed == pointerEvent.lastPress) {
                    var diffTime = time - pointerEvent.clickTime;
                    // Repeated presses on the same target within 0.3 s of unscaled time add to the
                    // click count. Otherwise the count restarts at 1.
                    if(diffTime < 0.3f)
                        ++pointerEvent.clickCount;
                    else
                        pointerEvent.clickCount = 1;

                    pointerEvent.clickTime = time;
                }
                else {
                    pointerEvent.clickCount = 1;
                }

                pointerEvent.pointerPress = newPressed;
                pointerEvent.rawPointerPress = currentOverGo;

                pointerEvent.clickTime = time;

                // Save the drag handler for drag events during this mouse down
                pointerEvent.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);

                if(pointerEvent.pointerDrag != null) {
                    // initializePotentialDrag gives the drag handler a chance to set the drag
                    // threshold before any drag begins.
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.initializePotentialDrag);
                }
            }

            // PointerUp notification
            if(released) {
                ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);

                // see if we mouse up on the same element that we clicked on...
                var pointerUpHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);

                // PointerClick and Drop events
                if(pointerEvent.pointerPress == pointerUpHandler && pointerEvent.eligibleForClick) {
                    ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerClickHandler);
                }
                else if(pointerEvent.pointerDrag != null && pointerEvent.dragging) {
                    ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.dropHandler);
                }

                pointerEvent.eligibleForClick = false;
                pointerEvent.pointerPress = null;
                pointerEvent.rawPointerPress = null;

                if(pointerEvent.pointerDrag != null && pointerEvent.dragging) {
                    // endDrag is sent before pointerDrag is cleared. The later check at 686 is
                    // always false because pointerDrag was just nulled.
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);
                }

                pointerEvent.dragging = false;
                pointerEvent.pointerDrag = null;

                if(pointerEvent.pointerDrag != null) {
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);
                }

                pointerEvent.pointerDrag = null;

                // send exit events...
                ExecuteEvents.ExecuteHierarchy(pointerEvent.pointerEnter, pointerEvent, ExecuteEvents.pointerExitHandler);
                pointerEvent.pointerEnter = null;
            }
        }

        public override void DeactivateModule() {
            base.DeactivateModule();
            // Clearing the selection on deactivate stops a selected object from staying
            // highlighted when the standalone module takes over.
            base.ClearSelection();
        }

        public override string ToString() {
            var sb = new StringBuilder();
            sb.AppendLine("Input: GazeInputModule");

            var data = GetLastPointerEventData(kMouseLeftId);
            if(data != null)
                sb.AppendLine(data.ToString());

            return sb.ToString();
        }
    }
}
