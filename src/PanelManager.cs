/*
 * Tracks the panels it opens and lets callers find, load, show and close them by type; panels are
 * loaded through PinnablePanel into a list that the close methods prune.
 */
using System.Collections.Generic;
using UnityEngine;

public class PanelManager {
  private List<PanelBase> _activePanels = new List<PanelBase>();

  #region Getters / Iterators
  public T GetPanel<T>() where T : PanelBase {
    foreach (var p in _activePanels) {
      // Returns the first tracked panel of type T, or null if none is tracked.
      if (p is T) return p as T;
    }
    return null;
  }
  #endregion

  #region Mutators
  public void CloseAllPanels() {
    foreach (var p in _activePanels) {
      p.ClosePanel();
    }
    // The list is cleared after every panel has been told to close.
    _activePanels.Clear();
  }
  public void ClosePanel<T>() where T : PanelBase {
    T mp = null;
    // Only the first panel of type T is removed and closed; mp stays null after the loop when none
    // matched.
    for (var idx = 0; idx < _activePanels.Count; ++idx) {
      mp = _activePanels[idx] as T;
      if (mp != null) {
        _activePanels.RemoveAt(idx);
        break;
      }
    }
    if (mp != null) mp.ClosePanel();
  }
  public T LoadPanel<T>(string panelPath = null, bool closePrevious = true, bool bringToTop = true) where T : PanelBase {
    if (closePrevious) this.ClosePanel<T>();

    // The default path is Panels/ plus the type name, e.g. Panels/SettingsPanel; a failed load is
    // logged and not tracked.
    T p = PinnablePanel.LoadPanel<T>(panelPath ?? string.Concat("Panels/", typeof(T).Name), closePrevious);
    if (p != null) _activePanels.Add(p);
    else Debug.LogError("Unable to load panel " + typeof(T).Name);
    return p;
  }
  public T ShowPanel<T>(string panelPath = null, bool closePrevious = true, bool bringToTop = true) where T : PanelBase {
    // Loads, then shows; a null result skips showing.
    T p = this.LoadPanel<T>(panelPath, closePrevious, bringToTop);
    if (p != null) p.ShowPanel(bringToTop);
    return p;
  }
  #endregion
}
