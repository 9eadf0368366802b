using System.Globalization;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The desktop gameplay screen on the 1600x900 design frame (w or h may be larger): a 104 px
    /// top bar, the map toolbar and board on the left, the action sidebar on the right (content
    /// x w-376 .. w-48) and the bottom strip under the board.
    /// </summary>
    public static class GameplayLayout
    {
        // Design-to-screen scale, set by OnGUI each event.
        public static float CurrentScale { get; set; } = 1f;

        public static readonly Color MetalGold = C(214, 178, 108), TextPrimary = V1Theme.TextPrimary, TextSecondary = V1Theme.TextSecondary, TextMuted = V1Theme.TextMuted, TextDisabled = C(92, 112, 116);
        public static readonly Color TargetCoral = C(232, 112, 84), FortifyTeal = C(107, 242, 209), DeepBg = V1Theme.DeepBg, OceanBg = C(9, 40, 52), BoardBorder = C(65, 92, 97), PanelDark = C(8, 26, 34);

        static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);

        /// <summary>
        /// The design font size, raised so it is at least minPhysicalPx on screen.
        /// </summary>
        public static int EnsureMinPhysicalFontSize(int designSize, float scale, float minPhysicalPx = 13f) =>
            Mathf.Max(designSize, Mathf.CeilToInt(minPhysicalPx / Mathf.Max(scale, 0.01f)));

        public static float EnsureMinPhysicalTouch(float designSize, float scale, float minPhysical) =>
            Mathf.Max(designSize, minPhysical / Mathf.Max(scale, 0.01f));

        /// <summary>
        /// "x bölge · y asker", shortened step by step until it fits maxWidth in style.
        /// </summary>
        public static string FormatPlayerChipLine2(int owned, int troops, float maxWidth, GUIStyle style)
        {
            foreach (string line in new[] { owned + " bölge · " + troops + " asker", owned + " b. · " + troops + " a." })
                if (style.CalcSize(new GUIContent(line)).x <= maxWidth) return line;
            return owned + " · " + troops;
        }

        /// <summary>
        /// A count that fits a small box: 950, 1,2B, 12B (B = bin).
        /// </summary>
        public static string FormatTroopCount(int troops) =>
            troops < 1000 ? troops.ToString() : (troops / 1000f).ToString(troops < 10000 ? "0.#" : "0", CultureInfo.InvariantCulture).Replace('.', ',') + "B";

        /// <summary>
        /// A touch-inspected region wins; otherwise the hovered one while no modal is open; -1 when
        /// neither is a region id.
        /// </summary>
        public static int GetEffectiveInspection(int touchInspected, int mouseHover, bool modalOpen, int regionCount)
        {
            if (touchInspected >= 1 && touchInspected <= regionCount) return touchInspected;
            return !modalOpen && mouseHover >= 1 && mouseHover <= regionCount ? mouseHover : -1;
        }

        // Board, panels and strip.
        public static Rect GetTopBarRect(float w) => new Rect(0f, 0f, w, 104f);
        public static Rect GetBoardRect(float w, float h) => new Rect(16f, 168f, w - 432f, h - 264f);
        public static Rect GetSidebarRect(float w, float h) => new Rect(w - 400f, 112f, 376f, h - 128f);
        public static Rect GetBottomStripRect(float w, float h) => new Rect(16f, h - 84f, w - 432f, 68f);

        // Sidebar, top to bottom.
        static Rect Side(float w, float y, float height) => new Rect(w - 376f, y, 328f, height);
        public static Rect GetSidebarTitleRect(float w) => Side(w, 128f, 40f);
        public static Rect GetSidebarStepRect(float w) => Side(w, 172f, 36f);
        public static Rect GetSidebarSourceCardRect(float w) => Side(w, 220f, 80f);
        public static Rect GetSidebarTargetCardRect(float w) => Side(w, 310f, 80f);
        public static Rect GetDraftAmountLabelRect(float w) => Side(w, 312f, 22f);
        public static Rect GetDraftAmountMinusRect(float w) => new Rect(w - 376f, 338f, 56f, 44f);
        public static Rect GetDraftAmountValueRect(float w) => new Rect(w - 312f, 338f, 96f, 44f);
        public static Rect GetDraftAmountPlusRect(float w) => new Rect(w - 208f, 338f, 56f, 44f);
        public static Rect GetDraftAmountAllRect(float w) => new Rect(w - 144f, 338f, 96f, 44f);
        public static Rect GetDraftPreviewHeaderRect(float w) => Side(w, 394f, 22f);
        public static Rect GetDraftPreviewTroopsRect(float w) => Side(w, 418f, 28f);
        public static Rect GetDraftPreviewReserveRect(float w) => Side(w, 448f, 24f);
        public static Rect GetFortifyAmountMinusRect(float w) => new Rect(w - 376f, 402f, 56f, 44f);
        public static Rect GetFortifyAmountValueRect(float w) => new Rect(w - 312f, 402f, 96f, 44f);
        public static Rect GetFortifyAmountPlusRect(float w) => new Rect(w - 208f, 402f, 56f, 44f);
        public static Rect GetFortifyAmountAllRect(float w) => new Rect(w - 144f, 402f, 96f, 44f);
        public static Rect GetAttackDiceBoxRect(float w) => Side(w, 400f, 48f);
        public static Rect GetAttackForecastBoxRect(float w) => Side(w, 456f, 100f);
        public static Rect GetSidebarPrimaryActionRect(float w, float h) => Side(w, h - 276f, 56f);
        public static Rect GetSidebarSecondarySingleRect(float w, float h) => Side(w, h - 212f, 44f);
        public static Rect GetSidebarSecondaryLeftRect(float w, float h) => new Rect(w - 376f, h - 212f, 160f, 44f);
        public static Rect GetSidebarSecondaryRightRect(float w, float h) => new Rect(w - 208f, h - 212f, 160f, 44f);
        public static Rect GetSidebarReasonRect(float w, float h) => Side(w, h - 160f, 44f);
        public static Rect GetSidebarAdvancePhaseRect(float w, float h) => Side(w, h - 108f, 64f);

        // Bottom strip: two buttons on the left, the last move, the income button on the right.
        public static Rect GetCardsButtonRect(float h) => new Rect(28f, h - 76f, 180f, 52f);
        public static Rect GetHistoryButtonRect(float h) => new Rect(216f, h - 76f, 140f, 52f);
        public static Rect GetLastMoveHeaderRect(float h) => new Rect(372f, h - 78f, 200f, 18f);
        public static Rect GetLastMoveTextRect(float w, float h) => new Rect(372f, h - 60f, w - 1004f, 36f);
        public static Rect GetIncomeButtonRect(float w, float h) => new Rect(w - 624f, h - 76f, 196f, 52f);

        // Top bar: brand and status, the human card, turn and phases in the middle, the bot card
        // and the menu button on the right.
        public static Rect GetBrandRect() => new Rect(24f, 8f, 176f, 40f);
        public static Rect GetPlayerStatusRect() => new Rect(24f, 52f, 192f, 40f);
        public static Rect GetHumanTeamCardRect() => new Rect(224f, 16f, 380f, 72f);
        public static Rect GetHumanTeamTitleRect() => new Rect(236f, 20f, 240f, 20f);
        public static Rect GetHumanTeamTotalRect() => new Rect(488f, 20f, 104f, 20f);
        public static Rect GetHumanPlayerChipRect(int chip) => new Rect(232f + chip * 122f, 44f, 116f, 40f);
        public static Rect GetTurnHeaderRect() => new Rect(618f, 8f, 364f, 40f);
        public static Rect GetPhaseIndicatorRect(int i) => new Rect(618f + i * 124f, 56f, 116f, 36f);
        public static Rect GetBotTeamCardRect(float w) => new Rect(w - 600f, 16f, 380f, 72f);
        public static Rect GetBotTeamTitleRect(float w) => new Rect(w - 588f, 20f, 240f, 20f);
        public static Rect GetBotTeamTotalRect(float w) => new Rect(w - 336f, 20f, 104f, 20f);
        public static Rect GetBotPlayerChipRect(float w, int chip) => new Rect(w - 592f + chip * 122f, 44f, 116f, 40f);
        public static Rect GetMenuButtonRect(float w) => new Rect(w - 124f, 28f, 100f, 48f);

        // Map toolbar above the board; the status sits at its right end.
        public static Rect GetToolbarRect(float w) => new Rect(16f, 112f, w - 432f, 48f);
        public static Rect GetZoomOutButtonRect() => new Rect(24f, 118f, 44f, 36f);
        public static Rect GetFitToMapButtonRect() => new Rect(76f, 118f, 180f, 36f);
        public static Rect GetZoomInButtonRect() => new Rect(264f, 118f, 44f, 36f);
        public static Rect GetToolbarStatusRect(float w) => new Rect(w - 1024f, 118f, 600f, 36f);

        // Inspection card, in board-local coordinates (w and h are the board's size).
        public static Rect GetInspectionCardRect(float w, float h) => new Rect(24f, 24f, 344f, 64f);
        public static Rect GetInspectionCardCloseRect(float w, float h) => new Rect(328f, 40f, 32f, 32f);
    }
}
