/*
 * Hosts an inner horizontal strip of move, scale, rotate and anchor tools that all act on one
 * model holder. Awake starts LoadTabs, which loads the four tools one frame apart, hands each the
 * current _modelHolder, and then builds the inner TabbedMenuTool with this object as its provider.
 * Attach should therefore run before LoadTabs reaches those calls, or the tools get whatever
 * _modelHolder holds then. Selecting this tab sets RoomManager's manipulated model, restores the
 * inner tab remembered at the last deselect, shows or hides the strip on touch screens and starts
 * a delayed chain of tour tips. Deselecting stores the inner tab and clears that shared
 * RoomManager state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TransformTab : TabItemBase, ITabbedMenuProvider
{
    /// <summary>
    /// The inner tool strip; it stays null until LoadTabs finishes, and IsLoaded and Update rely on
    /// that.
    /// </summary>
    private TabbedMenuTool _tabs;
    private BrunoModelHolder _modelHolder;
    private ITabItem[] _tabItems;
    /// <summary>
    /// The inner tab restored on the next selection; when the anchor tool was active, the anchor
    /// tool's PrevTab is stored instead.
    /// </summary>
    private ITabItem _previousTab;
    private MoveModelTab _moveTab;
    private ScaleModelTab _scaleTab;
    private RotateModelTab _rotateTab;
    private AnchorModelTab _anchorTab;
    /// <summary>
    /// Backing field for the explicit ITabbedMenuProvider.TabMenu, kept apart from the inherited
    /// _tabMenu.
    /// </summary>
    private ITabbedMenu _providerMenu;

    public TransformTab()
    {
    }

    public void Attach(BrunoModelHolder modelHolder)
    {
        _modelHolder = modelHolder;
    }

    /// <summary>
    /// The tool is offered only in explore mode and only while collaboration allows manipulating
    /// the model.
    /// </summary>
    public override bool IsToolAvailable()
    {
        return UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ExploreMode && UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
    }

    public Vector2 ContentSize
    {
        get { return (transform as RectTransform).rect.size; }
    }

    #region ITabbedMenuProvider Members

    /// <summary>
    /// The inner tool strip, as the provider of its tabs; TabMenu (the tab's own) stays the outer
    /// menu this tab sits in.
    /// </summary>
    ITabbedMenu ITabbedMenuProvider.TabMenu
    {
        get { return _providerMenu; }
        set { _providerMenu = value; }
    }

    public string[] MenuItems
    {
        // There are no menu items; OnMenuSelected also returns false.
        get { return null; }
    }

    #endregion

    #region ITabProvider Members

    public ITabItem[] TabItems
    {
        get { return _tabItems; }
    }

    public ITabItem InitialTabItem
    {
        // No initial inner tab is offered; OnTabSelected restores _previousTab itself instead.
        get { return null; }
    }

    #endregion

    #region ITabbedMenuProvider Members


    public bool UseSmallHeader
    {
        get { return false; }
    }

    public void OnCloseUI(PanelBase panel)
    {

    }

    public void OnClosePanel(PanelBase panel)
    {

    }

    public void OnHomeSelected()
    {

    }

    public void OnGlobalBackSelected()
    {

    }

    public void OnSelectMenuItem(int idx)
    {
    }

    public bool OnMenuSelected()
    {
        // no menu
        return false;
    }

    #endregion

    public override void OnTabSelected(ITabItem previousTab)
    {
        // The background is hidden while selected and turned back on in OnTabDeselected.
        _tabMenu.ShowContentBackground = false;
        UnitySingleton<RoomManager>.Instance().ManipulatedModel = _modelHolder;
        StartCoroutine(ShowAppTour());
        // On the first selection nothing has been stored yet, so no inner tab is reselected.
        if (_previousTab != null)
        {
            _tabs.SelectTab(_previousTab);
        }
        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            // Picking this tab again while it is selected toggles the strip. Arriving from another
            // tab shows the strip, except when that tab is a TableTopTab or there was no previous
            // tab.
            if (ReferenceEquals(previousTab, this))
            {
                _tabs.gameObject.SetActive(!_tabs.gameObject.activeInHierarchy);
            }
            else
            {
                _tabs.gameObject.SetActive(previousTab != null && !(previousTab is TableTopTab));
            }
        }
        // Tap-to-dismiss is on only while the strip is hidden; on non-touch screens LoadTabs has
        // already activated the strip, so it ends up false there.
        UnitySingleton<RoomManager>.Instance().TapToDismissMenu = !_tabs.gameObject.activeInHierarchy;
    }

    private IEnumerator ShowAppTour()
    {
        // Waits half a second so the tips appear after the panel has settled.
        yield return new WaitForSeconds(0.5f);
        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            TourGuide.ShowActionTooltip(TourGuideTip.MultiTouchGestures,
                SM.T("Tip: Use 1 finger to rotate, 2 fingers to move and pinch to scale."),
                GetComponentInParent<Canvas>().transform);
        }
        // The two layouts place buttons at different indexes. Single-panel mode uses TabItems 1,
        // 2, 4 and 6 and points the home tip at the menu image; the other layout uses indexes 0, 5
        // and 1 and points the main-menu tip at the menu image. In both, each tip's callback opens
        // the next: transformation, main menu, immersive, then home.
        if (UnitySingleton<RoomManager>.Instance().UseSingleToolPanel)
        {
            var homeRT = (_tabMenu as TabbedMenuTool).MenuImage.transform as RectTransform;
            var scenesRT = _tabMenu.Provider.TabItems[1].TabButton.transform as RectTransform;
            var layerRT = _tabMenu.Provider.TabItems[2].TabButton.transform as RectTransform;
            var immersiveRT = _tabMenu.Provider.TabItems[4].TabButton.transform as RectTransform;
            var flyoutRT = _tabMenu.Provider.TabItems[6].TabButton.transform as RectTransform;
            TourGuide.ShowGuide(TourGuideTip.ManipulateTransformation,
                new Vector3(400, 100, 0),
                SM.T("The Transform panel includes tools to re-anchor, move, scale or rotate."),
                true,
                () =>
                {
                    TourGuide.ShowGuide(TourGuideTip.ManipulateMainMenu,
                        new Vector3(400, 0, 0),
                        SM.T("Access Scenes & Layers"),
                        true,
                        () => TourGuide.ShowGuide(TourGuideTip.ManipulateImmersive,
                            new Vector3(400, 100, 0),
                            SM.T("Go into immersive mode"),
                            true,
                            () =>
                            {
                                TourGuide.ShowGuide(TourGuideTip.ManipulateHome,
                                    new Vector3(400, -100, 0),
                                    SM.T("Return to the viewer screen"),
                                    true,
                                    null,
                                    homeRT);
                            },
                            immersiveRT),
                        scenesRT, layerRT);
                },
                flyoutRT);
        }
        else
        {
            var appMenu = (_tabMenu as TabbedMenuTool).MenuImage.transform as RectTransform;
            var homeRT = _tabMenu.Provider.TabItems[0].TabButton.transform as RectTransform;
            var immersiveRT = _tabMenu.Provider.TabItems[5].TabButton.transform as RectTransform;
            var flyoutRT = _tabMenu.Provider.TabItems[1].TabButton.transform as RectTransform;
            TourGuide.ShowGuide(TourGuideTip.ManipulateTransformation,
                new Vector3(400, -100, 0),
                SM.T("The Transform panel includes tools to re-anchor, move, scale or rotate."),
                true,
                () =>
                {
                    TourGuide.ShowGuide(TourGuideTip.ManipulateMainMenu,
                        new Vector3(400, -200, 0),
                        SM.T("Access Layers & Scenes from the Main Menu"),
                        true,
                        () => TourGuide.ShowGuide(TourGuideTip.ManipulateImmersive,
                            new Vector3(400, 100, 0),
                            SM.T("Go into immersive mode"),
                            true,
                            () =>
                            {
                                TourGuide.ShowGuide(TourGuideTip.ManipulateHome,
                                    new Vector3(400, -100, 0),
                                    SM.T("Return to the home screen"),
                                    true,
                                    null,
                                    homeRT);
                            },
                            immersiveRT),
                        appMenu);
                },
                flyoutRT);
        }

    }

    public override void OnTabDeselected(ITabItem newTab)
    {
        // Read before SelectTab(null) below clears the current tab.
        _previousTab = _tabs.CurrentTab;
        if (_anchorTab.Equals(_previousTab))
        {
            _previousTab = _anchorTab.PrevTab;
        }
        // Clears the inner selection, then undoes every change OnTabSelected made to the outer
        // menu and RoomManager.
        _tabs.SelectTab(null);
        _tabMenu.ShowContentBackground = true;
        UnitySingleton<RoomManager>.Instance().ManipulatedModel = null;
        UnitySingleton<RoomManager>.Instance().TapToDismissMenu = false;
    }

    private void Awake()
    {
        StartCoroutine(LoadTabs());
    }

    public bool IsLoaded
    {
        get { return _tabs != null; }
    }

    public IEnumerator LoadTabs()
    {
        // Each tool is loaded one frame after the previous one, spreading the work across frames.
        var tabs = new List<ITabItem>();
        yield return null;
        tabs.Add(_moveTab = ToolBase.LoadTool<MoveModelTab>(null, true));
        _moveTab.Attach(_modelHolder);
        yield return null;
        tabs.Add(_scaleTab = ToolBase.LoadTool<ScaleModelTab>(null, true));
        _scaleTab.Attach(_modelHolder);
        yield return null;
        tabs.Add(_rotateTab = ToolBase.LoadTool<RotateModelTab>(null, true));
        _rotateTab.Attach(_modelHolder);
        yield return null;
        tabs.Add(_anchorTab = ToolBase.LoadTool<AnchorModelTab>(null, true));
        // Within this strip, the anchor tool is limited to position-only placement.
        _anchorTab.PlaceMode = AnchorModelTab.PlacementMode.PositionOnly;
        _anchorTab.Attach(_modelHolder);
        yield return null;

        // The array must exist before AttachProvider, because the strip reads its tabs from
        // TabItems.
        _tabItems = tabs.ToArray();

        // load the tabs
        _tabs = ToolBase.LoadTool<TabbedMenuTool>(null, true);
        // Passing false keeps the strip's local layout instead of its world position.
        _tabs.transform.SetParent(transform, false);
        _tabs.AttachProvider(this);
        _tabs.SetTabLayout(TabLayout.Horizontal);
        // The strip's own button is hidden; this tab's button stands in for it.
        _tabs.ButtonObject.SetActive(false);
        _tabs.OnTabChanged += Tabs_OnTabChanged;

        // always show
        if (!UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            _tabs.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Copies the image of the newly chosen inner tool onto this tab's button. A change to no tab
    /// leaves the button image as it was.
    /// </summary>
    void Tabs_OnTabChanged(ITabItem oldTab, ITabItem newTab)
    {
        if (newTab != null)
        {
            // If the button does not exist yet, the same call is queued on the UiDispatcher to
            // retry, and it may requeue until the button appears.
            if (TabButton == null)
            {
                // reload
                UnitySingleton<UiDispatcher>.Instance().Dispatch(() => Tabs_OnTabChanged(oldTab, newTab));
            }
            else
            {
                TabButton.ItemSprite = newTab.TabImage;
            }
        }
    }

    private void Update()
    {
        // Does nothing until LoadTabs has created the strip.
        if (_tabs == null)
        {
            return;
        }
        // Runs every frame, so the strip's menu icon stays cleared whatever other code sets.
        _tabs.SetMenuIcon(TabMenuIcon.None);
    }
}
