/*
 * Lists a model's layers and toggles a layer's visibility when it is selected. ShowPanelForModel
 * stores the holder. OnTabSelected builds one item per layer name, loads the list and subscribes
 * to selection, and OnTabDeselected unsubscribes. The tab also serves as the list's delegate,
 * giving its sort options, item ordering and search history.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

public class PickLayerTab : TabItemBase, IAdvancedImageListDelegate {
	public AdvancedImageList LayerList;

	private BrunoModelHolder _modelHolder;

	/// <summary>
	/// The layer name serves as both display name and ID, there is no preview, and DownloadPreview
	/// reports failure at once.
	/// </summary>
	public class LayerListItem : IPreviewProvider {
		private string _displayName;
		private string _id;

		public LayerListItem(string dispName) {
			_displayName = _id = dispName;
		}

		public string DisplayName {
			get {
				return _displayName;
			}
		}

		public string ID {
			get {
				return _id;
			}
		}

		public GameObject PreviewGameObject {
			get {
				return null;
			}
		}

		public Stream PreviewStream {
			get {
				return null;
			}
		}

		public void DownloadPreview(Action<bool> onDone) {
			onDone(false);
		}

		/// <summary>
		/// The layer's index in the model's layer-name order; Compare keeps index 0 first.
		/// </summary>
		public int DefaultOrder { get; set; }
	}

	public override bool IsToolAvailable() {
		return UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
	}

	void Start() {
		LayerList.HeaderText = SM.T( "Layers", "Title showing the active screen is for layers of a model" );
	}

	void LayerList_ItemSelected(IPreviewProvider obj) {
		AnalyticsManager.RecordEvent("LayerToggled");

		// The new state is the inverse of the model's current state. The list is re-sorted only in
		// visibility modes, because title order does not change.
		bool shouldShow = !_modelHolder.GetModel().GetLayerVisibility(obj.ID);
		_modelHolder.SetModelLayer(obj.ID, shouldShow, true);
		((LayerItemPreview)LayerList.GetItemPreview(obj)).IsVisible = shouldShow;
		if((SortMode)LayerList.Control.CurrentSort == SortMode.VisibilityOn || (SortMode)LayerList.Control.CurrentSort == SortMode.VisibilityOff) {
			LayerList.Control.ApplySort();
		}
	}

	public override void OnTabSelected(ITabItem previousTab) {
		AnalyticsManager.RecordScreen("LayerTab");

		_tabMenu.ShowContentBackground = false;
		_tabMenu.SetMenuIcon(TabMenuIcon.Back);

		// Any exception while loading the list is caught and ignored, so the touch-screen toggle
		// below still runs.
		try {
			List<LayerListItem> layerItems = new List<LayerListItem>();

			var model = _modelHolder.GetModel();
			int orderCounter = 0;
			foreach (var layerName in model.GetLayerNames()) {
				var layerListItem = new LayerListItem(layerName);
				layerListItem.DefaultOrder = orderCounter++;
				layerItems.Add(layerListItem);
			}

			LayerList.LoadData(layerItems.Cast<IPreviewProvider>(), false, (AdvancedImageListItemPreview item) => {
				(item as LayerItemPreview).IsVisible = model.GetLayerVisibility((item as LayerItemPreview).ModelData.ID);
			});
			// Paired with the unsubscribe in OnTabDeselected so each selection toggles a layer
			// once.
			LayerList.ItemSelected += LayerList_ItemSelected;
		} catch (Exception) {
		}

		if (UnitySingleton<InputManager>.Instance().IsTouchScreen) {
			// On touch screens, reselecting this tab toggles the content area, switching from
			// another tab shows it, and a null previous tab hides it.
			if (previousTab == this) {
				ContentArea.SetActive(!ContentArea.activeInHierarchy);
			} else {
				ContentArea.SetActive(previousTab != null);
			}
		}
	}

	public override void OnTabDeselected(ITabItem newTab) {
		LayerList.ItemSelected -= LayerList_ItemSelected;

		_tabMenu.ShowContentBackground = true;
	}

	public void ShowPanelForModel(BrunoModelHolder model) {
		_modelHolder = model;

		try {
			if(_modelHolder.GetModel().GetLayerNames().Count() == 0) {
				throw new ArgumentOutOfRangeException("model");
			}
		} catch (Exception) {
		}
	}

	#region IAdvancedImageListDelegate implementation

	public string[] FilterCategories {
		get {
			return null;
		}
	}

	public string[] SortOptions {
		get {
			// The order must match SortMode values 0 to 3, since Compare casts the selected index
			// to SortMode.
			return new string[] { SM.T("Title A-Z", null), SM.T("Title Z-A", null), SM.T("Visibility On", "Sort the list by layer visibility with those that are on at the top"), SM.T("Visibility Off", "Sort the list by layer visibility with those that are off at the top") };
		}
	}

	public int DefaultFilter {
		get {
			return 0;
		}
	}

	public int DefaultSort {
		get {
			return 0;
		}
	}

	public bool CanPopout {
		get {
			return true;
		}
	}

	public bool CanSearch {
		get {
			return true;
		}
	}

	public bool HasFolderOption {
		get {
			return false;
		}
	}

	public bool TitleIsEditable {
		get {
			return false;
		}
	}

	public void OnNewTitle(string newTitle) {
	}

	public void OnFolder() {
	}

	public bool SearchIsFilter {
		get {
			return true;
		}
	}

	public bool HasThumbnails {
		get {
			return false;
		}
	}

	/// <summary>
	/// Searches are stored in RoomSettings under this key; OnSearch records the query and returns
	/// false.
	/// </summary>
	const string SEARCH_KEY = "layers";
	public string[] RecentSearches {
		get {
			return Singleton<RoomSettings>.Instance().GetRecentSearches( SEARCH_KEY );
		}
	}
	public bool OnSearch(string searchQuery) {
		Singleton<RoomSettings>.Instance().AddSearchItem( SEARCH_KEY, searchQuery );
		return false;
	}

	enum SortMode {
		TitleAZ = 0,
		TitleZA = 1,
		VisibilityOn = 2,
		VisibilityOff = 3
	}

	public bool PassesFilter(int currFilter, AdvancedImageListItemPreview item) {
		return true;
	}

	public int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b) {
		var sortMode = (SortMode)currSort;

		LayerItemPreview aLayer = a as LayerItemPreview;
		LayerItemPreview bLayer = b as LayerItemPreview;

		LayerListItem aModel = a.ModelData as LayerListItem;
		LayerListItem bModel = b.ModelData as LayerListItem;

		// The first layer (DefaultOrder 0) sorts before every other item in all modes.
		if(aModel.DefaultOrder == 0) {
			return -1;
		} else if(bModel.DefaultOrder == 0) {
			return  1;
		}

		switch(sortMode) {
			case SortMode.TitleZA:
				return bModel.DisplayName.CompareTo(aModel.DisplayName);
			// Visibility modes put visible or hidden layers first and break ties by ascending
			// name. With VisibilityOn, a visible and b hidden returns -1.
			case SortMode.VisibilityOn:
				if(aLayer.IsVisible && !bLayer.IsVisible) {
					return -1;
				} else if(bLayer.IsVisible && !aLayer.IsVisible) {
					return 1;
				}

				return aModel.DisplayName.CompareTo(bModel.DisplayName);
			case SortMode.VisibilityOff:
				if(aLayer.IsVisible && !bLayer.IsVisible) {
					return 1;
				} else if(bLayer.IsVisible && !aLayer.IsVisible) {
					return -1;
				}

				return aModel.DisplayName.CompareTo(bModel.DisplayName);
			case SortMode.TitleAZ:
			default:
				return aModel.DisplayName.CompareTo(bModel.DisplayName);
		}
	}

	public void LoadMoreResults() {
	}

	public override ITabItem Popout() {
		// The popped-out tool is bound to the same model holder.
		PickLayerTab popout = LoadTool<PickLayerTab>(null, true);
		popout.ShowPanelForModel(_modelHolder);

		return popout;
	}

	public void OnBreadcrumb(int idx) {
	}
	#endregion
}
