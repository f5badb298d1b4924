/*
 * Keeps an object's apparent size constant by multiplying its start-time scale, every frame, by
 * its distance from the unified camera.
 */
using UnityEngine;

public partial class ScaleByDistance : MonoBehaviour
{
	// The scale at a distance of one unit from the camera
	private Vector3 m_oOriginalScale;

	public ScaleByDistance()
	{
		m_oOriginalScale = Vector3.one;
	}

	private void Start()
	{
		m_oOriginalScale = base.transform.localScale;
	}

	private void Update()
	{
		UpdateScale();
	}

	public void UpdateScale()
	{
		base.transform.localScale = Scale(m_oOriginalScale, base.transform.position);
	}

	public static Vector3 Scale(Vector3 originalScale, Vector3 pos)
	{
		float distance = Vector3.Distance(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), pos);
		// A start scale of (1, 1, 1) at 4 units gives (4, 4, 4).
		return originalScale * distance;
	}
}
