using System;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;

// Manages which cursors or highlighting should be used based on what the raycast from the user's head is hitting in the scene
public partial class CursorManager : UnitySingleton<CursorManager> {

    // The cursor prefabs (replaced by scene instances in Start)
    public GameObject defaultCursor;
    public GameObject UICursor;

    // The cursor shown this frame, where it goes, and the last panel hit
    private GameObject currentCursor;
    private Vector3 cursorPosition;
    private Quaternion cursorOrientation;
    private PRIROVEXRaycastHit? _lastHit;
    private GameObject _lastHitUIObject;

    private float nDistance = 0.0f; // How far away is our ray hit point ?
    private float nCursorOffset = 0.0f; // What is the thickness of the 3d cursor (so we can place the 3d cursor on top of the hit)

    private bool isUIHit = false;
    public bool IsUIHit {
        get
        {
            //between the last cull and now (where we do a bunch of pre-processing on IsUIHit), it's possible
            //that the UI will scroll. If it has, we need to repopulate our cached value before anything else
            //uses it. The last-cull frame gives us an easy way to do that, without rehitting the UI every
            //frame without an explicit reason to do so.
            if (Time.frameCount == _lastHitFrame)
            {
                //the hit information needed to populate this (_lastHit, _lastHitUIObject) is already populated
                //so just return the value.
                return isUIHit;
            }
            else
            {
                //we should have both _lastHit and _lastHitUIObject populated here, based on the most recent scroll
                //position of the world space canvas, so let's regenerate the cached value for use elsewhere
                _PopulateLastUIHit();
                // The cache is keyed to the frame number, so at most one UI raycast is done per
                // frame unless LateUpdate forces a fresh one.
                return isUIHit;
            }
        }
    }

    // Position of the current cursor, if it is visible (or we are on a touch screen)
    public Vector3? CursorPosition
    {
        get
        {
            if (currentCursor != null)
            {
                // On touch screens the cursor object is always deactivated at the end of
                // LateUpdate, so its transform is still reported even though it is hidden.
                if (UnitySingleton<InputManager>.Instance().IsTouchScreen || currentCursor.activeInHierarchy)
                {
                    return currentCursor.transform.position;
                }
            }
            // Null means no cursor is shown, so callers must not treat it as a hit position.
            return null;
        }
    }

    private bool showCursor = true;
    private CursorBehaviour behaviour;

    /// <summary>
    /// Compared with Time.frameCount; a match means _lastHit and _lastHitUIObject were filled this
    /// frame and isUIHit can be returned unchanged.
    /// </summary>
    private int _lastHitFrame; // This is used to cache last hit value since we need to call the calculation on last cull frame & when we know we have one
    void Start()
    {
        if (defaultCursor != null)
        {
            // The Inspector value is a prefab, so it is replaced by a scene instance before being
            // activated or moved.
            defaultCursor = UnityEngine.Object.Instantiate(defaultCursor);
        }

        if (defaultCursor == null)
        {
            Debug.Log("DefaultCursor not assigned in the Inspector...Using Default Cursor from the Resources Folder.");
            // Fallback when nothing is assigned; the cast yields null if the resource is missing
            // or not a GameObject, and SetActive below would then throw.
            defaultCursor = (Instantiate(Resources.Load("Cursors/DefaultCursor")) as GameObject);
        }

        // Turn on the default cursor always
        defaultCursor.SetActive(true);

        // Turn the UI Cursor off initially
        if (UICursor != null)
        {
            // Same instancing rule as the default cursor so that the prefab asset itself is never
            // moved.
            UICursor = UnityEngine.Object.Instantiate(UICursor);
        }

        if (UICursor == null)
        {
            Debug.Log("UICursor not assigned in the Inspector...Using UI Cursor from the Resources Folder.");
            UICursor = (Instantiate(Resources.Load("Cursors/PanelCursor")) as GameObject);
        }

        UICursor.SetActive(false);
    }

