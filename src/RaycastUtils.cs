/*
 * Pointer and ray hit tests that return nullable PRIROVEXRaycastHit results. RayCastModel and
 * RayCastMesh query physics colliders. RayCastUiPanel tries the EventSystem UI raycast first and
 * falls back to physics. RaycastUIRectTransform checks whether the pointer lies over a given
 * RectTransform. The pointer is the view centre in stereo mode and the mouse position otherwise,
 * and the pointer event data, result list and corner array are static and shared by all calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public static partial class RaycastUtils
{
	/// <summary>
	/// Created lazily by RayCastUiPanel and reset before each use.
	/// </summary>
	public static PointerEventData m_oPointerEventData = null;

	public static List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();

	/// <summary>
	/// Reused for the four corners of a RectTransform in RaycastUIRectTransform.
	/// </summary>
	private static Vector3[] _tempWorldCorners;

	static RaycastUtils()
	{
		_tempWorldCorners = new Vector3[4];
	}

	public static PRIROVEXRaycastHit? RayCastModel(Ray oRay, int nRayCastMaskModel, int nModelLayer, float maxDist = 1000f)
	{
		PRIROVEXRaycastHit? result = null;
		PRIROVEXRaycastHit? result2 = null;
		float num = 1000f;
		// Starts the cast 1000 units behind the original origin so that colliders containing that
		// origin are still reported. The cast length adds the same 1000 plus 5, so maxDist 50
		// gives 1055, while float.MaxValue is passed unchanged.
		Ray ray = new Ray(oRay.GetPoint(0f - num), oRay.direction);
		RaycastHit[] array = Physics.RaycastAll(ray, (maxDist != float.MaxValue) ? (maxDist + num + 5f) : maxDist, nRayCastMaskModel);
		// Sorted nearest first, because RaycastAll returns hits in no set order.
		Array.Sort(array, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
		RaycastHit[] array2 = array;
		for (int i = 0; i < array2.Length; i++)
		{
			PRIROVEXRaycastHit priroVexRaycastHit = new PRIROVEXRaycastHit(array2[i]);
			// A hit on a simple mesh collider is cast again against that collider along the
			// original ray and replaced by that result; if the new cast misses within maxDist, the
			// hit is dropped.
			if ((bool)priroVexRaycastHit.simpleMeshCollider && !priroVexRaycastHit.simpleMeshCollider.Raycast(oRay, out priroVexRaycastHit, maxDist))
			{
				continue;
			}
			if (!(bool)priroVexRaycastHit.simpleMeshCollider)
			{
				// Hits from the shifted ray are measured from the point 1000 units back, so
				// subtracting 1000 restores the distance from the original origin.
				priroVexRaycastHit.distance -= num;
			}
			// A plain mesh collider is cast again along the original ray, for the same reason.
			if (!priroVexRaycastHit.simpleMeshCollider && array2[i].collider is MeshCollider)
			{
				if (!array2[i].collider.Raycast(oRay, out array2[i], maxDist))
				{
					continue;
				}
				priroVexRaycastHit = new PRIROVEXRaycastHit(array2[i]);
			}
			// Hits on nModelLayer are kept apart from all others, and the nearest one also shrinks
			// maxDist, which limits the later re-casts.
			if (priroVexRaycastHit.transform.gameObject.layer == nModelLayer)
			{
				if (!result.HasValue || priroVexRaycastHit.distance < result.Value.distance)
				{
					result = priroVexRaycastHit;
					maxDist = priroVexRaycastHit.distance;
				}
			}
			else if (!result2.HasValue || priroVexRaycastHit.distance < result2.Value.distance)
			{
				result2 = priroVexRaycastHit;
			}
		}
		// The nearest model-layer hit wins, the nearest other hit is used only when there is no
		// model hit, and the result is null when nothing was hit.
		return result.HasValue ? result : result2;
	}

	public static PRIROVEXRaycastHit? RayCastMesh(Ray oRay, int nRayCastMaskMesh)
	{
		// The single nearest hit within 1000 units on the given mask.
		if (Physics.Raycast(oRay.origin, oRay.direction, out var hitInfo, 1000f, nRayCastMaskMesh))
		{
			return new PRIROVEXRaycastHit(hitInfo);
		}
		return null;
	}

	public static PRIROVEXRaycastHit? RayCastMesh()
	{
		// Uses the input manager's current ray and the cached mesh mask.
		return RayCastMesh(UnitySingleton<InputManager>.Instance().GetCurrentRay(), Singleton<LayerCache>.Instance().m_nRayCastMaskMesh);
	}

	public static PRIROVEXRaycastHit? RayCastUiPanel(Ray oRay, int nPanelCursorLayer, out GameObject hitObject, int uiLayer = 0)
	{
		PRIROVEXRaycastHit? uiResult = null;
		hitObject = null;
		if (m_oPointerEventData == null)
		{
			m_oPointerEventData = new PointerEventData(EventSystem.current);
		}
		if (m_RaycastResultCache == null)
		{
			m_RaycastResultCache = new List<RaycastResult>();
		}
		if (UnitySingleton<InputManager>.Instance().IsStereo())
		{
			m_oPointerEventData.Reset();
			m_oPointerEventData.position = UnitySingleton<UnifiedCamera>.Instance().GetViewCenter();
		}
		else
		{
			m_oPointerEventData.Reset();
			m_oPointerEventData.position = Input.mousePosition;
		}
		EventSystem.current.RaycastAll(m_oPointerEventData, m_RaycastResultCache);
		// The first UI result not on the panel-cursor layer is returned at once. Its world point
		// is rebuilt through Camera.main from its screen position at its raycast distance, while
		// the returned distance is measured from oRay's origin.
		foreach (RaycastResult item in m_RaycastResultCache)
		{
			if (item.gameObject.layer != nPanelCursorLayer)
			{
				Vector3 point = Camera.main.ScreenPointToRay(item.screenPosition).GetPoint(item.distance);
				hitObject = item.gameObject;
				uiResult = new PRIROVEXRaycastHit
				{
					point = point,
					distance = Vector3.Distance(point, oRay.origin),
					normal = item.worldNormal
				};
				return uiResult;
			}
		}
		PRIROVEXRaycastHit? uiResult2 = null;
		// Without a UI result, a physics hit along oRay counts only if it carries a RectTransform
		// or lies on uiLayer, and the nearest such hit and its object are returned.
		RaycastHit[] array = Physics.RaycastAll(oRay);
		for (int i = 0; i < array.Length; i++)
		{
			PRIROVEXRaycastHit priroVexRaycastHit = new PRIROVEXRaycastHit(array[i]);
			if (!_IsCursorHit(priroVexRaycastHit) && priroVexRaycastHit.transform.gameObject.layer != uiLayer)
			{
				continue;
			}
			if (uiResult2.HasValue)
			{
				if (!(priroVexRaycastHit.distance < uiResult2.Value.distance))
				{
					continue;
				}
			}
			hitObject = priroVexRaycastHit.transform.gameObject;
			uiResult2 = priroVexRaycastHit;
		}
		return uiResult2;
	}

	public static bool _IsCursorHit(PRIROVEXRaycastHit oHitTest)
	{
		RectTransform rectTransform = null;
		// The regular collider is checked first, and the simple mesh collider only when there is
		// no collider.
		if (oHitTest.collider != null)
		{
			rectTransform = oHitTest.collider.gameObject.GetComponent<RectTransform>();
		}
		else if (oHitTest.simpleMeshCollider != null)
		{
			rectTransform = oHitTest.simpleMeshCollider.gameObject.GetComponent<RectTransform>();
		}
		if (rectTransform != null)
		{
			return true;
		}
		return false;
	}

	public static PRIROVEXRaycastHit? RaycastUIRectTransform(RectTransform rt)
	{
		Vector2 vector;
		if (UnitySingleton<InputManager>.Instance().IsStereo())
		{
			vector = UnitySingleton<UnifiedCamera>.Instance().GetViewCenter();
		}
		else
		{
			vector = Input.mousePosition;
		}
		// On touch screens the test runs in the parent canvas's local space, where corners 0 and 2
		// are the bottom-left and top-right corners. The pointer is shifted so the screen centre
		// is the origin, so on a 1920 by 1080 screen (960, 540) becomes (0, 0).
		if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
		{
			rt.GetWorldCorners(_tempWorldCorners);
			Canvas componentInParent = rt.GetComponentInParent<Canvas>();
			if (componentInParent != null)
			{
				for (int i = 0; i < 4; i++)
				{
					_tempWorldCorners[i] = componentInParent.transform.InverseTransformPoint(_tempWorldCorners[i]);
				}
			}
			vector -= new Vector2(Screen.width / 2, Screen.height / 2);
			if (Rect.MinMaxRect(_tempWorldCorners[0].x, _tempWorldCorners[0].y, _tempWorldCorners[2].x, _tempWorldCorners[2].y).Contains(vector))
			{
				// The hit point is mapped back from canvas space to world space and given the
				// camera's near clip distance.
				Vector3 point = componentInParent.transform.TransformPoint(vector);
				return new PRIROVEXRaycastHit
				{
					point = point,
					distance = Camera.main.nearClipPlane
				};
			}
		}
		else if (RectTransformUtility.RectangleContainsScreenPoint(rt, vector, Camera.main) && RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, vector, Camera.main, out var worldPoint))
		{
			// Otherwise the screen point must fall inside the rectangle as seen by Camera.main,
			// and the distance is measured from the origin of the input manager's current ray.
			Ray currentRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
			return new PRIROVEXRaycastHit
			{
				point = worldPoint,
				distance = Vector3.Distance(currentRay.origin, worldPoint)
			};
		}
		return null;
	}
}
