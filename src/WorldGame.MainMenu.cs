/*
 * Builds the main menu's IMGUI look and draws its composite buttons. InitV1Styles turns V1Theme
 * fonts, colours and textures into cached GUIStyle fields. It reads GUI.skin, so Unity only allows
 * it to run inside an OnGUI pass, and it must run before either draw helper uses v1Font, v1Body or
 * v1Small. DrawV1MenuCard and DrawV1ButtonCustom layer a style that draws only a background with
 * text they lay out by hand. Both return false while Time.unscaledTime is below
 * ignoreUiClickUntil, and both restore GUI.enabled before returning. The static Rect getters
 * forward to MainMenuLayout so callers can get menu rectangles without an instance.
 */
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Collections;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Runs its body once, guarded by v1StylesReady. Later calls return at once, so styles
        /// built here keep their values for the component's lifetime even if V1Theme textures
        /// change afterwards.
        /// </summary>
        private void InitV1Styles()
        {
            if (v1StylesReady) return;
            v1StylesReady = true;
            V1Theme.EnsureInitialized();
            // Each ?? falls through to the next source when the previous one yields null: theme
            // sans font, then the Resources asset, then Unity's built-in LegacyRuntime.ttf.
            v1Font = V1Theme.SansFont ?? Resources.Load<Font>("World/Manrope") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // With no serif font in the theme, all serif-based styles below share the sans font,
            // so headings differ only by size and weight.
            Font serifFont = V1Theme.SerifFont ?? v1Font;

            // v1Title is the template for the subtitle, italic and heading styles. The GUIStyle
            // copy constructor gives them its settings, and each then overrides size, weight and
            // colour.
            v1Title = new GUIStyle(GUI.skin.label) { font = serifFont, fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            v1Title.normal.textColor = V1Theme.TextPrimary;

            v1Subtitle = new GUIStyle(v1Title) { font = serifFont, fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            v1Subtitle.normal.textColor = V1Theme.BrassLight;

            v1Italic = new GUIStyle(v1Title) { font = serifFont, fontSize = 17, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft };
            v1Italic.normal.textColor = V1Theme.TextSecondary;

            v1Heading = new GUIStyle(v1Title) { font = serifFont, fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            v1Heading.normal.textColor = V1Theme.TextPrimary;

            // Body text wraps, and v1Small copies it, so small text inherits wrapping, font and
            // left alignment and changes only size and colour.
            v1Body = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 19, fontStyle = FontStyle.Normal, wordWrap = true, alignment = TextAnchor.MiddleLeft };
            v1Body.normal.textColor = V1Theme.TextPrimary;

            v1Small = new GUIStyle(v1Body) { fontSize = 15 };
            v1Small.normal.textColor = V1Theme.TextSecondary;

            v1Counter = new GUIStyle(GUI.skin.label) { font = serifFont, fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            v1Counter.normal.textColor = V1Theme.TextPrimary;

            // GUIStyle.border marks the edge of the background texture that is not stretched when
            // the button is resized, so corners keep their shape at any size.
            RectOffset btnBorder = new RectOffset(16, 16, 16, 16);
            RectOffset btnPadding = new RectOffset(12, 12, 8, 8);

            // Coral is the template for the dark, gold and disabled buttons. The copies keep its
            // font, border, padding and alignment and change only the size to 19 and the textures.
            v1BtnCoral = new GUIStyle(GUI.skin.button) { font = serifFont, fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = btnBorder, padding = btnPadding };
            v1BtnCoral.normal.background = V1Theme.BtnCoralNormal;
            v1BtnCoral.hover.background = V1Theme.BtnCoralHover;
            v1BtnCoral.active.background = V1Theme.BtnCoralActive;
            v1BtnCoral.normal.textColor = V1Theme.TextPrimary;
            v1BtnCoral.hover.textColor = Color.white;

            v1BtnDark = new GUIStyle(v1BtnCoral) { fontSize = 19 };
            v1BtnDark.normal.background = V1Theme.BtnDarkNormal;
            v1BtnDark.hover.background = V1Theme.BtnDarkHover;
            v1BtnDark.active.background = V1Theme.BtnDarkActive;
            v1BtnDark.normal.textColor = V1Theme.TextPrimary;
            v1BtnDark.hover.textColor = Color.white;

            v1BtnGold = new GUIStyle(v1BtnCoral) { fontSize = 19 };
            v1BtnGold.normal.background = V1Theme.BtnGoldNormal;
            v1BtnGold.hover.background = V1Theme.BtnGoldHover;
            v1BtnGold.active.background = V1Theme.BtnGoldActive;
            v1BtnGold.normal.textColor = V1Theme.TextPrimary;
            v1BtnGold.hover.textColor = Color.white;

            v1BtnDisabled = new GUIStyle(v1BtnCoral) { fontSize = 19 };
            // The disabled texture falls back from the first theme texture to the second and then
            // to the normal dark button. Hover and active reuse the same texture so the button
            // shows no reaction under the pointer.
            v1BtnDisabled.normal.background = V1Theme.OdaBtnCoralDisabledTex ?? V1Theme.MenuBtnDarkDisabled ?? V1Theme.BtnDarkNormal;
            v1BtnDisabled.hover.background = v1BtnDisabled.normal.background;
            v1BtnDisabled.active.background = v1BtnDisabled.normal.background;
            v1BtnDisabled.normal.textColor = GameplayLayout.TextDisabled;
            v1BtnDisabled.hover.textColor = GameplayLayout.TextDisabled;

            RectOffset panelBorder = new RectOffset(16, 16, 16, 16);
            RectOffset panelPadding = new RectOffset(16, 16, 16, 16);

            // All three panel styles share the 16-pixel nine-slice border and padding; the red and
            // blue copies change only the background.
            v1Panel = new GUIStyle(GUI.skin.box) { border = panelBorder, padding = panelPadding };
            v1Panel.normal.background = V1Theme.PanelMainTex;

            v1PanelRed = new GUIStyle(v1Panel);
            v1PanelRed.normal.background = V1Theme.PanelRedTex;

            v1PanelBlue = new GUIStyle(v1Panel);
            v1PanelBlue.normal.background = V1Theme.PanelBlueTex;

            // Focused and unfocused states share one texture; only the text turns white while the
            // field has keyboard focus.
            v1InputBox = new GUIStyle(GUI.skin.textField) { font = v1Font, fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(8, 8, 6, 6) };
            v1InputBox.normal.background = V1Theme.InputBoxTex;
            v1InputBox.normal.textColor = V1Theme.TextPrimary;
            v1InputBox.focused.background = V1Theme.InputBoxTex;
            v1InputBox.focused.textColor = Color.white;

            // panelBorderMenu has the same values as panelBorder but is a separate RectOffset used
            // only by the choice panel.
            RectOffset cardBorder = new RectOffset(12, 12, 12, 12);
            RectOffset panelBorderMenu = new RectOffset(16, 16, 16, 16);

            v1MenuTopTitle = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuTopTitle.normal.textColor = V1Theme.MenuMetalSub;

            v1MenuMainTitle = new GUIStyle(GUI.skin.label) { font = serifFont, fontSize = 58, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            v1MenuMainTitle.normal.textColor = V1Theme.MenuTextPrimary;

            v1MenuSubtitle = new GUIStyle(GUI.skin.label) { font = serifFont, fontSize = 19, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuSubtitle.normal.textColor = V1Theme.MenuMetal;

            v1MenuSlogan = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 19, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuSlogan.normal.textColor = V1Theme.MenuTextSecondary;

            v1MenuBottomSlogan = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuBottomSlogan.normal.textColor = V1Theme.MenuTextMuted;

            v1MenuVersionInfo = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuVersionInfo.normal.textColor = new Color32(76, 217, 100, 255); // #4cd964

            // Menu card styles set no font or text colour and zero padding. The card helpers draw
            // their text with their own label styles, so these styles only supply the background
            // states.
            v1MenuBtnOyna = new GUIStyle(GUI.skin.button) { border = cardBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            v1MenuBtnOyna.normal.background = V1Theme.MenuBtnOynaNormal;
            v1MenuBtnOyna.hover.background = V1Theme.MenuBtnOynaHover;
            v1MenuBtnOyna.active.background = V1Theme.MenuBtnOynaActive;

            v1MenuCardDark = new GUIStyle(GUI.skin.button) { border = cardBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            v1MenuCardDark.normal.background = V1Theme.MenuBtnDarkNormal;
            v1MenuCardDark.hover.background = V1Theme.MenuBtnDarkHover;
            v1MenuCardDark.active.background = V1Theme.MenuBtnDarkActive;

            // Built on the box style, which has no hover or active textures. This matches a card
            // drawn with GUI.Box when disabled.
            v1MenuCardDisabled = new GUIStyle(GUI.skin.box) { border = cardBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            v1MenuCardDisabled.normal.background = V1Theme.MenuBtnDarkDisabled;

            v1MenuBtnSmall = new GUIStyle(GUI.skin.button) { font = v1Font, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = cardBorder, padding = new RectOffset(0, 0, 0, 0) };
            v1MenuBtnSmall.normal.background = V1Theme.MenuBtnSmallNormal;
            v1MenuBtnSmall.hover.background = V1Theme.MenuBtnSmallHover;
            v1MenuBtnSmall.active.background = V1Theme.MenuBtnSmallActive;
            v1MenuBtnSmall.normal.textColor = V1Theme.MenuTextPrimary;
            v1MenuBtnSmall.hover.textColor = Color.white;

            v1MenuChoicePanel = new GUIStyle(GUI.skin.box) { border = panelBorderMenu, padding = new RectOffset(16, 16, 16, 16) };
            v1MenuChoicePanel.normal.background = V1Theme.MenuPanelTex;

            v1MenuPanelTitle = new GUIStyle(GUI.skin.label) { font = serifFont, fontSize = 24, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuPanelTitle.normal.textColor = V1Theme.MenuTextPrimary;

            v1MenuPanelSubtitle = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            v1MenuPanelSubtitle.normal.textColor = new Color32(172, 195, 201, 255); // #acc3c9

            v1MenuOptionOnline = new GUIStyle(GUI.skin.button) { border = cardBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            v1MenuOptionOnline.normal.background = V1Theme.MenuOptionOnlineNormal;
            v1MenuOptionOnline.hover.background = V1Theme.MenuOptionOnlineHover;
            v1MenuOptionOnline.active.background = V1Theme.MenuOptionOnlineActive;

            v1MenuOptionDevice = new GUIStyle(GUI.skin.button) { border = cardBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            v1MenuOptionDevice.normal.background = V1Theme.MenuOptionDeviceNormal;
            v1MenuOptionDevice.hover.background = V1Theme.MenuOptionDeviceHover;
            v1MenuOptionDevice.active.background = V1Theme.MenuOptionDeviceActive;

            // The link styles null every background, so only text is drawn and the hover state
            // shows up only as white text.
            v1MenuExitLink = new GUIStyle(GUI.skin.button) { font = v1Font, fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            v1MenuExitLink.normal.background = null;
            v1MenuExitLink.hover.background = null;
            v1MenuExitLink.active.background = null;
            v1MenuExitLink.normal.textColor = V1Theme.MenuExitText;
            v1MenuExitLink.hover.textColor = Color.white;

            v1MenuBackLink = new GUIStyle(GUI.skin.button) { font = v1Font, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            v1MenuBackLink.normal.background = null;
            v1MenuBackLink.hover.background = null;
            v1MenuBackLink.active.background = null;
            v1MenuBackLink.normal.textColor = V1Theme.MenuMetal;
            v1MenuBackLink.hover.textColor = Color.white;

            v1MenuSubLink = new GUIStyle(GUI.skin.button) { font = v1Font, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            v1MenuSubLink.normal.background = null;
            v1MenuSubLink.hover.background = null;
            v1MenuSubLink.active.background = null;
            v1MenuSubLink.normal.textColor = V1Theme.MenuMetal;
            v1MenuSubLink.hover.textColor = Color.white;

            v1MenuNotificationBox = new GUIStyle(GUI.skin.box) { border = cardBorder, padding = new RectOffset(0, 0, 0, 0) };
            // Falls back to the generic menu panel texture when the theme has no notification
            // texture.
            v1MenuNotificationBox.normal.background = V1Theme.MenuNotificationTex ?? V1Theme.MenuPanelTex;

            // Horizontal padding of 16 keeps wrapped notification text off the box edges, since
            // the box itself has zero padding.
            v1MenuNotificationText = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, wordWrap = true, padding = new RectOffset(16, 16, 4, 4) };
            v1MenuNotificationText.normal.textColor = V1Theme.MenuTextPrimary;
        }

        /// <summary>
        /// Draws a clickable card with a title, an optional wrapped subtitle and an optional
        /// right-hand glyph. It returns true only on a frame where the enabled card is clicked.
        /// </summary>
        private bool DrawV1MenuCard(Rect r, string title, string subtitle, GUIStyle bgStyle,
            Font titleFont, int titleSize, FontStyle titleStyle, Color titleColor,
            Font subFont, int subSize, FontStyle subStyle, Color subColor,
            string rightIcon = null, bool enabled = true)
        {
            // Returns before drawing anything, so the card is not rendered on frames inside the
            // ignore window.
            if (Time.unscaledTime < ignoreUiClickUntil)
            {
                return false;
            }
            
            bool prevEnabled = GUI.enabled;
            // ANDing with the caller's state keeps the card disabled inside an already-disabled
            // GUI block; the original value is put back before returning.
            GUI.enabled = enabled && prevEnabled;

            bool clicked = false;
            // Only the enabled path calls a button. The disabled path paints the same style with
            // GUI.Box, which cannot report a click.
            if (enabled)
            {
                clicked = AtlasGraphics.Button(r, GUIContent.none, bgStyle);
            }
            else
            {
                GUI.Box(r, GUIContent.none, bgStyle);
            }

            // The text column is inset 24 on the left and 24 on the right, less 40 more when a
            // right icon is shown. For a 400-wide card that is 352, or 312 with an icon.
            float textX = r.x + 24f;
            float rightMargin = 24f;
            float textW = r.width - (24f + rightMargin);
            if (!string.IsNullOrEmpty(rightIcon))
            {
                textW -= 40f; // Ikon payı
            }

            // Without a subtitle, the title gets the full card height and MiddleLeft centres it
            // vertically.
            if (string.IsNullOrEmpty(subtitle))
            {
                // A new GUIStyle is built on every call, so per-call font, size and colour never
                // alter shared styles.
                GUIStyle ts = new GUIStyle(GUI.skin.label);
                ts.font = titleFont ?? v1Font;
                ts.fontSize = titleSize;
                ts.fontStyle = titleStyle;
                ts.alignment = TextAnchor.MiddleLeft;
                ts.wordWrap = false;
                ts.normal.textColor = titleColor;
                AtlasGraphics.Label(new Rect(textX, r.y, textW, r.height), title, ts);
            }
            else
            {
                // Line heights are 1.35 × font size, rounded. For title 24 and subtitle 14: 32.4 →
                // 32 and 18.9 → 19, so total 53. On a card 90 tall, startY = r.y + 18.5 centres
                // the two-line block.
                float titleH = Mathf.Round(titleSize * 1.35f);
                float subH = Mathf.Round(subSize * 1.35f);
                float totalTextH = titleH + subH + 2f;
                float startY = r.y + (r.height - totalTextH) * 0.5f;

                GUIStyle ts = new GUIStyle(GUI.skin.label);
                ts.font = titleFont ?? v1Font;
                ts.fontSize = titleSize;
                ts.fontStyle = titleStyle;
                ts.alignment = TextAnchor.MiddleLeft;
                ts.wordWrap = false;
                ts.normal.textColor = titleColor;
                AtlasGraphics.Label(new Rect(textX, startY, textW, titleH), title, ts);

                GUIStyle ss = new GUIStyle(GUI.skin.label);
                ss.font = subFont ?? v1Font;
                ss.fontSize = subSize;
                ss.fontStyle = subStyle;
                ss.alignment = TextAnchor.MiddleLeft;
                ss.wordWrap = true;
                ss.normal.textColor = subColor;
                // The subtitle box runs from just below the title down to 6 pixels above the card
                // bottom. In the example it starts at r.y + 52.5 with height 90 − 52.5 − 6 = 31.5,
                // and wrapping keeps long text inside it.
                AtlasGraphics.Label(new Rect(textX, startY + titleH + 2f, textW, r.height - ((startY + titleH + 2f) - r.y) - 6f), subtitle, ss);
            }

            // The glyph sits in a 36-wide column starting 48 from the right edge. With the
            // 40-pixel text reduction, the text ends at r.width − 64, clear of the glyph, which
            // uses the title colour.
            if (!string.IsNullOrEmpty(rightIcon))
            {
                GUIStyle icon = new GUIStyle(GUI.skin.label);
                icon.font = v1Font;
                icon.fontSize = 32;
                icon.fontStyle = FontStyle.Normal;
                icon.alignment = TextAnchor.MiddleCenter;
                icon.normal.textColor = titleColor;
                AtlasGraphics.Label(new Rect(r.x + r.width - 48f, r.y, 36f, r.height), rightIcon, icon);
            }

            // Restores the caller's GUI.enabled state saved at entry.
            GUI.enabled = prevEnabled;
            return clicked;
        }

        /// <summary>
        /// Unlike DrawV1MenuCard, always draws a real button. When disabled, it relies on
        /// GUI.enabled being false so the button cannot be clicked, and it mutes the text colours.
        /// </summary>
        private bool DrawV1ButtonCustom(Rect r, string title, string subtitle, Texture2D icon, GUIStyle style, bool enabled = true)
        {
            if (Time.unscaledTime < ignoreUiClickUntil) return false;

            bool prevEnabled = GUI.enabled;
            GUI.enabled = enabled && prevEnabled;
            bool clicked = AtlasGraphics.Button(r, GUIContent.none, style);

            // The icon square is 52% of the button height, centred vertically. For height 80 it is
            // 41.6, with its top at r.y + 19.2, inset 18 from the left.
            float iconPlateSize = r.height * 0.52f;
            float iconPadX = 18f;
            float iconCX = r.x + iconPadX;
            float iconCY = r.y + (r.height - iconPlateSize) * 0.5f;

            if (icon != null)
            {
                GUI.DrawTexture(new Rect(iconCX, iconCY, iconPlateSize, iconPlateSize), icon, ScaleMode.ScaleToFit, true);
                // Add divider after icon
                float divX = r.x + iconPlateSize + 32f;
                Fill(new Rect(divX, r.y + 12f, 1f, r.height - 24f), new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f));
            }

            // With an icon, text starts 46 past the icon size, 14 right of the divider; otherwise
            // it is inset 16. For an 80-tall, 300-wide button with an icon: textX = r.x + 87.6 and
            // textW = 300 − 87.6 − 16 = 196.4.
            float textX = icon != null ? r.x + iconPlateSize + 46f : r.x + 16f;
            float textW = r.width - (textX - r.x) - 16f;

            if (string.IsNullOrEmpty(subtitle))
            {
                GUIStyle titleStyle = new GUIStyle(v1Body);
                titleStyle.alignment = icon != null ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
                // Font size scales with height and is clamped to 16–22; height 80 gives 30.4,
                // clamped to 22. Text is centred only when there is no icon.
                titleStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.38f, 16f, 22f));
                titleStyle.fontStyle = FontStyle.Bold;
                titleStyle.normal.textColor = enabled ? V1Theme.TextPrimary : V1Theme.TextMuted;
                AtlasGraphics.Label(new Rect(textX, r.y, textW, r.height), title, titleStyle);
            }
            else
            {
                // The title fills the top 52%, aligned to its bottom, and the subtitle starts
                // right below, aligned to its top, so the two meet near the middle. For height 80
                // the title is 23 (28.8 clamped) in 41.6 pixels, and the subtitle is 16 (19.2
                // clamped) starting at r.y + 43.6.
                float titleH = r.height * 0.52f;
                GUIStyle titleStyle = new GUIStyle(v1Body);
                titleStyle.alignment = TextAnchor.LowerLeft;
                titleStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.36f, 17f, 23f));
                titleStyle.fontStyle = FontStyle.Bold;
                titleStyle.normal.textColor = enabled ? V1Theme.TextPrimary : V1Theme.TextMuted;
                AtlasGraphics.Label(new Rect(textX, r.y + 4f, textW, titleH), title, titleStyle);

                GUIStyle subtitleStyle = new GUIStyle(v1Small);
                subtitleStyle.alignment = TextAnchor.UpperLeft;
                subtitleStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.24f, 13f, 16f));
                subtitleStyle.fontStyle = FontStyle.Italic;
                // Disabled buttons swap both text colours for TextMuted, in addition to the tint
                // GUI.enabled applies.
                subtitleStyle.normal.textColor = enabled ? V1Theme.TextSecondary : V1Theme.TextMuted;
                AtlasGraphics.Label(new Rect(textX, r.y + titleH + 2f, textW, r.height - titleH - 6f), subtitle, subtitleStyle);
            }

            GUI.enabled = prevEnabled;
            return clicked;
        }

        /// <summary>
        /// Each getter passes its reference offset and flags unchanged to the matching
        /// MainMenuLayout method, letting code without a WorldGame instance compute the same menu
        /// rectangles.
        /// </summary>
        public static Rect GetMainMenuOynaRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetOynaRect(refX, refY); }
        public static Rect GetMainMenuResumeRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetResumeRect(refX, refY); }
        public static Rect GetMainMenuLocalLinkRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetLocalLinkRect(refX, refY); }
        /// <summary>
        /// bothExist is forwarded as given; it affects the help, settings, exit and version-check
        /// rectangles, whose placement MainMenuLayout decides.
        /// </summary>
        public static Rect GetMainMenuHelpRect(float refX = 0, float refY = 0, bool bothExist = false) { return MainMenuLayout.GetHelpRect(refX, refY, bothExist); }
        public static Rect GetMainMenuSettingsRect(float refX = 0, float refY = 0, bool bothExist = false) { return MainMenuLayout.GetSettingsRect(refX, refY, bothExist); }
        public static Rect GetMainMenuExitRect(float refX = 0, float refY = 0, bool bothExist = false) { return MainMenuLayout.GetExitRect(refX, refY, bothExist); }
        public static Rect GetMainMenuVersionCheckRect(float refX = 0, float refY = 0, bool bothExist = false, bool isAndroid = false) { return MainMenuLayout.GetVersionCheckRect(refX, refY, bothExist, isAndroid); }
        public static Rect GetMainMenuNotificationRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetNotificationRect(refX, refY); }
        public static Rect GetMainMenuBottomSloganRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetBottomSloganRect(refX, refY); }
        public static Rect GetMainMenuVersionInfoRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetVersionInfoRect(refX, refY); }
        public static Rect GetMainMenuChoicePanelRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetChoicePanelRect(refX, refY); }
        public static Rect GetMainMenuChoiceTitleRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetChoiceTitleRect(refX, refY); }
        public static Rect GetMainMenuChoiceSubtitleRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetChoiceSubtitleRect(refX, refY); }
        public static Rect GetMainMenuChoiceOption1Rect(float refX = 0, float refY = 0) { return MainMenuLayout.GetChoiceOption1Rect(refX, refY); }
        public static Rect GetMainMenuChoiceOption2Rect(float refX = 0, float refY = 0) { return MainMenuLayout.GetChoiceOption2Rect(refX, refY); }
        public static Rect GetMainMenuChoiceBackRect(float refX = 0, float refY = 0) { return MainMenuLayout.GetChoiceBackRect(refX, refY); }

        /// <summary>
        /// True on a real mobile runtime, or when s_ForceAndroidLayoutForTest is set, so the mobile
        /// layout can be exercised on desktop.
        /// </summary>
        public static bool IsMobilePlatform
        {
            get
            {
                return Application.isMobilePlatform || s_ForceAndroidLayoutForTest;
            }
        }
    }
}
