using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The battle dialogs: the 1280x756 ocean battle dialog (content x 32..1248, action row at
    /// y 626), the 800x650 classic dialogs (title, dice row, capture advance; content x 28..772),
    /// the conquest banner on the board and the capture-advance cards in the sidebar.
    /// </summary>
    public static class BattleLayout
    {
        public static readonly Color OceanBg = C(7, 30, 40), OceanBorder = C(140, 121, 83), OceanBoxBg = C(11, 41, 51), OceanBoxBorder = C(65, 92, 97);
        public static readonly Color GoldText = C(232, 196, 118), NeedleColor = C(245, 238, 219), DieBorder = C(24, 20, 16);
        public static readonly Color BannerBg = C(10, 34, 44), BannerBorder = C(214, 178, 108), AttackerCardBg = C(44, 30, 24), TroopBoxBg = C(13, 43, 53), TroopBoxBorder = C(65, 92, 97);
        public static readonly Color32 AttackerDieBg = new Color32(236, 226, 204, 255), DefenderDieBg = new Color32(196, 214, 220, 255);
        public static readonly Color32 OceanWarmCardBg = new Color32(46, 32, 26, 255), OceanCoolCardBg = new Color32(14, 40, 54, 255);
        public static readonly Color32 AttackerCardBorder = new Color32(230, 140, 70, 255), DefenderCardBorder = new Color32(52, 152, 219, 255);
        public static readonly Color32 SkillBonusGold = new Color32(255, 204, 77, 255);

        static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);

        // Ocean battle dialog, centred; the rects below are dialog-local, attacker left and
        // defender right.
        public static Rect GetOceanModalRect(float w, float h) => new Rect((w - 1280f) / 2f, (h - 756f) / 2f, 1280f, 756f);
        public static Rect GetOceanTitleRect() => new Rect(640f, 20f, 608f, 48f);
        public static Rect GetOceanRouteRect() => new Rect(32f, 68f, 1216f, 28f);
        public static Rect GetOceanAttackerCardRect() => new Rect(32f, 104f, 600f, 100f);
        public static Rect GetOceanDefenderCardRect() => new Rect(648f, 104f, 600f, 100f);
        public static Rect GetOceanAttackerDiceRect() => new Rect(32f, 212f, 600f, 140f);
        public static Rect GetOceanDefenderDiceRect() => new Rect(648f, 212f, 600f, 140f);
        public static Rect GetOceanAttackerSkillRect() => new Rect(32f, 360f, 600f, 76f);
        public static Rect GetOceanDefenderSkillRect() => new Rect(648f, 360f, 600f, 76f);
        public static Rect GetOceanSummaryRect() => new Rect(32f, 446f, 1216f, 170f);
        public static Rect GetOceanSingleActionRect() => new Rect(32f, 626f, 1216f, 64f);
        public static Rect GetOceanLeftActionRect() => new Rect(32f, 626f, 600f, 64f);
        public static Rect GetOceanRightActionRect() => new Rect(648f, 626f, 600f, 64f);
        public static Rect GetOceanFooterRect() => new Rect(32f, 700f, 1216f, 40f);

        // Classic 800x650 dialogs: title and divider, and the example dice row.
        public static Rect GetTitleRect() => new Rect(28f, 28f, 744f, 48f);
        public static float GetDividerLineY() => 88f;
        public static Rect GetAttackerDieRect(int i) => new Rect(32f + i * 76f, 192f, 64f, 64f);
        public static Rect GetDefenderDieRect(int i) => new Rect(439f + i * 76f, 192f, 64f, 64f);

        /// <summary>
        /// Centred near the top of the board, in the same coordinates as board.
        /// </summary>
        public static Rect GetConquestBannerRect(Rect board)
        {
            float width = Mathf.Min(620f, board.width - 64f);
            return new Rect(board.center.x - width / 2f, board.y + 28f, width, 128f);
        }

        // Capture-advance dialog, below the title: route, the two region cards, the amount row,
        // slider, preview and buttons.
        public static Rect GetAdvanceRouteRect() => new Rect(28f, 96f, 744f, 32f);
        public static Rect GetAdvanceSourceCardRect() => new Rect(28f, 136f, 364f, 84f);
        public static Rect GetAdvanceSourceLabelRect() => new Rect(44f, 144f, 332f, 22f);
        public static Rect GetAdvanceSourceTroopsRect() => new Rect(44f, 170f, 332f, 40f);
        public static Rect GetAdvanceTargetCardRect() => new Rect(408f, 136f, 364f, 84f);
        public static Rect GetAdvanceTargetLabelRect() => new Rect(424f, 144f, 332f, 22f);
        public static Rect GetAdvanceTargetTroopsRect() => new Rect(424f, 170f, 332f, 40f);
        public static Rect GetAdvanceInfoRect() => new Rect(28f, 228f, 744f, 28f);
        public static Rect GetAdvanceMinusRect() => new Rect(28f, 264f, 56f, 48f);
        public static Rect GetAdvanceAmountBoxRect() => new Rect(92f, 264f, 200f, 48f);
        public static Rect GetAdvancePlusRect() => new Rect(300f, 264f, 56f, 48f);
        public static Rect GetAdvanceAllRect() => new Rect(372f, 264f, 196f, 48f);
        public static Rect GetAdvanceResetRect() => new Rect(576f, 264f, 196f, 48f);
        public static Rect GetAdvanceSliderRect() => new Rect(28f, 324f, 744f, 24f);
        public static Rect GetAdvancePreviewBoxRect() => new Rect(28f, 356f, 744f, 100f);
        public static Rect GetAdvancePreviewHeaderRect() => new Rect(44f, 364f, 712f, 22f);
        public static Rect GetAdvancePreviewSourceRect() => new Rect(44f, 390f, 712f, 28f);
        public static Rect GetAdvancePreviewTargetRect() => new Rect(44f, 420f, 712f, 28f);
        public static Rect GetAdvancePrimaryButtonRect() => new Rect(28f, 468f, 744f, 56f);
        public static Rect GetAdvanceSecondaryButtonRect() => new Rect(28f, 530f, 744f, 40f);
        public static Rect GetAdvanceFooterNoteRect() => new Rect(28f, 580f, 744f, 40f);

        // In the sidebar the two cards take the places of the source and target cards.
        public static Rect GetAdvanceSidebarSourceCardRect(float w) => GameplayLayout.GetSidebarSourceCardRect(w);
        public static Rect GetAdvanceSidebarTargetCardRect(float w) => GameplayLayout.GetSidebarTargetCardRect(w);
    }
}
