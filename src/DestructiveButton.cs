/*
 * Turns a button into a two-step confirmation. The first click swaps in the destructive sprites
 * and shows DestructiveMessage as a red toast for 3 seconds. A later click clears the toast,
 * invokes DestructiveClick and sends OnDestructiveButton to this object and its parents. The
 * button stays armed until ResetDestructiveState restores the sprites captured in Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class DestructiveButton : MonoBehaviour
{
    public Sprite DestructiveButtonNormal;
    public string DestructiveMessage;
    public Sprite DestructiveHighlightedSprite;
    public Sprite DestructivePressedSprite;
    public Sprite DestructiveDisabledSprite;
    public Button.ButtonClickedEvent DestructiveClick;

    private Button _destructiveButton;
    private bool _isDestructive = false;
    private SpriteState _defaultState;
    private Sprite _defaultImage;

    void Start()
    {
        _destructiveButton = GetComponent<Button>();
        _defaultState = _destructiveButton.spriteState;
        _defaultImage = _destructiveButton.gameObject.GetComponent<Image>().sprite;
        _destructiveButton.onClick.AddListener(OnDestructiveButtonClicked);
    }

    public void OnDestructiveButtonClicked()
    {
        if (_isDestructive)
        {
            ToastPanel.ClearToast();
            if (DestructiveClick != null)
            {
                DestructiveClick.Invoke();
            }

            // DontRequireReceiver keeps Unity from logging an error when no object handles the
            // message.
            SendMessageUpwards("OnDestructiveButton", this, SendMessageOptions.DontRequireReceiver);
        }
        else if (!_isDestructive)
        {
            SetButtonDestructive();
        }
    }

    private void SetButtonDestructive()
    {
        _isDestructive = true;

        // A fresh SpriteState keeps only the three destructive sprites; the originals are restored
        // later from _defaultState.
        SpriteState newState = new SpriteState();
        newState.highlightedSprite = DestructiveHighlightedSprite;
        newState.pressedSprite = DestructivePressedSprite;
        newState.disabledSprite = DestructiveDisabledSprite;

        _destructiveButton.spriteState = newState;
        _destructiveButton.gameObject.GetComponent<Image>().sprite = DestructiveButtonNormal;
        var toast = ToastPanel.Toast(DestructiveMessage, Color.red, 3f);
        var toastData = toast.GetComponent<HeadLockPanel>();
        toastData.m_nLerpTime = 1f;
    }

    public void ResetDestructiveState()
    {
        _isDestructive = false;
        // If Start has not run yet, nothing was captured, so only the flag is cleared.
        if (_defaultImage != null && _destructiveButton != null)
        {
            _destructiveButton.spriteState = _defaultState;
            _destructiveButton.gameObject.GetComponent<Image>().sprite = _defaultImage;
        }
    }
}
