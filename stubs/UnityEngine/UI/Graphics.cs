// Stand-in for the UnityEngine.UI graphics (no Unity here): Graphic, Image, RawImage and Text as
// plain components holding their values; nothing is drawn. Text's preferred size is an estimate
// from the character count and font size (no font metrics here).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField]
        protected Color m_Color = Color.white;

        [SerializeField]
        protected Material m_Material;

        [SerializeField]
        bool m_RaycastTarget = true;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual Material material
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        /// <summary>Whether GraphicRaycaster can hit it.</summary>
        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        /// <summary>Every object in the stand-in carries a RectTransform.</summary>
        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        /// <summary>The nearest Canvas on this object or above it.</summary>
        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        [SerializeField]
        Sprite m_Sprite;

        [SerializeField]
        Type m_Type = Type.Simple;

        [SerializeField]
        float m_FillAmount = 1f;

        protected Image()
        {
        }

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        /// <summary>Clamped to 0..1.</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }
    }

    public class RawImage : Graphic
    {
        [SerializeField]
        Texture m_Texture;

        protected RawImage()
        {
        }

        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }
    }

    public class Text : Graphic
    {
        static readonly Regex s_RichTextTags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        [SerializeField]
        protected string m_Text = string.Empty;

        [SerializeField]
        int m_FontSize = 14;

        [SerializeField]
        FontStyle m_FontStyle = FontStyle.Normal;

        [SerializeField]
        bool m_BestFit;

        [SerializeField]
        int m_MinSize = 10;

        [SerializeField]
        int m_MaxSize = 40;

        [SerializeField]
        HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;

        protected Text()
        {
        }

        /// <summary>The text; null reads back as empty.</summary>
        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            set { m_FontSize = value; }
        }

        public FontStyle fontStyle
        {
            get { return m_FontStyle; }
            set { m_FontStyle = value; }
        }

        public bool resizeTextForBestFit
        {
            get { return m_BestFit; }
            set { m_BestFit = value; }
        }

        public int resizeTextMinSize
        {
            get { return m_MinSize; }
            set { m_MinSize = value; }
        }

        public int resizeTextMaxSize
        {
            get { return m_MaxSize; }
            set { m_MaxSize = value; }
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get { return m_HorizontalOverflow; }
            set { m_HorizontalOverflow = value; }
        }

        string[] Lines()
        {
            return s_RichTextTags.Replace(text, "").Replace("\r", "").Split('\n');
        }

        /// <summary>Estimated: the longest line (rich text tags left out) at half the font size per character.</summary>
        public virtual float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in Lines())
                {
                    longest = Math.Max(longest, line.Length);
                }
                // The width is longest line × fontSize × 0.5, so 10 characters at size 14 give 70.
                // Unity measures the glyphs with the font, and strips tags only while rich text is
                // on.
                return longest * m_FontSize * 0.5f;
            }
        }
    }
}