    void Update()
    {
        // Calculate the ray hit with Panels. If it hit, lets cache it till we exit this frame, this could make calling methods readable
        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            // Touch input refreshes the panel hit here, so LateUpdate can reuse it without a
            // second raycast in the same frame.
            _PopulateLastUIHit();
        }
    }

    private void _PopulateLastUIHit()
    {
        _lastHit = CheckRayHitOnuGUI(UnitySingleton<InputManager>.Instance().GetCurrentRay(), Singleton<LayerCache>.Instance().m_nPanelCursorLayer, out _lastHitUIObject);
        isUIHit = _lastHit != null;
        _lastHitFrame = Time.frameCount;
    }

    /// <summary>
    /// Chooses a cursor and position, then overrides a bunch of stuff in the current cursor
    /// </summary>
    void LateUpdate()
    {
        // Make all cursors inactive at first
        if (currentCursor != null) currentCursor.SetActive(false);
        if (UICursor != null) UICursor.SetActive(false);
        if (defaultCursor != null) defaultCursor.SetActive(false);

        // We will override the cursor position , orientation etc to be used in Cursor or later to be read from the other code as well
        Ray r = UnitySingleton<InputManager>.Instance().GetCurrentRay();
        // Until a hit is found, the cursor sits along the ray at the previous frame's distance, so
        // it does not jump to the origin when nothing is hit.
        cursorPosition = r.origin + r.direction.normalized * nDistance;
        cursorOrientation = Quaternion.identity;
        currentCursor = defaultCursor;
        // Reset each frame to this object's own behaviour; a hit object's behaviour only overrides
        // it for the current frame.
        behaviour = GetComponent<CursorBehaviour>();
        showCursor = true;

        PRIROVEXRaycastHit hit = new PRIROVEXRaycastHit();
        GameObject uiHitObject = null;
        PRIROVEXRaycastHit? uiHit = null;

        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            uiHitObject = _lastHitUIObject;
            uiHit = _lastHit;
        }
        else
        {
            // Without touch input no Update raycast happened, so the panel hit is recomputed now
            // against the latest ray.
            _PopulateLastUIHit();
            uiHitObject = _lastHitUIObject;
            uiHit = _lastHit;
        }



        if (isUIHit)
        {
            // Exceptions from the parent lookups are swallowed so that a bad hit object still
            // leaves the cursor positioned on the panel.
            try
            {
                // Set the parent Panel draw cursor property , that needs to be drawn 
                PanelBase hitPanel = uiHitObject.GetComponentInParent<PanelBase>();
                if (hitPanel != null)
                {
                    showCursor = hitPanel.m_bDrawCursor;
                }
                // In case the UI object doesnt have a cursor behaviour component in its parents then it will return a null and in that case the current behaviour will remain
                behaviour = uiHitObject.GetComponentInParent<CursorBehaviour>() ?? behaviour;
            }
            catch (Exception) {
            }
            nDistance = uiHit.Value.distance; //Distance of the panel
            isUIHit = true; // we override this explicitly to true

            hit = uiHit.Value;
            // Offset is the near clip distance plus 0.01; with a 0.3 near plane the cursor sits
            // 0.31 in front of the panel, e.g. a hit at 2.0 puts it at 1.69.
            nCursorOffset = UnitySingleton<UnifiedCamera>.Instance().GetCameraGameObject().GetComponent<Camera>().nearClipPlane + 0.01f; // This is the thickness of the 3d cursor
            currentCursor = UICursor; // UI related cursor
            nDistance = nDistance - nCursorOffset; // Setting the 3d cursor or cursor position on the hit for UI or panel
            cursorPosition = r.origin + r.direction.normalized * nDistance;
            // Rotates the cursor's up axis onto the surface normal so that it lies flat on the hit
            // face.
            cursorOrientation = Quaternion.FromToRotation(Vector3.up, uiHit.Value.normal);
        }
        else // If there is no UI and the Ray Hit is in the world...
        {
            currentCursor = defaultCursor; // Start with the default cursor..
            PRIROVEXRaycastHit? prirovexHit = CheckRayHit(r); // Get a raycast hit which will be a nullable type ..
            if (prirovexHit != null) // if the raycast hit is not null ...
            {
                hit = prirovexHit.Value;
                GameObject hitGameObject = hit.transform.gameObject; // The game object that was hit.. set the position , orientation etc accordingly
                cursorPosition = hit.point;
                cursorOrientation = Quaternion.FromToRotation(Vector3.up, hit.normal);
                nDistance = hit.distance;
                // Check the hit game object to find out if it has a compontent of type cursorbehaviour attached to it or not..If not null then refresh the behavior from what the code had in the beginning
                behaviour = hitGameObject.GetComponentInParent<CursorBehaviour>() ?? behaviour;

            }
        }

        // A cursor behaviour can choose a special cursor based on the type of hit and whether the finger is pressed
        if (behaviour != null)
        {
            showCursor = behaviour.showCursor;
            if (UnitySingleton<InputManager>.Instance().IsFingerPressed())
            {
                // When a behaviour exists it supplies the cursor and positions it itself; the
                // plain transform assignment below is skipped.
                currentCursor = behaviour.fingerPressedCursorType;
                behaviour.setFingerPressedCursorPosition(cursorPosition, cursorOrientation, hit);
            }
            else
            {
                currentCursor = behaviour.fingerTappedCursorType;
                behaviour.setFingerTappedCursorposition(cursorPosition, cursorOrientation, hit);
            }
        }
        else
        {
            // Only reached without a behaviour, so the hit's panel m_bDrawCursor setting decides
            // visibility.
            currentCursor.SetActive(showCursor);
            currentCursor.transform.position = cursorPosition;
            currentCursor.transform.rotation = cursorOrientation;
        }

        // Touch screens never display a cursor, but its position was still updated for
        // CursorPosition.
        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
            currentCursor.SetActive(false);
    }

    /// <summary>
    /// Check if a ray hit a model
    /// </summary>
    PRIROVEXRaycastHit? CheckRayHit(Ray oRay)
    {
        PRIROVEXRaycastHit? t;

        // Check if its hitting some model
        if ((t = RaycastUtils.RayCastModel(oRay, Singleton<LayerCache>.Instance().m_nRayCastMaskModelAndMesh, Singleton<LayerCache>.Instance().m_nModelLayer)) != null)
            return t;
        // Null when no model on the model layers is hit.
        return null;
    }

    /// <summary>
    /// Check if a ray hit a panel, returns the hit if any and populates the hitObject variable
    /// </summary>
    PRIROVEXRaycastHit? CheckRayHitOnuGUI(Ray oRay, int nPanelCursorLayer, out GameObject hitObject)
    {
        return RaycastUtils.RayCastUiPanel(oRay, nPanelCursorLayer, out hitObject);
    }

    public static PointerEventData m_oPointerEventData = null;
    public static List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
}
