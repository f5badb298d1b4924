using HoloToolkit.Unity;
using UnityEngine;

/// <summary>
/// Tag-along with three modes: InFront follows the view lazily (brought back once it leaves the
/// view), StayInFront keeps the object straight ahead every frame, OffToSide parks it beside the
/// view until BringToFront shows it again.
/// </summary>
public class LazyTagalong : SimpleTagalong
{
	public enum TagMode
	{
		OffToSide,
		InFront,
		StayInFront
	}

	/// <summary>
	/// Where an OffToSide object is: brought into view, or parked beside it.
	/// </summary>
	public enum StatesToSide
	{
		InView,
		ToSide
	}

	/// <summary>
	/// Angle from the view direction at which an OffToSide object is parked.
	/// </summary>
	public float SideAngle = 50f;

	private TagMode _tagalongMode = TagMode.InFront;
	private StatesToSide _sideState = StatesToSide.InView;

	public TagMode TagalongMode
	{
		get { return _tagalongMode; }
		set
		{
			// Switching to OffToSide parks the object beside the view.
			if (value == TagMode.OffToSide && _tagalongMode != TagMode.OffToSide)
			{
				_sideState = StatesToSide.ToSide;
			}
			_tagalongMode = value;
		}
	}

	public StatesToSide SideState
	{
		get { return _sideState; }
	}

	/// <summary>
	/// Puts the object straight ahead; an OffToSide object stays there until the view leaves it.
	/// </summary>
	public void BringToFront()
	{
		Camera camera = Camera.main;
		if (camera != null)
		{
			transform.position = camera.transform.position + camera.transform.forward * TagalongDistance;
		}
		_sideState = StatesToSide.InView;
	}

	protected override void Update()
	{
		Camera camera = Camera.main;
		if (camera == null)
		{
			return;
		}
		Transform view = camera.transform;
		switch (_tagalongMode)
		{
			case TagMode.InFront:
				base.Update();
				break;
			case TagMode.StayInFront:
				BringToFront();
				break;
			case TagMode.OffToSide:
				if (_sideState == StatesToSide.InView && Vector3.Angle(view.forward, transform.position - view.position) > ViewHalfAngle)
				{
					_sideState = StatesToSide.ToSide;
				}
				if (_sideState == StatesToSide.ToSide)
				{
					Vector3 side = Quaternion.AngleAxis(SideAngle, Vector3.up) * view.forward;
					transform.position = view.position + side * TagalongDistance;
				}
				break;
		}
	}
}
