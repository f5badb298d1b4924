/*
 * Drives a horizontally scrolling strip of preview buttons, shown either as a tilted coverflow or
 * as a flat carousel. LoadData copies the items and starts the LoadDataImpl coroutine, which
 * builds one button per item from a resource template. Update turns finger drags into a fractional
 * cover position and eases it onto whole items after release. LayoutItems then places every button
 * from that position on each frame. Buttons become clickable only once scrolling has come to rest,
 * and clicks are forwarded through ItemSelected.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public class CoverflowPanel : MonoBehaviour {
    public enum DisplayMode {
        Coverflow,
        Carrossel
    }

    /// <summary>
    /// Used both for a click on a button (ItemSelected) and for the item the strip settles on
    /// (ItemChanged).
    /// </summary>
    public delegate void SelectedItemDelegate(IPreviewProvider item);
    public event SelectedItemDelegate ItemSelected;
    public event SelectedItemDelegate ItemChanged;

    public DisplayMode Mode = DisplayMode.Coverflow;

    private float _widthScale = 1.0f;

    public float WidthScale {
        get { return this._widthScale; }
        set { this._widthScale = value; }
    }

    /// <summary>
    /// Fractional index of the centred item, kept within 0.._maxCoverPos; a whole number means an
    /// item sits exactly in the middle.
    /// </summary>
    private float _coverPos = 0.0f;
    private float _maxCoverPos = 0.0f;
    /// <summary>
    /// Within this distance of _coverPos an item is still eased toward the centre and counts as
    /// selectable.
    /// </summary>
    const float CoverFlowEpislon = 0.49f;
    /// <summary>
    /// Within this distance an item snaps fully to the centre. The same value is the drag speed
    /// above which the strip counts as moving, and the coasting cut-off.
    /// </summary>
    const float CoverFlowLock = 0.15f;
    const int MaxVisiblePanels = 10;

    private SpriteState _normalState;
    private SpriteState _readyState;
    private Mask _mask;
    private ToolTip _toolTip;
    private GameObject _coverflowTemplate;

    /// <summary>
    /// Vector3.zero marks that no drag is in progress, so the first sample after a touch is only
    /// stored.
    /// </summary>
    Vector3 _lastFingerPos = Vector3.zero;
    float _lastFingerDelta = 0f;

    private float _maxPos = 0f;

    // Use this for initialization
    void Start() {
        // Add stencil (masker)
        _mask = this.gameObject.AddComponent<Mask>();
        // The almost-transparent Image gives the Mask a graphic to clip the child buttons against.
        Image img = this.gameObject.AddComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0.02f);

        // Get the items template
        _coverflowTemplate = Resources.Load<GameObject>("Controls/PreviewButton");

        // Flip buttons
        Button btn = _coverflowTemplate.GetComponent<Button>();
        Image btnImg = _coverflowTemplate.GetComponent<Image>();

        // In the normal state the highlighted sprite is the plain sprite, so an idle button shows
        // no highlight. The ready state keeps the template's real highlight.
        this._normalState = new SpriteState {
            disabledSprite = btnImg.sprite,
            highlightedSprite = btnImg.sprite,
            pressedSprite = btn.spriteState.pressedSprite
        };

        this._readyState = new SpriteState {
            disabledSprite = btnImg.sprite,
            highlightedSprite = btn.spriteState.highlightedSprite,
            pressedSprite = btn.spriteState.pressedSprite
        };

        // Set on the template itself, so every instantiated button starts in the normal state.
        btn.spriteState = _normalState;

        // Calculate coverflow values
        float panelWidth = ((transform as RectTransform).rect).width;
        // Half the panel width less 5% of the full width. For a 1000-wide panel this gives 450, so
        // the first side step sits at ±75.
        float xBound = panelWidth / 2.0f - (panelWidth * 0.05f);

        this._stepFirstPosLeft = new Vector3(-xBound / 6.0f, 0f, 0f);
        this._stepMaxWindowPosLeft = new Vector3(-xBound, 0f, 0f);

        this._stepFirstPosRight = new Vector3(xBound / 6.0f, 0f, 0f);
        this._stepMaxWindowPosRight = new Vector3(xBound, 0f, 0f);
        
        _toolTip = this.gameObject.AddComponent<ToolTip>();
        _toolTip.ToolTipText = "Pinch and drag left/right to adjust selection. Tap on the center item to select.";
        _toolTip.DisplayDelay = 2.0f;
        _toolTip.DisplayMaxTime = 6.0f;
        _toolTip.enabled = false;

        // LoadData only starts loading once the template exists. Data supplied before Start is
        // loaded here instead.
        if (null == _activeLoad) {
            this._activeLoad = StartCoroutine(LoadDataImpl());
        }
    }

    // Update is called once per frame
    void Update() {
        if (UnitySingleton<InputManager>.Instance().IsFingerDown()) {
            _toolTip.Hide();
            // Handle finger move events to drive the side navigation
            Vector3? fp = UnitySingleton<InputManager>.Instance().GetFingerPosition();
            if (fp != null) {
                // The first frame of a drag only records the finger and moves nothing.
                if (_lastFingerPos == Vector3.zero) {
                    _lastFingerPos = fp.Value;
                } else {
                    Vector3 camRot = UnitySingleton<UnifiedCamera>.Instance().GetCameraRotation() * Vector3.right;
                    Vector3 delta = fp.Value - _lastFingerPos;
                    // The distance starts negative and becomes positive when the motion runs
                    // against the camera's right axis. Dragging right therefore lowers the index
                    // and dragging left raises it.
                    float dist = -delta.magnitude;

                    if (Vector3.Dot(camRot, delta.normalized) < 0f) {
                        dist *= -1f;
                    }

                    // The distance is scaled by a fixed divisor. The result is kept as the
                    // per-frame step that continues as coasting after release.
                    _lastFingerDelta = dist / 0.0254f;
                    _coverPos += _lastFingerDelta;
                    _lastFingerPos = fp.Value;

                    _coverPos = Mathf.Clamp(_coverPos, 0f, _maxCoverPos);

                    // A fast drag makes every button non-interactive until the strip has settled
                    // again.
                    if (Mathf.Abs(_lastFingerDelta) > CoverFlowLock) {
                        this._hasCoverflowStopped = false;
                    }
                }
            }
        } else {
            // Release finger magnetize effect
            if (_lastFingerPos != Vector3.zero) {
                _lastFingerPos = Vector3.zero;
                // On the first frame after release, a fixed step is chosen toward the nearer whole
                // index. For example, 2.3 coasts down and 2.7 coasts up, at 2 units per second
                // based on that frame's deltaTime.
                if (Mathf.Abs(_coverPos - (int)_coverPos) < 0.5f) {
                    _lastFingerDelta = -2f * Time.deltaTime;
                } else {
                    _lastFingerDelta = 2f * Time.deltaTime;
                }
            } else {
                // Slow continue coast properly
                if (Mathf.Abs(_coverPos - (int)_coverPos) > CoverFlowLock) {
                    // Coasting continues while the fractional part is above the lock. For example,
                    // 2.3 drifts down to about 2.15, and 2.7 crosses 3.0 and stops there.
                    _coverPos += _lastFingerDelta;
                    _coverPos = Mathf.Clamp(_coverPos, 0f, _maxCoverPos);
                } else if(!UnitySingleton<InputManager>.Instance().IsSelectDetected())
                {
                    // Coasting stops with a snap to the whole index, but not while a select
                    // gesture is detected. ItemChanged is then raised on every frame in which the
                    // strip rests, not only once.
                    _coverPos = (int) _coverPos;
                    _lastFingerDelta = 0f;
                    this._hasCoverflowStopped = true;

                    if(ItemChanged != null && this._dataItems != null && (int) _coverPos >= 0 && (int) _coverPos < this._dataItems.Count)
                        ItemChanged(this._dataItems[(int) _coverPos]);
                }
            }
        }

        // Layout runs every frame, including while LoadDataImpl is still creating buttons; items
        // without a button yet are skipped.
        LayoutItems();
    }

    Dictionary<string, Transform> _itemDict = new Dictionary<string, Transform>();
    Coroutine _activeLoad;
    /// <summary>
    /// The start index is clamped to the new list. Any load in progress is stopped before a new one
    /// begins, so two coroutines never fill _itemDict at once.
    /// </summary>
    public void LoadData(IEnumerable<IPreviewProvider> items, int startIndex = 0) {
        this._dataItems = items.ToList();
        // With an empty list the upper bound is -1.
        this._startIndex = Mathf.Clamp(startIndex, 0, this._dataItems.Count - 1);

        // Stop pending loading
        if (null != _activeLoad) {
            StopCoroutine(_activeLoad);
            _activeLoad = null;
        }

        // An inactive object cannot run coroutines, and before Start the template is missing. In
        // either case Start begins the load later.
        if (this.gameObject.activeInHierarchy && null != _coverflowTemplate) {
            this._activeLoad = StartCoroutine(LoadDataImpl());
        }
    }

    private int _startIndex = 0;
    public void SetActiveIndex(int newIndex) {
        // Only the position moves. The release coasting in Update then settles it if it is not
        // whole.
        this._coverPos = Mathf.Clamp(newIndex, 0, _maxCoverPos);
    }

    public int GetActiveIndex() {
        // Rounds to the nearest item, so 2.5 returns 3 and 2.49 returns 2.
        return (int)(this._coverPos + 0.5f);
    }

    bool _hasCoverflowStopped = false;

    List<IPreviewProvider> _dataItems;
    Vector3 _stepMaxWindowPosLeft;
    Vector3 _stepMaxWindowPosRight;
    Vector3 _stepMaxPosLeft;
    Vector3 _stepMaxPosRight;
    Vector3 _stepFirstPosLeft;
    Vector3 _stepFirstPosRight;
    Quaternion _stepFirstQuatLeft = Quaternion.AngleAxis(-55, Vector3.up);
    Quaternion _stepMaxQuatLeft = Quaternion.AngleAxis(-95, Vector3.up);
    Quaternion _stepFirstQuatRight = Quaternion.AngleAxis(55, Vector3.up);
    Quaternion _stepMaxQuatRight = Quaternion.AngleAxis(95, Vector3.up);
    /// <summary>
    /// The code up to the first yield runs at once when StartCoroutine is called, so _maxCoverPos
    /// and _coverPos are set immediately. After that, one button is created per frame.
    /// </summary>
    IEnumerator LoadDataImpl() {
        if (null == this._dataItems || null == _coverflowTemplate) {
            yield break;
        }

        this._maxCoverPos = this._dataItems.Count - 1;
        this._coverPos = this._startIndex;

        // The drag hint only matters when there is more than one item to scroll through.
        this._toolTip.enabled = (this._dataItems.Count > 1);

        // Cleanup
        for (int i = 0; i < transform.childCount; i++) {
            Transform t = transform.GetChild(i);
            // Destroy takes effect at the end of the frame, so childCount stays stable during this
            // loop.
            Destroy(t.gameObject);
        }

        // Determine layout info
        float panelHeight = ((transform as RectTransform).rect).height;

        // HACK: Reduce panel height here, they will be cut off otherwise, just below other buttons...
        float useHeight = panelHeight * 0.8f;
        // Buttons use 80% of the panel height with a 1.25 width ratio. For example, a 400-high
        // panel gives 320 × 400 at a WidthScale of 1.
        float useWidth = (useHeight * 1.25f) * _widthScale;

        // The outermost positions reach at least the window bounds, and reach further when there
        // are more than 12 items. For example, 20 items give ten first steps, about 1.67 × xBound.
        this._stepMaxPosLeft = new Vector3(Mathf.Min(_stepMaxWindowPosLeft.x, _stepFirstPosLeft.x * (this._dataItems.Count / 2f)), 0f);
        this._stepMaxPosRight = new Vector3(Mathf.Max(_stepMaxWindowPosRight.x, _stepFirstPosRight.x * (this._dataItems.Count / 2f)), 0f);

        this._itemDict.Clear();

        // Add all items
        foreach (IPreviewProvider item in this._dataItems) {
            GameObject go = Instantiate(_coverflowTemplate);
            go.transform.SetParent(this.transform, false);

            RectTransform rt = go.transform as RectTransform;
            if (rt != null) {
                rt.sizeDelta = new Vector2(useWidth, useHeight);
            }

            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var button = go.GetComponent<PreviewButton>();
            button.SetData(item);
            button.ButtonClicked += PreviewButton_ButtonClicked;
            // Buttons are found by item ID. A repeated ID replaces the earlier entry, and the
            // earlier button is no longer laid out.
            this._itemDict[item.ID] = go.transform;

            yield return null;
        }

        this.SetupLayout();
        this.LayoutItems();
    }

    void SetupLayout() {
        switch (this.Mode) {
            case DisplayMode.Coverflow: {
                    break;
                }
            case DisplayMode.Carrossel: {
                    // The carousel draws without clipping, and the parent's backdrop Image is
                    // hidden if it has one.
                    _mask.enabled = false;
                    Image img = this.transform.parent.gameObject.GetComponent<Image>();
                    if (null != img) {
                        img.enabled = false;
                    }

                    break;
                }
            default: break;
        }
    }
    void LayoutItems() {
        switch (this.Mode) {
            case DisplayMode.Coverflow: {
                    this.ApplyCoverflow();
                    break;
                }
            case DisplayMode.Carrossel: {
                    this.ApplyCarrossel();
                    break;
                }
            default: break;
        }
    }

    void PreviewButton_ButtonClicked(IPreviewProvider itemClicked) {
        if (ItemSelected != null) {
            ItemSelected(itemClicked);
        }
    }

    /// <summary>
    /// Each item falls in one of three bands by its distance from _coverPos: centred, easing toward
    /// the first side step, or spread between the first and the outermost step. The ordering puts
    /// farther items behind and the centre on top.
    /// </summary>
    void ApplyCoverflow() {
        if (null == this._dataItems) {
            return;
        }

        for (int i = 0; i < this._dataItems.Count; i++) {
            Transform t = null;
            if (!this._itemDict.TryGetValue(this._dataItems[i].ID, out t) || t == null) {
                continue;
            }

            bool viableForSelect = false;
            if (Mathf.Abs(i - _coverPos) < CoverFlowLock) {
                // Is 'center'
                t.SetAsLastSibling();

                viableForSelect = true;
                t.localRotation = Quaternion.identity;
                t.localPosition = Vector3.zero;
            } else if (Mathf.Abs(i - _coverPos) < CoverFlowEpislon) {
                // Ease between definitions
                t.SetAsLastSibling();

                viableForSelect = true;
                if (i < _coverPos) {
                    // This is to the left, ease from default, slerp
                    float dl = (_coverPos - i - CoverFlowLock) / (CoverFlowEpislon - CoverFlowLock);

                    t.localRotation = Quaternion.Slerp(Quaternion.identity, this._stepFirstQuatLeft, dl);
                    t.localPosition = Vector3.Lerp(Vector3.zero, this._stepFirstPosLeft, dl);
                } else if (i > _coverPos) {
                    // Opposite
                    float dr = (i - _coverPos - CoverFlowLock) / (CoverFlowEpislon - CoverFlowLock);

                    t.localRotation = Quaternion.Slerp(Quaternion.identity, this._stepFirstQuatRight, dr);
                    t.localPosition = Vector3.Lerp(Vector3.zero, this._stepFirstPosRight, dr);
                }
            } else {
                if (i < _coverPos) {
                    // This is to the left, ease completely
                    t.SetSiblingIndex(i);
                    // The distance is divided by the last index. With 11 items, an item 5 places
                    // away is half-way to the outermost angle and position.
                    float dl = (_coverPos - i) / _maxCoverPos;

                    t.localRotation = Quaternion.Slerp(this._stepFirstQuatLeft, this._stepMaxQuatLeft, dl);
                    t.localPosition = Vector3.Lerp(this._stepFirstPosLeft, this._stepMaxPosLeft, dl);
                } else if (i > _coverPos) {
                    // Opposite
                    t.SetSiblingIndex((int) (_maxCoverPos - i));
                    float dr = (i - _coverPos) / _maxCoverPos;

                    t.localRotation = Quaternion.Slerp(this._stepFirstQuatRight, this._stepMaxQuatRight, dr);
                    t.localPosition = Vector3.Lerp(this._stepFirstPosRight, this._stepMaxPosRight, dr);
                }
            }

            Button btn = t.gameObject.GetComponent<Button>();
            // Only buttons near the centre can be clicked, and only after the strip has stopped.
            // Their sprite state changes to show the highlight.
            btn.interactable = this._hasCoverflowStopped && viableForSelect;
            btn.spriteState = (!btn.interactable) ? this._normalState : this._readyState;
        }
    }

    float _carrosselPadding = 3;
    void ApplyCarrossel() {
        if (null == this._dataItems) {
            return;
        }

        for (int i = 0; i < this._dataItems.Count; i++) {
            Transform t = null;
            if (!this._itemDict.TryGetValue(this._dataItems[i].ID, out t) || t == null) {
                continue;
            }

            RectTransform rt = t as RectTransform;
            // In carousel mode every visible button is selectable once the strip has stopped.
            bool viableForSelect = true;
            if (Mathf.Abs(i - _coverPos) < CoverFlowLock) {
                // Is 'center'
                t.SetAsLastSibling();

                viableForSelect = true;
                t.localRotation = Quaternion.identity;
                t.localPosition = Vector3.zero;
            } else {
                t.localRotation = Quaternion.identity;
                float itemWidth = rt.sizeDelta.x;
                // Items lie in a straight row, one width plus padding apart, offset by their
                // distance from _coverPos. For example, at 1.5 the item with index 3 sits 1.5
                // spacings to the right.
                t.localPosition = new Vector3((i - _coverPos) * (itemWidth + this._carrosselPadding), 0f, 0f);
            }

            Button btn = t.gameObject.GetComponent<Button>();
            btn.interactable = this._hasCoverflowStopped && viableForSelect;
            btn.spriteState = (!btn.interactable) ? this._normalState : this._readyState;
        }
    }
}
