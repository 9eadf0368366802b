// Stand-in for Unity's UnityEngine.GUIStyle, GUIStyleState and RectOffset, with one fixed text metric instead of a font renderer.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft }

    public enum FontStyle { Normal, Bold, Italic }

    public enum TextClipping { Overflow, Clip, Ellipsis }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyle
    {
        // Size used when fontSize is 0, and the metric: a glyph is CharWidth x size wide, a line LineSpacing x size high.
        const int DefaultFontSize = 13;
        const float CharWidth = 0.55f;
        const float LineSpacing = 1.2f;

        static GUIStyle s_None;

        public GUIStyle()
        {
        }

        // A deep copy: the states and offsets are the copy's own.
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none => s_None ??= new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        int Size => fontSize > 0 ? fontSize : DefaultFontSize;

        /// <summary>
        /// Unity takes the line height from the font. Here it comes only from the size, so the
        /// default size 13 gives ceil(13 × 1.2) = 16.
        /// </summary>
        public float lineHeight => MathF.Ceiling(Size * LineSpacing);

        // Single-line size of the text (one line per '\n'), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            // Unlike Unity, font and fontStyle never change this result. The label style with
            // "Hello" at size 13 gives a width of ceil(5 × 13 × 0.55 = 35.75) + 4 = 40 and a
            // height of 16 + 3 = 19.
            float width = fixedWidth > 0f ? fixedWidth : MathF.Ceiling(longest * Size * CharWidth) + padding.horizontal;
            float height = fixedHeight > 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(width, height);
        }

        // Height at the given width; with wordWrap a line takes as many rows as its width needs.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float inner = width - padding.horizontal;
            int rows = 0;
            foreach (string line in Lines(content))
            {
                float lineWidth = line.Length * Size * CharWidth;
                // Unlike Unity, wrapping takes no account of word breaks: the line's character
                // width is divided by the inner width. So 20 characters at size 13 (143 wide) in
                // an inner width of 100 take ceil(1.43) = 2 rows.
                rows += wordWrap && inner > 0f ? Math.Max(1, (int)MathF.Ceiling(lineWidth / inner)) : 1;
            }
            return rows * lineHeight + padding.vertical;
        }

        static string[] Lines(GUIContent content) => (content?.text ?? "").Split('\n');
    }
}
