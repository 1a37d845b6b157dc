// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_Settings and their enums):
// renders nothing; keeps the values set and estimates the text's preferred size from its characters.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4 }

    /// <summary>Horizontal flags in the low byte, vertical (Top 0x100, Middle 0x200, Bottom 0x400, Midline 0x1000) above.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        Bottom = 0x402, BottomRight = 0x404,
        MidlineLeft = 0x1001,
    }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset s_Default;

        /// <summary>A blank placeholder font (there is no font data here).</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_Default == null) s_Default = new TMP_FontAsset { name = "LiberationSans SDF" };
                return s_Default;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public bool richText = true;
        public Material fontSharedMaterial;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public float outlineWidth;
        TMP_FontAsset m_Font;

        public string text { get => m_Text; set => m_Text = value ?? ""; }

        public TMP_FontAsset font
        {
            get => m_Font != null ? m_Font : (m_Font = TMP_Settings.defaultFontAsset);
            set => m_Font = value;
        }

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value);
        }

        public float preferredWidth => GetPreferredValues(m_Text).x;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>
        /// Estimate: 0.55 x fontSize per character of the longest line and 1.2 x fontSize per line
        /// (rich-text tags ignored); with word wrapping, a line wider than a positive width takes
        /// as many lines as it needs.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            float charW = 0.55f * fontSize, lineH = 1.2f * fontSize;
            float longest = 0f;
            int lines = 0;
            foreach (string line in (richText ? StripTags(text) : text).Split('\n'))
            {
                float w = line.TrimEnd('\r').Length * charW;
                if (enableWordWrapping && width > 0f && w > width)
                {
                    lines += Mathf.CeilToInt(w / width);
                    w = width;
                }
                else lines++;
                if (w > longest) longest = w;
            }
            return new Vector2(longest, lines * lineH);
        }

        static string StripTags(string s)
        {
            var sb = new StringBuilder(s.Length);
            int depth = 0;
            foreach (char ch in s)
            {
                if (ch == '<') depth++;
                else if (ch == '>' && depth > 0) depth--;
                else if (depth == 0) sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
