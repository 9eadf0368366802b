/*
 * Gives fixed rectangles for every element of the setup screen, all derived from an offset that
 * centres the 1600x900 frame in the real screen. Team panels, slot rows and their buttons are
 * nested: a row is placed inside its panel and buttons inside their row, so moving a panel moves
 * everything in it.
 */
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The match setup screen on a 1600x900 reference frame centred at (ox, oy): header and
    /// presets, the two team panels with three slot rows each, the rules strip and the start
    /// button. The prototype toggle below (oy + 844) is placed by its caller.
    /// </summary>
    public static class MatchSetupLayout
    {
        public static readonly Color ColorBgOverlay = new Color(.02f, .07f, .09f, .72f), ColorGold = C(214, 178, 108), ColorCoolBlue = C(110, 176, 214);
        public static readonly Color ColorPanelBg = C(10, 32, 42), ColorRulesBg = C(8, 28, 36), ColorRulesBorder = C(65, 92, 97);
        public static readonly Color ColorSlotActiveBg = C(16, 48, 60), ColorSlotBorder = C(58, 96, 104), ColorSlotInactiveBg = C(8, 24, 31);
        public static readonly Color ColorTextPrimary = V1Theme.TextPrimary, ColorTextSecondary = V1Theme.TextSecondary, ColorTextMuted = V1Theme.TextMuted;

        /// <summary>
        /// Converts 0..255 channels to Unity's 0..1 range with full alpha.
        /// </summary>
        static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);
        static Rect In(Rect outer, float x, float y, float w, float h) => new Rect(outer.x + x, outer.y + y, w, h);
        /// <summary>
        /// x is measured inward from the outer right edge, so right must include the width: 216
        /// with width 200 leaves a 16 px margin.
        /// </summary>
        static Rect FromRight(Rect outer, float right, float y, float w, float h) => new Rect(outer.xMax - right, outer.y + y, w, h);

        /// <summary>
        /// Negative on screens smaller than the frame: 1280x720 gives (-160, -90).
        /// </summary>
        public static Vector2 GetReferenceOffset(float w, float h) => new Vector2((w - 1600f) / 2f, (h - 900f) / 2f);

        public static Rect GetBrandHeaderRect(float ox, float oy) => new Rect(ox + 88f, oy + 24f, 400f, 28f);
        public static Rect GetTitleRect(float ox, float oy) => new Rect(ox + 88f, oy + 56f, 700f, 56f);
        public static Rect GetBackButtonRect(float ox, float oy) => new Rect(ox + 1392f, oy + 36f, 120f, 48f);
        /// <summary>
        /// Buttons 120 px wide at a 132 px pitch leave 12 px gaps.
        /// </summary>
        public static Rect GetPresetButtonRect(float ox, float oy, int index) => new Rect(ox + 88f + index * 132f, oy + 128f, 120f, 48f);
        public static Rect GetSummaryTextRect(float ox, float oy) => new Rect(ox + 640f, oy + 128f, 872f, 48f);

        // Team A on the left, team B on the right; rows are panel-relative.
        public static Rect GetTeamPanelRect(float refX, float refY, int teamId) => new Rect(refX + 88f + teamId * 722f, refY + 196f, 702f, 384f);
        public static Rect GetTeamTitleRect(float refX, float refY, int teamId) => In(GetTeamPanelRect(refX, refY, teamId), 16f, 16f, 420f, 40f);
        public static Rect GetTeamCountRect(float refX, float refY, int teamId) => FromRight(GetTeamPanelRect(refX, refY, teamId), 216f, 16f, 200f, 40f);
        /// <summary>
        /// Rows 94 px high at a 102 px pitch start at 72, 174 and 276, so the third ends at 370,
        /// inside the 384 px panel.
        /// </summary>
        public static Rect GetSlotRowRect(float refX, float refY, int teamId, int row) => In(GetTeamPanelRect(refX, refY, teamId), 16f, 72f + row * 102f, 670f, 94f);
        /// <summary>
        /// The type button starts 236 px from the row's right edge and the remove button 120 px; at
        /// 104 px wide each they are 12 px apart with a 16 px right margin.
        /// </summary>
        public static Rect GetSlotTypeButtonRect(float refX, float refY, int teamId, int row) => FromRight(GetSlotRowRect(refX, refY, teamId, row), 236f, 25f, 104f, 44f);
        public static Rect GetSlotRemoveButtonRect(float refX, float refY, int teamId, int row) => FromRight(GetSlotRowRect(refX, refY, teamId, row), 120f, 25f, 104f, 44f);
        public static Rect GetSlotColorButtonRect(Rect row) => new Rect(row.x + 16f, row.y + 23f, 48f, 48f);
        /// <summary>
        /// On a 670 px row the text is 334 px wide from x + 80, ending at 414, before the type
        /// button at 434.
        /// </summary>
        public static Rect GetSlotNameRect(Rect row) => new Rect(row.x + 80f, row.y + 14f, row.width - 336f, 36f);
        public static Rect GetSlotSubtitleRect(Rect row) => new Rect(row.x + 80f, row.y + 52f, row.width - 336f, 28f);

        // Rules strip: five equal cells.
        public static Rect GetRulesStripRect(float ox, float oy) => new Rect(ox + 88f, oy + 596f, 1424f, 96f);
        /// <summary>
        /// Cells 270 px wide at a 280 px pitch from ox + 104; the fifth ends at 1494, inside the
        /// strip's right edge at 1512.
        /// </summary>
        static Rect Rule(float ox, float oy, int i) => new Rect(ox + 104f + i * 280f, oy + 608f, 270f, 72f);
        public static Rect GetRuleDifficultyRect(float ox, float oy) => Rule(ox, oy, 0);
        public static Rect GetRuleFirstPlayerRect(float ox, float oy) => Rule(ox, oy, 1);
        public static Rect GetRuleConquestLimitRect(float ox, float oy) => Rule(ox, oy, 2);
        public static Rect GetRuleArmyCapRect(float ox, float oy) => Rule(ox, oy, 3);
        public static Rect GetRuleMapInfoRect(float ox, float oy) => Rule(ox, oy, 4);

        public static Rect GetMainActionRect(float ox, float oy) => new Rect(ox + 88f, oy + 716f, 440f, 72f);
        public static Rect GetActionDescLine1Rect(float ox, float oy) => new Rect(ox + 560f, oy + 720f, 952f, 30f);
        public static Rect GetActionDescLine2Rect(float ox, float oy) => new Rect(ox + 560f, oy + 754f, 952f, 28f);
    }
}
