/*
 * Provides the immediate-mode (OnGUI) drawing helpers for the tactical battle screen. It loads and
 * caches textures from Resources, builds shared GUIStyles for panels and buttons on first use, and
 * draws units, health bars, attack arrows, floating damage and roster cards. Unit placement
 * depends on per-type UnitVisualMetrics: a caller gives a foot point and a visible body height,
 * and DrawUnitOnPlinth and GetUnitDrawRect turn these into the same figure rect, which
 * GetTopcuMuzzlePosition and GetUnitTargetCenter then use. All state is static and shared: the
 * texture dictionary and five cached styles, two of which are partly rewritten on every call. Each
 * method that changes GUI.color or GUI.enabled restores the previous value before returning, and
 * like any GUI call these must run inside an OnGUI pass.
 */
using UnityEngine;
using System.Collections.Generic;
using BraleMex.TacticalBattle;

namespace BraleMex
{
    /// <summary>
    /// Stash & Strike V3.5 Görsel Sistemi. 
    /// Profesyonel dörtgen VFX kesimleri, pedestal referansına uygun ayak pivot sağlamlaştırması
    /// ve asimetrik Süper Kale (Topçu) Namlu konumlandırması içerir.
    /// </summary>
    public static class TacticalBattle35Visuals
    {
        // ---------------------------------------------------------------
        // Texture Cache
        // ---------------------------------------------------------------
        private static readonly Dictionary<string, Texture2D> s_Textures = new Dictionary<string, Texture2D>();

        // ---------------------------------------------------------------
        // Unit Visual Metrics (Anatomik Ölçüm/Offsetleri)
        // ---------------------------------------------------------------
        public struct UnitVisualMetrics
        {
            /// <summary>
            /// texW and texH are only ever used as the ratio texW / texH to get the drawn width
            /// from the drawn height, so together they must keep the source image's aspect.
            /// </summary>
            public float texW;
            public float texH;
            /// <summary>
            /// Fraction of the image width, from the left edge of the unmirrored art, at which the
            /// foot point lies; mirrored drawing uses 1 minus this value.
            /// </summary>
            public float footPivotX;
            /// <summary>
            /// Fraction of the image height measured up from the bottom edge to the foot point,
            /// because the draw code places the top edge at footY minus (1 - footPivotY) times the
            /// drawn height.
            /// </summary>
            public float footPivotY;
            /// <summary>
            /// The requested visible height is divided by this to get the full drawn image height,
            /// so transparent margins in the art fall outside the requested size.
            /// </summary>
            public float visibleHeightFraction; // Görseldeki karakterin gövde yüksekliği oranı
        }

        // Premium Renk Paleti
        public static readonly Color ColorAttacker = new Color(0.922f, 0.451f, 0.314f, 1f); // Sıcak Terracotta
        public static readonly Color ColorDefender = new Color(0.333f, 0.686f, 0.941f, 1f); // Parlak Mavi
        public static readonly Color ColorTextPrimary = new Color(0.957f, 0.937f, 0.89f, 1f); // Krema
        public static readonly Color ColorTextSecondary = new Color(0.706f, 0.741f, 0.784f, 1f); // Açık Gri-Mavi
        public static readonly Color ColorPanelBg = new Color(0.082f, 0.102f, 0.129f, 0.94f); // Gece Okyanusu
        /// <summary>
        /// Reused for the guide bar title and top stripe, and for the HP text of a damaged unit on
        /// a roster card.
        /// </summary>
        public static readonly Color ColorGold = new Color(0.898f, 0.722f, 0.259f, 1f); // Altın
        public static readonly Color ColorHealthGreen = new Color(0.306f, 0.749f, 0.396f, 1f); // Zümrüt
        public static readonly Color ColorDamageRed = new Color(0.92f, 0.28f, 0.28f, 1f); // Kan Kırmızı

        // Karakter Metrikleri
        // taarruz-saga-v1.png
        public static readonly UnitVisualMetrics MetricsTaarruz = new UnitVisualMetrics {
            texW = 1312.0f, texH = 1199.0f,
            footPivotX = 0.489329f, footPivotY = 0.042535f,
            visibleHeightFraction = 0.902419f
        };

        // muhafiz-saga-v1.png
        public static readonly UnitVisualMetrics MetricsMuhafiz = new UnitVisualMetrics {
            texW = 1330.0f, texH = 1182.0f,
            footPivotX = 0.510526f, footPivotY = 0.089679f,
            visibleHeightFraction = 0.807953f
        };

        // topcu-saga-v1.png
        public static readonly UnitVisualMetrics MetricsTopcu = new UnitVisualMetrics {
            texW = 1312.0f, texH = 1199.0f,
            footPivotX = 0.529726f, footPivotY = 0.038365f,
            visibleHeightFraction = 0.909925f
        };

