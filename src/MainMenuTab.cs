/*
 * Turns selecting this tab into a confirmation to leave the current model, or to leave AR mode
 * when embedded, and picks the prompt from embedding, the model's Temporary flag and its origin.
 * Confirming ends in _ClearRoom, possibly after saving, and cancelling reselects the previous tab.
 * The open prompt is held in a static field so other code can check for it or dismiss it. Saving
 * an external model first looks for a stored external model with the same display name and offers
 * to overwrite it.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenuTab : TabItemBase
{
  private BrunoModelHolder _modelHolder;
  private ITabItem _prevTab;

  public MainMenuTab()
  { }

  /// <summary>
  /// Must be called before a non-embedded leave, because LeaveToMainMenu and the save methods read
  /// _modelHolder.Data.
  /// </summary>
  public void Attach(BrunoModelHolder model)
  {
    _modelHolder = model;
  }

  public override bool IsToolAvailable()
  {
    return UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
  }

  public override void OnTabSelected(ITabItem previousTab)
  {
    LeaveToMainMenu(previousTab);
  }

  public event System.Action PromptClosed;

  /// <summary>
  /// Static, so at most one leave prompt is tracked across all instances; it is null when none is
  /// open.
  /// </summary>
  private static MessageBoxPanel _activeLeavePrompt;

  public static bool IsLeavePromptDisplayed
  {
    get { return _activeLeavePrompt != null; }
  }

  public static void DismissLeavePrompt()
  {
    if (_activeLeavePrompt != null)
    {
      _activeLeavePrompt.ClosePanel();
      _activeLeavePrompt = null;
    }
  }

  public void LeaveToMainMenu(ITabItem previousTab)
  {
    _prevTab = previousTab;
    AnalyticsManager.RecordScreen("MainMenuTab");
    if (EmbeddedHelper.IsEmbedded)
    {
      // While the re-anchor prompt is showing, no AR prompt opens, and listeners are told right
      // away that the prompt closed.
      if (!TrackingLostPanel.IsPromptingReanchor)
      {
        _activeLeavePrompt = MessageBoxPanel.ShowYesNo(null,
          SM.T("Leave AR mode?"), _ClearRoom, _CancelPrompt);
      }
      else if (PromptClosed != null)
      {
        PromptClosed();
      }
    }
    else if (_modelHolder.Data.Temporary &&
      _modelHolder.Data.Origin != BrunoModelData.ModelSource.Collaboration)
    {
      // A temporary model that is not a collaboration session gets Yes to save, No to close
      // without saving, and Cancel to stay.
      _activeLeavePrompt = MessageBoxPanel.ShowYesNoCancel(null,
        SM.T("Do you want to save this model?"), _onSaveResponse,
        _ClearRoom, _CancelPrompt);
    }
    else
    {
      _activeLeavePrompt = MessageBoxPanel.ShowYesNo(null,
        SM.T("Do you want to close this model?"), _ClearRoom, _CancelPrompt);
    }
  }

  /// <summary>
  /// Puts the user back on the tab that was active before this one was selected.
  /// </summary>
  private void _CancelPrompt()
  {
    _activeLeavePrompt = null;
    if (_tabMenu != null)
    {
      _tabMenu.SelectTab(_prevTab);
    }
    if (PromptClosed != null)
    {
      PromptClosed();
    }
  }

  private void _ClearRoom()
  {
    _activeLeavePrompt = null;
    AnalyticsManager.RecordEvent("ReturnToMainMenu");
    if (_tabMenu != null)
    {
      _tabMenu.ClosePanel();
    }
    if (PromptClosed != null)
    {
      PromptClosed();
    }
    // Listeners are told before leaving. Embedded mode quits AR, and otherwise the state manager
    // clears the room.
    if (EmbeddedHelper.IsEmbedded)
    {
      EmbeddedHelper.QuitARMode();
    }
    else
    {
      StateManager.Instance().NotifyDispatched(SM_INPUT.RoomCleared, null);
    }
  }

  private void _onSaveResponse()
  {
    // Only external models are checked for a name clash, and the first stored external model with
    // the same DisplayName is used. Yes overwrites it under that ID, and No saves a new copy.
    if (_modelHolder.Data.Origin == BrunoModelData.ModelSource.External)
    {
      var oldModels = DownloadManager.GetModels(DownloadManager.ModelOrder.None);
      string existingModelId = null;
      foreach (var data in oldModels)
      {
        if (data.Origin == BrunoModelData.ModelSource.External &&
          data.DisplayName == _modelHolder.Data.DisplayName)
        {
          existingModelId = data.ID;
          break;
        }
      }
      if (existingModelId != null)
      {
        UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
        {
          _activeLeavePrompt = MessageBoxPanel.ShowYesNoCancel(GetComponentInParent<Canvas>(),
            "Overwrite the existing model (Yes)? or save as new model (No)?",
            () => _doSaveOverwrite(existingModelId), _doSave, _CancelPrompt);
        });
      }
      else
      {
        _doSave();
      }
    }
    else
    {
      _doSave();
    }
  }

  private void _doSave()
  {
    DownloadManager.SaveToPermanent(_modelHolder.Data);
    _ClearRoom();
  }

  private void _doSaveOverwrite(string newModelId)
  {
    DownloadManager.SaveToPermanent(_modelHolder.Data, newModelId);
    _ClearRoom();
  }
}
