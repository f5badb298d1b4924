using UnityEngine;

public class TableTopTab : TabItemBase
{
	/// <summary>
	/// Never read or written in this class.
	/// </summary>
	private static System.Action _queuedAction;

	/// <summary>
	/// Returns whether or not the tool is available
	/// </summary>
	/// <returns></returns>
	public override bool IsToolAvailable()
	{
		// Available only in immersive mode and only for users allowed to manipulate the model. The
		// Update availability check then hides the tab or moves off it.
		return (UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode
		        && UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel());
	}

	/// <summary>
	/// Returns whether or not the button is enabled
	/// </summary>
	/// <returns></returns>
	public override bool IsButtonEnabled()
	{
		return Singleton<RemoteRegistrationManager>.Instance().CanMoveAround;
	}

	/// <summary>
	/// Updates the mode depending on the selected tab
	/// </summary>
	/// <param name="previousTab"></param>
	public override void OnTabSelected(ITabItem previousTab)
	{
		AnalyticsManager.RecordScreen("ReturnToTabletop");

		// Because the VR device fades out, we need the game to load the layout first and then come out to view it
		if (UnitySingleton<UnifiedCamera>.Instance().IsVRDevice())
		{
			// Fast fade in from the Instant Fade 
			ScreenFadeMgr.FadeFull(Singleton<RoomSettings>.Instance().FadeTransitionTime, () => 
				UnitySingleton<RoomManager>.Instance().LeaveVRMode(0.0f, true));
		}
		else
		{
			UnitySingleton<RoomManager>.Instance().LeaveVRMode(
				Singleton<RoomSettings>.Instance().SceneTransitionTime, true);
		}
	}
}
