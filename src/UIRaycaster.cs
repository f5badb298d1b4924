/*
 * An event-system raycaster that hit-tests this object's child UI rects against the pointer's
 * screen position using the main camera. Selectable children are tried first; if any are hit, they
 * are returned in reverse order and the search stops. Otherwise every RectTransform is tried. Each
 * hit's distance and point come from intersecting the camera ray with the rect's world plane.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIRaycaster : BaseRaycaster
{
	int _uiLayer;
	public UIRaycaster() : base() {
		_uiLayer = LayerMask.GetMask("UI");
	}
	public override Camera eventCamera {
		get {
			return Camera.main;
		}
	}
	public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
		// When earlier raycasters already produced results, this one adds nothing.
		if(resultAppendList.Count > 0) {
			return;
		}

		Ray	ray = eventCamera.ScreenPointToRay(eventData.position);
		Vector3[] hitCorners = new Vector3[4];

		Selectable[] selectableList = GetComponentsInChildren<Selectable>();
		foreach(Selectable selectable in selectableList) {
			RectTransform rt = selectable.transform as RectTransform;
			if(rt == null) continue;

			if(RectTransformUtility.RectangleContainsScreenPoint(rt, eventData.position, eventCamera)) {
				rt.GetWorldCorners(hitCorners);
				// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so the
				// first three corners span the rect's plane. Raycast fails when the ray is
				// parallel to the plane or points away from it.
				Plane plane = new Plane(hitCorners[0], hitCorners[1], hitCorners[2]);
				float dist = 0f;
				if(plane.Raycast(ray, out dist)) {
					resultAppendList.Add(new RaycastResult {
						distance = dist,
                        gameObject = selectable.gameObject,
						module = this,
						worldNormal = plane.normal,
						worldPosition = ray.origin + (ray.direction * dist),
					});
				}
			}
		}

		if(resultAppendList.Count > 0) {
			// Puts children later in the hierarchy first.
			resultAppendList.Reverse();
			return;
		}

		// This fallback includes this object's own RectTransform and is not reversed.
		RectTransform[] rectList = GetComponentsInChildren<RectTransform>();
		foreach(RectTransform rt in rectList) {
			if(RectTransformUtility.RectangleContainsScreenPoint(rt, eventData.position, eventCamera)) {
				rt.GetWorldCorners(hitCorners);
				Plane plane = new Plane(hitCorners[0], hitCorners[1], hitCorners[2]);
				float dist = 0f;
				if(plane.Raycast(ray, out dist)) {
					resultAppendList.Add(new RaycastResult {
						distance = dist,
						gameObject = rt.gameObject,
						module = this,
						worldNormal = plane.normal,
						worldPosition = ray.origin + (ray.direction * dist),
					});
				}
			}
		}
	}
}