        // ---------------------------------------------------------------
        // Karakter Namlu / Hedef Referans Noktaları (AI Pixel Scan)
        // ---------------------------------------------------------------
        // topcu-saga-v1.png Süper Kale Namlu Ağızı:
        public const float TopcuMuzzleNormX = 0.972560f;
        /// <summary>
        /// Both muzzle constants are fractions of the whole rect returned by GetUnitDrawRect, X
        /// from the left and Y from the top, measured on the unmirrored topcu art; only X is
        /// mirrored for left-facing units.
        /// </summary>
        public const float TopcuMuzzleNormY = 0.430780f;

        /// <summary>
        /// Unknown enum values fall back to the Taarruz metrics instead of failing, unlike
        /// GetUnitTexture, which returns null. As a result, GetUnitDrawRect still yields a rect for
        /// a type that DrawUnitOnPlinth would skip.
        /// </summary>
        public static UnitVisualMetrics GetMetrics(TacticalUnitType type)
        {
            switch (type)
            {
                case TacticalUnitType.Taarruz: return MetricsTaarruz;
                case TacticalUnitType.Muhafiz: return MetricsMuhafiz;
                case TacticalUnitType.Topcu: return MetricsTopcu;
                default: return MetricsTaarruz;
            }
        }

        /// <summary>
        /// Resolves a path relative to Atlas/TacticalBattle35 under a Resources folder, with no
        /// file extension, and memoises the result in s_Textures keyed by that relative path. Null
        /// or empty input returns null without touching the cache.
        /// </summary>
        public static Texture2D GetTexture(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;

            Texture2D tex;
            // UnityEngine.Object overloads ==, so the null test also catches a cached texture that
            // has since been destroyed, and that entry is reloaded rather than returned.
            if (!s_Textures.TryGetValue(relativePath, out tex) || tex == null)
            {
                tex = Resources.Load<Texture2D>("Atlas/TacticalBattle35/" + relativePath);
                // Failed loads are not stored, so a missing asset goes through Resources.Load
                // again on every call and keeps returning null.
                if (tex != null)
                {
                    s_Textures[relativePath] = tex;
                }
            }
            return tex;
        }

        /// <summary>
        /// Each property calls GetTexture on every access rather than holding its own field, so
        /// callers may get null whenever the asset is absent and must check before drawing.
        /// </summary>
        public static Texture2D TexBattlefield => GetTexture("Backgrounds/battlefield-v1");
        public static Texture2D TexPlinth => GetTexture("UI/team-plinth");
        public static Texture2D TexShadow => GetTexture("UI/unit-shadow");
        public static Texture2D TexAttackerBadge => GetTexture("UI/team-attacker");
        public static Texture2D TexDefenderBadge => GetTexture("UI/team-defender");
        public static Texture2D TexAdvantageStar => GetTexture("UI/advantage-star");
        public static Texture2D TexHealthTrack => GetTexture("UI/health-track");
        public static Texture2D TexHealthFill => GetTexture("UI/health-fill");
        public static Texture2D TexPanelBase => GetTexture("UI/panel-base");
        public static Texture2D TexPanelRaised => GetTexture("UI/panel-raised");
        public static Texture2D TexPanelSelected => GetTexture("UI/panel-selected");
        public static Texture2D TexBtnPrimaryNormal => GetTexture("UI/button-primary-normal");
        public static Texture2D TexBtnPrimaryHover => GetTexture("UI/button-primary-hover");
        public static Texture2D TexBtnPrimaryPressed => GetTexture("UI/button-primary-pressed");
        public static Texture2D TexBtnPrimaryDisabled => GetTexture("UI/button-primary-disabled");
        public static Texture2D TexBtnSecondaryNormal => GetTexture("UI/button-secondary-normal");
        public static Texture2D TexBtnSecondaryHover => GetTexture("UI/button-secondary-hover");
        public static Texture2D TexBtnSecondaryPressed => GetTexture("UI/button-secondary-pressed");
        public static Texture2D TexAttackArrow => GetTexture("VFX/attack-arrow");
        public static Texture2D TexProjectile => GetTexture("VFX/projectile");

        /// <summary>
        /// Returns the same images the metrics above describe; any other type gives null, which
        /// makes DrawUnitOnPlinth draw nothing and DrawUnitPortrait draw only its panel.
        /// </summary>
        public static Texture2D GetUnitTexture(TacticalUnitType type)
        {
            switch (type)
            {
                case TacticalUnitType.Taarruz: return GetTexture("Units/taarruz-saga-v1");
                case TacticalUnitType.Muhafiz: return GetTexture("Units/muhafiz-saga-v1");
                case TacticalUnitType.Topcu: return GetTexture("Units/topcu-saga-v1");
                default: return null;
            }
        }

