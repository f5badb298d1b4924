/*
 * Lets the user walk a project's folder tree and pick a file. Start wires the panel's item, close
 * and back events, then lists the selected project's root contents. Clicking a folder fetches its
 * contents into mFiles and pushes it on folderHierarchy. Clicking a file downloads it and passes
 * the local path to the state manager. ConvertContentsToFolderItems rebuilds the panel from mFiles
 * in the same order, so a click index maps straight back to an entry in mFiles.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Brimeto.Core;

public class ConnectFileBrowser : MonoBehaviour
{
	private List<FileEntity> mFiles;
	public FolderBrowserPanel itemBroswer;
	/// <summary>
	/// Folders opened so far, with the newest on top; an empty stack means the project root is
	/// shown.
	/// </summary>
	Stack<FileEntity> folderHierarchy = new Stack<FileEntity>();

	// Use this for initialization
	void Start ()
	{
		itemBroswer.EventItemClicked += ItemBroswer_EventItemClicked;
		itemBroswer.EventCloseClicked += ItemBroswer_EventCloseClicked;
		itemBroswer.EventBackClicked += ItemBroswer_EventBackClicked;
		FetchProjectContents ();
	}

	private void FetchProjectContents() {
		if (mFiles != null && mFiles.Count > 0) {
			mFiles.Clear ();
		}
		Brimeto.Core.Result result = BrimetoConnectController.Instance().GetFolderContentsForProject(BrimetoConnectController.Instance().SelectedProject, out mFiles);
		if (result == Result.Success) {
			this.ConvertContentsToFolderItems ();
		} else {
			MessageBox.ShowError (result.ToString());
		}
	}

	private void FetchFolderContents(FileEntity folder) {
		if (mFiles != null && mFiles.Count > 0) {
			mFiles.Clear ();
		}
		if (folder != null) {
			// The folder is pushed before fetching, so the stack includes the folder now on screen
			// even when the fetch fails.
			folderHierarchy.Push (folder);
			Brimeto.Core.Result result = BrimetoConnectController.Instance().GetFolderContents(folder, out mFiles);
			if (result == Result.Success) {
				this.ConvertContentsToFolderItems ();
			} else {
				MessageBox.ShowError (result.ToString());
			}
			if (folderHierarchy.Count > 0) {
				this.itemBroswer.backButton.gameObject.SetActive (true);
			} else {
				this.itemBroswer.backButton.gameObject.SetActive (false);
			}
		}
	}

	private void ItemBroswer_EventBackClicked ()
	{
		// Example: with stack [A, B] and B shown, both pops leave the stack empty and
		// FetchFolderContents(A) pushes A back, giving [A]. With one entry the root listing is
		// fetched again, and with none nothing happens.
		if (folderHierarchy.Count == 1) {
			folderHierarchy.Pop ();
			FetchProjectContents ();
		} else if (folderHierarchy.Count > 1) {
			folderHierarchy.Pop ();
			FileEntity parentFolder = folderHierarchy.Pop ();
			FetchFolderContents (parentFolder);
		}
	}

	private void ItemBroswer_EventCloseClicked ()
	{
		SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled, null);
	}

	private void ItemBroswer_EventItemClicked (int index, object item)
	{
		// Any exception, such as an index outside mFiles, is caught here and the click is ignored.
		try {
			FileEntity entity = mFiles [index];
			if (entity.type == FileTypeEnum.kTypeFolder) {
				FetchFolderContents (entity);
			} else {
				string downloadedFile;
				bool inCache;
				// The inCache flag is not read; only downloadedFile is passed on to the state
				// manager.
				Brimeto.Core.Result result = BrimetoConnectController.Instance().DownloadFile(entity, out downloadedFile, out inCache, null);
				if (result == Result.Success) {
					SampleStateManager.Instance().Notify(SM_INPUT2.BrimetoConnectModelSelected, downloadedFile);      
				} else {
					MessageBox.ShowError (result.ToString());
				}
			}
		} catch (Exception) {

		}
	}

	// Update is called once per frame
	void Update ()
	{
		
	}

	public void ConvertContentsToFolderItems() {
		List<FolderItem> folderItems;
		// The panel is cleared first so that an empty or failed listing leaves no old entries
		// behind; when mFiles is null or empty, SetItems is not called.
		this.itemBroswer.HideAllItems ();
		if (mFiles != null && mFiles.Count > 0) {
			folderItems = new List<FolderItem> ();
			foreach (FileEntity file in mFiles) {
				FolderItem folderItem = new FolderItem ();
				folderItem.title = file.name;
				folderItem.metadata = file;
				folderItems.Add (folderItem);
			}
			itemBroswer.SetItems (folderItems);
		}
	}
}
