// Stand-in for UnityEngine.Canvas, CanvasGroup and RenderMode (no Unity here): plain components
// holding their settings; nothing is drawn. A CanvasGroup's interactable and blocksRaycasts are
// honoured by Selectable.IsInteractable and GraphicRaycaster.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }

        public float scaleFactor { get; set; } = 1f;

        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        /// <summary>Clamped to 0..1.</summary>
        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        /// <summary>
        /// Whether the enabled groups on obj and above it let it be interacted with (interactable)
        /// or hit (blocksRaycasts).
        /// </summary>
        internal static bool Allows(GameObject obj, bool forRaycast)
        {
            for (Transform t = obj == null ? null : obj.transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !(forRaycast ? group.blocksRaycasts : group.interactable))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
