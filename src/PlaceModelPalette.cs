using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A minimal ITabbedMenu for the anchor tool alone; most members are no-ops because the palette
/// hides its buttons and header.
/// </summary>
public class PlaceModelPalette : MonoBehaviour, ITabbedMenu
{
	#region Private Member Data
	private AnchorModelTab _anchor = null;
	#endregion

	#region Unity Functions
	private void Start()
	{
		// If touchscreen, UPDATE:  no insets for anchoring
		TouchScreenPanel touchScrn = GetComponent<TouchScreenPanel>();
		if(touchScrn != null)
		{
			touchScrn.HonorInsetBars = false;
		}
	}
	#endregion

	#region Public Member Functions
	public void AttachAndShow(ModelHolder modelHolder, bool positionOnly = false)
	{
		// Get the tool palette
		ToolPalette palette = base.gameObject.GetComponent<ToolPalette>();
		palette.AllowPinning = false;
		palette.AllowClose = false;
		palette.ShowButtons = false;
		palette.ShowBackground = false;
		palette.ShowHeader = false;

		// Setup the content for the placement tool
		_anchor = palette.AddTool<AnchorModelTab>();
		_anchor.TabMenu = this;
		// positionOnly places the model where the cursor is; otherwise a hold also sets its
		// rotation and scale.
		_anchor.PlaceMode = (positionOnly ? AnchorModelTab.PlacementMode.PositionOnly : AnchorModelTab.PlacementMode.PositionRotationAndScale);
		_anchor.ShouldQuickPinWhenActive = false;
		_anchor.Attach(modelHolder);
		palette.InitialTool = _anchor;

		// Wire up save functions
		_anchor.EventModelPlaced += delegate(BrunoModelHolder model2) {
			_anchor.OnTabDeselected(null);
            // The room owner is set before the session is activated below.
            if (Singleton<RemoteRoomManager>.Instance().ActiveRemoteRoom != null)
            {
                Singleton<RemoteRegistrationManager>.Instance().SetRoomOwner(Singleton<RemoteRoomManager>.Instance().ActiveRemoteRoom.OwnerId);
            }
			// This is pretty go for all use cases, regardless of whether we continue or come back...
			UnitySingleton<BrunoCollaborationManager>.Instance().AttachToModel(model2);
			Singleton<RemoteRegistrationManager>.Instance().ActivateSession();

			// Transmit model root
			BrunoPhotonUser photonUser = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
			if(photonUser != null)
			{
				photonUser.PlacementPos = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform.position;
				photonUser.PlacementRot = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform.rotation;
				photonUser.PlacedModel = true;
			}

			StateManager.Instance().NotifyDispatched(SM_INPUT.ModelPlaced, model2);


			palette.ClosePanel();

			AnalyticsManager.RecordScreen(UnitySingleton<RoomManager>.Instance().Mode.ToString());
		};

		// Detach collaboration until the model has been placed again
		UnitySingleton<BrunoCollaborationManager>.Instance().DetachFromModel();

		// If there's an existing anchor from the past, ask first
		if((modelHolder as BrunoModelHolder).HasAnchor())
		{
			// The palette is hidden while the prompt is up; choosing yes skips placement and fires
			// placed directly, and choosing no reshows the palette.
			base.gameObject.SetActive(false);
			MessageBoxPanel.ShowYesNo(null, SM.T("This model has been anchored previously.  Use prior anchor?"),
				delegate()
				{
				(modelHolder as BrunoModelHolder).ResetAnchor();
				(modelHolder as BrunoModelHolder).LoadAnchorOffset();

				_anchor.FireModelPlaced();
				},
				delegate()
				{
					// Otherwise, drop to placement
					base.gameObject.SetActive(true);
					DoShowPanel(palette);
				}
			);
		}
		else
		{
			DoShowPanel(palette);
		}
	}

	private void DoShowPanel(ToolPalette palette)
	{
		// Kind of a hack, but because we're now showing the content of this panel late (due to potential prompt)
		// We need to delay this forced event, otherwise the tool won't be setup properly
		UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate() {
			_anchor.OnTabSelected(null);
		});

		// Show the panel
		palette.ShowPanel(true);

		// Disable raycasters while it's animating in...
		GetComponentInParent<GraphicRaycaster>().enabled = false;
	}
	#endregion

	#region ITabbedMenu Implementation
	public ITabItem CurrentTab { get { return _anchor; } }

	public ITabbedMenuProvider Provider { get { return null; } }

	public void ClosePanel()
	{
		base.gameObject.GetComponent<ToolPalette>().ClosePanel();
	}

	public void LoadMainContent(GameObject customContent)
	{
	}

	public bool ShowContentBackground { get; set; }

	public bool ShowTabMenuBorder { get; set; }

	public void SelectTab(ITabItem item)
	{
	}

	public void SetMenuIcon(TabMenuIcon newIcon)
	{
	}

	public void SetTabLayout(TabLayout layout)
	{
	}

	public T TransitionToProvider<T>() where T : Component, ITabbedMenuProvider
	{
		return null;
	}

	public float HorizontalWidth
	{
		get; set;
	}

	public void LoadComplete()
	{
	}
	#endregion
}
