/*
 * Connects a text input field to an on-screen virtual keyboard and to a physical keyboard. A
 * click, or the click that ShowKeyboard builds, makes the field the static current field and
 * spawns the keyboard prefab. The keyboard sends keys back through _ProcessVirtualKey, and Update
 * forwards physical key presses in stereo mode. Both paths turn keys into Event objects for
 * ProcessEvent and then call UpdateLabel. Pressing Enter, or a select outside both the field and
 * the keyboard, closes the keyboard.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PRIROVEXInputField : PRIROVEXUnityInputField
{
	public PRIROVEXVirtualKeyBoardAlphaNum m_oVirtualKeyboard;

	/// <summary>
	/// The keyboard object while it is open.
	/// </summary>
	private GameObject m_oVirtualKeyboardInstance;

	/// <summary>
	/// Shared by every instance, so at most one field owns the keyboard; it is null while no
	/// keyboard session is open.
	/// </summary>
	private static PRIROVEXInputField m_currentSelectedInputField;

	/// <summary>
	/// Every KeyCode value, scanned by _GetKeyCode on each frame in which a key is held.
	/// </summary>
	protected KeyCode[] m_oKeyCodes = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

	public static bool IsInputFieldActive => m_currentSelectedInputField != null;

	public override void OnPointerClick(PointerEventData eventData)
	{
		base.OnPointerClick(eventData);
		_ShowKeyboard();
	}

	public void ShowKeyboard()
	{
		// Builds a left click at the field's screen position as seen by Camera.main, so opening
		// from code takes the same base click path as a real click.
		PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
		pointerEventData.Reset();
		pointerEventData.button = PointerEventData.InputButton.Left;
		pointerEventData.delta = Vector2.zero;
		Vector2 screenPosition = Camera.main.WorldToScreenPoint(base.transform.position);
		pointerEventData.position = screenPosition;
		pointerEventData.pressPosition = screenPosition;
		pointerEventData.scrollDelta = Vector2.zero;
		pointerEventData.eligibleForClick = true;
		List<RaycastResult> raycastResults = new List<RaycastResult>();
		EventSystem.current.RaycastAll(pointerEventData, raycastResults);
		// The first raycast result becomes the current raycast; with no hits it stays a default
		// result.
		pointerEventData.pointerCurrentRaycast = ((raycastResults.Count > 0) ? raycastResults[0] : default(RaycastResult));
		base.OnPointerClick(pointerEventData);
		_ShowKeyboard();
	}

	private void _ShowKeyboard()
	{
		// A repeated click on the field that already owns the keyboard does nothing; otherwise the
		// previous owner is deactivated before this field takes over.
		if (!(m_currentSelectedInputField == this))
		{
			if (m_currentSelectedInputField != null)
			{
				m_currentSelectedInputField.DeactivateInputField();
				m_currentSelectedInputField = null;
			}
			m_currentSelectedInputField = this;
			LaunchOnScreenKeyboard();
		}
	}

	/// <summary>
	/// Left empty so that losing UI selection does not run the base deselect handling; the session
	/// ends through _CloseKeyboard instead.
	/// </summary>
	public override void OnDeselect(BaseEventData eventData)
	{
	}

	private void LaunchOnScreenKeyboard()
	{
		// The prefab is loaded from Resources and instantiated only while this field holds no
		// keyboard, and Launch binds the new keyboard back to this field.
		if (m_oVirtualKeyboardInstance == null)
		{
			m_oVirtualKeyboardInstance = Instantiate(Resources.Load<GameObject>("Prefabs/PRIROVEXVirtualKeyBoardAlphaNum"));
			m_oVirtualKeyboard = m_oVirtualKeyboardInstance.GetComponent<PRIROVEXVirtualKeyBoardAlphaNum>();
			m_oVirtualKeyboardInstance.gameObject.SetActive(value: true);
			m_oVirtualKeyboard.Launch(this);
			Debug.Log("VKeyboard launched");
		}
	}

	public void HideKeyboard()
	{
		_CloseKeyboard();
	}

	private void _CloseKeyboard()
	{
		DeactivateInputField();
		// Dropping both references after ClosePanel makes the next launch create a fresh keyboard
		// instance.
		if (m_oVirtualKeyboardInstance != null && m_oVirtualKeyboard != null)
		{
			m_oVirtualKeyboard.ClosePanel();
			m_oVirtualKeyboard = null;
			m_oVirtualKeyboardInstance = null;
		}
		m_currentSelectedInputField = null;
	}

	public virtual void _ProcessVirtualKey(VirtualKeyboardKey oKey)
	{
		// The event starts from this frame's text input with no key code. Only the Key case edits
		// it, named keys replace it, and Enter and unknown keys pass it to ProcessEvent unchanged.
		Event keyEvent = Event.KeyboardEvent(Input.inputString);
		keyEvent.modifiers = EventModifiers.None;
		keyEvent.type = EventType.KeyDown;
		keyEvent.keyCode = KeyCode.None;
		switch (oKey.m_nKeyType)
		{
		case VirtualKeyType.Key:
			keyEvent.character = oKey.GetDisplayCharacter();
			break;
		case VirtualKeyType.Tab:
			keyEvent = Event.KeyboardEvent("tab");
			break;
		case VirtualKeyType.Backspace:
			keyEvent = Event.KeyboardEvent("backspace");
			break;
		case VirtualKeyType.Left:
			keyEvent = Event.KeyboardEvent("left");
			break;
		case VirtualKeyType.Right:
			keyEvent = Event.KeyboardEvent("right");
			break;
		case VirtualKeyType.Enter:
			// Enter ends the session instead of inserting a character.
			_CloseKeyboard();
			break;
		default:
			Debug.LogError("Key not handled:" + oKey.GetKeyPressed());
			break;
		}
		ProcessEvent(keyEvent);
		UpdateLabel();
	}

	public void Update()
	{
		_ProcessExternalKeyboard();
	}

	private bool DoesHitKeyboard()
	{
		if (m_oVirtualKeyboardInstance == null)
		{
			return false;
		}
		// Every RectTransform under the keyboard, its root included, is tested against the
		// pointer, and any single hit counts.
		RectTransform[] componentsInChildren = m_oVirtualKeyboardInstance.GetComponentsInChildren<RectTransform>();
		foreach (RectTransform oRectTransform in componentsInChildren)
		{
			PRIROVEXRaycastHit? priroVexRaycastHit = RaycastUtils.RaycastUIRectTransform(oRectTransform);
			if (priroVexRaycastHit.HasValue)
			{
				return true;
			}
		}
		return false;
	}

	public virtual void _ProcessExternalKeyboard()
	{
		// Physical keys and outside selects are handled only while the field has focus.
		if (!isFocused)
		{
			return;
		}
		// A select that hits neither the field nor any part of the keyboard closes the keyboard.
		if (UnitySingleton<InputManager>.Instance().IsSelectDetected() && !RaycastUtils.RaycastUIRectTransform(base.transform as RectTransform).HasValue && !DoesHitKeyboard())
		{
			_CloseKeyboard();
			return;
		}
		if (Input.anyKey)
		{
			// Physical key presses are forwarded only in stereo mode.
			if (!UnitySingleton<InputManager>.Instance().IsStereo())
			{
				return;
			}
			KeyCode keyCode = _GetKeyCode();
			if (keyCode == KeyCode.None)
			{
				return;
			}
			Event keyEvent = Event.KeyboardEvent(string.Empty);
			// The character is the first one typed this frame, or '\0' when only a non-text key
			// such as an arrow was pressed.
			keyEvent.character = ((Input.inputString.Length > 0) ? Input.inputString[0] : '\0');
			keyEvent.type = EventType.KeyDown;
			keyEvent.keyCode = keyCode;
			if (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift))
			{
				keyEvent.modifiers |= EventModifiers.Shift;
			}
			if (Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt))
			{
				keyEvent.modifiers |= EventModifiers.Alt;
			}
			if (Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl))
			{
				keyEvent.modifiers |= EventModifiers.Control;
			}
			if (Input.GetKey(KeyCode.RightApple) || Input.GetKey(KeyCode.LeftApple))
			{
				keyEvent.modifiers |= EventModifiers.Command;
			}
			ProcessEvent(keyEvent);
			UpdateLabel();
		}
	}

	protected virtual KeyCode _GetKeyCode()
	{
		// Returns the first key in enum order that went down this frame, so only one key per frame
		// is forwarded even if several were pressed.
		for (int i = 0; i < m_oKeyCodes.Length; i++)
		{
			if (Input.GetKeyDown(m_oKeyCodes[i]))
			{
				return m_oKeyCodes[i];
			}
		}
		return KeyCode.None;
	}
}
