// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, enums): text and style values kept, preferred sizes estimated from characters and font size.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512,
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
        MidlineLeft,
        Midline,
        MidlineRight,
        CenterGeoAligned,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap,
    }

    /// <summary>Four corner colours of a text gradient.</summary>
    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color color)
        {
            topLeft = color;
            topRight = color;
            bottomLeft = color;
            bottomRight = color;
        }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0;
            topRight = color1;
            bottomLeft = color2;
            bottomRight = color3;
        }
    }

    /// <summary>A TextMeshPro font: only its atlas texture is kept.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        public Texture2D atlasTexture { get; set; }
    }

    /// <summary>
    /// Text and its style. Nothing is laid out; preferredWidth is the widest line at fontSize * 0.55
    /// per character (plus characterSpacing in em/100), preferredHeight is the line count (after
    /// wrapping to the rect width when wrapping is on) times fontSize * 1.2 plus lineSpacing. Rich
    /// text tags don't count as characters. With auto sizing the estimate uses fontSizeMax.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private const float CharWidthEm = 0.55f;
        private const float LineHeightEm = 1.2f;

        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set
            {
                string v = value ?? string.Empty;
                if (_text == v)
                {
                    return;
                }

                _text = v;
                SetVerticesDirty();
            }
        }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; } = FontStyles.Normal;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        /// <summary>Extra space between characters in em/100.</summary>
        public float characterSpacing { get; set; }

        /// <summary>Extra space between lines in em/100.</summary>
        public float lineSpacing { get; set; }

        /// <summary>Left, top, right, bottom insets from the rect.</summary>
        public Vector4 margin { get; set; }

        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public Material fontMaterial
        {
            get => fontSharedMaterial;
            set => fontSharedMaterial = value;
        }

        public float outlineWidth { get; set; }

        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float preferredWidth => GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity).x;

        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float w = rt != null ? rt.rect.width - margin.x - margin.z : float.PositiveInfinity;
                return GetPreferredValues(_text, w, float.PositiveInfinity).y;
            }
        }

        /// <summary>Nothing to rebuild here: the text has no generated mesh.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        public Vector2 GetPreferredValues()
        {
            return new Vector2(preferredWidth, preferredHeight);
        }

        public Vector2 GetPreferredValues(string text)
        {
            return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        }

        /// <summary>Estimated size of text when wrapped to width (when wrapping is on).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float charWidth = size * (CharWidthEm + characterSpacing * 0.01f);
            if (charWidth <= 0f)
            {
                charWidth = size * 0.01f;
            }

            float lineHeight = size * (LineHeightEm + lineSpacing * 0.01f);
            string plain = StripTags(text ?? string.Empty);
            string[] lines = plain.Split('\n');
            bool wrap = enableWordWrapping && !float.IsInfinity(width) && width > 0f;
            int maxChars = 0;
            int lineCount = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                int len = lines[i].TrimEnd('\r').Length;
                if (wrap)
                {
                    int perLine = Mathf.Max(1, Mathf.FloorToInt(width / charWidth));
                    lineCount += Mathf.Max(1, (len + perLine - 1) / perLine);
                    maxChars = Mathf.Max(maxChars, Mathf.Min(len, perLine));
                }
                else
                {
                    lineCount++;
                    maxChars = Mathf.Max(maxChars, len);
                }
            }

            if (plain.Length == 0)
            {
                return Vector2.zero;
            }

            return new Vector2(
                maxChars * charWidth + margin.x + margin.z,
                lineCount * lineHeight + margin.y + margin.w);
        }

        /// <summary>The text without rich text tags (&lt;b&gt;, &lt;color=...&gt;, &lt;size=...&gt;...).</summary>
        private string StripTags(string s)
        {
            if (s.IndexOf('<') < 0)
            {
                return s;
            }

            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '<')
                {
                    int close = s.IndexOf('>', i + 1);
                    if (close > i + 1 && close - i < 64 && s.IndexOf('<', i + 1, close - i - 1) < 0)
                    {
                        i = close + 1;
                        continue;
                    }
                }

                sb.Append(c);
                i++;
            }

            return sb.ToString();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    /// <summary>Text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>Text in the 3D world (damage numbers); sortingOrder is its renderer's order.</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }
}
