// Stand-in for Unity's UnityEngine.GUISkin (default styles, never null) and UnityEngine.GUIUtility.
namespace UnityEngine
{
    public sealed class GUISkin : Object
    {
        static readonly Color Text = new Color(0.9f, 0.9f, 0.9f, 1f);

        /// <summary>
        /// These styles are set in code and carry no background textures. Unity's built-in skin
        /// draws textured backgrounds for its box, button and text field.
        /// </summary>
        public GUIStyle label { get; set; } = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), wordWrap = true, normal = { textColor = Text } };
        public GUIStyle button { get; set; } = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), border = new RectOffset(6, 6, 4, 4), alignment = TextAnchor.MiddleCenter, normal = { textColor = Text } };
        public GUIStyle box { get; set; } = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), border = new RectOffset(6, 6, 6, 6), alignment = TextAnchor.UpperCenter, normal = { textColor = Text } };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), border = new RectOffset(3, 3, 3, 3), clipping = TextClipping.Clip, normal = { textColor = Text } };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { border = new RectOffset(3, 3, 0, 0), fixedHeight = 12f };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { border = new RectOffset(4, 4, 0, 0), fixedWidth = 12f, fixedHeight = 12f };
    }

    public static class GUIUtility
    {
        // The clipboard, kept in memory.
        public static string systemCopyBuffer { get; set; } = "";
    }
}
