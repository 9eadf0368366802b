/*
 * Holds the V1 palette as fixed colours built from 0–255 channels, and fills every public static
 * Texture2D and Font field by reflection on the first call to EnsureInitialized. Until that call
 * the textures and fonts are null, so screens must call it before reading them. Because loading
 * walks the fields themselves, a new texture or font field is picked up without other changes, and
 * renaming a field changes the asset it loads.
 */
using System.Reflection;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// Palette, fonts and textures of the V1 look. Each texture and font is the asset named after
    /// its member under Resources/V1 (V1/MenuBackground ...); absent ones stay null and the
    /// screens fall back to plain fills.
    /// </summary>
    public static class V1Theme
    {
        /// <summary>
        /// Set before the loading loop and never cleared, so assets load once per run and a second
        /// call returns at once, even when some loads came back null.
        /// </summary>
        static bool initialized;

        public static Font SansFont, SerifFont;

        public static Texture2D BtnCoralNormal, BtnCoralHover, BtnCoralActive, BtnDarkNormal, BtnDarkHover, BtnDarkActive, BtnGoldNormal, BtnGoldHover, BtnGoldActive;
        public static Texture2D PanelMainTex, PanelRedTex, PanelBlueTex, InputBoxTex;
        public static Texture2D MenuBtnOynaNormal, MenuBtnOynaHover, MenuBtnOynaActive, MenuBtnDarkNormal, MenuBtnDarkHover, MenuBtnDarkActive, MenuBtnDarkDisabled;
        public static Texture2D MenuBtnSmallNormal, MenuBtnSmallHover, MenuBtnSmallActive, MenuOptionOnlineNormal, MenuOptionOnlineHover, MenuOptionOnlineActive;
        public static Texture2D MenuOptionDeviceNormal, MenuOptionDeviceHover, MenuOptionDeviceActive, MenuPanelTex, MenuNotificationTex, OdaBtnCoralDisabledTex;
        public static Texture2D MenuBackground, MenuDarkeningTex, SetupBackground, IconGlobe, OceanMapTex, CompassRoseTex;

        public static readonly Color TextPrimary = C(245, 238, 219), TextSecondary = C(182, 203, 208), TextMuted = C(120, 146, 152);
        public static readonly Color InsetDark = C(6, 22, 29), CardBg = C(14, 44, 56), PanelMain = C(10, 32, 42), DeepBg = C(5, 17, 23), OceanMain = C(12, 52, 66);
        public static readonly Color BrassEdge = C(176, 141, 87), BrassLight = C(222, 190, 128), ActiveGold = C(241, 196, 83);
        public static readonly Color RedTeam = C(214, 86, 64), BlueTeam = C(52, 152, 219);
        public static readonly Color MenuTextPrimary = C(244, 236, 214), MenuTextSecondary = C(196, 204, 200), MenuTextMuted = C(138, 150, 148), MenuTextDisabled = C(96, 106, 106);
        public static readonly Color MenuMetal = C(201, 170, 112), MenuMetalSub = C(164, 140, 96), MenuExitText = C(226, 120, 100);

        /// <summary>
        /// Converts 0–255 channels to Unity's 0–1 floats with alpha left at 1; for example 255
        /// gives 1.0 and 128 about 0.502.
        /// </summary>
        static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);

        public static void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            // The colour fields are static readonly Color and match neither type check, so only
            // textures and fonts are written.
            foreach (FieldInfo field in typeof(V1Theme).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // A missing asset makes Resources.Load return null, which is written back, so the
                // field stays null.
                if (field.FieldType == typeof(Texture2D)) field.SetValue(null, Resources.Load<Texture2D>("V1/" + field.Name));
                else if (field.FieldType == typeof(Font)) field.SetValue(null, Resources.Load<Font>("V1/" + field.Name));
            }
        }
    }
}
