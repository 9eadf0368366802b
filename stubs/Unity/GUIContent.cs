// Stand-in for Unity's UnityEngine.GUIContent.
namespace UnityEngine
{
    public class GUIContent
    {
        static GUIContent s_None;

        public GUIContent()
        {
        }

        public GUIContent(string text) : this(text, null)
        {
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public static GUIContent none => s_None ??= new GUIContent("");

        public string text { get; set; }
        public string tooltip { get; set; }
    }
}
