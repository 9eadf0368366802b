/*
 * Maps each element of the online connection form, waiting room and modals to a screen rectangle
 * by adding a fixed design-frame offset to the caller's reference origin. Every getter is a pure
 * function of refX and refY, plus a row index for the repeated rows, and all of them go through
 * At, so nothing is stored between calls. Moving the origin moves the whole screen at once,
 * provided the caller passes the same origin to every getter it uses while drawing one frame.
 */
using UnityEngine;

namespace BraleMex.Online
{
    /// <summary>
    /// Rectangles of the online screens in the 1600x900 design frame whose origin is (refX, refY).
    /// Connection form: the form panel on the left, the explanation panel on the right. Waiting
    /// room: the code panel across the top, the two team panels below it. The strip x 850-1310,
    /// y 77-125 is left free for the host mode toggle and the client badge.
    /// </summary>
    public static class OdaLayout
    {
        /// <summary>
        /// Only the position is shifted by the origin; width and height pass through unchanged, so
        /// no scaling happens here. Example: refX 20, refY 10 with (110, 40, 600, 28) gives
        /// Rect(130, 50, 600, 28).
        /// </summary>
        private static Rect At(float refX, float refY, float x, float y, float w, float h)
        {
            return new Rect(refX + x, refY + y, w, h);
        }

        // Connection form
        public static Rect GetBrandHeaderRect(float refX, float refY) { return At(refX, refY, 110, 40, 600, 28); }
        /// <summary>
        /// The title spans y 70 to 134, directly under the brand header at 40 to 68, and the
        /// subtitle starts two units below it at 136.
        /// </summary>
        public static Rect GetTitleRect(float refX, float refY) { return At(refX, refY, 110, 70, 900, 64); }
        public static Rect GetSubtitleRect(float refX, float refY) { return At(refX, refY, 110, 136, 900, 30); }
        public static Rect GetBackButtonRect(float refX, float refY) { return At(refX, refY, 1330, 44, 160, 44); }
        /// <summary>
        /// The form panel runs from x 110 to 790 and y 190 to 790; every form row below is inset 40
        /// units to x 150 and is 600 wide, ending at 750.
        /// </summary>
        public static Rect GetFormPanelRect(float refX, float refY) { return At(refX, refY, 110, 190, 680, 600); }
        public static Rect GetPlayerNameLabelRect(float refX, float refY) { return At(refX, refY, 150, 220, 600, 24); }
        public static Rect GetPlayerNameInputRect(float refX, float refY) { return At(refX, refY, 150, 248, 600, 56); }
        /// <summary>
        /// The two tabs are 292 wide each: create runs 150 to 442 and join starts at 458, leaving a
        /// 16-unit gap, so join ends at 750 in line with the 600-wide rows.
        /// </summary>
        public static Rect GetTabCreateRect(float refX, float refY) { return At(refX, refY, 150, 326, 292, 52); }
        public static Rect GetTabJoinRect(float refX, float refY) { return At(refX, refY, 458, 326, 292, 52); }
        /// <summary>
        /// The create-tab info box and the join-code label share the top edge y 400, so drawing
        /// both in the same frame would overlap them.
        /// </summary>
        public static Rect GetCreateTabInfoBoxRect(float refX, float refY) { return At(refX, refY, 150, 400, 600, 70); }
        public static Rect GetJoinCodeLabelRect(float refX, float refY) { return At(refX, refY, 150, 400, 600, 24); }
        /// <summary>
        /// The code input runs 150 to 610 and the paste button 622 to 750, a 12-unit gap, both 60
        /// tall.
        /// </summary>
        public static Rect GetJoinCodeInputRect(float refX, float refY) { return At(refX, refY, 150, 428, 460, 60); }
        public static Rect GetJoinPasteButtonRect(float refX, float refY) { return At(refX, refY, 622, 428, 128, 60); }
        public static Rect GetJoinTipRect(float refX, float refY) { return At(refX, refY, 150, 496, 600, 26); }
        /// <summary>
        /// From here down the form rows stack at fixed y values: main action 560 to 632, footer
        /// 644, error 678 to 728, advanced link 736 to 776, all inside the panel bottom at 790.
        /// </summary>
        public static Rect GetFormMainActionRect(float refX, float refY) { return At(refX, refY, 150, 560, 600, 72); }
        public static Rect GetFormFooterNoteRect(float refX, float refY) { return At(refX, refY, 150, 644, 600, 26); }
        public static Rect GetFormErrorRect(float refX, float refY) { return At(refX, refY, 150, 678, 600, 50); }
        public static Rect GetAdvancedLinkRect(float refX, float refY) { return At(refX, refY, 150, 736, 600, 40); }
        public static Rect GetExplanationPanelRect(float refX, float refY) { return At(refX, refY, 850, 190, 640, 600); }
        public static Rect GetExplanationTitleRect(float refX, float refY) { return At(refX, refY, 890, 222, 560, 36); }
        /// <summary>
        /// Steps are 140 units apart: index 0 puts the circle at y 300, index 2 at y 580. The title
        /// and description of the same index sit beside it at 298 and 332 plus the same step.
        /// </summary>
        public static Rect GetExplanationStepCircleRect(float refX, float refY, int index) { return At(refX, refY, 890, 300 + index * 140, 56, 56); }
        public static Rect GetExplanationStepTitleRect(float refX, float refY, int index) { return At(refX, refY, 966, 298 + index * 140, 484, 30); }
        public static Rect GetExplanationStepDescRect(float refX, float refY, int index) { return At(refX, refY, 966, 332 + index * 140, 484, 50); }
        /// <summary>
        /// 400 wide from x 600, so it is centred on the 1600 frame at 800; y 860 to 888 stays
        /// inside the 900 height.
        /// </summary>
        public static Rect GetBottomSloganRect(float refX, float refY) { return At(refX, refY, 600, 860, 400, 28); }

