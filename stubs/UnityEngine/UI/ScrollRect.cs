// Stand-in for UnityEngine.UI.ScrollRect (no Unity here): the scroll position kept as plain
// normalized values (0 bottom/left .. 1 top/right); scroll and drag events move it by the part
// of the content hidden beyond the viewport. Content is not moved (no layout). With nothing wired,
// viewport and content are the editor's default children ("Viewport" holding "Content"), made on
// first use. onValueChanged is raised when a position changes.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IDragHandler, IScrollHandler
    {
        [SerializeField]
        RectTransform m_Content;

        [SerializeField]
        RectTransform m_Viewport;

        Vector2 m_Normalized = new Vector2(0f, 1f);

        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        public ScrollRectEvent onValueChanged { get; } = new ScrollRectEvent();

        protected ScrollRect()
        {
        }

        void SetNormalized(Vector2 value)
        {
            if (value != m_Normalized)
            {
                m_Normalized = value;
                onValueChanged.Invoke(value);
            }
        }

        public RectTransform content
        {
            get
            {
                if (m_Content == null)
                {
                    m_Content = UIDefaults.Child(viewport, "Content");
                }
                return m_Content;
            }
            set { m_Content = value; }
        }

        public RectTransform viewport
        {
            get
            {
                if (m_Viewport == null)
                {
                    m_Viewport = UIDefaults.Child(transform, "Viewport");
                }
                return m_Viewport;
            }
            set { m_Viewport = value; }
        }

        /// <summary>0 left .. 1 right, clamped.</summary>
        public float horizontalNormalizedPosition
        {
            get { return m_Normalized.x; }
            set { SetNormalized(new Vector2(Mathf.Clamp01(value), m_Normalized.y)); }
        }

        /// <summary>0 bottom .. 1 top, clamped.</summary>
        public float verticalNormalizedPosition
        {
            get { return m_Normalized.y; }
            set { SetNormalized(new Vector2(m_Normalized.x, Mathf.Clamp01(value))); }
        }

        /// <summary>Moves the position as if the content moved by offset pixels (content moved up shows more of the bottom).</summary>
        void MoveContent(Vector2 offset)
        {
            if (m_Content == null)
            {
                return;
            }
            Rect view = (m_Viewport != null ? m_Viewport : (RectTransform)transform).rect;
            Rect inner = m_Content.rect;
            float hiddenX = inner.width - view.width;
            float hiddenY = inner.height - view.height;
            if (hiddenX > 0f)
            {
                horizontalNormalizedPosition -= offset.x / hiddenX;
            }
            if (hiddenY > 0f)
            {
                verticalNormalizedPosition -= offset.y / hiddenY;
            }
        }

        /// <summary>A positive scroll delta shows more of the top (or the right).</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (IsActive())
            {
                MoveContent(-data.scrollDelta);
            }
        }

        /// <summary>The content follows the pointer.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (IsActive() && eventData.button == PointerEventData.InputButton.Left)
            {
                MoveContent(eventData.delta);
            }
        }
    }
}
