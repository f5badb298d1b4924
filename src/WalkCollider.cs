/*
 * Gives the object a capsule collider sized for a walking avatar: a two-foot radius, and a height
 * equal to eye height minus one foot six inches, hung below the object. The collider is enabled,
 * disabled and destroyed along with this component. The collision callbacks only log.
 */
using UnityEngine;

public class WalkCollider : MonoBehaviour
{
	#region member variables

	#endregion member variables

	#region business logic

	private void Awake()
	{
		CapsuleCollider capsuleCollider = GetComponent<CapsuleCollider>();
		if (capsuleCollider == null)
		{
			capsuleCollider = gameObject.AddComponent<CapsuleCollider>();
		}
		// Two feet is about 0.61 m.
		capsuleCollider.radius = DimensionUtils.CombineFeetInchesToMeters(2, 0);
        capsuleCollider.height = Singleton<RoomSettings>.Instance().GetEyeHeight() - DimensionUtils.CombineFeetInchesToMeters(1, 6);  // Don't let avatar stand on floor          
        // Centring half the height below the object makes the capsule span downward from it. With
        // eye height 1.7 m, height is 1.7 − 0.457 = 1.243 and the centre is −0.62. At eye height,
        // the bottom then sits about 0.457 m above the floor.
        capsuleCollider.center = Vector3.down * capsuleCollider.height / 2;
	}

	void OnEnable()
	{
		CapsuleCollider cacheComponent = GetComponent<CapsuleCollider>();
		if (cacheComponent != null)
		{
			cacheComponent.enabled = true;
		}
	}

	void OnDisable()
	{
		CapsuleCollider cacheComponent = GetComponent<CapsuleCollider>();
		if (cacheComponent != null)
		{
			cacheComponent.enabled = false;
		}
	}

	void OnDestroy()
	{
		CapsuleCollider cacheComponent = GetComponent<CapsuleCollider>();
		if (cacheComponent != null)
		{
			// Removes the capsule even if it was on the object before Awake.
			Destroy(cacheComponent);
		}
	}

	private void OnCollisionEnter(Collision collisionInfo)
	{
		Debug.Log("CollisionEnter");
	}
	
	private void OnCollisionStay(Collision collisionInfo)
	{
		Debug.Log("CollisionStay");
	}

	private void OnCollisionExit(Collision collisionInfo)
	{
		Debug.Log("CollisionLeave");
	}
	#endregion business logic
}
