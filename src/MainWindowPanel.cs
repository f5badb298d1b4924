/*
 * Hosts a tool's content inside a pinnable window and lays it out differently for touch screens
 * and for other input. The static Load and LoadPopout create the panel under the pinnable panel
 * root, place it along the camera forward at the tagalong distance, load the tool, then move its
 * content and title button into the panel before showing it. SetWindowLayout either resizes the
 * content rect directly on touch screens or plays the Expand or Collapse animation when the header
 * size changes, first ending any active scale-handle transform. ClosePanel notifies the content
 * only on its first call.
 */
using HoloToolkit.Unity;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This is the main panel container for tool content.
/// </summary>
public class MainWindowPanel : PanelBase
{
    public RectTransform rectTransform
    {
        get { return transform as RectTransform; }
    }

    public bool IsPopout
    {
        get { return _isPopout; }
    }

    public bool IsTransforming
    {
        get { return _isTransforming; }
    }

    public Animator ExpandCollapse;

    private IMainWindowContent _content;
    private bool _isTransforming;

    private MainWindowLayout _layout;
    private bool _isPopout;
    private bool _hasSetWindowLayout;
    private bool _isClosing;

    public float NarrowWidth { get; set; }
    public float WideWidth { get; set; }
    public bool HideHeader { get; set; }

    public override void Awake()
    {
        base.Awake();
        // The narrow width is fixed at 510. On touch screens the wide width matches it, so the
        // Standard layout becomes a fixed-width strip on the left. Otherwise the -1 makes the
        // WideWidth > 0 checks in ApplyTouchLayout fail, so Standard stretches to the full width.
        NarrowWidth = 510f;
        if (InputManager.Instance().IsTouchScreen)
        {
            WideWidth = NarrowWidth;
        }
        else
        {
            WideWidth = -1;
        }

        // The distance is set in Awake so that Load and LoadPopout can read it when they place the
        // panel.
        GetComponent<SimpleTagalong>().TagalongDistance = BumpDistance.GetUiDistance();
    }

    public override void Start()
    {
        base.Start();

        // Snaps to the expanded state. On touch screens the animator and the transform and pin
        // buttons are switched off, and _layout is applied directly: it holds whatever
        // SetWindowLayout stored before Start, or the enum default if it was never called.
        DoExpand(false);

        if (InputManager.Instance().IsTouchScreen)
        {
            ExpandCollapse.enabled = false;
            TransformButton.SetActive(false);
            PinButton.SetActive(false);

            ApplyTouchLayout(_layout);
        }
    }

    public bool LayoutHasSmallHeader
    {
        get { return DoesLayoutUseSmallHeader(_layout); }
    }

    /// <summary>
    /// Only StandardNarrow counts as the small-header layout; every other layout uses the full
    /// header.
    /// </summary>
    private static bool DoesLayoutUseSmallHeader(MainWindowLayout layout)
    {
        return layout == MainWindowLayout.StandardNarrow;
    }

    private void DoExpand(bool animate)
    {
        // A normalized time of 0 plays the clip from its start, while 1 jumps straight to its end
        // state with no visible animation.
        ExpandCollapse.Play("Expand", 0, animate ? 0 : 1);
    }

    private void DoCollapse(bool animate)
    {
        ExpandCollapse.Play("Collapse", 0, animate ? 0 : 1);
    }

    private void ApplyTouchLayout(MainWindowLayout newLayout)
    {
        var headerRect = HeaderArea.transform as RectTransform;
        var contentRect = ContentArea.transform as RectTransform;
        // The content is shrunk by the header height so that it sits below the header. Hiding the
        // header sets that height to 0, so the content then fills the panel.
        float headerHeight = headerRect.sizeDelta.y;

        if (HideHeader)
        {
            HeaderArea.SetActive(false);
            headerHeight = 0;
        }

        switch (newLayout)
        {
            // Touchscreen only has 2 layouts: Standard and StandardNarrow
            case MainWindowLayout.Standard:
                // Top left, fill width/height
                if (WideWidth > 0)
                {
                    // With anchorMin at zero, anchorMax of Vector2.up pins both horizontal anchors
                    // to the left edge while stretching vertically. sizeDelta.x is then an
                    // absolute width, and sizeDelta.y of -headerHeight makes the rect shorter than
                    // its parent by the header height.
                    contentRect.anchorMax = Vector2.up;
                }
                else
                {
                    contentRect.anchorMax = Vector2.one;
                }
                contentRect.anchorMin = Vector2.zero;
                if (WideWidth > 0)
                {
                    // For example, with a width of 510 and a header of 80, the position is (255,
                    // -40) and the size delta is (510, -80).
                    contentRect.anchoredPosition = new Vector2(WideWidth/2, -headerHeight/2);
                    contentRect.sizeDelta = new Vector2(WideWidth, -headerHeight);
                }
                else
                {
                    contentRect.anchoredPosition = new Vector2(0, -headerHeight/2);
                    contentRect.sizeDelta = new Vector2(0, -headerHeight);
                }
                break;

            case MainWindowLayout.StandardNarrow:
                // Top left corner, narrow width
                contentRect.anchorMax = Vector2.up;
                contentRect.anchorMin = Vector2.zero;
                contentRect.anchoredPosition = new Vector2(NarrowWidth/2, -headerHeight/2);
                contentRect.sizeDelta = new Vector2(NarrowWidth, -headerHeight);
                break;
        }
    }

