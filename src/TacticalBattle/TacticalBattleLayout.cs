/*
 * Pure layout math for a tactical battle screen drawn with Unity's immediate-mode GUI, plus
 * Turkish display strings for unit stats and clash previews. CalculateMetrics turns the viewport
 * and safe area into a Metrics value: a logical container size, a scale and inset offsets. The
 * screen rect methods then read that value. Most rects are chained: a header rect feeds the bar or
 * arena below it, and that rect feeds the buttons inside it, so callers must build them top-down
 * in that order. Coordinates are in the scaled container space with a top-left origin. The log
 * height helpers measure wrapped text with a GUIStyle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex.TacticalBattle
{
    public static class TacticalBattleLayout
    {
        /// <summary>
        /// Touch buttons use this size for both width and height; the three card buttons and their
        /// group width are derived from it.
        /// </summary>
        public const float MinTouchTarget = 44f;
        /// <summary>
        /// Logical height that mobile layouts are designed against; taller safe areas are scaled
        /// down to it.
        /// </summary>
        public const float MobileReferenceHeight = 432f;
        public const float DesktopReferenceWidth = 1600f;
        public const float DesktopReferenceHeight = 900f;

        // ------------------------------------------------------------------
        // Layout Metrics Calculator
        // ------------------------------------------------------------------

        public struct Metrics
        {
            public bool IsMobile;
            public float ScreenWidth;
            public float ScreenHeight;
            /// <summary>
            /// Safe area in physical pixels with a bottom-left origin, either passed in or the full
            /// viewport.
            /// </summary>
            public Rect SafeArea;
            public float ContainerWidth;
            public float ContainerHeight;
            /// <summary>
            /// Mobile: physical pixels per logical unit, derived from the safe area height.
            /// Desktop: the base GUI scale.
            /// </summary>
            public float Scale;
            /// <summary>
            /// Mobile: Scale divided by the base GUI scale. Desktop: always 1.
            /// </summary>
            public float MatrixFactor;
            public float TopInset;
            public float BottomInset;
            public float LeftInset;
            public float RightInset;
            /// <summary>
            /// Left and top insets in physical pixels, used as the top-left shift of the safe area
            /// inside the viewport.
            /// </summary>
            public Vector2 PhysicalOffset;
        }

        public static bool DetermineIsMobile(float width, float height, bool isMobilePlatform, bool forceMobileTest)
        {
            // A forced test flag or a mobile platform always wins. Otherwise a small window counts
            // as mobile: 1366x768 is mobile because its width is under 1400.
            if (forceMobileTest || isMobilePlatform) return true;
            return width < 1400f || height < 600f;
        }

        public static Metrics CalculateMetrics(float viewportWidth, float viewportHeight, Rect? explicitSafeArea, float baseGuiScale, bool isMobilePlatform, bool forceMobileTest)
        {
            // A missing safe area, or one with zero or negative width or height, falls back to the
            // whole viewport at the origin.
            Rect safeArea = (explicitSafeArea.HasValue && explicitSafeArea.Value.width > 0f && explicitSafeArea.Value.height > 0f)
                ? explicitSafeArea.Value
                : new Rect(0f, 0f, viewportWidth, viewportHeight);

            // Mobile detection uses the safe area size, not the raw viewport, so notches and bars
            // can tip a borderline screen into the mobile layout.
            bool isMobile = DetermineIsMobile(safeArea.width, safeArea.height, isMobilePlatform, forceMobileTest);

            float containerWidth = safeArea.width;
            float containerHeight = safeArea.height;

            // A scale of zero, a negative scale or a near-zero scale is replaced with 1, so the
            // divisions below never use it.
            if (baseGuiScale <= 0.001f) baseGuiScale = 1.0f;

            float scale;
            float matrixFactor;

            if (isMobile)
            {
                // Capping at the reference height only ever scales down. A 1080-tall safe area
                // gives unitScale 432 and scale 2.5, so a 2340 width becomes 936 logical units. A
                // 300-tall area keeps scale 1 and stays 300 tall.
                float unitScale = Mathf.Min(MobileReferenceHeight, containerHeight);
                scale = containerHeight / unitScale;
                containerWidth = containerWidth / scale;
                containerHeight = unitScale;
                // The mobile scale ignores baseGuiScale, so it is divided out here for a GUI
                // matrix that already carries the base scale.
                matrixFactor = scale / baseGuiScale;
            }
            else
            {
                scale = baseGuiScale;
                containerWidth = safeArea.width / baseGuiScale;
                containerHeight = safeArea.height / baseGuiScale;
                matrixFactor = 1f;
            }

            // The safe area y grows upward from the bottom, so the top inset is whatever lies
            // above yMax. For example, viewport height 1080 with safe yMax 1040 gives a top inset
            // of 40.
            float topInset = viewportHeight - safeArea.yMax;
            float bottomInset = safeArea.y;
            float leftInset = safeArea.x;
            float rightInset = viewportWidth - safeArea.xMax;

            // The insets stay in physical pixels and are not divided by Scale.
            Vector2 physicalOffset = new Vector2(leftInset, topInset);

            return new Metrics
            {
                IsMobile = isMobile,
                ScreenWidth = viewportWidth,
                ScreenHeight = viewportHeight,
                SafeArea = safeArea,
                ContainerWidth = containerWidth,
                ContainerHeight = containerHeight,
                Scale = scale,
                MatrixFactor = matrixFactor,
                TopInset = topInset,
                BottomInset = bottomInset,
                LeftInset = leftInset,
                RightInset = rightInset,
                PhysicalOffset = physicalOffset
            };
        }

        // ------------------------------------------------------------------
        // Localization Helpers
        // ------------------------------------------------------------------
        public static string GetUnitAddButtonLabel(TacticalUnitType type)
        {
            // Formats as "+ Name (attack/defense/maxHp)".
            TacticalUnitDefinition def = TacticalBattleEngine.GetDefinition(type);
            return string.Format("+ {0} ({1}/{2}/{3})", def.Name, def.Attack, def.Defense, def.MaxHp);
        }

        public static string GetUnitStatsLine(TacticalUnitDefinition def)
        {
            // Looks up the unit type this definition has the advantage against, so the line can
            // name it next to the fixed +2 bonus label.
            TacticalUnitDefinition adv = TacticalBattleEngine.GetDefinition(def.AdvantageAgainst);
            return string.Format("Sal: {0}  Sav: {1}  Can: {2}  |  Üstünlük: {3} (+2)", def.Attack, def.Defense, def.MaxHp, adv.Name);
        }

        public static string GetUnitNamedStats(TacticalUnitDefinition def)
        {
            return string.Format("Saldırı: {0}   Savunma: {1}   Can: {2}   Maliyet: {3}", def.Attack, def.Defense, def.MaxHp, def.Cost);
        }

        public static string GetClashPrediction(TacticalUnitInstance att, TacticalUnitInstance def, int rulesVersion = TacticalBattleEngine.RulesVersion_V1_Deterministic)
        {
            // A null or dead unit on either side yields an empty string rather than a partial
            // prediction.
            if (att == null || def == null || !att.IsAlive || !def.IsAlive) return string.Empty;

            // Only the V2 rules version takes the ranged preview. Every other value, including
            // unknown ones, falls through to the deterministic dry run below.
            if (rulesVersion == TacticalBattleEngine.RulesVersion_V2_BoundedLuck)
            {
                TacticalUnitDefinition adef = att.Definition;
                TacticalUnitDefinition ddef = def.Definition;

                bool hasAdvAtt;
                // Each side's power comes from CalculateEffectivePower, attacking for the attacker
                // and defending for the defender, against the other unit's type. The out flag
                // drives the "(+2)" marker.
                int effAtt = adef.CalculateEffectivePower(true, def.Type, out hasAdvAtt);

                bool hasAdvDef;
                int effDef = ddef.CalculateEffectivePower(false, att.Type, out hasAdvDef);

                // Damage range is [max(0, Power - 1), Power + 1] after random variance
                int attDmgMin = Mathf.Max(0, effAtt - 1);
                // Example: power 5 shows damage 4–6, and power 0 shows 0–1 because the lower bound
                // is floored at zero.
                int attDmgMax = effAtt + 1;
                int defDmgMin = Mathf.Max(0, effDef - 1);
                int defDmgMax = effDef + 1;

                string attAdvStr = hasAdvAtt ? " (+2)" : "";
                string defAdvStr = hasAdvDef ? " (+2)" : "";

                return string.Format(
                    "{0}: {1} güç{2} (hasar {3}–{4}) / {5}: {6} güç{7} (hasar {8}–{9}) [±1 şans]",
                    adef.Name, effAtt, attAdvStr, attDmgMin, attDmgMax,
                    ddef.Name, effDef, defAdvStr, defDmgMin, defDmgMax);
            }

            // Legacy deterministic prediction
            TacticalRoster attRoster = new TacticalRoster();
            // The attacker is rebuilt as a one-unit roster of the same type. Its HP is then
            // overwritten through FrontUnit so the preview starts from the live unit's current
            // damage, not full health.
            attRoster.AddUnit(att.Type);
            attRoster.FrontUnit.CurrentHp = att.CurrentHp;

            TacticalRoster defRoster = new TacticalRoster();
            defRoster.AddUnit(def.Type);
            defRoster.FrontUnit.CurrentHp = def.CurrentHp;

            // Dry-step on a copy to predict result deterministically
            TacticalBattleState mockState = new TacticalBattleState(attRoster, defRoster, TacticalBattleEngine.RulesVersion_V1_Deterministic, 0uL);
            TacticalRoundLog predictedLog;
            if (TacticalBattleEngine.StepRound(mockState, out predictedLog) && predictedLog != null)
            {
                // Each side reports its remaining HP when above zero, and elimination otherwise.
                string attResult = (predictedLog.AttackerHpAfter > 0) ? string.Format("{0}: {1} canla kalır", predictedLog.AttackerName, predictedLog.AttackerHpAfter) : predictedLog.AttackerName + ": elenir";
                string defResult = (predictedLog.DefenderHpAfter > 0) ? string.Format("{0}: {1} canla kalır", predictedLog.DefenderName, predictedLog.DefenderHpAfter) : predictedLog.DefenderName + ": elenir";
                return attResult + " / " + defResult;
            }

            // Also returned when StepRound reports no round or gives no log.
            return string.Empty;
        }

        // ------------------------------------------------------------------
        // Clash Power Projections
        // ------------------------------------------------------------------
        public static string GetUnitPowerSummary(TacticalUnitDefinition def, bool isAttacker, bool hasAdvantage)
        {
            // Attackers show Attack and defenders show Defense. An advantage adds a fixed 2, so a
            // defense of 3 with advantage reads "Savunma: 3 + 2 (Üstünlük!) = 5".
            int baseVal = isAttacker ? def.Attack : def.Defense;
            int projected = hasAdvantage ? (baseVal + 2) : baseVal;
            string advText = hasAdvantage ? " + 2 (Üstünlük!)" : "";
            if (!isAttacker)
                return string.Format("Savunma: {0}{1} = {2}", baseVal, advText, projected);
            return string.Format("Saldırı: {0}{1} = {2}", baseVal, advText, projected);
        }

        // ------------------------------------------------------------------
        // Screen-Specific Rect Calculators
        // ------------------------------------------------------------------
        public static Rect GetSetupHeaderRect(Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float padY = m.IsMobile ? 6f : 16f;
            float h = m.IsMobile ? 48f : 64f;
            // Spans the container width minus equal padding on both sides, at a fixed height.
            return new Rect(padX, padY, m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetSetupBackButtonRect(Rect headerRect, bool isMobile)
        {
            float w = isMobile ? 110f : 174f;
            float h = isMobile ? MinTouchTarget : 48f;
            // Right-aligned 4 units inside the header and vertically centred. On mobile a 44-tall
            // button in a 48-tall header sits 2 units down.
            return new Rect(headerRect.xMax - w - 4f, headerRect.y + (headerRect.height - h) / 2f, w, h);
        }

        public static Rect GetPresetsBarRect(Rect headerRect, Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float gapY = m.IsMobile ? 4f : 10f;
            float h = m.IsMobile ? 46f : 48f;
            // Placed directly under the header, so the header rect must be computed first.
            return new Rect(padX, headerRect.yMax + gapY, m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetPresetButtonRect(Rect presetsBar, int index, int totalCount, bool isMobile)
        {
            float startX = isMobile ? 4f : 148f;
            float w = isMobile ? 136f : 154f;
            float h = MinTouchTarget;
            float gap = 6f;
            // Buttons are laid left to right at a stride of width plus 6. On desktop, index 2
            // starts at 148 + 2*160 = 468. There is no wrapping, so enough buttons run past the
            // bar.
            return new Rect(startX + index * (w + gap), presetsBar.y + (presetsBar.height - h) / 2f, w, h);
        }

        public static Rect GetTabsBarRect(Rect headerRect, Metrics m)
        {
            // Tabs exist only in the mobile layout; desktop gets an empty rect.
            if (!m.IsMobile) return Rect.zero;
            float padX = 12f;
            float gapY = 4f;
            float h = MinTouchTarget;
            return new Rect(padX, headerRect.yMax + gapY, m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetTabButtonRect(Rect tabsBar, int tabIndex)
        {
            float gap = 6f;
            // Three equal tabs with two 6-unit gaps. In a 600-wide bar each tab is 196 wide and
            // index 2 starts 404 in.
            float w = (tabsBar.width - gap * 2f) / 3f;
            return new Rect(tabsBar.x + tabIndex * (w + gap), tabsBar.y, w, MinTouchTarget);
        }

        public static Rect GetSetupBottomBarRect(Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float h = m.IsMobile ? 46f : 80f;
            // Anchored to the bottom of the container with a 6 or 12 unit margin.
            return new Rect(padX, m.ContainerHeight - h - (m.IsMobile ? 6f : 12f), m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetMobileSetupContentRect(Metrics m, Rect tabsBar, Rect bottomBar)
        {
            float padX = 12f;
            float top = tabsBar.yMax + 4f;
            float bottom = bottomBar.y - 4f;
            // Fills the space between the tabs and the bottom bar with 4-unit gaps. Height never
            // drops below 80, even when the real gap is smaller.
            float h = Mathf.Max(80f, bottom - top);
            return new Rect(padX, top, m.ContainerWidth - padX * 2f, h);
        }

        public static float GetMobileRosterContentTotalHeight(int unitCount)
        {
            float controlsH = 46f;
            float titleH = 28f;
            float choicesH = 46f;
            float unitCardH = 68f;
            float gap = 4f;
            float padding = 32f;
            // Fixed sections total 152, plus 72 per unit card with its gap, so 5 units need 512.
            // This must stay in step with the card stride in GetMobileUnitCardRect.
            return controlsH + titleH + choicesH + unitCount * (unitCardH + gap) + padding;
        }

        public static Rect GetMobileUnitCardRect(int index, float contentWidth)
        {
            float choicesOffset = 140f;
            float cardH = 68f;
            float gap = 4f;
            // Cards start 140 down in the scroll content at a 72 stride, so index 3 sits at y 356.
            return new Rect(0f, choicesOffset + index * (cardH + gap), contentWidth, cardH);
        }

        public static Rect GetPCLeftColumnRect(Metrics m, Rect presetsBar, Rect bottomBar)
        {
            float padX = 24f;
            float top = presetsBar.yMax + 10f;
            float bottom = bottomBar.y - 12f;
            float h = bottom - top;
            float gap = 16f;
            // Two equal columns share the width after 24 padding per side and a 16 gap. A
            // 1600-wide container gives 768 each.
            float w = (m.ContainerWidth - padX * 2f - gap) / 2f;
            return new Rect(padX, top, w, h);
        }

        public static Rect GetPCRightColumnRect(Metrics m, Rect presetsBar, Rect bottomBar)
        {
            float padX = 24f;
            float top = presetsBar.yMax + 10f;
            float bottom = bottomBar.y - 12f;
            float h = bottom - top;
            float gap = 16f;
            float w = (m.ContainerWidth - padX * 2f - gap) / 2f;
            // Same sizing as the left column. The x starts after one column and the gap, so it is
            // 808 for a 1600-wide container.
            return new Rect(padX + w + gap, top, w, h);
        }

        public static Rect GetPCUnitCardRect(int index, float viewWidth)
        {
            float h = 60f;
            float gap = 4f;
            // Desktop cards are 60 tall at a 64 stride, with y measured in scroll-content space.
            return new Rect(0f, index * (h + gap), viewWidth, h);
        }

        public static Rect GetUnitCardMoveUpRect(Rect cardRect)
        {
            float size = MinTouchTarget;
            float pad = 6f;
            // Three 44-unit buttons with two 4-unit gaps make a 140-wide group. It is
            // right-aligned 6 units from the card edge and vertically centred in the card.
            float groupWidth = size * 3f + 8f;
            float x = cardRect.xMax - groupWidth - pad;
            float y = cardRect.y + (cardRect.height - size) / 2f;
            return new Rect(x, y, size, size);
        }

        public static Rect GetUnitCardMoveDownRect(Rect cardRect)
        {
            float size = MinTouchTarget;
            float pad = 6f;
            float groupWidth = size * 3f + 8f;
            // One button-plus-gap to the right of move-up. On a card ending at x 500, move-up is
            // at 354 and move-down at 402.
            float x = cardRect.xMax - groupWidth - pad + size + 4f;
            float y = cardRect.y + (cardRect.height - size) / 2f;
            return new Rect(x, y, size, size);
        }

        public static Rect GetUnitCardDeleteRect(Rect cardRect)
        {
            float size = MinTouchTarget;
            float pad = 6f;
            float groupWidth = size * 3f + 8f;
            // Two strides in, so it sits at 450 on that card and ends exactly at xMax minus 6.
            float x = cardRect.xMax - groupWidth - pad + (size + 4f) * 2f;
            float y = cardRect.y + (cardRect.height - size) / 2f;
            return new Rect(x, y, size, size);
        }

        public static Rect GetVisibleClippedRect(Rect targetInContent, Vector2 scrollPos, Rect viewportRect)
        {
            // Converts a rect in scroll-content space to screen space by adding the viewport
            // origin and subtracting the scroll offset.
            float sx = viewportRect.x + targetInContent.x - scrollPos.x;
            float sy = viewportRect.y + targetInContent.y - scrollPos.y;

            float left = Mathf.Max(sx, viewportRect.xMin);
            float right = Mathf.Min(sx + targetInContent.width, viewportRect.xMax);
            float top = Mathf.Max(sy, viewportRect.yMin);
            float bottom = Mathf.Min(sy + targetInContent.height, viewportRect.yMax);

            // The result is the overlap with the viewport. For example, a viewport at y 100, a
            // target at y 50 with height 68 and scroll 80 give a visible slice from 100 to 138. No
            // overlap returns Rect.zero.
            if (right <= left || bottom <= top) return Rect.zero;
            return Rect.MinMaxRect(left, top, right, bottom);
        }

        // ------------------------------------------------------------------
        // Arena (Battle & Setup Preview) Spatial Calculators
        // ------------------------------------------------------------------
        public static Rect GetBattleHeaderRect(Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float padY = m.IsMobile ? 6f : 14f;
            float h = m.IsMobile ? 48f : 62f;
            return new Rect(padX, padY, m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetBattlefieldChangeRosterButtonRect(Rect headerRect, bool isMobile)
        {
            float w = isMobile ? 136f : 184f;
            float h = MinTouchTarget;
            // Same right-aligned, vertically centred placement as the setup back button.
            return new Rect(headerRect.xMax - w - 4f, headerRect.y + (headerRect.height - h) / 2f, w, h);
        }

        public static Rect GetBattleArenaRect(Rect headerRect, Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float gapY = m.IsMobile ? 4f : 10f;
            // The arena height is fixed and does not depend on the container height.
            float h = m.IsMobile ? 164f : 210f;
            return new Rect(padX, headerRect.yMax + gapY, m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetBattleControlsRect(Rect arenaRect, Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float gapY = m.IsMobile ? 4f : 8f;
            float h = m.IsMobile ? 48f : 54f;
            return new Rect(padX, arenaRect.yMax + gapY, m.ContainerWidth - padX * 2f, h);
        }

        public static Rect GetBattleStepButtonRect(Rect ctrlRect, bool isMobile)
        {
            float x = isMobile ? 6f : 16f;
            float w = isMobile ? 140f : 180f;
            float h = MinTouchTarget;
            return new Rect(ctrlRect.x + x, ctrlRect.y + (ctrlRect.height - h) / 2f, w, h);
        }

        public static Rect GetBattleAutoPlayButtonRect(Rect ctrlRect, bool isMobile)
        {
            float x = isMobile ? 6f : 16f;
            float w = isMobile ? 130f : 180f;
            float h = MinTouchTarget;
            float gap = isMobile ? 6f : 12f;
            // The x offset repeats the step button's width and gap. Desktop gives 16+180+12 = 208
            // and mobile gives 6+140+6 = 152. Changing a width in the step method needs the same
            // change here.
            return new Rect(ctrlRect.x + x + (isMobile ? 140f : 180f) + gap, ctrlRect.y + (ctrlRect.height - h) / 2f, w, h);
        }

        public static Rect GetBattleRestartButtonRect(Rect ctrlRect, bool isMobile)
        {
            float x = isMobile ? 6f : 16f;
            float w = isMobile ? 124f : 180f;
            float h = MinTouchTarget;
            float gap = isMobile ? 6f : 12f;
            // Placed after both the step and auto-play widths and two gaps: 400 on desktop and 288
            // on mobile, relative to the controls bar. These hard-coded widths also have to match.
            return new Rect(ctrlRect.x + x + (isMobile ? 140f : 180f) + gap + (isMobile ? 130f : 180f) + gap, ctrlRect.y + (ctrlRect.height - h) / 2f, w, h);
        }

        public static Rect GetBattleResultReportButtonRect(Rect ctrlRect, bool isMobile)
        {
            float w = isMobile ? 136f : 180f;
            float h = MinTouchTarget;
            // Right-aligned in the controls bar, independent of the left-hand button row.
            return new Rect(ctrlRect.xMax - w - (isMobile ? 6f : 16f), ctrlRect.y + (ctrlRect.height - h) / 2f, w, h);
        }

        public static Rect GetBattleLogRect(Rect ctrlRect, Metrics m)
        {
            float padX = m.IsMobile ? 12f : 24f;
            float gapY = m.IsMobile ? 4f : 8f;
            float top = ctrlRect.yMax + gapY;
            // The log takes whatever height remains to the container bottom, but never less than
            // 60, even if that overflows.
            float h = m.ContainerHeight - top - (m.IsMobile ? 6f : 12f);
            return new Rect(padX, top, m.ContainerWidth - padX * 2f, Mathf.Max(60f, h));
        }

        public struct BattlefieldVisualCoords
        {
            public Rect ArenaRect;
            public Vector2 AttackerFoot;
            public Vector2 DefenderFoot;
            /// <summary>
            /// Target on-screen height for a unit sprite standing on its foot point.
            /// </summary>
            public float UnitVisibleHeight;

            public Rect AttackerInfoBox;
            public Rect DefenderInfoBox;
            public Rect ClashCenterBox;
            public Rect AttackerRosterStrip;
            public Rect DefenderRosterStrip;
            public Rect MiddleSummaryBox;
            public Rect ControlsBarRect;
        }

        public static BattlefieldVisualCoords GetBattlefieldVisualCoords(Metrics m)
        {
            if (m.IsMobile)
            {
                float padX = 8f;
                float top = MinTouchTarget;
                float bottom = 46f;
                float gap = 4f;
                // The arena fills the container between a 44-unit top band and a 46-unit controls
                // band. With height 432 it is 328 tall starting at y 48.
                Rect arena = new Rect(padX, top + 4f, m.ContainerWidth - padX * 2f, m.ContainerHeight - top - bottom - gap * 2f - 6f);

                // 40% of the arena height, clamped to 95–125. A 328-tall arena gives 131.2,
                // clamped to 125.
                float unitH = Mathf.Clamp(arena.height * 0.40f, 95f, 125f);
                Vector2 atkFoot = new Vector2(arena.x + arena.width * 0.26f, arena.y + arena.height * 0.62f);
                Vector2 defFoot = new Vector2(arena.x + arena.width * 0.74f, arena.y + arena.height * 0.62f);

                // The clash box shrinks with the arena but never below 220. On a 400-wide arena,
                // 160 is raised to 220 and the side boxes get (400-220-16)/2 = 82.
                float ccW = Mathf.Min(340f, arena.width - 240f);
                if (ccW < 220f) ccW = 220f;
                float stackW = Mathf.Min(260f, (arena.width - ccW - 16f) / 2f);

                Rect atkInfo = new Rect(arena.x + 4f, arena.y + 4f, stackW, 54f);
                Rect defInfo = new Rect(arena.xMax - stackW - 4f, arena.y + 4f, stackW, 54f);
                Rect ccBox = new Rect(arena.x + (arena.width - ccW) / 2f, arena.y + 4f, ccW, 58f);

                float rowH = MinTouchTarget;
                float stripW = (arena.width - 8f) / 2f;
                Rect atkStrip = new Rect(arena.x + 4f, arena.yMax - rowH - 4f, stripW, rowH);
                Rect defStrip = new Rect(arena.xMax - stripW - 4f, arena.yMax - rowH - 4f, stripW, rowH);
                // This 20-tall strip ends exactly where the roster strips begin, at yMax minus 48.
                Rect msBox = new Rect(arena.x + 4f, arena.yMax - rowH - 24f, arena.width - 8f, 20f);
                // Anchored to the container bottom, 4 units up.
                Rect ctrlsBar = new Rect(padX, m.ContainerHeight - bottom - gap, m.ContainerWidth - padX * 2f, bottom);

                return new BattlefieldVisualCoords
                {
                    ArenaRect = arena,
                    AttackerFoot = atkFoot,
                    DefenderFoot = defFoot,
                    UnitVisibleHeight = unitH,
                    AttackerInfoBox = atkInfo,
                    DefenderInfoBox = defInfo,
                    ClashCenterBox = ccBox,
                    AttackerRosterStrip = atkStrip,
                    DefenderRosterStrip = defStrip,
                    MiddleSummaryBox = msBox,
                    ControlsBarRect = ctrlsBar
                };
            }
            else
            {
                float padX = 24f;
                float top = 60f;
                float gapY = 16f;
                float bottom = 68f;
                // The desktop arena is a fixed 490 tall at y 76. Only its width follows the
                // container.
                Rect arena = new Rect(padX, top + gapY, m.ContainerWidth - padX * 2f, 490f);

                float unitH = 310f;
                Vector2 atkFoot = new Vector2(arena.x + 440f, arena.y + 450f);
                // Feet sit 440 in from each arena edge, 450 down.
                Vector2 defFoot = new Vector2(arena.x + arena.width - 440f, arena.y + 450f);

                Rect atkInfo = new Rect(arena.x + 30f, arena.y + 20f, 380f, 96f);
                Rect defInfo = new Rect(arena.xMax - 380f - 30f, arena.y + 20f, 380f, 96f);
                Rect ccBox = new Rect(arena.x + (arena.width - 560f) / 2f, arena.y + 20f, 560f, 120f);

                float boxW = 540f;
                float boxH = 96f;
                Rect atkStrip = new Rect(arena.x + 24f, arena.yMax + 14f, boxW, boxH);
                Rect defStrip = new Rect(arena.xMax - boxW - 24f, arena.yMax + 14f, boxW, boxH);
                // Fills the gap between the two roster strips with 16 on each side. In a 1600-wide
                // container the strips span 48–588 and 1012–1552, so this box is 392 wide.
                Rect msBox = new Rect(atkStrip.xMax + 16f, arena.yMax + 14f, defStrip.x - atkStrip.xMax - 32f, boxH);
                // Anchored to the container bottom, so it lands at y 818 when the container is 900
                // tall.
                Rect ctrlsBar = new Rect(padX, m.ContainerHeight - bottom - 14f, m.ContainerWidth - padX * 2f, bottom);

                return new BattlefieldVisualCoords
                {
                    ArenaRect = arena,
                    AttackerFoot = atkFoot,
                    DefenderFoot = defFoot,
                    UnitVisibleHeight = unitH,
                    AttackerInfoBox = atkInfo,
                    DefenderInfoBox = defInfo,
                    ClashCenterBox = ccBox,
                    AttackerRosterStrip = atkStrip,
                    DefenderRosterStrip = defStrip,
                    MiddleSummaryBox = msBox,
                    ControlsBarRect = ctrlsBar
                };
            }
        }

        // ------------------------------------------------------------------
        // Result Modal Rect & Action Row Buttons Layout
        // ------------------------------------------------------------------
        public static Rect GetResultModalRect(Metrics m)
        {
            float margin = m.IsMobile ? 10f : 24f;
            float vMargin = m.IsMobile ? 6f : 20f;
            // Mobile fills the container minus margins. Desktop is capped at 960 by 720 and
            // centred, so a 1600 by 900 container places it at (320, 90).
            float width = m.IsMobile ? (m.ContainerWidth - margin * 2f) : Mathf.Min(m.ContainerWidth - 48f, 960f);
            float height = m.IsMobile ? (m.ContainerHeight - vMargin * 2f) : Mathf.Min(m.ContainerHeight - 40f, 720f);
            float x = (m.ContainerWidth - width) / 2f;
            float y = (m.ContainerHeight - height) / 2f;
            return new Rect(x, y, width, height);
        }

        public static Rect GetResultActionButtonRect(Rect modalRect, int btnIndex, int totalButtons, bool isMobile)
        {
            float pad = isMobile ? 8f : 24f;
            float gap = isMobile ? 8f : 12f;
            float h = isMobile ? 46f : 56f;
            float availableW = modalRect.width - pad * 2f - gap * (totalButtons - 1);
            // Buttons share the width equally after padding and gaps. A 960-wide desktop modal
            // with 3 buttons gives 296 each, and index 1 starts at x plus 24 plus 308.
            float w = availableW / totalButtons;
            float x = modalRect.x + pad + btnIndex * (w + gap);
            // The row is pinned to the modal bottom with a 6 or 14 unit margin.
            float y = modalRect.yMax - h - (isMobile ? 6f : 14f);
            return new Rect(x, y, w, h);
        }

        public static float CalculateLogItemHeight(string text, float textWidth, GUIStyle style, bool isMobile)
        {
            float baseH = isMobile ? 28f : 34f;
            float vPadding = isMobile ? 8f : 12f;

            // Empty text, no style, or a width of 10 or less skips measuring and returns the
            // one-line base height.
            if (string.IsNullOrEmpty(text) || style == null || textWidth <= 10f)
                return baseH;

            GUIStyle calcStyle = AtlasGraphics.GlyphStyle(style, text);
            bool prevWrap = calcStyle.wordWrap;
            // Word wrap is forced on so CalcHeight measures the wrapped height at this width. The
            // previous flag is put back afterward, leaving the returned style's wrap setting as it
            // was.
            calcStyle.wordWrap = true;

            float calculatedH = calcStyle.CalcHeight(new GUIContent(text), textWidth);
            
            calcStyle.wordWrap = prevWrap;

            // Adds padding to the measured height and never goes below the base. On desktop, 50
            // measured gives 62 and 15 measured gives 34.
            return Mathf.Max(baseH, calculatedH + vPadding);
        }

        public static float CalculateTotalLogHeight(IEnumerable<string> explanations, float textWidth, GUIStyle style, bool isMobile, float gap = 4f)
        {
            if (explanations == null) return 0f;
            float total = 0f;
            foreach (string item in explanations)
            {
                // Each item adds its gap, including the last one, so the total has a trailing gap.
                // A null sequence or an empty one totals 0.
                total += CalculateLogItemHeight(item, textWidth, style, isMobile) + gap;
            }
            return total;
        }
    }
}