        /// <summary>
        /// Returns null for types outside the three cases; the guide bar skips a null icon but
        /// still reserves its space.
        /// </summary>
        public static Texture2D GetUnitTypeIcon(TacticalUnitType type)
        {
            switch (type)
            {
                case TacticalUnitType.Taarruz: return GetTexture("Icons/type-taarruz");
                case TacticalUnitType.Muhafiz: return GetTexture("Icons/type-muhafiz");
                case TacticalUnitType.Topcu: return GetTexture("Icons/type-topcu");
                default: return null;
            }
        }

        // VFX Kare Dizileri
        public static Texture2D GetSlashFrame(int index) => GetTexture($"VFX/slash-0{Mathf.Clamp(index, 1, 3)}");
        /// <summary>
        /// As with GetSlashFrame, the index is clamped to 1..3 before the single-digit formatting,
        /// so index 0 loads frame 01 and index 7 loads frame 03.
        /// </summary>
        public static Texture2D GetImpactFrame(int index) => GetTexture($"VFX/impact-0{Mathf.Clamp(index, 1, 3)}");
        public static Texture2D GetMuzzleFrame(int index) => GetTexture($"VFX/muzzle-0{Mathf.Clamp(index, 1, 3)}");
        public static Texture2D GetSmokeFrame(int index) => GetTexture($"VFX/smoke-0{Mathf.Clamp(index, 1, 3)}");

        // ---------------------------------------------------------------
        // Panel & Button Styles
        // ---------------------------------------------------------------
        private static GUIStyle s_PanelBaseStyle;
        private static GUIStyle s_PanelRaisedStyle;
        private static GUIStyle s_PanelSelectedStyle;
        private static GUIStyle s_BtnPrimaryStyle;
        private static GUIStyle s_BtnSecondaryStyle;

        /// <summary>
        /// Built on first access only. The background texture is read at that moment, so if the
        /// asset could not be loaded then, the style keeps a null background for the rest of the
        /// session. The raised and selected styles follow the same rule.
        /// </summary>
        public static GUIStyle PanelBaseStyle
        {
            get
            {
                if (s_PanelBaseStyle == null)
                {
                    s_PanelBaseStyle = new GUIStyle();
                    s_PanelBaseStyle.normal.background = TexPanelBase;
                    // A 20-pixel border on each side makes GUI.Box draw the texture as nine
                    // slices, so the corners keep their pixel size while the middle stretches.
                    s_PanelBaseStyle.border = new RectOffset(20, 20, 20, 20);
                }
                return s_PanelBaseStyle;
            }
        }

        public static GUIStyle PanelRaisedStyle
        {
            get
            {
                if (s_PanelRaisedStyle == null)
                {
                    s_PanelRaisedStyle = new GUIStyle();
                    s_PanelRaisedStyle.normal.background = TexPanelRaised;
                    s_PanelRaisedStyle.border = new RectOffset(20, 20, 20, 20);
                }
                return s_PanelRaisedStyle;
            }
        }

        public static GUIStyle PanelSelectedStyle
        {
            get
            {
                if (s_PanelSelectedStyle == null)
                {
                    s_PanelSelectedStyle = new GUIStyle();
                    s_PanelSelectedStyle.normal.background = TexPanelSelected;
                    s_PanelSelectedStyle.border = new RectOffset(20, 20, 20, 20);
                }
                return s_PanelSelectedStyle;
            }
        }

        /// <summary>
        /// When both flags are set, selected takes precedence over raised; the box is drawn with
        /// empty content, so it only paints the background.
        /// </summary>
        public static void DrawPanel(Rect rect, bool raised = false, bool selected = false)
        {
            GUIStyle style = selected ? PanelSelectedStyle : (raised ? PanelRaisedStyle : PanelBaseStyle);
            GUI.Box(rect, GUIContent.none, style);
        }

        /// <summary>
        /// Draws a gold-style button through AtlasGraphics.Button and returns its click result. The
        /// style's backgrounds and alignment are set once, while font, size and text colours are
        /// assigned on every call, because one shared style serves callers that pass different
        /// fontSize values.
        /// </summary>
        public static bool DrawPrimaryButton(Rect rect, string text, bool enabled = true, int fontSize = 20)
        {
            if (s_BtnPrimaryStyle == null)
            {
                s_BtnPrimaryStyle = new GUIStyle();
                s_BtnPrimaryStyle.normal.background = TexBtnPrimaryNormal;
                s_BtnPrimaryStyle.hover.background = TexBtnPrimaryHover;
                s_BtnPrimaryStyle.active.background = TexBtnPrimaryPressed;
                s_BtnPrimaryStyle.border = new RectOffset(20, 20, 20, 20);
                s_BtnPrimaryStyle.alignment = TextAnchor.MiddleCenter;
            }

            s_BtnPrimaryStyle.font = AtlasGraphics.HeadingFont;
            s_BtnPrimaryStyle.fontSize = fontSize;
            s_BtnPrimaryStyle.normal.textColor = new Color(0.08f, 0.10f, 0.13f, 1.0f); // Dark Text on Gold
            s_BtnPrimaryStyle.hover.textColor = Color.black;
            s_BtnPrimaryStyle.active.textColor = Color.black;

            // The button is disabled if either the caller passes enabled = false or an enclosing
            // scope has already turned GUI.enabled off. The old value is restored right after, so
            // the change does not leak into later controls.
            bool prevEnabled = GUI.enabled;
            GUI.enabled = prevEnabled && enabled;
            bool pressed = AtlasGraphics.Button(rect, text, s_BtnPrimaryStyle);
            GUI.enabled = prevEnabled;

            return pressed;
        }

