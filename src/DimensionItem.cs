/*
 * Links one list row to a DimensionLine measurement. Start moves the line under DimensionParent
 * and subscribes to room setting changes. While the line is being drawn, its length text is
 * refreshed every frame; LineDone then freezes it, moves the trash icon onto the line's text and
 * builds a BoxCollider there. Once done, hovering the text or the trash icon reveals the icon, and
 * releasing over it destroys the row, whose OnDestroy unsubscribes and destroys the line too.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class DimensionItem : MonoBehaviour
{
    public DimensionLine Dimension;
    public Text DimensionText;

    public Image EyeImage;
    public GameObject DimensionTrash;
    public Sprite HiddenSprite;

    private Sprite _visibleSprite;

    public Transform DimensionParent;

    public bool Visible
    {
        get
        {
            // Visibility is read from the line object itself, so it reports false while any parent
            // of the line is inactive.
            return Dimension.gameObject.activeInHierarchy;
        }
        set
        {
            Dimension.gameObject.SetActive(value);
            RefreshVisibilityIcon();
        }
    }

    private bool _isLineChanging;
    private bool _updateBoxCollider;
	
    private BoxCollider _textBoxCollider;

    private float _firstHover;
    private float _lastHover;
    private const float HoverWaitTime = 0.5f;
    private const float HoverTrashTime = 0.5f;

    // Use this for initialization
    void Start()
    {
        _visibleSprite = EyeImage.sprite;
        _isLineChanging = true;

        // Passing false keeps the line's local position, rotation and scale rather than its world
        // placement.
        Dimension.transform.SetParent(DimensionParent, false);
        DimensionTrash.SetActive(false);

        Singleton<RoomSettings>.Instance().SettingsChanged += RefreshDimensionLength;
    }
	
    // Update is called once per frame
    void Update()
    {
        if (_isLineChanging)
        {
            RefreshDimensionLength();
        }
        if (_updateBoxCollider)
        {
            _RebuildBoxCollider();
        }

        _UpdateItemClose();
    }

    public void OnClose()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        Singleton<RoomSettings>.Instance().SettingsChanged -= RefreshDimensionLength;
        Destroy(Dimension.gameObject);
    }

    public void RefreshDimensionLength()
    {
        DimensionText.text = DimensionUtils.GetDimensionText( Dimension.Length );
        // New text can change the text object's size, so the collider is rebuilt on the next
        // Update.
        _updateBoxCollider = true;
    }

    public void OnToggleVisibility()
    {
        Visible = !Visible;
    }

    public void RefreshVisibilityIcon()
    {
        EyeImage.sprite = Visible ? _visibleSprite : HiddenSprite;
    }

    public void LineDone()
    {
        _isLineChanging = false;
        DimensionTrash.SetActive(false);
        DimensionTrash.transform.SetParent(Dimension.DimensionTextGO.transform, false);

        _firstHover = _lastHover = 0f;

        _RebuildBoxCollider();
        RefreshDimensionLength();
    }

    public void LineResume()
    {
        _isLineChanging = true;
        DimensionTrash.SetActive(false);
    }

    private void _RebuildBoxCollider()
    {
        if (_textBoxCollider != null)
        {
            // Destroy takes effect at the end of the frame, and the new collider is added
            // alongside the old one until then.
            Destroy(_textBoxCollider);
        }
        _textBoxCollider = Dimension.DimensionTextGO.AddComponent<BoxCollider>();
       _updateBoxCollider = false;
    }

    private void _UpdateItemClose()
    {
        if (_textBoxCollider == null || _isLineChanging)
            return;

        RaycastHit hit;
        var ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();

        bool hitCollider = _textBoxCollider.Raycast(ray, out hit, float.MaxValue);
        bool hitTrash = false;
        if (!hitCollider && DimensionTrash.activeInHierarchy)
        {
            var testRay = RaycastUtils.RaycastUIRectTransform(
                DimensionTrash.transform as RectTransform);
            hitTrash = (testRay != null);
        }

        if (hitTrash && UnitySingleton<InputManager>.Instance().IsFingerReleased())
        {
            UnitySingleton<UiDispatcher>.Instance().Dispatch(OnClose);
        }
        else if (hitCollider || hitTrash)
        {
            // Example: a first hit at 10.0 s sets _firstHover, and at 10.6 s, 0.6 > 0.5 shows the
            // trash and sets _lastHover to 10.6. After the pointer leaves, the trash hides at 11.2
            // s, when 0.6 > 0.5 again, clearing both times. A hover that ends before the wait
            // keeps _firstHover, since _lastHover stays 0 and the reset branch does not run.
            if (_firstHover == 0f)
            {
                _firstHover = Time.time;
            }

            if (Time.time - _firstHover > HoverWaitTime)
            {
                DimensionTrash.SetActive(true);
                _lastHover = Time.time;
            }
        }
        else if (_lastHover != 0f && Time.time - _lastHover > HoverTrashTime)
        {
            DimensionTrash.SetActive(false);
            _lastHover = 0f;
            _firstHover = 0f;
        }
    }

    /// <summary>
    /// Runs the same hit test as _UpdateItemClose for a caller's ray, with no hover timing or state
    /// changes. The trash test uses only the trash rect, not the given ray.
    /// </summary>
    public bool RayHitsDimension(Ray ray)
    {
        if (_textBoxCollider == null || _isLineChanging)
            return false;

        RaycastHit hit;          
        bool hitCollider = _textBoxCollider.Raycast(ray, out hit, float.MaxValue);
        bool hitTrash = false;
        if (!hitCollider && DimensionTrash.activeInHierarchy)
        {
            var testRay = RaycastUtils.RaycastUIRectTransform(
                DimensionTrash.transform as RectTransform);
            hitTrash = (testRay != null);
        }

        return hitCollider || hitTrash;
    }
}