    public void SetWindowLayout(MainWindowLayout newLayout)
    {
        if (InputManager.Instance().IsTouchScreen)
        {
            ApplyTouchLayout(newLayout);
        }
        else
        {
            StopTransformOperation();

            // An expand plays only when leaving StandardNarrow, and a collapse only when entering
            // it. Switching between two full-header layouts plays nothing. LayoutHasSmallHeader
            // still reads the old _layout here, which is why _layout is assigned last.
            bool shouldExpand = LayoutHasSmallHeader && !DoesLayoutUseSmallHeader(newLayout);
            bool shouldCollapse = !LayoutHasSmallHeader && DoesLayoutUseSmallHeader(newLayout);

            if (shouldExpand)
            {
                // The first call snaps to the new state; only later calls animate.
                DoExpand(_hasSetWindowLayout);
            }

            if (shouldCollapse)
            {
                DoCollapse(_hasSetWindowLayout);
            }
        }

        _hasSetWindowLayout = true;
        _layout = newLayout;
    }

    public bool IsClosing
    {
        get { return _isClosing; }
    }

    public override void ClosePanel()
    {
        // The guard makes repeated calls no-ops, so OnClosePanel runs at most once. The flag is
        // never cleared.
        if (!_isClosing)
        {
            _isClosing = true;
            _content.OnClosePanel(this);
            base.ClosePanel();
        }
    }

    public void OnClose()
    {
        _content.OnCloseUI(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // After destruction, unreferenced assets are unloaded and the current room mode is
        // recorded as a screen for analytics.
        Resources.UnloadUnusedAssets();
        AnalyticsManager.RecordScreen(RoomManager.Instance().Mode.ToString());
    }

    public void OnTransform()
    {
        // Toggles the transform mode. Entering it attaches the scale handle and disables the
        // tagalong so that the panel holds still while it is resized. Leaving it detaches the
        // handle and turns the tagalong back on only if the panel is not pinned.
        if (!_isTransforming)
        {
            ScaleHandle.Attach(transform as RectTransform);
            GetComponent<SimpleTagalong>().enabled = false;
            _isTransforming = true;
        }
        else
        {
            ScaleHandle.Detach(transform as RectTransform);
            GetComponent<SimpleTagalong>().enabled = !IsPinned;
            _isTransforming = false;
        }
    }

    private void StopTransformOperation()
    {
        if (IsTransforming)
        {
            OnTransform();
        }
    }

    public void OnPin()
    {
        // Ends transform mode before pinning so that the scale handle is detached first.
        StopTransformOperation();
        PinPanel();
    }

    public void Stay()
    {
        // These three methods only switch the LazyTagalong mode; the SimpleTagalong component is
        // not changed here.
        GetComponent<LazyTagalong>().TagalongMode = LazyTagalong.TagMode.OffToSide;
    }

    public void Follow()
    {
        GetComponent<LazyTagalong>().TagalongMode = LazyTagalong.TagMode.InFront;
    }

    public void ForceInFront()
    {
        GetComponent<LazyTagalong>().TagalongMode = LazyTagalong.TagMode.StayInFront;
    }

    public static T Load<T>() where T : ToolBase, IMainWindowContent
    {
        // Create the panel
        var panel = GameManager.Instance().LoadPanel<MainWindowPanel>(null, true, true);
        // Differs from LoadPopout only in how the panel is created and in leaving _isPopout false.
        panel.transform.SetParent(PinnablePanelRoot.Instance().transform);
        // Distance each time invariant of IPD
        panel.transform.position = UnitySingleton<UnifiedCamera>.Instance().GetCameraForward() * panel.GetComponent<SimpleTagalong>().TagalongDistance;

        var content = ToolBase.LoadTool<T>(null, true);
        // _content has to be set here, because ClosePanel and OnClose call into it.
        panel._content = content;

        // Move everything else into the panel
        content.transform.SetParent(panel.ContentArea.transform, false);
        content.ButtonObject.transform.SetParent(panel.TitleArea.transform, false);

        // Show all set
        panel.ShowPanel(true);
        content.gameObject.SetActive(true);

        return content;
    }

    public static T LoadPopout<T>() where T : ToolBase, IMainWindowContent
    {
        // Create the panel
        var panel = PinnablePanel.LoadPanel<MainWindowPanel>("Panels/MainWindowPanel", true);

        // Marks the panel as a popout.
        panel._isPopout = true;
        panel.transform.SetParent(PinnablePanelRoot.Instance().transform);
        // Distance each time invariant of IPD
        panel.transform.position = UnitySingleton<UnifiedCamera>.Instance().GetCameraForward() * panel.GetComponent<SimpleTagalong>().TagalongDistance;

        var content = ToolBase.LoadTool<T>(null, true);
        panel._content = content;

        // Move everything else into the panel
        content.transform.SetParent(panel.ContentArea.transform, false);
        content.ButtonObject.transform.SetParent(panel.TitleArea.transform, false);

        // Show all set
        panel.ShowPanel(true);
        content.gameObject.SetActive(true);

        return content;
    }

    public static T FindPanel<T>() where T : MonoBehaviour
    {
        var panels = PinnablePanelRoot.Instance().gameObject.GetComponentsInChildren<MainWindowPanel>();
        foreach (var panel in panels)
        {
            // Returns the first content of type T found in any main window under the root, or null
            // if none has it.
            var content = panel.GetComponentInChildren<T>();
            if (content != null)
            {
                return content;
            }
        }
        return null;
    }

    public static void Close<T>() where T : MonoBehaviour
    {
        // Unlike FindPanel, this closes every panel that contains a T, not just the first.
        var panels = PinnablePanelRoot.Instance().gameObject.GetComponentsInChildren<MainWindowPanel>();
        foreach (var panel in panels)
        {
            if (panel.GetComponentInChildren<T>() != null)
            {
                panel.ClosePanel();
            }
        }
    }

}