        /// <summary>
        /// Same pattern as DrawPrimaryButton, but with the body font. Only the normal text colour
        /// is set here; the hover and active text colours keep the GUIStyle defaults.
        /// </summary>
        public static bool DrawSecondaryButton(Rect rect, string text, bool enabled = true, int fontSize = 18)
        {
            if (s_BtnSecondaryStyle == null)
            {
                s_BtnSecondaryStyle = new GUIStyle();
                s_BtnSecondaryStyle.normal.background = TexBtnSecondaryNormal;
                s_BtnSecondaryStyle.hover.background = TexBtnSecondaryHover;
                s_BtnSecondaryStyle.active.background = TexBtnSecondaryPressed;
                s_BtnSecondaryStyle.border = new RectOffset(20, 20, 20, 20);
                s_BtnSecondaryStyle.alignment = TextAnchor.MiddleCenter;
            }

            s_BtnSecondaryStyle.font = AtlasGraphics.BodyFont;
            s_BtnSecondaryStyle.fontSize = fontSize;
            s_BtnSecondaryStyle.normal.textColor = ColorTextSecondary;

            bool prevEnabled = GUI.enabled;
            GUI.enabled = prevEnabled && enabled;
            bool pressed = AtlasGraphics.Button(rect, text, s_BtnSecondaryStyle);
            GUI.enabled = prevEnabled;

            return pressed;
        }

        // ---------------------------------------------------------------
        // Unit & Plinth Çizimi
        // ---------------------------------------------------------------
        public static void DrawUnitOnPlinth(
            TacticalUnitType type,
            float footX,
            float footY,
            float visibleHeight,
            bool facingRight,
            Color teamColor,
            float alpha = 1f,
            Vector2 offset = default)
        {
            // Returns before the shadow and plinth when the texture is missing, so an unknown type
            // leaves no trace on screen.
            Texture2D tex = GetUnitTexture(type);
            if (tex == null) return;

            UnitVisualMetrics metrics = GetMetrics(type);

            // Pedestal 
            float plinthWidth = visibleHeight * 0.95f;
            // Plinth size follows the requested body height. For visibleHeight 200 it is 190 by
            // 47.5 and its top sits 19.95 above footY, so 42% of it is above the foot line and 58%
            // below.
            float plinthHeight = plinthWidth * 0.25f;
            Rect plinthRect = new Rect(footX - (plinthWidth / 2f), footY - (plinthHeight * 0.42f), plinthWidth, plinthHeight);

            // Gölge
            Texture2D shadow = TexShadow;
            // Layers are drawn back to front: shadow, then team-tinted plinth, then the figure.
            // The shadow and plinth share one rect, and the shadow is faded to 75% of alpha.
            if (shadow != null)
            {
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.75f * alpha);
                GUI.DrawTexture(plinthRect, shadow);
                GUI.color = prev;
            }

            // Platform Rozeti
            Texture2D plinth = TexPlinth;
            if (plinth != null)
            {
                Color prev = GUI.color;
                GUI.color = new Color(teamColor.r, teamColor.g, teamColor.b, alpha);
                GUI.DrawTexture(plinthRect, plinth);
                GUI.color = prev;
            }

            // Figür Boyutları
            float drawH = visibleHeight / metrics.visibleHeightFraction;
            // Worked example for Taarruz with visibleHeight 200: drawH = 200 / 0.902419 ≈ 221.6
            // and drawW = 221.6 × 1312 / 1199 ≈ 242.5.
            float drawW = drawH * (metrics.texW / metrics.texH);

            // This puts the foot point at drawY + (1 - footPivotY) × drawH. For the example, drawY
            // ≈ footY − 212.2. offset moves only the figure; the plinth and shadow stay anchored
            // at footX, footY.
            float drawY = footY + offset.y - ((1f - metrics.footPivotY) * drawH);
            float drawX;