        // Waiting room
        public static Rect GetLobbyBrandHeaderRect(float refX, float refY) { return At(refX, refY, 110, 40, 600, 28); }
        public static Rect GetLobbyTitleRect(float refX, float refY) { return At(refX, refY, 110, 70, 700, 64); }
        /// <summary>
        /// Spans x 1330 to 1490 and y 77 to 125, the same vertical band as the reserved strip next
        /// to it.
        /// </summary>
        public static Rect GetLobbyLeaveButtonRect(float refX, float refY) { return At(refX, refY, 1330, 77, 160, 48); }
        /// <summary>
        /// The code panel spans both team panels below it: 110 to 1490 wide, the same outer edges
        /// as the human panel's left and the bot panel's right.
        /// </summary>
        public static Rect GetLobbyCodePanelRect(float refX, float refY) { return At(refX, refY, 110, 150, 1380, 130); }
        public static Rect GetLobbyCodeLabelRect(float refX, float refY) { return At(refX, refY, 140, 166, 300, 24); }
        public static Rect GetLobbyCodeTextRect(float refX, float refY) { return At(refX, refY, 140, 192, 420, 64); }
        public static Rect GetLobbyCodeDescRect(float refX, float refY) { return At(refX, refY, 580, 176, 660, 30); }
        public static Rect GetLobbyCodeSublineRect(float refX, float refY) { return At(refX, refY, 580, 212, 660, 50); }
        public static Rect GetLobbyCopyButtonRect(float refX, float refY) { return At(refX, refY, 1270, 190, 190, 56); }
        /// <summary>
        /// The human and bot panels are 680 wide each, at 110 to 790 and 810 to 1490, with a
        /// 20-unit gap between them.
        /// </summary>
        public static Rect GetLobbyHumanPanelRect(float refX, float refY) { return At(refX, refY, 110, 300, 680, 380); }
        public static Rect GetLobbyHumanHeaderRect(float refX, float refY) { return At(refX, refY, 130, 316, 420, 32); }
        public static Rect GetLobbyHumanCountRect(float refX, float refY) { return At(refX, refY, 560, 316, 210, 32); }
        /// <summary>
        /// Rows are 80 tall on a 100-unit step: index 0 is y 360 to 440, index 2 is 560 to 640,
        /// inside a panel that ends at 680. The bot rows use the same step.
        /// </summary>
        public static Rect GetLobbyHumanRowRect(float refX, float refY, int index) { return At(refX, refY, 130, 360 + index * 100, 640, 80); }
        public static Rect GetLobbyBotPanelRect(float refX, float refY) { return At(refX, refY, 810, 300, 680, 380); }
        public static Rect GetLobbyBotHeaderRect(float refX, float refY) { return At(refX, refY, 830, 316, 640, 32); }
        public static Rect GetLobbyBotRowRect(float refX, float refY, int index) { return At(refX, refY, 830, 360 + index * 100, 640, 80); }
        public static Rect GetLobbyStatusTextRect(float refX, float refY) { return At(refX, refY, 110, 694, 1380, 30); }
        /// <summary>
        /// 480 wide from x 560, centred on the frame at 800.
        /// </summary>
        public static Rect GetLobbyMainActionRect(float refX, float refY) { return At(refX, refY, 560, 730, 480, 64); }
        public static Rect GetLobbyHelperLine1Rect(float refX, float refY) { return At(refX, refY, 110, 802, 1380, 24); }
        public static Rect GetLobbyHelperLine2Rect(float refX, float refY) { return At(refX, refY, 110, 828, 1380, 24); }

        // Modals
        public static Rect GetConnectingModalRect(float refX, float refY) { return At(refX, refY, 550, 330, 500, 240); }
        /// <summary>
        /// 180 wide from 710, so centred at 800 as well, and it ends at y 542 inside the modal
        /// bottom at 570.
        /// </summary>
        public static Rect GetConnectingCancelButtonRect(float refX, float refY) { return At(refX, refY, 710, 490, 180, 52); }
        public static Rect GetLeaveConfirmModalRect(float refX, float refY) { return At(refX, refY, 550, 320, 500, 240); }
        /// <summary>
        /// The two confirm buttons sit at 590 to 780 and 820 to 1010, inside the modal's 550 to
        /// 1050 and 40 units in from each side.
        /// </summary>
        public static Rect GetLeaveConfirmAyrilButtonRect(float refX, float refY) { return At(refX, refY, 590, 480, 190, 52); }
        public static Rect GetLeaveConfirmVazgecButtonRect(float refX, float refY) { return At(refX, refY, 820, 480, 190, 52); }
        /// <summary>
        /// Taller than the other two modals, 360 instead of 240, running from y 250 to 610.
        /// </summary>
        public static Rect GetAdvancedModalRect(float refX, float refY) { return At(refX, refY, 550, 250, 500, 360); }
    }
}
