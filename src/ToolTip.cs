using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// ToolTip handles the display of the tooltip when hovering over a gameobject
/// </summary>
public partial class ToolTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    /// <summary>
    /// ToolTip Text
    /// </summary>
    public string ToolTipText;
    /// <summary>
    /// Max width before the text wraps. 0 = disable wrapping.
    /// </summary>
    [Tooltip("Max width before the text wraps. 0 = disable wrapping.")]
    public float MaxWidth = 300f;

    /// <summary>
    /// Seconds before the tooltip is displayed
    /// </summary>
    [Tooltip("Seconds before the tooltip is displayed")]
    public float DisplayDelay = 0.5f;

    /// <summary>
    /// Max time the tooltip is diplayed, 0 = forever
    /// </summary>
    [Tooltip("Max time the tooltip is diplayed, 0 = forever")]
    public float DisplayMaxTime = 5f;

    /// <summary>
    /// Zero means "not set" for both times. This relies on Time.time being above zero once hovering
    /// starts.
    /// </summary>
    private float _hitTime;
    private float _displayTime;

    private bool _hidden;

    private Collider _localCollider;

    private bool _inRect;

    /// <summary>
    /// The prefab tooltips are made from, loaded by the first ToolTip to start.
    /// </summary>
    public static GameObject ToolTipTemplate;

    /// <summary>
    /// A tooltip object shared by every ToolTip in place of the template, when set.
    /// </summary>
    public static GameObject CustomToolTip;

    private GameObject _activeToolTipGO;

    public void Hide() {
        this._hidden = true;
    }

    public void Show() {
        this._hidden = false;
    }

    void Start() {
        if (ToolTipTemplate == null) {
            ToolTipTemplate = Resources.Load<GameObject>("Controls/ToolTipTemplate");
        }

        // Rect-based tooltips are driven by pointer enter and exit. Other objects need a collider
        // for raycasting every frame.
        if (!(this.transform is RectTransform)) {
            this._localCollider = this.GetComponent<Collider>();
        }
    }

    void OnDisable() {
        this.DestroyActiveToolTip();
    }

    void Update() {
        // Non-UI objects poll each frame because they get no pointer events without a
        // collider-based raycaster.
        if (this._inRect || this._localCollider != null) {
            this.UpdateTooltipPos();
        }
    }

    private void UpdateTooltipPos() {

        Vector3 worldPosHit;
        if (this.GetHitPosition(out worldPosHit)) {
            if (this._hitTime == 0) {
                this._hitTime = Time.time;
            }
            // The display time is stamped once, after the ray has rested on the target for
            // DisplayDelay seconds.
            if (this._displayTime == 0 && Time.time - this._hitTime >= this.DisplayDelay) {
                this._displayTime = Time.time;
            }

            if (this._displayTime != 0) {
                this.UpdateActiveTooltip(worldPosHit);
            }
        }
        else {
            // Losing the hit resets both timers, so the delay restarts on the next hover.
            this.DestroyActiveToolTip();
        }
    }

    private bool GetHitPosition(out Vector3 worldPosHit) {
        worldPosHit = Vector3.zero;
        if (this.transform is RectTransform) {
            var hit = RaycastUtils.RaycastUIRectTransform(this.transform as RectTransform);
            if (hit != null) {
                worldPosHit = hit.Value.point;
                return true;
            }
        }
        else {
            RaycastHit hit;
            if (this._localCollider != null && this._localCollider.Raycast(InputManager.Instance().GetCurrentRay(), out hit, float.MaxValue)) {
                worldPosHit = hit.point;
                return true;
            }
        }

        return false;
    }

    private void DestroyActiveToolTip() {
        // Clears the hidden flag too, so a Hide call lasts only until the tooltip is next torn
        // down.
        this._hidden = false;
        this._displayTime = this._hitTime = 0;

        if (this._activeToolTipGO == null) {
            return;
        }

        // Destroy the game object only if it is not the custom one
        if (this._activeToolTipGO == ToolTip.CustomToolTip) {
            this._activeToolTipGO.SetActive(false);
        }
        else {
            GameObject.Destroy(this._activeToolTipGO);
        }
        this._activeToolTipGO = null;
    }

    private void UpdateActiveTooltip(Vector3 worldPos) {
        // Create tooltip if none exists
        if (this._activeToolTipGO == null) {
            // Instantiate from template if no custom tooltip specified
            if (ToolTip.CustomToolTip == null) {
                this._activeToolTipGO = Instantiate(ToolTip.ToolTipTemplate);
                // Parented to the nearest Canvas above this object. The tooltip is not parented if
                // there is no canvas above it.
                var parentCanvas = this.GetComponentInParent<Canvas>();
                if (parentCanvas != null) {
                    this._activeToolTipGO.transform.SetParent(parentCanvas.transform, false);
                }
                this._activeToolTipGO.GetComponentInChildren<Text>().text = this.ToolTipText;

                // Sizing is deferred through UiDispatcher so the new Text can report its preferred
                // width after layout has run.
                UnitySingleton<UiDispatcher>.Instance().Dispatch(this.UpdateTooltipSize);
            }
            else {
                // Use the global tooltip: shared between ToolTip instances
                // Currently, overlapping ToolTips are not supported with a global ToolTip specified
                this._activeToolTipGO = ToolTip.CustomToolTip;
                this._activeToolTipGO.SetActive(true);
            }
        }

        // Visibility is re-evaluated every update. With DisplayMaxTime 5, the tooltip hides 5 s
        // after it appears but is not destroyed.
        this._activeToolTipGO.SetActive(!this._hidden && (this.DisplayMaxTime == 0 || Time.time - this._displayTime < this.DisplayMaxTime));

        this._activeToolTipGO.transform.position = worldPos;

        if (this._activeToolTipGO.transform is RectTransform) {
            var rectTransform = this._activeToolTipGO.transform as RectTransform;
            // Nudged one unit along -Z so it draws in front of the surface it sits on.
            rectTransform.anchoredPosition3D += Vector3.back;
        }
    }

    private void UpdateTooltipSize() {
        if (this._activeToolTipGO == null) {
            return;
        }
        var text = this._activeToolTipGO.GetComponentInChildren<Text>();

        var width = LayoutUtility.GetPreferredWidth(text.rectTransform);
        var panel = text.transform.parent as RectTransform;

        var height = panel.sizeDelta.y;
        if (this.MaxWidth > 0) {
            // Height grows by the number of wrapped lines the width implies. With width 650 and
            // MaxWidth 300, there are 3 lines, so the height is tripled and the width is capped at
            // 300.
            height *= Mathf.Ceil(width / this.MaxWidth);
            width = Mathf.Min(width, this.MaxWidth);
        }

        // Adds 20 of horizontal padding. The panel is offset so its top-left corner sits near the
        // hit point.
        panel.sizeDelta = new Vector2(width + 20, height);
        panel.anchoredPosition = new Vector2((width / 2) + 20, -(height / 2) - 10);
    }

    public void OnPointerEnter(PointerEventData eventData) {
        this._inRect = true;
    }
    public void OnPointerExit(PointerEventData eventData) {
        this._inRect = false;
        this.DestroyActiveToolTip();
    }
}
