// Stand-in for the UnityEngine.UI layout components (no Unity here): layout groups, LayoutElement
// and ContentSizeFitter as plain components holding their settings (no layout is computed),
// RectOffset, and LayoutUtility's preferred width from a LayoutElement or an estimated Text width.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        [SerializeField]
        int m_Left;

        [SerializeField]
        int m_Right;

        [SerializeField]
        int m_Top;

        [SerializeField]
        int m_Bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            m_Left = left;
            m_Right = right;
            m_Top = top;
            m_Bottom = bottom;
        }

        public int left
        {
            get { return m_Left; }
            set { m_Left = value; }
        }

        public int right
        {
            get { return m_Right; }
            set { m_Right = value; }
        }

        public int top
        {
            get { return m_Top; }
            set { m_Top = value; }
        }

        public int bottom
        {
            get { return m_Bottom; }
            set { m_Bottom = value; }
        }

        public int horizontal
        {
            get { return m_Left + m_Right; }
        }

        public int vertical
        {
            get { return m_Top + m_Bottom; }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField]
        protected RectOffset m_Padding = new RectOffset();

        protected LayoutGroup()
        {
        }

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField]
        protected float m_Spacing;

        public float spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup()
        {
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup()
        {
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField]
        protected Vector2 m_CellSize = new Vector2(100f, 100f);

        [SerializeField]
        protected Vector2 m_Spacing = Vector2.zero;

        protected GridLayoutGroup()
        {
        }

        public Vector2 cellSize
        {
            get { return m_CellSize; }
            set { m_CellSize = value; }
        }

        public Vector2 spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        [SerializeField]
        float m_MinWidth = -1f;

        [SerializeField]
        float m_MinHeight = -1f;

        [SerializeField]
        float m_PreferredWidth = -1f;

        protected LayoutElement()
        {
        }

        /// <summary>-1 means unset, as for the other sizes.</summary>
        public virtual float minWidth
        {
            get { return m_MinWidth; }
            set { m_MinWidth = value; }
        }

        public virtual float minHeight
        {
            get { return m_MinHeight; }
            set { m_MinHeight = value; }
        }

        public virtual float preferredWidth
        {
            get { return m_PreferredWidth; }
            set { m_PreferredWidth = value; }
        }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        [SerializeField]
        protected FitMode m_HorizontalFit = FitMode.Unconstrained;

        [SerializeField]
        protected FitMode m_VerticalFit = FitMode.Unconstrained;

        protected ContentSizeFitter()
        {
        }

        public FitMode horizontalFit
        {
            get { return m_HorizontalFit; }
            set { m_HorizontalFit = value; }
        }

        public FitMode verticalFit
        {
            get { return m_VerticalFit; }
            set { m_VerticalFit = value; }
        }
    }

    public static class LayoutUtility
    {
        /// <summary>
        /// An enabled LayoutElement's preferred width when set, else the estimated width of an
        /// enabled Text on the object (else 0); never less than the element's min width.
        /// </summary>
        public static float GetPreferredWidth(RectTransform rect)
        {
            if (rect == null)
            {
                return 0f;
            }
            // Only an enabled Text and the enabled LayoutElements on this object count here.
            // Unity's LayoutUtility instead asks every ILayoutElement on the object, such as an
            // Image or a layout group, and takes the values from those with the highest
            // layoutPriority. Here, later LayoutElements simply override earlier ones.
            float size = 0f;
            Text text = rect.GetComponent<Text>();
            if (text != null && text.isActiveAndEnabled)
            {
                size = text.preferredWidth;
            }
            foreach (LayoutElement element in rect.GetComponents<LayoutElement>())
            {
                if (!element.isActiveAndEnabled)
                {
                    continue;
                }
                if (element.preferredWidth >= 0f)
                {
                    size = element.preferredWidth;
                }
                size = Mathf.Max(size, element.minWidth);
            }
            return size;
        }
    }
}
