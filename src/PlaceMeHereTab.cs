/*
 * Lets the user select a point on the model to jump into immersive mode at that spot. Attach
 * stores the model holder and the model layer info. While the component is enabled, that holder is
 * registered with RoomManager as the manipulated model. Each frame Update checks for a select
 * outside the UI and raycasts up to 1000 units against the model layer, showing a toast when
 * nothing is hit; it skips this while the parent MainWindowPanel is transforming.
 */
using UnityEngine;

public class PlaceMeHereTab : TabItemBase
{
	protected BrunoModelHolder m_oModelHolder;
	/// <summary>
	/// Layer mask for the "Model" layer, set in Attach and passed to the raycast.
	/// </summary>
	private int _modelCache = 0;
	private int _modelLayer = 0;
	private MainWindowPanel _mainWindow;
	private ITabItem _prevTab = null;

	void Start()
	{
		
	}

	public void Attach(BrunoModelHolder oModelHolder)
	{
		m_oModelHolder = oModelHolder;
		_modelLayer = Singleton<LayerCache>.Instance().m_nModelLayer;
		_modelCache = LayerMask.GetMask("Model");
	}

	public override bool IsToolAvailable()
	{
		return UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ExploreMode && UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
	}

	public override bool IsButtonEnabled()
	{
		return Singleton<RemoteRegistrationManager>.Instance().CanMoveAround && UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
	}

	void Update()
	{
		// Does nothing until Attach has supplied a model holder.
		if (m_oModelHolder == null)
			return;

		if (_mainWindow == null)
			_mainWindow = GetComponentInParent<MainWindowPanel>();
		if (_mainWindow == null || _mainWindow.IsTransforming )
			return;

		_ProcessGestures ();
	}

	void OnEnable()
	{
		UnitySingleton<RoomManager>.Instance().ManipulatedModel = m_oModelHolder;
	}

	void OnDisable()
	{
		UnitySingleton<RoomManager>.Instance().ManipulatedModel = null;
	}

	protected virtual void _ProcessGestures()
	{
		// Ignores frames without a select and selects that land on UI.
		if (!UnitySingleton<InputManager>.Instance().IsSelectDetected() || UnitySingleton<CursorManager>.Instance().IsUIHit)
			return;

		PRIROVEXRaycastHit? oRaycast = RaycastUtils.RayCastModel (UnitySingleton<InputManager>.Instance().GetCurrentRay(), _modelCache, _modelLayer, 1000);
		if (!oRaycast.HasValue)
		{
			StatusPanelManager.Toast( SM.T("Model not selected"), Color.red, 3 );
			return;
		}

		AnalyticsManager.RecordEvent("JumpToImmersive");

		m_oModelHolder.JumpToImmersiveModeAt(oRaycast.Value.point);
	}

	public override void OnTabSelected(ITabItem previousTab)
	{
		AnalyticsManager.RecordScreen("JumpToImmersiveTab");
		_prevTab = previousTab;
		_tabMenu.ShowContentBackground = false;
	}

	public override void OnTabDeselected(ITabItem newTab)
	{
		_tabMenu.ShowContentBackground = true;
	}
}
