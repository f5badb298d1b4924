/*
 * Shows a modal message box and blocks input on the canvases behind it until the box closes. The
 * Show methods build the box through CreateMessageBoxPanel, store its callbacks and hide any
 * unused buttons. Blocking works through CanvasGroup components, using static reference counts
 * shared by all boxes, so a group's original interactable and raycast state is restored only when
 * the last box blocking it closes. Each button runs its callback and then closes the box, which
 * releases its blocks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageBoxPanel : PanelBase
{
    public Text MessageText;
    public Text YesText;
    public Text NoText;
    public Text CancelText;

    private Action _onYes;
    private Action _onNo;
    private Action _onCancel;

    private List<CanvasGroup> _ownerCanvasGroups = new List<CanvasGroup>();
    /// <summary>
    /// Keyed by canvas group across every open box. _savedStates holds the (interactable,
    /// blocksRaycasts) pair captured by the first block.
    /// </summary>
    private static readonly Dictionary<CanvasGroup, int> _blockCounts = new Dictionary<CanvasGroup, int>();
    private static readonly Dictionary<CanvasGroup, KeyValuePair<bool, bool>> _savedStates = new Dictionary<CanvasGroup, KeyValuePair<bool, bool>>();

    public void OnYes()
    {
        if (_onYes != null) _onYes();
        ClosePanel();
    }

    public void OnNo()
    {
        // With no No callback, the No button falls back to the cancel callback, for example in
        // ShowYesNoCancel when onNo is null.
        if (_onNo != null)
            _onNo();
        else if (_onCancel != null)
            _onCancel();
        ClosePanel();
    }

    public void OnCancel()
    {
        if (_onCancel != null) _onCancel();
        ClosePanel();
    }

    public override void ClosePanel()
    {
        EnableOwnerCanvas();
        base.ClosePanel();
    }

    public override void Start()
    {
        base.Start();
        var ts = GetComponent<TouchScreenPanel>();
        if (ts != null)
            ts.HonorInsetBars = false;
    }

    private void DeactivateOwnerCanvas(Canvas owner)
    {
        if (owner != null)
        {
            var cg = owner.GetComponent<CanvasGroup>();
            if (cg == null)
            {
                cg = owner.gameObject.AddComponent<CanvasGroup>();
            }
            int count;
            // Only the first block saves the state. For example, if two boxes block the same group
            // the count reaches 2; closing one lowers it to 1 with no restore, and closing the
            // other removes the entry and restores the saved state.
            if (!_blockCounts.TryGetValue(cg, out count))
            {
                _savedStates[cg] = new KeyValuePair<bool, bool>(cg.interactable, cg.blocksRaycasts);
            }
            _blockCounts[cg] = count + 1;
            cg.interactable = cg.blocksRaycasts = false;

            _ownerCanvasGroups.Add(cg);
        }
    }

    private void EnableOwnerCanvas()
    {
        foreach (var canvasGroup in _ownerCanvasGroups)
        {
            int count;
            if (!_blockCounts.TryGetValue(canvasGroup, out count)) continue;
            if (count > 1)
            {
                _blockCounts[canvasGroup] = count - 1;
                continue;
            }
            _blockCounts.Remove(canvasGroup);
            var saved = _savedStates[canvasGroup];
            _savedStates.Remove(canvasGroup);
            // A destroyed group compares equal to null in Unity, so its bookkeeping is dropped but
            // no state is restored.
            if (canvasGroup != null)
            {
                canvasGroup.interactable = saved.Key;
                canvasGroup.blocksRaycasts = saved.Value;
            }
        }
        // Clearing the list means a second close releases nothing more.
        _ownerCanvasGroups.Clear();
    }

    private static MessageBoxPanel CreateMessageBoxPanel(Canvas owner, string message)
    {
        Canvas[] canvasGroups = null;
        // With no owner, every canvas under the pinnable panel root is blocked. The lookup runs
        // before the box is loaded, so the box's own canvas is not part of it.
        if (owner == null)
        {
            canvasGroups = PinnablePanelRoot.Instance().GetComponentsInChildren<Canvas>();
        }

        var panel = LoadPanel<MessageBoxPanel>("Panels/MessageBoxPanel");
        panel.MessageText.text = message;
        panel.DeactivateOwnerCanvas(owner);
        if (canvasGroups != null)
        {
            foreach (var canvas in canvasGroups)
            {
                panel.DeactivateOwnerCanvas(canvas);
            }
        }
        // Places the box 0.1 nearer than the usual UI distance.
        panel.GetComponent<BumpDistance>().SetLocalUiDistance(BumpDistance.GetUiDistance() - 0.1f);
        return panel;
    }

    public static MessageBoxPanel ShowOK(Canvas owner, string message, Action onOk = null)
    {
        var panel = CreateMessageBoxPanel(owner, message);
        panel._onYes = onOk;
        panel.YesText.text = SM.T("OK");
        panel.NoButton.SetActive(false);
        panel.CancelButton.SetActive(false);
        panel.ShowPanel();
        return panel;
    }

    public static MessageBoxPanel ShowOKCancel(Canvas owner, string message, Action onOk, Action onCancel = null)
    {
        var panel = CreateMessageBoxPanel(owner, message);
        panel._onYes = onOk;
        panel._onCancel = onCancel;
        panel.YesText.text = SM.T("OK");
        panel.NoButton.SetActive(false);
        panel.ShowPanel();
        return panel;
    }

    public static MessageBoxPanel ShowYesNo(Canvas owner, string message, Action onYes, Action onNo = null)
    {
        var panel = CreateMessageBoxPanel(owner, message);
        panel._onYes = onYes;
        panel._onNo = onNo;
        panel.CancelButton.SetActive(false);
        panel.ShowPanel();
        return panel;
    }

    public static MessageBoxPanel ShowYesNoCancel(Canvas owner, string message, Action onYes, Action onNo, Action onCancel = null)
    {
        var panel = CreateMessageBoxPanel(owner, message);
        panel._onYes = onYes;
        panel._onNo = onNo;
        panel._onCancel = onCancel;
        panel.ShowPanel(true);
        return panel;
    }
}
