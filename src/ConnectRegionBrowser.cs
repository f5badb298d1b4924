/*
 * Lists the available regions and records the user's pick as SelectedRegion on
 * BrimetoConnectController, where the projects browser reads it. Start fetches the regions into
 * mRegions and builds one panel item per region, titled by its location; on failure it shows the
 * result code instead.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Brimeto.Core;

public class ConnectRegionBrowser : MonoBehaviour
{
	private List<RegionEntity> mRegions;
	public FolderBrowserPanel itemBroswer;

	// Use this for initialization
	public void Start ()
	{
		itemBroswer.EventItemClicked += ConnectRegionBrowser_EventItemClicked;
		itemBroswer.EventCloseClicked += ConnectRegionBrowser_EventCloseClicked;
		Brimeto.Core.Result result = BrimetoConnectController.Instance().GetRegions(out mRegions);
		if (result == Result.Success) {
			this.ConvertToFolderItems ();
		} else {
			MessageBox.ShowError (result.ToString());
		}
	}

	void ConnectRegionBrowser_EventCloseClicked ()
	{
		SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled, null);
	}

	void ConnectRegionBrowser_EventItemClicked (int index, object item)
	{
		try {
			// An index outside mRegions throws and is caught below, so the click does nothing.
			RegionEntity re = mRegions[index];
			BrimetoConnectController.Instance().SelectedRegion = re;
			// No payload is sent with this notification; the choice travels only through
			// SelectedRegion.
			SampleStateManager.Instance().Notify(SM_INPUT2.BrimetoConnectRegionSelected, null);
		} catch (Exception) {
		}
	}

	// Update is called once per frame
	public void Update ()
	{
		
	}

	public void ConvertToFolderItems() {
		if (mRegions != null && mRegions.Count > 0) {
			List<FolderItem> folderItems = new List<FolderItem> ();
			foreach (RegionEntity loc in mRegions) {
				FolderItem folderItem = new FolderItem ();
				folderItem.title = loc.location;
				folderItem.metadata = loc;
				folderItems.Add (folderItem);
			}
			itemBroswer.SetItems (folderItems);
		}
	}
}
