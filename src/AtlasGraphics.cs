using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The atlas look: its art and fonts under Resources/Atlas, and the text and button calls every
    /// screen draws through. An absent asset loads as null and is drawn as nothing.
    /// </summary>
    public static class AtlasGraphics
    {
        /// <summary>
        /// The atlas screens draw the player emblems, the menu background and the ocean map
        /// without null checks, so they are used only when that art is present.
        /// </summary>
        public static bool Available => Identity(0) != null && V1Theme.MenuBackground != null && V1Theme.OceanMapTex != null;

        public static Font HeadingFont => Resources.Load<Font>("Atlas/Fonts/heading");
        public static Font BodyFont => Resources.Load<Font>("Atlas/Fonts/body");
        public static Font NumberFont => Resources.Load<Font>("Atlas/Fonts/number");

        public static Texture2D Texture(string relativePath) => Resources.Load<Texture2D>("Atlas/" + relativePath);

        public static Texture2D Identity(int colorIndex) => Texture("Identity/identity_" + colorIndex);

        // The wide shell holds counts of 100 and more.
        public static Texture2D BadgeShell(int colorIndex, int team, int troops) => Texture("Badges/badge_" + colorIndex + "_" + team + (troops >= 100 ? "_wide" : ""));

        public static Texture2D Die(int face, bool attacking) => Texture("Dice/dice_" + (attacking ? "light_" : "dark_") + face);

        /// <summary>
        /// The style Label draws text with. Without atlas fonts there is no glyph-safe font to
        /// swap in, so it is the style itself.
        /// </summary>
        public static GUIStyle GlyphStyle(GUIStyle style, string text) => style ?? GUIStyle.none;

        public static void Label(Rect r, string text, GUIStyle style) => GUI.Label(r, text, GlyphStyle(style, text));

        public static bool Button(Rect r, string text, GUIStyle style) => GUI.Button(r, text, GlyphStyle(style, text));

        public static bool Button(Rect r, GUIContent content, GUIStyle style) => GUI.Button(r, content, GlyphStyle(style, content.text));
    }
}
