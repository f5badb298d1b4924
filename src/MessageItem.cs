/*
 * Runs a toast message's on-screen life: it drops into view, holds, shrinks and slides to a
 * resting spot, then destroys itself after a decay delay. Start chains these stages through the
 * completion callbacks of RectTransformAnimation objects, and Update advances them each frame from
 * one shared list. AnimateUp lets the owner push a placed message higher, and ToastDismissing and
 * ToastComplete report how far it has got.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public partial class MessageItem : MonoBehaviour {
	public Text MessageText;
	bool _toastComplete;
	bool _toastDismissing;
	RectTransformAnimation _dismissAnimation;
	Vector3 _finalPos;
	public float ToastTime = 3.0f;
	public float SlideTime = 0.25f;
	public float DecayTime = 10f;

	List<RectTransformAnimation> _animations = new List<RectTransformAnimation> ();

	public string Text {
		get {
			return MessageText.text;
		}
		set {
			MessageText.text = value;
		}
	}
			
	public RectTransform rectTransform { get { return transform as RectTransform; } }


	public Color TextColor { 
		get {
			return MessageText.color;
		}
		set {
			MessageText.color = value;
		}
	}

	public bool ToastComplete {
		get {
			return _toastComplete;
		}
	}

	public bool ToastDismissing {
		get {
			return _toastDismissing;
		}
	}


	// Use this for initialization
	void Start () {
		RectTransform parent = transform.parent as RectTransform;
		float finalScale = 0.75f;
		float startScale = 1.0f;
		if (UnitySingleton<InputManager>.Instance ().IsTouchScreen) {
			finalScale = 1.75f;
			startScale = 2.25f;
		}
		rectTransform.localScale = startScale * Vector3.one;
		// Resting spot for the shrunken message; e.g. parent width 800, size 200x40 and final
		// scale 0.75 give x = 400 - 75 = 325 and y = 15.
		_finalPos = new Vector3 (parent.rect.width / 2 - rectTransform.sizeDelta.x * finalScale / 2, rectTransform.sizeDelta.y * finalScale / 2, 0);
		// add an animation to drop down
		AddAnimation (new RectTransformAnimation (rectTransform, new Vector3 (rectTransform.anchoredPosition3D.x, rectTransform.sizeDelta.y * startScale / 2, rectTransform.anchoredPosition3D.z), SlideTime, RectTransformAnimation.AnimationType.AnchorPosition, () => {

				// After the drop-down, a Delay animation holds for three seconds; its callback
				// notifies StatusPanelManager and then queues the shrink and the slide together,
				// so both run in the same frames.
				AddAnimation (new RectTransformAnimation (rectTransform, 3.0f, () => {
					// final part.
					UnitySingleton<StatusPanelManager>.Instance().OnToastComplete(this);
					_toastDismissing = true;
					// add an animation to shrink and move to right.
					AddAnimation(new RectTransformAnimation(rectTransform, finalScale * Vector3.one, SlideTime, RectTransformAnimation.AnimationType.LocalScale));
					// The toast counts as complete only once the slide ends, and a DecayTime delay
					// after that destroys the GameObject.
					AddAnimation(new RectTransformAnimation(rectTransform, _finalPos, SlideTime, RectTransformAnimation.AnimationType.AnchorPosition, () => {
						_toastComplete = true;
						AddAnimation(new RectTransformAnimation(rectTransform, DecayTime, () => {
							Destroy(gameObject);
							})
						);
					}));
				}));
			}
		));
	}
	
	// Update is called once per frame
	void Update () {
		ProcessAnimations ();
	}

	void AddAnimation(RectTransformAnimation rta) {
		_animations.Add(rta);
	}

	void ProcessAnimations()
	{
		// Walks backwards so RemoveAt does not shift entries still to be visited; animations added
		// by a callback land past the starting index and first run next frame.
		for (int idx = _animations.Count - 1; idx >=0; idx--) {
			RectTransformAnimation ani = _animations [idx];
			ani.Update ();
			if (ani.AnimationDone) {
				_animations.RemoveAt (idx);
			}
		}
	}

	/// <summary>
	/// Animates up.
	/// </summary>
	/// <param name="height">Height.</param>
	public void AnimateUp(float height)
	{
		// Heights add up in _finalPos, so several calls before the move ends stack rather than
		// replace each other.
		_finalPos = new Vector3 (_finalPos.x, _finalPos.y + height, _finalPos.z);
		// A running move is retargeted instead of starting a second animation that would fight it
		// over the position.
		if (_dismissAnimation == null || _dismissAnimation.AnimationDone) {
			_dismissAnimation = new RectTransformAnimation (rectTransform, _finalPos, SlideTime, RectTransformAnimation.AnimationType.CurrentPosition);
			AddAnimation (_dismissAnimation);
		} else {
			_dismissAnimation.DestinationValue = _finalPos;
		}
	}

	public partial class RectTransformAnimation
	{
		public enum AnimationType {
			Delay,
			AnchorPosition,
			CurrentPosition,
			LocalScale
		}

		AnimationType _animationType;
		float _animationTime;

		System.Action _onDone;
		System.Action _onStarted;

		float _startTime;
		RectTransform _transform;
		Vector3 _destVal;
		Vector3 _startPos;
		Vector3 _startScale;
		bool _animationDone;
		bool _animationStarted;

		public RectTransformAnimation(RectTransform rt, Vector3 pos, float time, AnimationType aniType, System.Action onDone = null, System.Action onStarted = null)
		{
			_transform = rt;
			_animationType = aniType;
			_animationTime = time;
			_destVal = pos;
			_onDone = onDone;
			_onStarted = onStarted;
		}

		public RectTransformAnimation(RectTransform rt, float time, System.Action onDone = null, System.Action onStarted = null)
		{
			_transform = rt;
			_animationType = AnimationType.Delay;
			_animationTime = time;
			_onDone = onDone;
			_onStarted = onStarted;
		}

		public Vector3 DestinationValue {
			get {
				return _destVal;
			}
			set {
				_destVal = value;
			}
		}
			
		public bool AnimationDone {
			get {
				return _animationDone;
			}
		}

		public bool AnimationStarted {
			get {
				return _animationStarted;
			}
		}


		void Start()
		{
			// Start values are captured on the first Update, not in the constructor, so a chained
			// animation begins from wherever the previous one left the transform.
			_startTime = Time.time;
			_startPos = _transform.anchoredPosition3D;
			_startScale = _transform.localScale;
			_animationStarted = true;
			if (_onStarted != null) {
				_onStarted.Invoke ();
			}
		}
					
		public void Update()
		{
			if (!_animationStarted) {
				Start ();
			}
			// Elapsed fraction clamped to 0..1; e.g. 0.1 s into a 0.25 s slide gives 0.4.
			float timeratio = Mathf.Clamp01((Time.time - _startTime) / _animationTime);
			switch (_animationType) {
			case AnimationType.Delay:
				break;
			case AnimationType.AnchorPosition:
				_transform.anchoredPosition3D = Vector3.Lerp (_startPos, _destVal, timeratio);
				break;
			case AnimationType.CurrentPosition:
				// Lerps from the current position each frame rather than a captured start, so the
				// move eases out and follows a DestinationValue changed mid-flight; at ratio 1 it
				// lands exactly on the target.
				_transform.anchoredPosition3D = Vector3.Lerp (_transform.anchoredPosition3D, _destVal, timeratio);
				break;
			case AnimationType.LocalScale:
				_transform.localScale = Vector3.Lerp (_startScale, _destVal, timeratio);
				break;
			}
			// The done callback runs before _animationDone is set, so animations it adds join the
			// owner's list while this one is still being processed.
			if (timeratio == 1.0f) {
				// animation done.  run complete callback
				if (_onDone != null) {
					_onDone.Invoke ();
				}
				_animationDone = true;
			}
		}
	}
}