            // Unmirrored, the foot lies footPivotX × drawW from the left edge, so the example
            // gives drawX ≈ footX − 118.7. Mirrored, it lies (1 − footPivotX) × drawW from the
            // left, giving about footX − 123.9.
            if (facingRight)
            {
                // Sağa bakanlarda pivot solda
                drawX = footX + offset.x - (metrics.footPivotX * drawW);
                Rect rect = new Rect(drawX, drawY, drawW, drawH);
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(rect, tex);
                GUI.color = prev;
            }
            else
            {
                // Sola bakanlarda pivot sağda
                drawX = footX + offset.x - ((1f - metrics.footPivotX) * drawW);
                Rect rect = new Rect(drawX, drawY, drawW, drawH);
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // The UV rect (1, 0, −1, 1) samples the texture right to left, which flips the art
                // horizontally without needing a second asset.
                GUI.DrawTextureWithTexCoords(rect, tex, new Rect(1f, 0f, -1f, 1f));
                GUI.color = prev;
            }
        }

        /// <summary>
        /// Repeats the sizing and pivot maths of DrawUnitOnPlinth without drawing anything. The two
        /// must stay identical, or muzzle and target points will drift off the visible figure.
        /// </summary>
        public static Rect GetUnitDrawRect(TacticalUnitType type, float footX, float footY, float visibleHeight, bool facingRight, Vector2 offset = default)
        {
            UnitVisualMetrics metrics = GetMetrics(type);
            float drawH = visibleHeight / metrics.visibleHeightFraction;
            float drawW = drawH * (metrics.texW / metrics.texH);
            float drawY = footY + offset.y - ((1f - metrics.footPivotY) * drawH);
            float drawX = facingRight ? (footX + offset.x - (metrics.footPivotX * drawW)) : (footX + offset.x - ((1f - metrics.footPivotX) * drawW));
            return new Rect(drawX, drawY, drawW, drawH);
        }

        public static Vector2 GetTopcuMuzzlePosition(Rect unitDrawRect, bool facingRight)
        {
            // Namlu ağızı doğal ofsetleri (AI Pixel Scan: X=0.97256, Y=0.43078)
            float muzzleNormX = facingRight ? TopcuMuzzleNormX : (1f - TopcuMuzzleNormX);
            // For a 242.5-wide rect, a right-facing unit gets its muzzle at x + 235.9 and a
            // left-facing one at x + 6.7 (fraction 0.02744). Y is unaffected by facing.
            float outX = unitDrawRect.x + (unitDrawRect.width * muzzleNormX);
            float outY = unitDrawRect.y + (unitDrawRect.height * TopcuMuzzleNormY);
            return new Vector2(outX, outY);
        }

        /// <summary>
        /// Uses the horizontal centre of the draw rect and a point 52% down from its top. It
        /// ignores the foot pivot, so it is the rect's centre column, not the foot column.
        /// </summary>
        public static Vector2 GetUnitTargetCenter(Rect unitDrawRect)
        {
            // Karakterin toraks / kalkan merkezi referansı (gövde odağı)
            return new Vector2(unitDrawRect.center.x, unitDrawRect.y + (unitDrawRect.height * 0.52f));
        }

        // ---------------------------------------------------------------
        // Portret & UI Card Yardımcıları
        // ---------------------------------------------------------------
        public static void DrawUnitPortrait(Rect box, TacticalUnitType type, bool isFallen = false, bool isFacingRight = true)
        {
            // The panel is drawn before any tint is applied, so a fallen unit's frame stays at
            // full colour. A missing texture returns here, before GUI.color is changed.
            DrawPanel(box, raised: false, selected: false);
            Texture2D portrait = GetUnitTexture(type);
            if (portrait == null) return;

            Color prevColor = GUI.color;
            if (isFallen)
            {
                // GUI.color multiplies the drawn texture, so fallen portraits appear darkened and
                // half transparent.
                GUI.color = new Color(0.4f, 0.4f, 0.4f, 0.5f);
            }

            float padX = 2f;
            float padY = 2f;
            float availW = box.width - (padX * 2);
            float availH = box.height - (padY * 2);

            // Fits the texture's real pixel size inside the box minus 2 pixels on each side. For a
            // 44 × 44 box and a 1312 × 1199 image: avail 40 × 40, drawW 40, drawH ≈ 36.6, which
            // fits, so no height clamp is needed.
            float aspect = (float)portrait.width / portrait.height;
            float drawW = availW;
            float drawH = drawW / aspect;

            // Taller images hit this branch instead: height is pinned to availH and width shrinks
            // by the same aspect.
            if (drawH > availH)
            {
                drawH = availH;
                drawW = drawH * aspect;
            }

            // Centres the fitted image in the padded area; in the example the 3.4 pixels of spare
            // height split into 1.7 above and 1.7 below.
            float drawX = box.x + padX + ((availW - drawW) / 2f);
            float drawY = box.y + padY + ((availH - drawH) / 2f);
            Rect drawRect = new Rect(drawX, drawY, drawW, drawH);

            if (isFacingRight)
            {
                GUI.DrawTexture(drawRect, portrait);
            }
            else
            {
                GUI.DrawTextureWithTexCoords(drawRect, portrait, new Rect(1f, 0f, -1f, 1f));
            }

            GUI.color = prevColor;
        }

