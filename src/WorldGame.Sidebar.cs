/*
 * Holds the match-screen GUI state for WorldGame: colours, saved-match captions, setup-screen
 * inputs, static test hooks, selection and modal state, and online connection fields. It also
 * draws the map feedback effect, dotted route lines, the match sidebar and the modal dialog frame.
 * Each frame, DrawSidebar reads model.State and updates the shared selected, target, amount and
 * modal fields through its buttons. DrawModal then reads the modal string to choose which dialog
 * body to draw. Changes to the model go through Action, and the code uses its boolean result to
 * decide whether to run follow-up UI steps such as clearing the selection or opening the handoff
 * dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BraleMex.Online;
namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        public int OnlinePlayerIndexOverride { get; set; } = -1;
        private Color sea = new Color32(15, 48, 62, 255);
        private Color panel = new Color32(21, 57, 71, 255);
        /// <summary>
        /// This field holds the same array reference as PaletteColors rather than a copy, so
        /// changing an element through either name changes it for both.
        /// </summary>
        private Color[] players = PaletteColors;
        public static readonly Color[] PaletteColors = new Color[] { new Color32(195, 59, 31, 255), new Color32(81, 94, 227, 255), new Color32(208, 194, 35, 255), new Color32(181, 123, 194, 255), new Color32(104, 170, 110, 255), new Color32(7, 215, 225, 255) };
        public string cachedSaveCaption = "Kayıtlı maç yok";
        public string cachedClassicCaption = "Kayıtlı maç yok";
        public string cachedTacticalCaption = "Kayıtlı maç yok";
        /// <summary>
        /// This reflection lookup runs once, when the type is initialised. It collects every public
        /// and non-public instance field declared on WorldGame.
        /// </summary>
        private static readonly FieldInfo[] atlasStyleFields = typeof(WorldGame).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly Color AtlasAccent = new Color32(120, 139, 255, 255);
        /// <summary>
        /// Because this is a set, adding the same GUIStyle a second time has no effect.
        /// </summary>
        private readonly HashSet<GUIStyle> atlasStyled = new HashSet<GUIStyle>();
        /// <summary>
        /// DrawModal overwrites this with the size of the full-screen atlas dialog whenever an
        /// atlas-styled modal is drawn. The initial value applies only until that first happens.
        /// </summary>
        private Vector2 atlasModalSize = new Vector2(1280f, 756f);
        public string previousModal = "";
        private int localFirstPlayer = -1;
        public GamePreferences preferences = new GamePreferences();
        private string settingsError = "";
        private string saveWarning = "";
        readonly MapTouchGesture mapTouch = new MapTouchGesture();
        // Kurulum ekranı girişleri
        private string setupPlayer1Name = "Elif";
        private string setupPlayer2Name = "Kerem";
        private int setupFirstPlayer = -1;
        // 3v3 kurulum ekranı girişleri
        private string setupH1Name = "Elif";
        private string setupH2Name = "Can";
        private string setupH3Name = "Zeynep";
        private string setupB1Name = "Bot Alfa";
        private string setupB2Name = "Bot Beta";
        private string setupB3Name = "Bot Gama";
        private int setup3v3First = -1;
        public static bool s_ForceAndroidLayoutForTest = false;
        /// <summary>
        /// Test amaçlı: güvenli alan sınırlarını geçersiz kılar.
        /// </summary>
        public static Rect? s_TacticalSafeAreaOverrideForTest = null;
        /// <summary>
        /// Test amaçlı: viewport genişliği/yüksekliğini simüle eder.
        /// </summary>
        public static Vector2? s_TacticalViewportOverrideForTest = null;
        public Vector2 startupUpdateNotesScroll = Vector2.zero;
        public static int s_DismissedUpdateBuildCode = 0;
        /// <summary>
        /// Test amaçlı: CheckForUpdatesCoroutine'inin yerine geçirilecek sahte kontrol.
        /// </summary>
        public static Func<string, bool, Action<BraleMex.UpdateCheckResult>, int, IEnumerator> s_CustomCheckForUpdatesCoroutine = null;
        public string inAppUpdateStatusText = "";
        public string inAppUpdateErrorMessage = "";
        /// <summary>
        /// selected and target are region indices, where a negative value means nothing is chosen.
        /// DrawSidebar shows the "pick a region" prompt when selected is negative, and it resets
        /// both to -1 after a successful phase change or the pick-another-source button. amount is
        /// clamped again on every sidebar draw, so it never falls below 1. modal is the string key
        /// that DrawModal dispatches on.
        /// </summary>
        private readonly HashSet<int> cardSelection = new HashSet<int>(); private int cardInspectIndex = -1; private Vector2 cardScrollPos = Vector2.zero; private int selected = -1, target = -1, amount = 1; private float zoom = 1f; private bool appFocused = true; public string modal = ""; private string message = ""; private int hovered = -1, touchInspectedRegion = -1;
        private int lastChangedRegion = -1;
        /// <summary>
        /// A plain data record of one tactical clash round. It stores both sides' unit types and
        /// roster slots, their HP before and after the round (for the single unit and for whole
        /// rosters), the damage each side dealt, any advantage flags, the dice rolls with their
        /// luck adjustments, an explanation text, and the final outcome when IsFinalRound is set.
        /// </summary>
        public class TacticalClashVisualSnapshot
        {
            public int RoundNumber;
            public BraleMex.TacticalBattle.TacticalUnitType AttackerType;
            public BraleMex.TacticalBattle.TacticalUnitType DefenderType;
            public int AttackerRosterIndex;
            public int DefenderRosterIndex;
            public int AttackerHpBefore;
            public int AttackerHpAfter;
            public int DefenderHpBefore;
            public int DefenderHpAfter;
            public int[] AttackerRosterHpBefore;
            public int[] AttackerRosterHpAfter;
            public int[] DefenderRosterHpBefore;
            public int[] DefenderRosterHpAfter;
            public int AttackerDamageDealt;
            public int DefenderDamageDealt;
            public bool AttackerHasAdvantage;
            public bool DefenderHasAdvantage;
            public int AttackerRoll;
            public int AttackerLuckAdjustment;
            public int DefenderRoll;
            public int DefenderLuckAdjustment;
            public string Explanation;
            public bool IsFinalRound;
            public BraleMex.TacticalBattle.TacticalBattleOutcome FinalOutcome;
        }
        /// <summary>
        /// Fixed main-menu rectangles, all offset by refX and refY. Most of them sit in the same
        /// 440-wide column starting at x=88. When bothExist is true, the help, settings, exit and
        /// version-check rows move 32 px lower (549 to 581, or 627 to 659) to make room for the
        /// extra link row.
        /// </summary>
        public static class MainMenuLayout
        {
            public static Rect GetOynaRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 335, 440, 88);
            public static Rect GetResumeRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 439, 440, 80);
            public static Rect GetLocalLinkRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 523, 440, 44);
            /// <summary>
            /// Help (x 88 to 302) and settings (x 314 to 528) sit side by side with a 12 px gap,
            /// and together they span the 440-wide column. For example, GetHelpRect(10, 20, true)
            /// gives (98, 601, 214, 56).
            /// </summary>
            public static Rect GetHelpRect(float refX = 0f, float refY = 0f, bool bothExist = false) => new Rect(refX + 88, refY + (bothExist ? 581 : 549), 214, 56);
            public static Rect GetSettingsRect(float refX = 0f, float refY = 0f, bool bothExist = false) => new Rect(refX + 314, refY + (bothExist ? 581 : 549), 214, 56);
            public static Rect GetExitRect(float refX = 0f, float refY = 0f, bool bothExist = false) => new Rect(refX + 88, refY + (bothExist ? 659 : 627), 120, 48);
            /// <summary>
            /// On Android the version check fills the whole 440-wide row. Elsewhere it starts at
            /// x=220 with width 308, so it ends at 528 and leaves a 12 px gap after the 120-wide
            /// exit button that shares its row.
            /// </summary>
            public static Rect GetVersionCheckRect(float refX = 0f, float refY = 0f, bool bothExist = false, bool isAndroid = false)
            {
                float y = refY + (bothExist ? 659 : 627);
                return isAndroid ? new Rect(refX + 88, y, 440, 48) : new Rect(refX + 220, y, 308, 48);
            }
            public static Rect GetNotificationRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 720, 440, 56);
            public static Rect GetBottomSloganRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 840, 600, 22);
            public static Rect GetVersionInfoRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 865, 600, 22);
            public static Rect GetChoicePanelRect(float refX = 0f, float refY = 0f) => new Rect(refX + 64, refY + 294, 488, 375);
            public static Rect GetChoiceTitleRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 315, 440, 34);
            public static Rect GetChoiceSubtitleRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 351, 440, 26);
            public static Rect GetChoiceOption1Rect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 393, 440, 94);
            public static Rect GetChoiceOption2Rect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 501, 440, 94);
            public static Rect GetChoiceBackRect(float refX = 0f, float refY = 0f) => new Rect(refX + 88, refY + 611, 440, 48);
        }
        /// <summary>
        /// A record of one attack between two regions, with its losses and capture flag, plus a
        /// timed on-map display window. The window uses Time.unscaledTime, so a timeScale change
        /// does not stretch or freeze it.
        /// </summary>
        public class AttackTrail
        {
            public int source, target, attacker, defender, lostAttack, lostDefense;
            public bool captured;
            public float timestamp, expiry;
            public float mapStartTime;
            public bool activeOnMap;
            /// <summary>
            /// Restarts the display window from the current time. For example, a call at unscaled
            /// time 10 with the default 2.5 sets expiry to 12.5.
            /// </summary>
            public void ActivateOnMap(float duration = 2.5f)
            {
                mapStartTime = Time.unscaledTime;
                expiry = Time.unscaledTime + duration;
                activeOnMap = true;
            }
            /// <summary>
            /// This is true only while activeOnMap is set and the expiry time has not yet been
            /// reached. Nothing here clears activeOnMap, so expiry alone ends the display.
            /// </summary>
            public bool IsActiveOnMap => activeOnMap && Time.unscaledTime < expiry;
        }
        private readonly int[] counterValues = new int[43];
        private readonly string[] counterLabels = new string[43];
        private string conquestBannerRegionName = "";
        private string conquestBannerAttackerName = "";
        private int conquestBannerAttacker = -1;
        public int battleSource = -1;
        public int battleTarget = -1;
        public int chosenAttackDice = 3;
        public int chosenDefenseDice = 2;
        public float timingMeterValue = 0.5f;
        /// <summary>
        /// Draws the animation for lastFeedback over the map. When source and target differ, it
        /// shows a route with moving markers. It always shows a fading pulse ring at the target and
        /// a text box with the region name, the troop count and the kind of change.
        /// </summary>
        private void DrawFeedback(Rect view, float scale, Rect area)
        {
            // Drawing only on Repaint stops the texture draws from running during layout and input
            // passes. The effect is also skipped entirely while MovementVisible is false.
            if (Event.current.type != EventType.Repaint || !MovementVisible) return;

            var f = lastFeedback;
            var r = model.Region(f.target);
            var p = new Vector2(view.x + r.cx * scale, view.y + r.cy * scale);
            if (f.source != f.target)
            {
                // unwrap SADECE yer değiştiren görsel noktalar için; kalıcı model/kural
                // koordinatı asla değişmez (bkz. MapTopology.Unwrap notu).
                var visualRoute = MapTopology.Unwrap(RoutePoints(f.Route));
                DrawRoute(f.Route, view, scale, new Color(1f, .92f, .6f, .60f), 2f);
                // At most five markers are drawn, however many troops moved. Each one trails the
                // previous by 0.07 s along the unwrapped path. The result is wrapped back into map
                // coordinates before it is scaled into view space.
                int n = Mathf.Min(5, f.count);
                for (int i = 0; i < n; i++)
                {
                    float st = i * .07f;
                    var q = MapTopology.Wrap(f.PositionOnPath(visualRoute, Time.unscaledTime - st, 12f / scale));
                    var screenPoint = view.position + q * scale;
                    GUI.color = PlayerColor(f.owner);
                    DrawMapTexture(new Rect(screenPoint.x - 7, screenPoint.y - 7, 14, 14), circle);
                }
                GUI.color = Color.white;
            }
            // The ring grows as progress t rises while its alpha fades. For example, t = 0.5 gives
            // radius 34 (a 68 px circle) at alpha 0.225, and t = 1 gives radius 48 at alpha 0.
            float t = f.Progress(Time.unscaledTime); float rr = 20f + t * 28f;
            GUI.color = new Color(1f, .93f, .55f, (1f - t) * .45f);
            DrawMapTexture(new Rect(p.x - rr, p.y - rr, rr * 2, rr * 2), circle);
            GUI.color = Color.white;
            // The 300x66 box is centred above the target, then clamped so that x stays between 8
            // and area.width minus 308, and y between 98 and area.height minus 100. The Mathf.Max
            // guards keep each range valid when the area is too small; in that case the box pins
            // to 8 and 98.
            var box = new Rect(Mathf.Clamp(p.x - 150, 8, Mathf.Max(8, area.width - 308)), Mathf.Clamp(p.y - 82, 98, Mathf.Max(98, area.height - 100)), 300, 66);
            Fill(box, new Color32(13, 43, 53, 245));
            string effect = f.kind == FeedbackKind.Conquest ? "fethedildi" : f.kind == FeedbackKind.Transfer ? "takviye aldı" : "asker aldı";
            AtlasGraphics.Label(new Rect(box.x + 10, box.y + 6, 280, 58), r.name + "\n+" + f.count + " asker · " + effect, small);
        }

        private void ClampPan(Rect r) { pan = MapNavigation.ClampPan(r, zoom, pan); }
        /// <summary>
        /// Draws a dotted line as a row of circle textures. The segment is first clipped to the
        /// board rectangle, and nothing is drawn if it lies fully outside. The original GUI.color
        /// is restored afterwards.
        /// </summary>
        private void DrawLine(Vector2 a, Vector2 b, Color color, float width)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (!MapCoordinates.ClipLine(ref a, ref b, new Rect(0, 0, board.width, board.height))) return;
            // The dot spacing is at least 6 px, or 2.8 times the width if that is larger, and
            // there is always at least one step. For example, a 100 px line at width 2 uses a step
            // of max(6, 5.6) = 6, so n = 17 and 18 dots are drawn, since the loop includes both
            // ends.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / Mathf.Max(6, width * 2.8f)));
            var old = GUI.color;
            GUI.color = color;
            for (int i = 0; i <= n; i++)
            {
                var q = Vector2.Lerp(a, b, i / (float)n);
                DrawMapTexture(new Rect(q.x - width / 2, q.y - width / 2, width, width), circle);
            }
            GUI.color = old;
        }
        /// <summary>
        /// Draws the right-hand match panel: the region counts, a phase hint, the suggestion and
        /// phase-advance buttons, and a scroll view. The scroll view shows either the tactical side
        /// panel or the controls for the selected region.
        /// </summary>
        private void DrawSidebar(Rect area)
        {
            Fill(area, panel);
            // BeginGroup makes every rectangle below relative to the panel's top-left corner. It
            // must be matched by the EndGroup at the end of the method.
            GUI.BeginGroup(area);
            var s = model.State;
            AtlasGraphics.Label(new Rect(16, 12, 340, 35), "MAÇ DURUMU", heading);
            AtlasGraphics.Label(new Rect(16, 58, 340, 35), "Kırmızı " + model.Owned(0) + "    /    Mavi " + model.Owned(1), label);
            string text = ComputerTurn ? "Bilgisayar kendi turunu oynuyor. Hamlelerini haritadan izleyebilirsin." : s.phase == Phase.Reinforce ? "Kalan asker: " + s.reserve + "\nKendi bölgelerine yerleştir." : s.phase == Phase.Attack ? "Saldırmak isteğe bağlıdır. Kaynak ve rakip hedef seç ya da takviyeye geç." : s.phase == Phase.Fortify ? (s.fortified ? "Aktarım yapıldı. Şimdi turu bitir." : "İstersen bir kez asker taşı; sonra turu bitir.") : "Dünyanın tamamı ele geçirildi!";
            AtlasGraphics.Label(new Rect(16, 108, 340, 85), text, label);
            if (Button(new Rect(16, 196, 162, 58), "Bana göster", s.winner < 0))
                Suggest();
            // The advance button is disabled once there is a winner. During reinforcement it also
            // stays disabled until the reserve is zero and no card trade is required.
            if (Button(new Rect(190, 196, 164, 58), s.phase == Phase.Reinforce ? "Saldırıya geç" : s.phase == Phase.Attack ? "Takviyeye geç" : s.phase == Phase.Fortify ? "Turu bitir" : "Maç bitti", s.winner < 0 && (s.phase != Phase.Reinforce || (s.reserve == 0 && !model.MustTrade))))
            {
                // The phase is read before calling Action, so the decision to end the turn does
                // not depend on the state after the call.
                bool end = s.phase == Phase.Fortify;
                // The follow-up runs only when Action returns true. After a turn ends, it plays
                // the turn cue, resets aiAttacks, schedules the next AI step 0.7 s later, and
                // opens the handoff dialog for a non-bot player in team mode or against a human
                // opponent.
                if (Action(() => { if (end) model.EndTurn(); else model.NextPhase(); })) { selected = target = -1; if (end) { PlayCue(GameCue.Turn); aiAttacks = 0; nextAiTime = Time.unscaledTime + .7f; if (!model.IsBot(s.player) && (model.IsTeamMode || !s.computerOpponent)) modal = "handoff"; } }
            }
            // The scroll content is 650 px tall while a region is selected and 120 px otherwise.
            scroll = GUI.BeginScrollView(new Rect(8, 270, 354, area.height - 278), scroll, new Rect(0, 0, 330, selected > 0 ? 650 : 120));
            if (s.isTacticalBirlikMatch)
            {
                DrawTacticalMapSidePanel(s, selected, target, area);
            }
            else if (selected < 0)
            { AtlasGraphics.Label(new Rect(10, 10, 310, 100), "Haritadan kendi rengindeki bir bölgeyi seç.", label); }
            else
            {
                var r = model.Region(selected); AtlasGraphics.Label(new Rect(10, 8, 310, 75), r.name, heading); AtlasGraphics.Label(new Rect(10, 88, 310, 60), Player(s.owners[selected]) + " · " + s.troops[selected] + " asker", label);
                // When reinforcing, the limit is the smaller of the reserve and the region's
                // remaining room under MaximumArmy. In other phases, one soldier must stay behind.
                // For example, a reserve of 3 with the region 2 below the cap gives a limit of 2.
                int max = s.phase == Phase.Reinforce ? Math.Min(s.reserve, WorldModel.MaximumArmy - s.troops[selected]) : Math.Max(0, s.troops[selected] - 1);
                // When fortifying, the limit is also capped by the room left in the target region.
                if (s.phase == Phase.Fortify && target > 0) max = Math.Min(max, WorldModel.MaximumArmy - s.troops[target]);
                // amount stays at least 1 even when the limit is 0. In that case the error string
                // below disables the action button.
                amount = Mathf.Clamp(amount, 1, Math.Max(1, max));
                if (target > 0) AtlasGraphics.Label(new Rect(10, 143, 310, 70), "Hedef: " + model.Region(target).name + " · " + s.troops[target], label);
                if (s.phase != Phase.Attack) DrawAmountControls(s, max);
                else if (Button(new Rect(10, 235, 310, 58), "Saldırı bilgisi", model.AttackError(selected, target) == null))
                    modal = "forecast";
                // The error text comes from the first rule that fails: the match is over, the
                // region is not your own, the reserve is empty, or the region is full. In the
                // attack and fortify phases it comes from the model instead. A null result enables
                // the action button.
                string err = s.winner >= 0 ? "Maç sona erdi." : s.phase == Phase.Reinforce ? (s.owners[selected] != s.player ? "Kendi bölgeni seç." : s.reserve == 0 ? "Yerleştirme tamamlandı." : s.troops[selected] >= WorldModel.MaximumArmy ? "Bu bölge daha fazla asker alamıyor." : null) : s.phase == Phase.Attack ? model.AttackError(selected, target) : model.FortifyError(selected, target);
                // Placing and transferring troops go through Action, and the feedback animation is
                // shown only if that call succeeds. Attacks go straight to StartBattle.
                if (Button(new Rect(10, 328, 310, 58), s.phase == Phase.Reinforce ? "Asker yerleştir" : s.phase == Phase.Attack ? "Saldır · Zar at" : "Asker aktar", err == null)) { if (s.phase == Phase.Reinforce) { if (Action(() => model.Place(selected, amount))) ShowFeedback(selected, selected, amount, s.player, s.player, FeedbackKind.Reinforcement, false); } else if (s.phase == Phase.Attack) StartBattle(selected, target); else if (Action(() => model.Fortify(selected, target, amount))) ShowFeedback(selected, target, amount, s.player, s.player, FeedbackKind.Transfer, false); }
                AtlasGraphics.Label(new Rect(10, 397, 310, 70), err ?? "", small);
                if (Button(new Rect(10, 473, 310, 50), "Başka kaynak seç", true)) selected = target = -1;
                AtlasGraphics.Label(new Rect(10, 540, 310, 95), "Açık halkalar: seçili kaynak ve hedef. Yakınlaştırmak için + / − veya fare tekerleği.", small);
            }
            GUI.EndScrollView();
            GUI.EndGroup();
        }
        /// <summary>
        /// Dims the whole screen, draws the dialog frame and (for non-atlas, non-battle dialogs) a
        /// title and divider, then dispatches on the modal key to the matching draw method. Keys
        /// that match no branch leave only the frame, and the close button unless excluded below.
        /// </summary>
        private void DrawModal(Rect r, float w, float h)
        {
            bool battleOceanModal = modal == "battle";
            // Atlas-styled dialogs are used only when the atlas graphics are available. They fill
            // the screen minus a 16 px margin. The battle dialog otherwise uses the ocean layout,
            // and every other dialog uses the rectangle passed in.
            bool atlasModal = AtlasGraphics.Available && (battleOceanModal || modal == "cards" || modal == "atlasTeams" || modal == "advance" || modal == "victory" || modal == "overview");
            Rect scaled = atlasModal ? new Rect(16f, 16f, w - 32f, h - 32f) : (battleOceanModal ? BattleLayout.GetOceanModalRect(w, h) : r);
            if (atlasModal) atlasModalSize = scaled.size;
            Fill(new Rect(0, 0, w, h), new Color(.02f, .08f, .12f, .82f)); if (battleOceanModal) { Fill(scaled, BattleLayout.OceanBg); DrawRectOutline(scaled, BattleLayout.OceanBorder, 1.5f); } else if (v1Panel != null) GUI.Box(scaled, GUIContent.none, v1Panel); else Fill(scaled, panel);
            GUI.BeginGroup(scaled);
            if (!battleOceanModal && !atlasModal)
            {
                string dialogTitle = DialogTitle();
                // When v1Heading exists, a new style is built from it so that the font size and
                // alignment changes apply only to this title.
                GUIStyle titleStyle = v1Heading == null ? title : new GUIStyle(v1Heading) { fontSize = 26, alignment = TextAnchor.MiddleLeft };
                titleStyle.normal.textColor = modal == "advance" ? BattleLayout.GoldText : V1Theme.TextPrimary;
                AtlasGraphics.Label(BattleLayout.GetTitleRect(), dialogTitle, titleStyle);
                Fill(new Rect(28, BattleLayout.GetDividerLineY(), 744, 1.5f), 
                     new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f));
            }
            if (modal == "pause") DrawPauseMenu();
            else if (modal == "exitWarning") DrawExitWarning();
            else if (modal == "localSetup") DrawLocalSetup();
            else if (modal == "advance") DrawCaptureAdvance();
            else if (modal == "saveBusy") DrawSaveBusy();
            else if (modal == "overview") { if (AtlasGraphics.Available) DrawAtlasOverview(false); else DrawOverview(false); }
            else if (modal == "route") DrawTransferRoute();
            else if (modal == "settings") DrawSettings();
            else if (modal == "updateCheck") DrawUpdateCheckModal();
            else if (modal == "startupUpdateDialog") DrawStartupUpdateModal();
            else if (modal == "notificationPermissionInfo") DrawNotificationPermissionInfoModal();
            else if (modal == "notificationDeniedHelp") DrawNotificationDeniedHelpModal();
            else if (modal == "saveError") AtlasGraphics.Label(new Rect(28, 115, 744, 330), "Ana kayıt ve yedek okunamadı. Mevcut dosyalarına dokunulmadı.\n\nYeni maç başlatırsan okunamayan kayıtların bir kopyası saklanır; yeni maç kaydedilir.", v1Body ?? label);
            else if (modal == "forecast") DrawForecast();
            else if (modal == "income") DrawIncome();
            else if (modal == "cards") { if (AtlasGraphics.Available) DrawAtlasCards(); else DrawCards(); }
            else if (modal == "atlasTeams") DrawAtlasTeams();
            else if (modal == "new" || modal == "welcome") DrawNewMatch();
            else if (modal == "help") DrawHelp();
            else if (modal == "aiError") AtlasGraphics.Label(new Rect(28, 150, 730, 260), "Bilgisayar hamlesinde hata oluştu. Geçmişteki son hamle ve kayıt korundu. Yeni maç açabilir veya bu ekranı kapatıp yeniden deneyebilirsin.", v1Body ?? label);
            else if (modal == "handoff") AtlasGraphics.Label(new Rect(28, 150, 730, 250), (model.IsTeamMode ? model.PlayerName(model.State.player) + " (" + model.TeamName(model.Team(model.State.player)) + ")": Player(model.State.player)) + " oyuncu\n\nCihazı bu oyuncuya ver.\n\n" + (model.State.phase == Phase.Reinforce ? "Kalan yerleştirme hakkı: " + model.State.reserve + " asker." : "Devam edilen aşama: " + PhaseText() + "."), v1Heading ?? heading);
            else if (modal == "victory") { if (AtlasGraphics.Available) DrawAtlasOverview(true); else DrawOverview(true); }
            else if (modal == "history") DrawHistory();
            else if (modal == "battle") DrawBattle();
            
            // The shared close button is left out for atlas dialogs and for the listed keys. It is
            // disabled on the new-match dialog while a save is still unresolved.
            if (!atlasModal && modal != "pause" && modal != "battle" && modal != "advance" && modal != "updateCheck" && modal != "startupUpdateDialog" && modal != "notificationPermissionInfo" && modal != "notificationDeniedHelp" && Button(new Rect(28, 565, 744, 58), CloseButtonText(), !unresolvedSave || modal != "new")) CloseModal();
            // After the group is closed, any mouse event still pending is marked as used, so later
            // GUI code in this frame does not act on it.
            GUI.EndGroup(); if (Event.current.isMouse) Event.current.Use();
        }
        // Online Bağlantı Alt Ekranı Durumu
        private OnlineConnectSubState onlineSubState = OnlineConnectSubState.CreateRoom;
        private string inlineFormError = "";
        public string lastProcessedBattleId = "";
        private string onlinePlayerName = "Elif";
        private string onlineRoomCodeInput = "";
        private string onlineHostIp = "127.0.0.1";
        private ushort onlineHostPort = 7777;
        private string onlineConnectingMessage = "";
        private string onlineErrorMessage = "";
        public string lastOnlineActionText = "";
        /// <summary>
        /// Both revision fields start at -1 before any command revision has been recorded.
        /// </summary>
        public int lastInFlightExpectedRevision = -1;
        public int pendingCommandExpectedRevision = -1;
        public int lastObservedTurnPlayer = -1;
        public string reconnectErrorMessage = "";
        public string onlineDisconnectReason = "";
        /// <summary>
        /// DateTime.MinValue is the starting value for lastOnlinePauseUtc, earlier than any real
        /// timestamp.
        /// </summary>
        private DateTime lastOnlinePauseUtc = DateTime.MinValue;

        /// <summary>
        /// This starts at -1, before any tactical round has been recorded.
        /// </summary>
        private int tacticalLastExecutedRound = -1;
    }
}
