/*
 * Shows the loaded model's scenes in an image list and lets the user switch scenes by picking an
 * item, by the next and previous buttons, by the touchpad or joystick, or by auto-play.
 * ShowPanelForModel has to run first, because it sets the scene count that OnTabSelected and every
 * move method check. OnTabSelected builds a ScenePreview per scene name and subscribes to
 * selection events, and OnTabDeselected unsubscribes. Auto-play runs as a coroutine on
 * UiDispatcher that steps through included scenes, waiting the transition plus delay time from
 * RoomSettings between steps. The class also answers the list's filter, sort and search callbacks.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Security.Cryptography;

public class PickSceneTab : TabItemBase, IAdvancedImageListDelegate
{
	/// <summary>
	/// Bit flags so both kinds can be shown at once; DefaultFilter combines them into 3.
	/// </summary>
	[Flags]
	private enum FilterMode
	{
		None = 0,
		TableTop = 1 << 0,
		Immersive = 1 << 1,
	};
	/// <summary>
	/// The list passes these values to Compare as its sort index.
	/// </summary>
	private enum SortMode
	{
		Default,
		TitleAZ,
		TitleZA
	};
	public AdvancedImageList SceneSelection;

	public Button NextButton;
	public Button PreviousButton;
	public Image PlayButtonImage;
	public Sprite PlaySprite;
	public Sprite StopSprite;
	public NumPadInputField TransitionTime;
	public NumPadInputField DelayTime;
	public Toggle LoopAnimation;
	public GameObject SettingsPanel;
	BrunoModelHolder _modelHolder;
	IModel _model;
	TrackedSpriteDisplay _viveSprite;
	/// <summary>
	/// Scene count read in ShowPanelForModel; while it is 0, the list is not loaded and every move
	/// method returns without doing anything.
	/// </summary>
	private int _numLoadedScenes = 0;
	

	/// <summary>
	/// True while auto-play runs; UpdateButtonsForCurrentIndex disables next and previous while it
	/// is set.
	/// </summary>
	private bool _isAnimating = false;
	/// <summary>
	/// Set for two frames after each animated move so that Update keeps SceneSelection enabled even
	/// when the cursor is off the UI.
	/// </summary>
	private bool _updateSceneSelection = false;
	/// <summary>
	/// Kept so that StopAnimation can stop the coroutine on UiDispatcher, where it was started.
	/// </summary>
	private Coroutine _activeAnimation = null;
	const string SEARCH_KEY = "scenes";


	//returns true if the current tool can be used
	public override bool IsToolAvailable()
	{
        //collaborating people cant change scenes
        return UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
	}

	void Start()
	{
		// Update turns this sprite on while the cursor is off the UI and off while it is over the
		// UI.
		_viveSprite = GetComponent<TrackedSpriteDisplay>();
		SceneSelection.HeaderText = SM.T("Scenes", "Indicate that the current screen is for model scenes");
	}

	void UpdateButtonsForCurrentIndex()
	{
		NextButton.SetInteractable(!_isAnimating);
		PreviousButton.SetInteractable(!_isAnimating);
	}


	public override void OnTabSelected(ITabItem previousTab)
	{
		AnalyticsManager.RecordScreen("SceneTab");
		_tabMenu.ShowContentBackground = false;
		_tabMenu.SetMenuIcon(TabMenuIcon.Back);

		if (_numLoadedScenes != 0)
		{
			var preview = new List<ScenePreview>();
            var i = 0;
            foreach (var item in _model.GetSceneNames())
			{
                var scene = new ScenePreview(item, item, _model.GetScenePreviewFile(item));
                var immersive = _modelHolder.IsSceneImmersive(item);
                // When IsSceneImmersive returns null, the preview keeps its default IsImmersive
                // value.
                if (immersive.HasValue)
                {
                    scene.IsImmersive = immersive.Value;
                }
                // Position in the model's own list, so the Default sort brings back the original
                // order after a title sort.
                scene.DefaultOrder = i++;
				preview.Add(scene);
			}
			var modelIndex = GetModelSceneIndex();
            // Paired with the removal in OnTabDeselected, so picks are handled only while this tab
            // is selected.
            SceneSelection.ItemSelected += SceneSelection_ItemSelected;
            SceneSelection.LoadData(preview.Cast<IPreviewProvider>(), false);
		}

		StartCoroutine(ShowAppTour());

        // On touch screens, picking this tab again toggles the content area, and arriving from
        // another tab hides it unless previousTab is null.
        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            if (previousTab == this)
            {
                ContentArea.SetActive(!ContentArea.activeInHierarchy);
            }
            else
            {
                ContentArea.SetActive(previousTab == null);
            }
        }
    }

    /// <summary>
    /// Waits half a second, then shows the collaboration tip anchored to the fifth tab button
    /// (index 4), but only when there are at least five tabs and collaboration is supported.
    /// </summary>
    IEnumerator ShowAppTour()
    {
        //pause everyone a sec
        yield return new WaitForSeconds(.5f);
        //check if we have enough slots
        if (_tabMenu.Provider.TabItems.Length >= 5)
        {
            if (UnitySingleton<BrunoCollaborationManager>.Instance().IsSupported)
            {
                var rt = ((_tabMenu as TabbedMenuTool).MenuImage).transform as RectTransform;
                var rtCollabTab = _tabMenu.Provider.TabItems[4].TabButton.transform as RectTransform;
                TourGuide.ShowGuide(TourGuideTip.MainMenuCollab, new Vector3(400, 200, 0), SM.T("Create or join a collaboration session"), true, null, rtCollabTab);
            }
        }
    }


	public override void OnTabDeselected(ITabItem newTab)
	{
		SceneSelection.ItemSelected -= SceneSelection_ItemSelected;
		_tabMenu.ShowContentBackground = true;
	}

	int GetModelSceneIndex()
	{
		// IndexOf gives -1 when the current scene name is not in the list.
		return (_model.GetSceneNames().IndexOf(_model.GetCurrentSceneName()));
	}

	void Update()
	{
		// The list processes input only while the cursor is over UI or during the two frames after
		// an animated move.
		SceneSelection.enabled = UnitySingleton<CursorManager>.Instance().IsUIHit || _updateSceneSelection;
		UpdateButtonsForCurrentIndex();

		if (!UnitySingleton<CursorManager>.Instance().IsUIHit)
		{
			_viveSprite.enabled = true;
			// Touchpad: a click with a non-zero axis moves to the previous scene when x is
			// negative and to the next scene otherwise.
			if(UnitySingleton<InputManager>.Instance().HasTouchPad() && UnitySingleton<InputManager>.Instance().IsTouchPadClicked())
			{
				Vector2 touchAxis = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis();
				if(touchAxis != Vector2.zero)
				{
					if(touchAxis.x < 0)
					{
						OnPreviousButton();
					}
					else
					{
						OnNextButton();
					}
				}
			}
			else if(UnitySingleton<InputManager>.Instance().HasJoystick() && !UnitySingleton<InputManager>.Instance().HasTouchPad())
			{
				var joystickXAxis = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis().x;

				if (Mathf.Abs(joystickXAxis) > 0.5f && _hasResetJoystick)
				{
					if (joystickXAxis < 0)
					{
						OnPreviousButton();
					}
					else
					{
						OnNextButton();
					}
					_hasResetJoystick = false;
				}
				else if ( Mathf.Abs(joystickXAxis) < 0.1f)
				{
					_hasResetJoystick = true;
				}
			}
		}
		else
		{
			_viveSprite.enabled = false;
		}
	}


	void SceneSelection_ItemSelected(IPreviewProvider item)
	{
		AnalyticsManager.RecordEvent("SceneSelected");
		// Ends any auto-play before the chosen scene is applied, so the coroutine does not move on
		// from it.
		StopAnimation();
		_modelHolder.SetModelScene(item.DisplayName, Singleton<RoomSettings>.Instance().SceneTransitionTime, true);
		UpdateButtonsForCurrentIndex();
	}

	public void ShowPanelForModel(BrunoModelHolder model)
	{
		// Every exception is swallowed, including the one thrown for a model with no scenes; in
		// that case the count is already 0, so the tab stays empty.
		try{
			_modelHolder = model;
			_model = model.GetModel();
			_numLoadedScenes = _model.GetSceneNames().Count;
			if(_numLoadedScenes == 0)
				throw new ArgumentOutOfRangeException("model");
		}catch(Exception){/*doesnt have scenes */}
	}

	/// <summary>
	/// Wraps an index into 0..max-1 for inputs from -max upward; with max 5, -1 gives 4 and 5 gives
	/// 0.
	/// </summary>
	int GetCorrectIndex(int idx, int max)
	{
		if(idx<0)
			idx+=max;
		return idx%max;
	}

	/// <summary>
	/// For an SKPModel, skips forward past scenes that are not in the animation; for other models
	/// the index comes back unchanged. A result at or past the count means none was found: with 5
	/// scenes where 3 and 4 are excluded, starting at 3 gives 5.
	/// </summary>
	int GetNextIncludedScene(int nextScene)
	{
		var scenes = _model.GetSceneNames();
		var SKP = _model as SKPModel;
		if(SKP != null)
		{
			while(nextScene < _numLoadedScenes && !SKP.IncludeInAnimation(scenes[nextScene]))
				nextScene++;
		}
		return nextScene;
	}

	
	/// <summary>
	/// Returns false when there are no scenes, or when no included scene follows the active one and
	/// looping is off; RunAnimation stops on false.
	/// </summary>
	bool MoveNextScene(bool loop, bool checkForAnimation = false)
	{
		if(_numLoadedScenes == 0)
			return false;
		
		//the next scene might not be included, so we need to find the next included scene
		var nextScene = GetNextIncludedScene(SceneSelection.GetActiveIndex() + 1);
		// With looping on, the search starts again from 0, and it can still fail if no scene is
		// included.
		if(nextScene >= _numLoadedScenes)
		{
			if(loop)
			{
				//looping, we need to find the first scene to the end
				nextScene = GetNextIncludedScene(0);
			}
		}

		if(nextScene >= _numLoadedScenes)
		{
			return false;
		}

		MoveToScene(nextScene);
		return true;
	}
	
	/// <summary>
	/// Steps back one scene with wraparound and does not skip excluded scenes; from index 0 of 5 it
	/// goes to 4.
	/// </summary>
	void MovePreviousScene()
	{
		if(_numLoadedScenes == 0)
			return;

		MoveToScene(GetCorrectIndex(SceneSelection.GetActiveIndex() -1, _numLoadedScenes));
	}
	
	void MoveToScene(int newIndex)
	{
		if(_numLoadedScenes == 0)
			return;

        // Applies the scene with the shared transition time, then moves the list's highlight to
        // the same index.
        _modelHolder.SetModelScene(_model.GetSceneNames()[newIndex], Singleton<RoomSettings>.Instance().SceneTransitionTime, true );
		UpdateButtonsForCurrentIndex();
        SceneSelection.SetActiveIndex(newIndex);
	}

	public void OnNextButton()
	{
		AnalyticsManager.RecordEvent("SceneNext");
		MoveNextScene(true);
	}

	public void OnPreviousButton()
	{
		AnalyticsManager.RecordEvent("ScenePrevious");
		MovePreviousScene();
	}

	public string[] FilterCategories
	{
		get { return new[] { SM.T("Table Top", "Filter the scenes and only show table-top scenes"), SM.T("Immersive", "Filter the scenes and only show the immersive scenes"), }; }
	}

	public string[] SortOptions
	{
		get { return null; }
	}

	public int DefaultFilter
	{
		get { return (int)(FilterMode.Immersive | FilterMode.TableTop); }
	}

	public int DefaultSort
	{
		get { return (int)SortMode.Default; }
	}

	public bool CanPopout
	{
		get { return true; }
	}

	public bool CanSearch
	{
		get { return true; }
	}

	public bool HasFolderOption
	{
		get { return false; }
	}

	public bool TitleIsEditable
	{
		get { return false; }
	}

	public void OnNewTitle(string newTitle)
	{
	}

	public void OnFolder()
	{
	}

	public bool SearchIsFilter
	{
		get { return true; }
	}

	public bool HasThumbnails
	{
		get { return !UnitySingleton<InputManager>.Instance().IsTouchScreen; }
	}

	public string[] RecentSearches
	{
		get
		{
			return Singleton<RoomSettings>.Instance().GetRecentSearches(SEARCH_KEY);
		}
	}

	public void OnAnimate()
	{
		if(!_isAnimating)
		{
			AnalyticsManager.RecordEvent("SceneAnimate");
			StartAnimation();
		}
		else
		{
			StopAnimation();
		}
	}
	int _startIndex = 0;
	
	private bool _hasResetJoystick = true;

	void StartAnimation()
	{
		_isAnimating = true;
		PlayButtonImage.sprite = StopSprite;
		// Starts at the first included scene at or after the active one. If no included scene
		// follows it, auto-play starts from the first included scene instead, for example when the
		// active scene is the last included one.
		_startIndex = GetNextIncludedScene(SceneSelection.GetActiveIndex());
		var startIndex2 = GetNextIncludedScene(_startIndex + 1);
		if(startIndex2 >= _numLoadedScenes)
		{
			_startIndex = GetNextIncludedScene(0);
		}
		// Runs on UiDispatcher rather than on this component.
		_activeAnimation = UnitySingleton<UiDispatcher>.Instance().StartCoroutine( RunAnimation() );
	}

	void StopAnimation()
	{
		_isAnimating = false;
		if(_activeAnimation!=null)
		{
			UnitySingleton<UiDispatcher>.Instance().StopCoroutine(_activeAnimation);
			_activeAnimation = null;
		}
		PlayButtonImage.sprite = PlaySprite;
	}

	/// <summary>
	/// Two null yields keep the list enabled for two frames, then it waits the transition plus
	/// delay seconds read at that moment.
	/// </summary>
	IEnumerator WaitForAnimation()
	{
		_updateSceneSelection = true;
		yield return null;
		yield return null;
		_updateSceneSelection = false;
		yield return new WaitForSeconds( Singleton<RoomSettings>.Instance().SceneTransitionTime + Singleton<RoomSettings>.Instance().SceneDelayTime);
	}

	IEnumerator RunAnimation()
	{
		// The start scene is shown only if the search found one in range.
		if(_startIndex >= 0 && _startIndex < _numLoadedScenes)
		{
			MoveToScene( _startIndex );
			yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(WaitForAnimation());
		}
		
		while(_isAnimating)
		{
			// Looping is read from RoomSettings at each step, so changing it during auto-play
			// takes effect at the next move.
			if(!MoveNextScene( Singleton<RoomSettings>.Instance().SceneLoopAnimation, true ))
			{
				StopAnimation();
				break;
			}
			yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(WaitForAnimation());
		}
	}

	/// <summary>
	/// Toggles the settings panel. Opening it copies the stored values into the fields at one
	/// decimal. Closing it parses the fields back and saves them; an empty or unparsable field
	/// leaves its setting unchanged.
	/// </summary>
	public void OnAnimateSettings()
	{
		if(!SettingsPanel.activeInHierarchy)
		{
			TransitionTime.text = Singleton<RoomSettings>.Instance().SceneTransitionTime.ToString("0.0");
			DelayTime.text = Singleton<RoomSettings>.Instance().SceneDelayTime.ToString("0.0");
			LoopAnimation.isOn = Singleton<RoomSettings>.Instance().SceneLoopAnimation;
		}
		else
		{
			TransitionTime.CloseKeyboard();
			DelayTime.CloseKeyboard();

			float tempValue = 0;
			if(TransitionTime.text.Length >0 && float.TryParse(TransitionTime.text, out tempValue))
			{
				// Analytics is recorded only when the one-decimal text differs, so 2.04 against a
				// stored 2.0 counts as no change but is still stored.
				if(tempValue.ToString("0.0") != Singleton<RoomSettings>.Instance().SceneTransitionTime.ToString("0.0") )
				{
					AnalyticsManager.RecordEvent("SceneTranstionTime", tempValue.ToString("0.0") );
				}
				Singleton<RoomSettings>.Instance().SceneTransitionTime = tempValue;
			}
			if(DelayTime.text.Length >0 && float.TryParse(DelayTime.text, out tempValue))
			{
				if(tempValue.ToString("0.0") != Singleton<RoomSettings>.Instance().SceneDelayTime.ToString("0.0") )
				{
					AnalyticsManager.RecordEvent("SceneDelayTime", tempValue.ToString("0.0") );
				}
				Singleton<RoomSettings>.Instance().SceneDelayTime = tempValue;
			}

			if(LoopAnimation.isOn != Singleton<RoomSettings>.Instance().SceneLoopAnimation)
			{
				AnalyticsManager.RecordEvent("SceneLoopAnimation", LoopAnimation.isOn.ToString() );
			}
			Singleton<RoomSettings>.Instance().SceneLoopAnimation = LoopAnimation.isOn;
			Singleton<RoomSettings>.Instance().Save();
		}
        // activeInHierarchy is read again after SetActive, so the list is always shown in the
        // opposite state to the panel.
        SettingsPanel.SetActive(!SettingsPanel.activeInHierarchy);
        SceneSelection.gameObject.SetActive(!SettingsPanel.activeInHierarchy);
		
	}

	public bool OnSearch(string searchQuery)
	{
		// Stores the query in the recent searches under "scenes" and returns false.
		Singleton<RoomSettings>.Instance().AddSearchItem(SEARCH_KEY, searchQuery);
		return false;
	}

	/// <summary>
	/// A scene passes when the flag for its kind is set: filter 1 shows only non-immersive scenes,
	/// 2 only immersive ones, 3 all of them and 0 none.
	/// </summary>
	public bool PassesFilter(int currFilter, AdvancedImageListItemPreview item)
	{
		var filterValue = (FilterMode) currFilter;
		var preview = (ScenePreview)item.ModelData;
		return
			((filterValue.HasFlag(FilterMode.Immersive) && preview.IsImmersive) || (filterValue.HasFlag(FilterMode.TableTop) && !preview.IsImmersive));

	}

	public int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b)
	{
		var sortMode = (SortMode) currSort;

		var aString = (ScenePreview)a.ModelData;
		var bString = (ScenePreview)b.ModelData;

		switch (sortMode)
		{
            case SortMode.Default:
                return aString.DefaultOrder.CompareTo(bString.DefaultOrder);
            case SortMode.TitleAZ:
				return aString.DisplayName.CompareTo(bString.DisplayName);
			case SortMode.TitleZA:
				return bString.DisplayName.CompareTo(aString.DisplayName);
		}
        // Any unrecognised sort value falls back to the model's order.
        return aString.DefaultOrder.CompareTo(bString.DefaultOrder);
    }

	public void LoadMoreResults()
	{
	}

	public override ITabItem Popout()
	{
		// The new tab gets the same model holder, so its scene count is set before it is selected.
		var tab = LoadTool<PickSceneTab>(null, true);
		tab.ShowPanelForModel(_modelHolder);
		return tab;
	}

	public void OnBreadcrumb(int idx)
	{
		
	}

}
