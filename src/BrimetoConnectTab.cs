/*
 * Drives a tab that lets a signed-in user browse a cloud service from regions to projects to
 * nested folders and pick a model file to download. The selected region and project live on the
 * BrimetoConnectController singleton, and the folder path lives in _currStack, so each level's
 * setup method reads that shared state. Every network call runs on TaskPool, and its result is
 * handed back through UiDispatcher, which checks that the selection has not changed in the
 * meantime. Each level subscribes its own selection handlers to ModelSelection, and they are
 * removed before moving to another level. The nested TCPreviewItem wraps each service entity so
 * that the image list can show, sort and preview it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI;

public class BrimetoConnectTab : TabItemBase, IAdvancedImageListDelegate
{
    public AdvancedImageList ModelSelection;
    public Text InstructionsText;
    public GameObject LoginControls;

    /// <summary>
    /// Hold the most recent listing for each level; they are overwritten by the background calls
    /// that fill them.
    /// </summary>
    private List<RegionEntity> _regions;
    private List<ProjectEntity> _projects;
    private List<FileEntity> _files;
    /// <summary>
    /// Holds the folder path below the selected project, with the deepest folder on top; an empty
    /// stack means the project's root folder.
    /// </summary>
    private Stack<FileEntity> _currStack = new Stack<FileEntity>();

	/// <summary>
	/// Lower-case suffixes a non-folder entry must end with to stay in a folder listing; the match
	/// uses the lower-cased file name.
	/// </summary>
	private string[] SupportedExtensions = new string[]
	{
		".skp", ".rvt",	".dwg",	".dxf",	".ifc", ".dgn", ".fbx",
		".obj",	".stl",	".3dm",	".kmz",	".dae",	".3ds"
	};

    public override bool IsToolAvailable()
    {
        return UnitySingleton<BrunoCollaborationManager>.Instance().CanLoadModel();
    }

    /// <summary>
    /// Sets the tab's palette flags and embeds an account login panel under LoginControls; a
    /// successful login starts region loading through _LoginSuccessEvent.
    /// </summary>
    private void Awake()
    {
		PreserveIconColor = true;
		ShouldDisableOnSelect = false;
		ShouldGrowPaletteWidth = true;
		
		var acctTab = ToolBase.LoadTool<AccountTabItem>(null, false);
		acctTab.ShowWarehouseLogin = false;
		acctTab.LoginSuccessConnect += _LoginSuccessEvent;
		// Passing false keeps the panel's local layout instead of its world position when it is
		// re-parented.
		acctTab.transform.SetParent(LoginControls.transform, false);
    }

    private void Start()
    {
		ModelSelection.HeaderText = "Brimeto Connect";
    }

    private void _LoginSuccessEvent()
    {
		_LoginSuccess();
		_SetupRegions();
    }

    /// <summary>
    /// Fetches regions in the background, then fills the list on the UI thread, or shows the error
    /// status and resets the breadcrumbs.
    /// </summary>
    private void _SetupRegions()
    {
		if (_tabMenu != null) {
			_tabMenu.SetMenuIcon(TabMenuIcon.Menu);
		}
			
		TaskPool.AddTask(() =>
        {
            Result status = UnitySingleton<BrimetoConnectController>.Instance().GetRegions(out _regions);
            UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
            {
				// Skips the result if a region was chosen while the request ran, or if this
				// component or its text has been destroyed (Unity's overloaded == makes a
				// destroyed object compare equal to null).
				if (UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion != null ||
                    this == null || InstructionsText == null) {
					return;
				}
				if (status == Result.Success) {
					_LoadRegions();
                }
                else {
					InstructionsText.text = string.Format(SM.T("Region load failed: {0}"), status.ToString());
					_SetupBreadcrumbs();
                }
            });
        });
    }

    /// <summary>
    /// Builds the trail "Start", region location, project name, then folder names from root to
    /// deepest. Example: region "EU", project "Tower", stack [Level2 on top, Level1] gives Start,
    /// EU, Tower, Level1, Level2.
    /// </summary>
    private void _SetupBreadcrumbs()
    {
		var crumbStrings = new List<string>();
		
		crumbStrings.Add(SM.T("Start"));

		if (UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion != null) {
			crumbStrings.Add(UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion.location);
		}
		
		if (UnitySingleton<BrimetoConnectController>.Instance().SelectedProject != null) {
			crumbStrings.Add(UnitySingleton<BrimetoConnectController>.Instance().SelectedProject.name);
		}

		// A Stack enumerates from the top, so Reverse yields the folders in root-first order.
		foreach (var stackItem in _currStack.Reverse()) {
			if (!string.IsNullOrEmpty(stackItem.name)) {
				crumbStrings.Add(stackItem.name);
			}
		}

		// With only "Start" there is nothing to navigate back to, so the breadcrumb bar is hidden.
		if (crumbStrings.Count > 1) {
			ModelSelection.Control.Breadcrumbs = crumbStrings.ToArray();
		}
		else {
			ModelSelection.Control.Breadcrumbs = null;
		}
    }
    
    private void _LoadRegions() 
    {
		InstructionsText.text = SM.T("Select a region");

		var loadData = new List<TCPreviewItem>();
        foreach (var region in _regions) {
            // Regions use their location as both id and display name and have no thumbnail URL.
            loadData.Add(new TCPreviewItem(region.location, region.location, null, region));
        }

		ModelSelection.ItemSelected += _RegionSelected;
		ModelSelection.LoadData(loadData.Cast<IPreviewProvider>());
        
        _SetupBreadcrumbs();
    }

    /// <summary>
    /// Stores the chosen region, unhooks the region handler and clears the list before projects are
    /// requested, so a second tap cannot select again while loading.
    /// </summary>
    private void _RegionSelected(IPreviewProvider selectedItem)
    {
		var entity = (selectedItem as TCPreviewItem).Entity as RegionEntity;
		UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion = entity;
		
		ModelSelection.ItemSelected -= _RegionSelected;
		ModelSelection.LoadData(new List<IPreviewProvider>());
		
		_SetupProjects();
    }
    
    /// <summary>
    /// The region is captured before the task starts so that the UI callback can drop results
    /// belonging to a region the user has since left.
    /// </summary>
    private void _SetupProjects() 
    {
		_tabMenu.SetMenuIcon(TabMenuIcon.Back);
		InstructionsText.text = SM.T("Loading Projects...");
		
		var currRegion = UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion;
		TaskPool.AddTask(() =>
        {
            Result status = UnitySingleton<BrimetoConnectController>.Instance().GetProjectsForUser(currRegion, out _projects);
            UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
            {
				if (UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion != currRegion ||
                    this == null || InstructionsText == null) {
					return;
				}
				if (status == Result.Success) {
					_LoadProjects();
                }
                else {
					InstructionsText.text = string.Format(SM.T("Project load failed: {0}"), status.ToString());
					_SetupBreadcrumbs();
                }
            });
        });
    }
    
    private void _LoadProjects() 
    {
		InstructionsText.text = SM.T("Select a project");

		var loadData = new List<TCPreviewItem>();
        foreach (var proj in _projects) {
            // Passes the project's thumbnail URL as the preview source; the callback below adds a
            // badge showing the project's file count.
            loadData.Add(new TCPreviewItem(proj.id, proj.name, proj.thumbURL, proj));
        }

		ModelSelection.ItemSelected += _ProjectSelected;
		ModelSelection.InfoSelected += _ProjectInfoSelected;
		ModelSelection.LoadData(loadData.Cast<IPreviewProvider>(), false, (item) =>
		{
			TCPreviewItem file = item.ModelData as TCPreviewItem;
			if (file != null) {
				var proj = file.Entity as ProjectEntity;
				if (proj != null) {
					item.HasBadge = true;
					item.BadgeContent = proj.filesCount.ToString();
				}
			}
		});
        
        _SetupBreadcrumbs();
    }

    /// <summary>
    /// Records the project, unhooks both project handlers, empties the list and loads the project's
    /// root folder (or the folder on top of _currStack).
    /// </summary>
    private void _ProjectSelected(IPreviewProvider item)
    {
		var entity = (item as TCPreviewItem).Entity as ProjectEntity;
		UnitySingleton<BrimetoConnectController>.Instance().SelectedProject = entity;
		
		ModelSelection.ItemSelected -= _ProjectSelected;
		ModelSelection.InfoSelected -= _ProjectInfoSelected;
		ModelSelection.LoadData(new List<IPreviewProvider>());
		
		_SetupFiles();
    }

	/// <summary>
	/// Opens a model preview with the item's current sprite; confirming in that preview selects the
	/// project as a tap would.
	/// </summary>
	private void _ProjectInfoSelected(IPreviewProvider item)
	{
		var sprite = ModelSelection.GetItemSprite(item);
		ModelPreviewTabItem.Attach(_tabMenu, item as BrunoModelData, sprite, this, () =>
		{
			_ProjectSelected(item);
		});
	}
    
    /// <summary>
    /// Loads the folder on top of _currStack, or the project's root folder when the stack is empty.
    /// </summary>
    private void _SetupFiles() 
    {
		_tabMenu.SetMenuIcon(TabMenuIcon.Back);
		InstructionsText.text = SM.T("Loading Folder...");
		
		var currProj = UnitySingleton<BrimetoConnectController>.Instance().SelectedProject;
		// The project and top folder are captured here and compared again on the UI thread, so a
		// listing arriving after the user navigated elsewhere is dropped.
		var topItem = _currStack.Count == 0 ? null : _currStack.Peek();
		
		TaskPool.AddTask(() =>
        {
			// Stays Cancelled when there is neither a folder nor a project, which the callback
			// reports as "Folder load failed: Cancelled".
			Result status = Result.Cancelled;
            if (topItem == null && currProj != null) {
            	status = UnitySingleton<BrimetoConnectController>.Instance().GetFolderContentsForProject(currProj, out _files);
            }
            else if (topItem != null) {
            	status = UnitySingleton<BrimetoConnectController>.Instance().GetFolderContents(topItem, out _files);
            }

            UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
            {
				var realProj = UnitySingleton<BrimetoConnectController>.Instance().SelectedProject;
				var realTopItem = _currStack.Count == 0 ? null : _currStack.Peek();
				if (currProj != realProj || topItem != realTopItem ||
                    this == null || InstructionsText == null) {
					return;
				}
            	
				if (status == Result.Success) {
					// Keeps every folder and only files with a supported suffix. Example:
					// "Plan.DWG" is kept because "plan.dwg" ends with ".dwg"; "notes.pdf" is
					// removed and logged.
					_files = _files.Where(f => {
						if (f.type == FileTypeEnum.kTypeFolder) {
							return true;
						}
						
						bool found = false;
						foreach (var ext in SupportedExtensions) {
							if (f.name.ToLower().EndsWith(ext)) {
								found = true;
								break;
							}
						}
						
						if (!found) {
							Debug.Log("Removing: " + f.name);
						}
						return found;
					}).ToList();

					_LoadFiles();
                }
                else {
					InstructionsText.text = string.Format(SM.T("Folder load failed: {0}"), status.ToString());
					_SetupBreadcrumbs();
                }
            });
        });
    }
    
    /// <summary>
    /// Returns early if the component or its text has been destroyed before the listing arrived.
    /// </summary>
    private void _LoadFiles() 
    {
		if (this == null || this.gameObject == null || InstructionsText == null) {
			return;
		}
		InstructionsText.text = SM.T("Select a file");

		var loadData = new List<TCPreviewItem>();
        foreach (var fileInfo in _files) {
            loadData.Add(new TCPreviewItem(
				fileInfo.id,
				fileInfo.name,
				fileInfo.thumbNailURLs.IsNullOrEmpty() ? null : fileInfo.thumbNailURLs[0],
				fileInfo));
        }

		ModelSelection.ItemSelected += _FileSelected;
		ModelSelection.InfoSelected += _FileInfoSelected;
		ModelSelection.LoadData(loadData.Cast<IPreviewProvider>(), false, (item) =>
		{
			TCPreviewItem file = item.ModelData as TCPreviewItem;
			if (file != null) {
				var fileInfo = file.Entity as FileEntity;
				// Folders get an empty badge, which marks them apart from files without showing a
				// count.
				if (fileInfo != null && fileInfo.type == FileTypeEnum.kTypeFolder) {
					item.HasBadge = true;
					item.BadgeContent = "";
				}
			}
		});
		
		_SetupBreadcrumbs();
    }

    #region IAdvancedImageListDelegate implementation
	/// <summary>
	/// No filter categories are offered, and PassesFilter below accepts every item.
	/// </summary>
	public string[] FilterCategories { get { return null; } }
	/// <summary>
	/// Sort option indexes correspond to the SortMode values used in Compare.
	/// </summary>
	public string[] SortOptions { get { return _sortOptions; } }
	public int DefaultFilter { get { return 0; } }
	public int DefaultSort { get { return 0; } }
	public bool CanPopout { get { return false; } }
    public bool CanSearch { get { return true; } }
	public bool HasFolderOption { get { return false; } }
	public bool TitleIsEditable { get { return false; } }

	public void OnNewTitle(string newTitle)
	{
	}
	
	public void OnFolder()
	{
	}
	
    public bool HasThumbnails { get { return true;  } }
    public bool SearchIsFilter { get { return true; } }
    /// <summary>
    /// Recent searches are stored in room settings under the "connect" key that OnSearch also
    /// writes.
    /// </summary>
    public string[] RecentSearches { get { return Singleton<RoomSettings>.Instance().GetRecentSearches(SEARCH_KEY); } }

    /// <summary>
    /// Removes the file handlers first, because both branches replace the list. A folder is pushed
    /// onto _currStack and then listed; any other entry starts a model download.
    /// </summary>
    private void _FileSelected(IPreviewProvider item)
    {
		ModelSelection.ItemSelected -= _FileSelected;
		ModelSelection.InfoSelected -= _FileInfoSelected;

		var entity = (item as TCPreviewItem).Entity as FileEntity;
		if (entity.type == FileTypeEnum.kTypeFolder) {
			_currStack.Push(entity);
			_SetupFiles();
		}
		else {
        	_LoadModel(item as TCPreviewItem);        	
        }
    }
    
    /// <summary>
    /// Same preview flow as for projects; confirming passes the item to _FileSelected, so a folder
    /// opens and a file downloads.
    /// </summary>
    private void _FileInfoSelected(IPreviewProvider item)
    {
		var sprite = ModelSelection.GetItemSprite(item);
		ModelPreviewTabItem.Attach(_tabMenu, item as BrunoModelData, sprite, this, () =>
		{
			_FileSelected(item);
		});
    }
    
    private void _LoadModel(TCPreviewItem item)
    {
        var fe = item.Entity as FileEntity;
        bool isSkp = fe.name.ToLower().EndsWith(".skp");

        // Reuses saved model data for this id when it exists. Only a new entry gets metadata from
        // the file entity and its folder created. A .skp is opened as it is; any other model comes
        // as the service's BSQ conversion (DownloadFile below).
        var md = DownloadManager.LoadModelData(fe.id);
        if (md == null) {
            md = new BrunoModelData(fe.id, fe.name, string.Empty,
				fe.thumbNailURLs.IsNullOrEmpty() ? null : fe.thumbNailURLs[0],
				isSkp ? BrunoModelData.ModelFileType.SKP : BrunoModelData.ModelFileType.BSQ)
			{
				InitialScaleText = item.InitialScaleText,
				Modified = fe.modifiedOndate
			};
            PlatformUtils.CreateFolder(DownloadManager.GetModelDataFolder(md));
        }

        // Resets the progress flags even on a reused entry, so an earlier cancel or completion
        // does not carry over into this download.
        md.DownloadProgress = 0;
        md.DownloadComplete = false;
        md.DownloadCancelled = false;

        // The selection is announced before the download starts; the outcome is signalled later by
        // DownloadFailed, or by setting DownloadComplete and saving.
        StateManager.Instance().NotifyDispatched(SM_INPUT.ModelSelected, md);

        TaskPool.AddTask(() =>
        {
            // The preview image is refreshed only when the entry has a thumbnail URL; an earlier
            // file is deleted first, and a failed copy deletes the partial file. A failure here
            // does not stop the model download.
            if (!fe.thumbNailURLs.IsNullOrEmpty()) {
                string thumbPath = DownloadManager.GetModelDataDownloadPreview(md);
                PlatformUtils.DeleteFile(thumbPath);
                
                Stream thumbStream;
				if (!UnitySingleton<BrimetoConnectController>.Instance().GetURLStream(
                    fe.thumbNailURLs[0], 
                    out thumbStream).Failed()) {
					var copyStatus = Result.Cancelled;
					using (thumbStream) {
						using (var fileStream = PlatformUtils.CreateFile(thumbPath)) {
							copyStatus = StreamUtils.CopyStream(thumbStream, fileStream);
						}
					}
                		
					if (copyStatus.Failed()) {
						PlatformUtils.DeleteFile(thumbPath);
					}
                }
            }

            bool isModel = false;
            // Stores each progress value on the model data and returns its cancel flag, so setting
            // DownloadCancelled elsewhere stops the transfer.
            System.Func<float, bool> progressFunc = (float progress) =>
            {
				md.DownloadProgress = progress;
				return md.DownloadCancelled;
            };
            string filePath;
            // ValnoTec files are fetched with DownloadOriginalFile and all other types with
            // DownloadFile. Returning true from progressFunc reports that the user cancelled.
            Result status = isSkp ?
                                 UnitySingleton<BrimetoConnectController>.Instance().DownloadOriginalFile(fe, out filePath, out isModel, progressFunc)
                                : UnitySingleton<BrimetoConnectController>.Instance().DownloadFile(fe, out filePath, out isModel, progressFunc);

            UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                {
                    // Later checks overwrite earlier reasons: a missing or empty file reports
                    // "Download Failed" even when the status also failed or the type was not a
                    // model.
                    string failReason = null;
                    if (status.Failed()) {
                        failReason = status.ToString();
                    }
                    if (!isModel) {
                        failReason = SM.T("Not a supported file type");
                    }
                    if (!PlatformUtils.DoesFileExist(filePath) || PlatformUtils.GetFileSize(filePath) <= 0) {
                        failReason = SM.T("Download Failed");
                    }

                    if (!string.IsNullOrEmpty(failReason)) {
                        StateManager.Instance().NotifyDispatched(SM_INPUT.DownloadFailed);
                        // When the tab's text has been destroyed, the reason is shown as a red
                        // toast for three seconds instead.
                        if (InstructionsText != null) {
							InstructionsText.text = failReason;
						}
						else {
							StatusPanelManager.Toast(failReason, Color.red, 3f);
						}
                        // The model entry is removed on any failure, including one that reused
                        // saved data.
                        DownloadManager.DeleteModel(md);
                        return;
                    }
                    // Saving only after these fields are set means a stored entry always points at
                    // a downloaded, non-empty file.
                    md.InternalDataFile = filePath;
                    md.Origin = BrunoModelData.ModelSource.BrimetoConnect;

                    md.DownloadComplete = true;
                    DownloadManager.SaveModelData(md);
                    AnalyticsManager.RecordEvent("LoadModel", "BrimetoConnect");
                });
        });
    }

	/// <summary>
	/// Goes back one level: the deepest folder first, then the project root to the project list,
	/// then regions, and from the region list to the login controls.
	/// </summary>
	public void OnBack()
    {
		_RemoveSelectionHandlers();
		
		if (_currStack.Count == 0) {
			if (UnitySingleton<BrimetoConnectController>.Instance().SelectedProject != null) {
				UnitySingleton<BrimetoConnectController>.Instance().SelectedProject = null;
				_SetupProjects();
			}
			else if (UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion != null) {
				UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion = null;
				_SetupRegions();
			}
			else {
				_Logout();
			}
		}
		else {
			_currStack.Pop();
			_SetupFiles();
		}
    }
    
    /// <summary>
    /// Detaches every handler any level may have attached; removing one that is not attached is
    /// harmless for C# events.
    /// </summary>
    private void _RemoveSelectionHandlers()
    {
		ModelSelection.ItemSelected -= _FileSelected;
		ModelSelection.ItemSelected -= _ProjectSelected;
		ModelSelection.ItemSelected -= _RegionSelected;
		ModelSelection.InfoSelected -= _FileInfoSelected;
		ModelSelection.InfoSelected -= _ProjectInfoSelected;
    }

    private void _Logout()
    {
        LoginControls.SetActive(true);
        ModelSelection.gameObject.SetActive(false);

        InstructionsText.text = string.Empty;
    }

    private void _LoginSuccess()
    {
        LoginControls.SetActive(false);
        ModelSelection.gameObject.SetActive(true);

		InstructionsText.text = SM.T("Login successful, Loading regions...");
    }
    
    /// <summary>
    /// Resumes at the deepest saved level (the files of the selected project with the current
    /// folder stack, then the projects of a region), else starts at regions if logged in, else
    /// shows the login controls.
    /// </summary>
    private void _SetupInitialState()
    {
		_tabMenu.SetMenuIcon(TabMenuIcon.Menu);
		_RemoveSelectionHandlers();
        if (UnitySingleton<BrimetoConnectController>.Instance().SelectedProject != null) {
			_LoginSuccess();
			_SetupFiles();
        }
		else if (UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion != null) {
			_LoginSuccess();
			_SetupProjects();
		}
		else if (AccountTabItem.IsLoggedIn()) {
			_LoginSuccessEvent();
		}
		else {
			_Logout();
		}
    }

	/// <summary>
	/// The Menu icon set during setup is replaced by Back whenever a region is selected, since a
	/// level exists to go back to.
	/// </summary>
	public override void OnTabSelected(ITabItem previousTab)
    {
		_SetupInitialState();

        if (UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion != null) {
		    _tabMenu.SetMenuIcon(TabMenuIcon.Back);
        }
    }
    
	public override bool OnBackSelected()
    {
		OnBack();
		return true;
    }

    private const string SEARCH_KEY = "connect";
    /// <summary>
    /// Only records the query in the recent-search list and returns false.
    /// </summary>
    public bool OnSearch(string searchQuery)
    {
        Singleton<RoomSettings>.Instance().AddSearchItem(SEARCH_KEY, searchQuery);
        return false;
    }
    
    public bool PassesFilter(int currFilter, AdvancedImageListItemPreview item)
    {
    	return true;
    }

	/// <summary>
	/// Order must match SortMode, because Compare casts the chosen index directly to it.
	/// </summary>
	private string[] _sortOptions = new string[] {
		SM.T("Title A-Z"),
		SM.T("Title Z-A"),
		SM.T("Recent (Old to New)"),
		SM.T("Recent (New to Old)"),
		SM.T("Size (small to large)", "Sort the list from smallest file size to largest"),
		SM.T("Size (large to small)", "Sort the list from largest file size to smallest"),
	};
	
    private enum SortMode
    {
		TitleAZ = 0,
		TitleZA = 1,
		RecentOldNew = 2,
		RecentNewOld = 3,
		SizeSmallLarge = 4,
		/// <summary>
		/// Takes the value 5 implicitly, matching the sixth sort option.
		/// </summary>
		SizeLargeSmall
    }
    
    /// <summary>
    /// Compares the wrapped TCPreviewItems by the chosen mode; any index outside 0 to 5 falls back
    /// to title A to Z. Created is parsed from the entity's date text on each comparison.
    /// </summary>
    public int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b)
    {
        if (a == null && b == null) return 0;

        var fileA = a.ModelData as TCPreviewItem;
        var fileB = b.ModelData as TCPreviewItem;
		
		var sortMode = (SortMode)currSort;
		switch (sortMode) {
			case SortMode.TitleAZ:
				return fileA.DisplayName.CompareTo(fileB.DisplayName);
			case SortMode.TitleZA:
				return fileB.DisplayName.CompareTo(fileA.DisplayName);
			case SortMode.RecentOldNew:
				return fileA.Created.CompareTo(fileB.Created);
			case SortMode.RecentNewOld:
				return fileB.Created.CompareTo(fileA.Created);
			case SortMode.SizeSmallLarge:
				return fileA.Size.CompareTo(fileB.Size);
			case SortMode.SizeLargeSmall:
				return fileB.Size.CompareTo(fileA.Size);
        }
        
        return fileA.DisplayName.CompareTo(fileB.DisplayName);
    }
    
    public void LoadMoreResults()
    {
    }

    /// <summary>
    /// Index 0 is "Start", 1 the region and 2 the project; higher indexes are folders. Example:
    /// with three folders (crumbs 3, 4, 5), tapping crumb 3 pops until two entries are gone,
    /// leaving the first folder on top.
    /// </summary>
    public void OnBreadcrumb(int idx)
    {
		_RemoveSelectionHandlers();
		
		if (idx == 0) {
			_currStack.Clear();
			UnitySingleton<BrimetoConnectController>.Instance().SelectedProject = null;
			UnitySingleton<BrimetoConnectController>.Instance().SelectedRegion = null;
			_SetupRegions();
		}
		else if (idx == 1) {
			UnitySingleton<BrimetoConnectController>.Instance().SelectedProject = null;
			_currStack.Clear();
			_SetupProjects();
		}
		else {
			// For idx 2 this empties the stack, which shows the project's root folder.
			while ((_currStack.Count + 1) >= idx) {
				_currStack.Pop();
			}
			_SetupFiles();
		}
    }
    #endregion

    #region TCPreviewItem
    /// <summary>
    /// Wraps a region, project or file entity as list model data; it is marked Temporary, and its
    /// LastOpened comes from the entity's modified date, or the current time for regions.
    /// </summary>
    public class TCPreviewItem : BrunoModelData 
    {
        public TCPreviewItem(string id, string name, string tcUrl, IConnectEntity entity) : base(id, name, null, tcUrl, ModelFileType.Unknown)
        {
            _entity = entity;
            Temporary = true;
            LastOpened = _GetLastOpened();
        }
        
        /// <summary>
        /// DateTime.Parse throws on a date text it cannot read, so both helpers rely on the service
        /// sending parseable dates.
        /// </summary>
        private System.DateTime _GetLastOpened()
        {
            if (_entity is ProjectEntity) {
                return System.DateTime.Parse((_entity as ProjectEntity).modifiedOndate);
            }
            else if (_entity is FileEntity) {
                return System.DateTime.Parse((_entity as FileEntity).modifiedOndate);
            }
            return System.DateTime.Now;
        }
        
        private System.DateTime _GetCreated()
        {
            if (_entity is ProjectEntity) {
                return System.DateTime.Parse((_entity as ProjectEntity).createdOndate);
            }
            else if (_entity is FileEntity) {
                return System.DateTime.Parse((_entity as FileEntity).createdOndate);
            }
            return System.DateTime.Now;
        }
        
        #region IPreviewProvider implementation
        public IConnectEntity Entity { get { return _entity; } }

        /// <summary>
        /// Only projects with a creator report one, as "first last"; every other entity gives an
        /// empty string.
        /// </summary>
        public string Creator 
        { 
            get 
            { 
				var entity = _entity as ProjectEntity;
				return entity != null && entity.createdByUser != null ?
					(entity.createdByUser.firstName + " " + entity.createdByUser.lastName) :
					string.Empty;
			}
        }

        public System.DateTime Created { get { return _GetCreated(); } }

        /// <summary>
        /// Regions have no size and report 0.
        /// </summary>
        public long Size
        {
			get {
				if (_entity is ProjectEntity) {
					return ((ProjectEntity)_entity).size;
				}
				if (_entity is FileEntity) {
					return ((FileEntity)_entity).size;
				}
				return 0;
			}
        }
        
        public bool HasInitialScale
        {
			get {
				// Only files, not folders, report an initial scale.
				return _entity is FileEntity && ((FileEntity)_entity).type != FileTypeEnum.kTypeFolder;
			}
        }

        /// <summary>
        /// Divides by 1024 with integer division up to four times. Example: 5,000,000 bytes gives
        /// 4882 KB, then 4 MB, shown as "4 MB"; the fractions are dropped.
        /// </summary>
        public string SizePretty
        {
			get {
				string unit = "bytes";
				long calcSize = Size;
				if (calcSize >= 1024) {
					calcSize = calcSize / 1024;
					unit = "KB";
				}
				if (calcSize >= 1024) {
					calcSize = calcSize / 1024;
					unit = "MB";
				}	
				if (calcSize >= 1024) {
					calcSize = calcSize / 1024;
					unit = "GB";
				}	
				if (calcSize >= 1024) {
					calcSize = calcSize / 1024;
					unit = "TB";
				}	
				return calcSize.ToString() + " " + unit;
			}
        }

        /// <summary>
        /// Without a preview URL, or for an .svg URL, a local icon prefab is used and onDone is
        /// called at once. Otherwise the image is fetched in the background with up to two
        /// attempts.
        /// </summary>
        public override void DownloadPreview(System.Action<bool> onDone)
        {
			if (string.IsNullOrEmpty(PreviewURL) || PreviewURL.EndsWith(".svg")) {
				var status = _LoadTCIcon();
				onDone(!status.Failed());
				return;
			}
				
            TaskPool.AddTask(() =>
            {
                int attempts = 2;
                while (attempts > 0) {
                    Stream downloadStream;
                    byte[] fileBytes = null;
					Result status = UnitySingleton<BrimetoConnectController>.Instance().GetURLStream(
						PreviewURL, out downloadStream);
					if (!status.Failed()) {
						using (downloadStream) {
							status = StreamUtils.ReadAsBytes(downloadStream, out fileBytes);
						}
                    }

					if (status.Failed() || fileBytes == null) {
                        attempts--;
						if (attempts <= 0) {
							// The icon fallback is dispatched to the UI thread because it
							// instantiates a Unity object; the success path calls onDone directly
							// from the task.
							UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
							{
								status = _LoadTCIcon();
								onDone(!status.Failed());
							});
                            break;
						}
					}
					else {
						_previewStream = new MemoryStream(fileBytes);
						onDone(true);
                        break;
					}
				}
			});
        }
        
        /// <summary>
        /// Chooses the icon by entity kind: RegionList for regions, FileList for non-folder files,
        /// and FolderList for projects, folders and anything else. The instance gets a theme
        /// component that colours it as a preview foreground.
        /// </summary>
        private Result _LoadTCIcon()
        {
            string resource = "Prefabs/TCIcons/FolderList";
            if (_entity is RegionEntity) {
                resource = "Prefabs/TCIcons/RegionList";
            }
            else if (_entity is ProjectEntity) {
                resource = "Prefabs/TCIcons/FolderList";
            }
            else if (_entity is FileEntity) {
                if (((FileEntity)_entity).type != FileTypeEnum.kTypeFolder) {
                    resource = "Prefabs/TCIcons/FileList";
                }
                else {
                    resource = "Prefabs/TCIcons/FolderList";
                }
            }
            
            _previewGameObject = Object.Instantiate(Resources.Load<GameObject>(resource));
            var theme = _previewGameObject.AddComponent<ThemeObject>();
            theme.SetElementType(ActiveTheme.ThemeElement.PreviewItemForeground);
            
            return _previewGameObject != null ? Result.Success : Result.LogError("Unable to find prefab");
        }
        #endregion

        private IConnectEntity _entity;
    }
    #endregion
}
