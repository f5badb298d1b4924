// Stand-in for UnityEngine.UI CanvasScaler, Mask and GraphicRaycaster (no Unity here): CanvasScaler
// holds its scale factor and passes it to the Canvas; Mask only clips raycasts. GraphicRaycaster
// hits the raycast-target Graphics of its Canvas whose rectangles hold the pointer and face it
// (inside every enabled Mask above them, not under a CanvasGroup that blocks raycasts), the
// topmost drawn first.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's CanvasScaler, this stub has no UI scale modes, so the factor changes only
    /// through the scaleFactor setter.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        [SerializeField]
        float m_ScaleFactor = 1f;

        protected CanvasScaler()
        {
        }

        /// <summary>Also the Canvas's scaleFactor.</summary>
        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                Apply();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        void Apply()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null)
            {
                canvas.scaleFactor = m_ScaleFactor;
            }
        }
    }

    public class Mask : UIBehaviour
    {
        protected Mask()
        {
        }

        /// <summary>A mask clips when it is active and has a Graphic to clip with.</summary>
        internal bool Clips
        {
            get { return IsActive() && GetComponent<Graphic>() != null; }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        protected GraphicRaycaster()
        {
        }

        /// <summary>None for an overlay canvas, else the canvas's camera (or the main camera).</summary>
        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    return null;
                }
                // A ScreenSpaceCamera canvas with no worldCamera falls back to Camera.main in this
                // stub, where Unity returns null.
                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            Camera cam = eventCamera;
            Vector2 position = eventData.position;
            Vector3 viewDirection = cam != null ? cam.transform.forward : Vector3.forward;
            var hits = new List<RaycastResult>();
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int order = 0; order < graphics.Length; order++)
            {
                Graphic graphic = graphics[order];
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || graphic.canvas != canvas)
                {
                    continue;
                }
                RectTransform rect = graphic.rectTransform;
                Vector3 facing = rect.forward;
                // Back-facing graphics are always skipped in this stub; Unity skips them only
                // while ignoreReversedGraphics is set.
                if (Vector3.Dot(viewDirection, facing) <= 0f
                    || !RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, position, cam, out Vector3 worldPosition)
                    || !RectTransformUtility.RectangleContainsScreenPoint(rect, position, cam)
                    || !InsideMasks(rect, position, cam) || !CanvasGroup.Allows(graphic.gameObject, true))
                {
                    continue;
                }
                float distance = 0f;
                if (cam != null)
                {
                    Ray ray = cam.ScreenPointToRay(position);
                    distance = Vector3.Dot(worldPosition - ray.origin, ray.direction);
                }
                hits.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    distance = distance,
                    depth = order,
                    worldPosition = worldPosition,
                    worldNormal = -facing,
                    screenPosition = position
                });
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (RaycastResult hit in hits)
            {
                RaycastResult result = hit;
                result.index = resultAppendList.Count;
                resultAppendList.Add(result);
            }
        }

        static bool InsideMasks(RectTransform rect, Vector2 position, Camera cam)
        {
            for (Transform t = rect.parent; t != null; t = t.parent)
            {
                foreach (Mask mask in t.GetComponents<Mask>())
                {
                    if (mask.Clips && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)mask.transform, position, cam))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
