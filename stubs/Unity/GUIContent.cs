// Stand-in for Unity's UnityEngine.GUIContent.
namespace UnityEngine
{
    public class GUIContent
    {
        static GUIContent s_None;

        public GUIContent(string text) : this(text, null)
        {
        }

        // The tooltip is not shown: there is no mouse to hover.
        public GUIContent(string text, string tooltip)
        {
            this.text = text;
        }

        public static GUIContent none => s_None ??= new GUIContent("");

        public string text { get; set; }
    }
}
