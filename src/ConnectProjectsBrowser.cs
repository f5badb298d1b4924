/*
 * Lists the projects of the region held in BrimetoConnectController and records the user's choice.
 * Start fetches the projects into mProjects and fills the panel, or shows the result code on
 * failure. A click stores the project as SelectedProject, which the file browser reads, and
 * notifies the state manager with that project.
 */
using UnityEngine;
using System.Collections.Generic;
using Brimeto.Core;

public class ConnectProjectsBrowser : MonoBehaviour
{

	private List<ProjectEntity> mProjects;
	public FolderBrowserPanel itemBroswer;

	// Use this for initialization
	void Start ()
	{
		itemBroswer.EventItemClicked += ItemBroswer_EventItemClicked;
		itemBroswer.EventCloseClicked += ItemBroswer_EventCloseClicked;
		Brimeto.Core.Result result = BrimetoConnectController.Instance().GetProjectsForUser(BrimetoConnectController.Instance().SelectedRegion, out mProjects);
		if (result == Result.Success) {
			this.ConvertProjectsToFolderItems ();
		} else {
			MessageBox.ShowError (result.ToString ());
		}
	}

	private void ItemBroswer_EventCloseClicked ()
	{
		SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled, null);
	}

	private void ItemBroswer_EventItemClicked (int index, object item)
	{
		try {
			// The panel index is used directly because items are built in mProjects order; any
			// exception, such as an index out of range, is swallowed.
			ProjectEntity pe = mProjects [index];
			BrimetoConnectController.Instance().SelectedProject = pe;
			SampleStateManager.Instance().Notify(SM_INPUT2.BrimetoConnectProjectSelected, pe);
		} catch (System.Exception) {
		}
	}

	// Update is called once per frame
	void Update ()
	{
		
	}

	public void ConvertProjectsToFolderItems() {
		// When the list is null or empty, the panel is left as it was.
		if (mProjects != null && mProjects.Count > 0) {
			List<FolderItem> folderItems = new List<FolderItem> ();
			foreach (ProjectEntity project in mProjects) {
				FolderItem folderItem = new FolderItem ();
				folderItem.title = project.name;
				folderItem.metadata = project;
				folderItems.Add (folderItem);
			}
			itemBroswer.SetItems (folderItems);
		}
	}
}