        // ---------------------------------------------------------------
        // Üstünlük Rehberi (Guide Bar)
        // ---------------------------------------------------------------
        public static void DrawSuperiorityGuideBar(Rect rect, bool isMobile)
        {
            // Lays out title, icon and label pairs from left to right by advancing startX by each
            // measured width. Nothing is scaled to rect.width.
            DrawPanel(rect, raised: false, selected: false);
            
            // Sol üst kenar gold çizgi vurgusu
            DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 2f), ColorGold);

            // Icons are centred vertically on the bar, while every text label uses a fixed
            // 20-pixel-high rect centred the same way.
            float iconSize = isMobile ? 18f : 24f;
            float startX = rect.x + (isMobile ? 8f : 16f);
            float centerY = rect.y + ((rect.height - iconSize) / 2f);

            // A fresh style copied from the current skin's label is built on every call, so it
            // picks up skin changes but allocates each frame.
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.font = AtlasGraphics.BodyFont;
            titleStyle.fontSize = isMobile ? 10 : 13;
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.normal.textColor = ColorGold;

            string title = isMobile ? "Tür Üstünlüğü: " : "Tür Üstünlüğü Rehberi (+2 Güç): ";
            float titleW = titleStyle.CalcSize(new GUIContent(title)).x;
            AtlasGraphics.Label(new Rect(startX, rect.y + ((rect.height - 20f) / 2f), titleW, 20f), title, titleStyle);
            // A 4-pixel gap follows the title; each icon then advances startX by its size plus 2
            // pixels, and each label by its measured width.
            startX += titleW + 4f;

            // Taarruz İkonu
            Texture2D tIcon = GetUnitTypeIcon(TacticalUnitType.Taarruz);
            // If the icon is missing, the space is still reserved, so the text positions do not
            // shift.
            if (tIcon != null) GUI.DrawTexture(new Rect(startX, centerY, iconSize, iconSize), tIcon);
            startX += iconSize + 2f;

            string text1 = "Taarruz ➔ ";
            float t1W = titleStyle.CalcSize(new GUIContent(text1)).x;
            AtlasGraphics.Label(new Rect(startX, rect.y + ((rect.height - 20f) / 2f), t1W, 20f), text1, titleStyle);
            startX += t1W;

            // Topçu İkonu
            Texture2D pIcon = GetUnitTypeIcon(TacticalUnitType.Topcu);
            if (pIcon != null) GUI.DrawTexture(new Rect(startX, centerY, iconSize, iconSize), pIcon);
            startX += iconSize + 2f;

            string text2 = "Topçu ➔ ";
            float t2W = titleStyle.CalcSize(new GUIContent(text2)).x;
            AtlasGraphics.Label(new Rect(startX, rect.y + ((rect.height - 20f) / 2f), t2W, 20f), text2, titleStyle);
            startX += t2W;

            // Muhafız İkonu
            Texture2D mIcon = GetUnitTypeIcon(TacticalUnitType.Muhafiz);
            if (mIcon != null) GUI.DrawTexture(new Rect(startX, centerY, iconSize, iconSize), mIcon);
            startX += iconSize + 2f;

            string text3 = "Muhafız ➔ Taarruz";
            float t3W = titleStyle.CalcSize(new GUIContent(text3)).x;
            AtlasGraphics.Label(new Rect(startX, rect.y + ((rect.height - 20f) / 2f), t3W, 20f), text3, titleStyle);
        }

        /// <summary>
        /// GUI.color tints Texture2D.whiteTexture to paint a flat rectangle. The caller's tint is
        /// replaced rather than multiplied and is restored afterwards.
        /// </summary>
        public static void DrawSolidRect(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        public static void DrawHealthBar(Rect rect, float currentHP, float maxHP, Color fillColor)
        {
            // A non-positive maximum is replaced by 6 before dividing, which avoids division by
            // zero and an infinite or NaN fill.
            if (maxHP <= 0) maxHP = 6;
            float pct = Mathf.Clamp01(currentHP / maxHP);

            Texture2D track = TexHealthTrack;
            if (track != null) GUI.DrawTexture(rect, track);
            else DrawSolidRect(rect, new Color(0.1f, 0.12f, 0.15f, 0.9f));

            // Fills at or below 1% are skipped entirely, and negative HP clamps to 0, so an
            // emptied bar shows only its track.
            if (pct > 0.01f)
            {
                float pad = 3f;
                // The fill is inset 3 pixels on every side and scaled by pct. A 120 × 16 bar at
                // 4/6 HP gives a fill about 76 × 10.
                Rect fillRect = new Rect(rect.x + pad, rect.y + pad, (rect.width - pad * 2) * pct, rect.height - pad * 2);
                
                Texture2D fillTex = TexHealthFill;
                Color prev = GUI.color;
                GUI.color = fillColor;
                // With a fill texture, the tint set above colours it; without one, DrawSolidRect
                // applies fillColor itself.
                if (fillTex != null) GUI.DrawTexture(fillRect, fillTex);
                else DrawSolidRect(fillRect, fillColor);
                GUI.color = prev;
            }
        }

        /// <summary>
        /// Draws the team-tinted arrow, mirrored when facing left, then the damage text over it,
        /// then an optional star on top. The text is drawn even when the arrow texture is missing.
        /// </summary>
        public static void DrawAttackArrow(Rect rect, int damage, bool isFacingRight, Color teamColor, bool hasAdvantage = false)
        {
            Texture2D arrow = TexAttackArrow;
            if (arrow != null)
            {
                Color prev = GUI.color;
                GUI.color = teamColor;
                if (isFacingRight)
                {
                    GUI.DrawTexture(rect, arrow);
                }
                else
                {
                    GUI.DrawTextureWithTexCoords(rect, arrow, new Rect(1f, 0f, -1f, 1f));
                }
                GUI.color = prev;
            }

            GUIStyle dmgStyle = new GUIStyle(GUI.skin.label);
            dmgStyle.font = AtlasGraphics.HeadingFont;
            // Font size scales with the arrow height, for example 60 pixels gives 23. The label
            // covers the middle 70% of the rect vertically.
            dmgStyle.fontSize = Mathf.RoundToInt(rect.height * 0.38f);
            dmgStyle.fontStyle = FontStyle.Bold;
            dmgStyle.alignment = TextAnchor.MiddleCenter;
            dmgStyle.normal.textColor = ColorTextPrimary;

            string text = $"{damage} HASAR";
            AtlasGraphics.Label(new Rect(rect.x, rect.y + (rect.height * 0.15f), rect.width, rect.height * 0.7f), text, dmgStyle);

            if (hasAdvantage)
            {
                Texture2D star = TexAdvantageStar;
                if (star != null)
                {
                    float starSize = rect.height * 0.55f;
                    // The star is 55% of the arrow height, vertically centred, and sits 8 pixels
                    // inside the left edge when facing right and inside the right edge otherwise.
                    float starX = isFacingRight ? (rect.x + 8f) : (rect.xMax - starSize - 8f);
                    float starY = rect.y + ((rect.height - starSize) / 2f);
                    GUI.DrawTexture(new Rect(starX, starY, starSize, starSize), star);
                }
            }
        }

        /// <summary>
        /// Draws a "-N" label that rises and fades as progress grows; nothing is drawn for zero or
        /// negative damage.
        /// </summary>
        public static void DrawFloatingDamage(Vector2 pos, int damage, float progress)
        {
            if (damage <= 0) return;
            float floatUpPx = 40f;
            // At progress 0.5 the text is 20 pixels above pos with alpha 0.6. At 1.0 it is 40
            // pixels up with alpha 0.2. Alpha only reaches 0 at progress 1.25, while the rise
            // keeps going past 40.
            float yOffset = pos.y - (progress * floatUpPx);
            float alpha = Mathf.Clamp01(1f - (progress * 0.8f));

            GUIStyle floatStyle = new GUIStyle(GUI.skin.label);
            floatStyle.font = AtlasGraphics.HeadingFont;
            floatStyle.fontSize = 28;
            floatStyle.fontStyle = FontStyle.Bold;
            floatStyle.alignment = TextAnchor.MiddleCenter;

            Rect rect = new Rect(pos.x - 60f, yOffset - 20f, 120f, 40f);
            Color prevColor = GUI.color;
            
            // A black copy offset by 2 pixels is drawn first at 85% of the current alpha, so the
            // red text on top reads as having a drop shadow.
            GUI.color = new Color(0f, 0f, 0f, alpha * 0.85f);
            AtlasGraphics.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), $"-{damage}", floatStyle);
            GUI.color = new Color(ColorDamageRed.r, ColorDamageRed.g, ColorDamageRed.b, alpha);
            AtlasGraphics.Label(rect, $"-{damage}", floatStyle);
            GUI.color = prevColor;
        }

        // ---------------------------------------------------------------
        // Roster Şerit Kartı
        // ---------------------------------------------------------------
        public enum UnitRosterStatus
        {
            /// <summary>
            /// Fallen and any value not listed share the default branch of the badge switch in
            /// DrawRosterStripCard.
            /// </summary>
            Active,
            Waiting,
            Fallen,
            Survived
        }

        /// <summary>
        /// Builds one roster row: a status panel, a portrait, the name and HP lines, and a status
        /// badge on the right. The team colour comes from isAttacker.
        /// </summary>
        public static void DrawRosterStripCard(Rect rect, TacticalUnitType type, int sequenceNumber, int currentHp, int maxHp, UnitRosterStatus status, bool isAttacker, bool isMobile)
        {
            Color teamColor = isAttacker ? ColorAttacker : ColorDefender;
            bool isActive = status == UnitRosterStatus.Active;
            bool isFallen = status == UnitRosterStatus.Fallen;
            bool isSurvived = status == UnitRosterStatus.Survived;

            // Active rows get the selected panel, because selected wins in DrawPanel; Survived
            // rows get the raised one. Both also get a 2-pixel top stripe, in team colour or green
            // respectively.
            DrawPanel(rect, raised: isActive || isSurvived, selected: isActive);

            if (isActive)
            {
                DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 2f), teamColor);
            }
            else if (isSurvived)
            {
                DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 2f), ColorHealthGreen);
            }

            float portSize = isMobile ? 32f : 44f;
            float padX = isMobile ? 4f : 8f;
            float portX = rect.x + padX;
            float portY = rect.y + ((rect.height - portSize) / 2f);

            // isAttacker is passed as the facing flag, so attacker portraits face right and
            // defender portraits are mirrored to face left.
            DrawUnitPortrait(new Rect(portX, portY, portSize, portSize), type, isFallen, isAttacker);

            var def = TacticalBattleEngine.GetDefinition(type);
            float textX = portX + portSize + (isMobile ? 4f : 8f);
            // Reserves 74 pixels (54 on mobile) at the right for the badge, which takes 66 + 6 (48
            // + 4 on mobile). Text is allowed to overflow this width rather than be clipped.
            float textW = rect.xMax - textX - (isMobile ? 54f : 74f);

            GUIStyle nameStyle = new GUIStyle(GUI.skin.label);
            nameStyle.font = AtlasGraphics.BodyFont;
            nameStyle.fontSize = isMobile ? 11 : 14;
            nameStyle.fontStyle = (isActive || isSurvived) ? FontStyle.Bold : FontStyle.Normal;
            nameStyle.normal.textColor = isFallen ? ColorTextSecondary : ColorTextPrimary;
            nameStyle.clipping = TextClipping.Overflow;

            AtlasGraphics.Label(new Rect(textX, rect.y + (isMobile ? 2f : 6f), textW, isMobile ? 18f : 22f), $"{sequenceNumber}. {def.Name}", nameStyle);

            GUIStyle hpStyle = new GUIStyle(GUI.skin.label);
            hpStyle.font = AtlasGraphics.BodyFont;
            hpStyle.fontSize = isMobile ? 10 : 12;
            // Fallen units get a muted red. Otherwise the text is gold when currentHp is below
            // maxHp and green when it is equal or higher.
            hpStyle.normal.textColor = isFallen ? new Color(0.8f, 0.4f, 0.4f, 0.8f) : (currentHp < maxHp ? ColorGold : ColorHealthGreen);
            hpStyle.clipping = TextClipping.Overflow;

            string hpText = isFallen ? "Elendi" : $"{currentHp}/{maxHp} Can";
            AtlasGraphics.Label(new Rect(textX, rect.y + (isMobile ? 18f : 24f), textW, isMobile ? 16f : 20f), hpText, hpStyle);

            float badgeW = isMobile ? 48f : 66f;
            float badgeH = isMobile ? 20f : 24f;
            Rect badgeRect = new Rect(rect.xMax - badgeW - (isMobile ? 4f : 6f), rect.y + ((rect.height - badgeH) / 2f), badgeW, badgeH);

            Color badgeBg;
            Color badgeText;
            string badgeStr;

            // The badge background, text colour and label are chosen by status; the background is
            // a flat DrawSolidRect, with the centred label drawn over it.
            switch (status)
            {
                case UnitRosterStatus.Active:
                    badgeBg = teamColor;
                    badgeText = Color.black;
                    badgeStr = "ŞİMDİ";
                    break;
                case UnitRosterStatus.Waiting:
                    badgeBg = new Color(0.2f, 0.25f, 0.3f, 0.8f);
                    badgeText = ColorTextPrimary;
                    badgeStr = "SIRADA";
                    break;
                case UnitRosterStatus.Survived:
                    badgeBg = new Color(0.12f, 0.42f, 0.20f, 0.95f);
                    badgeText = new Color(0.7f, 0.98f, 0.75f, 1f);
                    badgeStr = "HAYATTA";
                    break;
                default: // Fallen
                    badgeBg = new Color(0.35f, 0.15f, 0.15f, 0.7f);
                    badgeText = new Color(0.9f, 0.5f, 0.5f, 1f);
                    badgeStr = "ELENDİ";
                    break;
            }

            DrawSolidRect(badgeRect, badgeBg);
            GUIStyle badgeStyle = new GUIStyle(GUI.skin.label);
            badgeStyle.font = AtlasGraphics.HeadingFont;
            badgeStyle.fontSize = isMobile ? 10 : 12;
            badgeStyle.fontStyle = FontStyle.Bold;
            badgeStyle.alignment = TextAnchor.MiddleCenter;
            badgeStyle.normal.textColor = badgeText;
            AtlasGraphics.Label(badgeRect, badgeStr, badgeStyle);
        }
    }
}
