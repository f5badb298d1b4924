/*
 * Shows toast messages on a panel that follows the camera, placed one unit ahead of it each frame.
 * Each toast is an instance of a prefab parented to the panel and tracked in a list. When one
 * toast finishes, OnToastComplete animates the other dismissing or completed toasts upward by that
 * toast's height, and drops destroyed entries from the list along the way.
 */
using UnityEngine;

public partial class StatusPanelManager : UnitySingleton<StatusPanelManager>
{
    /// <summary>
    /// Used both to place the panel ahead of the camera and to scale its size.
    /// </summary>
    private const float DistanceFromCamera = 1f;
    private System.Collections.Generic.List<GameObject> _visibleToasts;
    private GameObject _itemTemplate;

    public StatusPanelManager()
    {
        // The list is created in the constructor, so ShowToast can add to it before Start has run.
        _visibleToasts = new System.Collections.Generic.List<GameObject>();
    }

    private void Start()
    {
        _itemTemplate = Resources.Load<GameObject>("Prefabs/MessageItem");

// Width
        RectTransform t = (RectTransform) this.transform;
        // Size comes from the screen dimensions; a 1920 by 1080 screen gives about 1129 by 514.
        t.sizeDelta = new Vector2(Screen.width * DistanceFromCamera / 1.7f,
                                  Screen.height * DistanceFromCamera / 2.1f);

        if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            // On touch screens the component is disabled, so LateUpdate stops and the panel no
            // longer follows the camera.
            enabled = false;
        }
    }

    private void LateUpdate()
    {
        LockToScreen();
    }

    void LockToScreen()
    {
        UnifiedCamera _camera = UnitySingleton<UnifiedCamera>.Instance();

        // Sets the local transform from the camera's position and rotation each frame, after other
        // updates.
        Vector3 pos = _camera.GetCameraPosition()
                    + _camera.GetCameraForward()
                    * DistanceFromCamera;

        Quaternion rot = _camera.GetCameraRotation();
        transform.localPosition = pos;
        transform.localRotation = rot;
    }

    public static MessageItem Toast(string message, Color textColor, float showTime = 3f)
    {
        return UnitySingleton<StatusPanelManager>.Instance().ShowToast(message, textColor, showTime);
    }

    public MessageItem ShowToast(string message, Color textColor, float showTime)
    {
        GameObject itemGo = Instantiate(_itemTemplate);
        MessageItem item = itemGo.GetComponent<MessageItem>();
        item.Text = message;
        item.TextColor = textColor;
        item.ToastTime = showTime;

        RectTransform t = item.rectTransform;
        // Each toast starts below the panel's origin by its own height. SetParent with false keeps
        // these local values.
        t.anchoredPosition3D = new Vector3(0, -item.rectTransform.sizeDelta.y, 0);
        t.SetParent(transform, false);

        _visibleToasts.Add(itemGo);

        return item;
    }

    public void OnToastComplete(MessageItem item)
    {
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = _visibleToasts.Count - 1; i >= 0; i--)
        {
            if (_visibleToasts[i] == null)
            {
                _visibleToasts.RemoveAt(i);
                continue;
            }

            RectTransform trans = (_visibleToasts[i].transform) as RectTransform;

            if (trans == null)
            {
                _visibleToasts.RemoveAt(i);
                continue;
            }

            MessageItem mItem = trans.GetComponent<MessageItem>();

            if (!mItem)
            {
                continue;
            }

            // Only toasts that are dismissing or complete move up.
            if (!mItem.ToastDismissing && !mItem.ToastComplete)
            {
                continue;
            }

            // The shift equals the finished toast's height times its vertical scale.
            mItem.AnimateUp(item.rectTransform.sizeDelta.y * item.transform.localScale.y);
        }
    }
}
