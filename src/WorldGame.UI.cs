/*
 * Draws the in-match immediate-mode GUI for the partial WorldGame class. The top bar holds the
 * brand, the local player line, two side cards of player chips, the turn header, a phase row and a
 * menu button. The map toolbar has zoom controls and one status line chosen by priority, and two
 * sidebar helpers paint region and dice boxes. The top bar and toolbar read model.State and the
 * online connection flags afresh each time they run, so no match data is cached between GUI
 * events. GameplayLayout supplies the geometry, while Fill, DrawRectOutline and
 * AtlasGraphics.Label do the painting; chip clicks and buttons change notices, zoom, pan or the
 * modal during the same pass that draws them.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame
    {
        // ================================================================
        // V1 PREMIUM UI TOP BAR CORE RENDERER
        // ================================================================
        private void DrawV1TopBar(float w)
        {
            // The bar spans the given screen width w; the dark fill is painted first so the
            // separator, cards and labels drawn below land on top of it.
            Rect tb = GameplayLayout.GetTopBarRect(w);
            Fill(tb, GameplayLayout.PanelDark);

            // Brass edge separator bevel
            Fill(new Rect(0f, 102.5f, w, 1.5f), new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.40f));

            // s is read once and used for winner, turn, phase, current player and region owners
            // throughout; a negative s.winner means the match is still running, and every active
            // highlight below is gated on that.
            MatchState s = model.State;

            // 1. Brand Logo (DÜNYA)
            Rect brandRect = GameplayLayout.GetBrandRect();
            // The style is copied from v1Title so the size, weight and gold colour set here leave
            // the shared base style untouched; every label in this file follows the same
            // copy-then-adjust pattern.
            GUIStyle ts = new GUIStyle(v1Title) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            ts.normal.textColor = GameplayLayout.MetalGold;
            AtlasGraphics.Label(brandRect, "DÜNYA", ts);

            // 2. Player Header Status Rect
            Rect playerRect = GameplayLayout.GetPlayerStatusRect();
            string myName;
            string myTag;
            if (isOnlineMatch)
            {
                // Online, the name comes from the network manager, falling back to "Sen" when the
                // manager is absent or has no name yet.
                myName = OnlineManager.Instance != null && !string.IsNullOrEmpty(OnlineManager.Instance.MyPlayerName)
                    ? OnlineManager.Instance.MyPlayerName
                    : "Sen";
                // The tag is chosen by priority: the locally tracked disconnect or reconnect flags
                // are checked alongside the manager's own status, so either source triggers the
                // warning; "Bağlı" needs a live manager reporting IsConnected, and anything else,
                // including a null manager with neither flag set, falls through to "Bağlanıyor…".
                if (isOnlineDisconnected || (OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus == OnlineConnectionStatus.Disconnected))
                    myTag = " · Bağlantı kesildi";
                else if (isReconnecting || (OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus == OnlineConnectionStatus.Reconnecting))
                    myTag = " · Bağlanılıyor…";
                else if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected)
                    myTag = " · Bağlı";
                else
                    myTag = " · Bağlanıyor…";
            }
            else
            {
                // Offline, the line names whichever player the screen is viewed as; only a
                // non-team match against the computer gets "Bilgisayara karşı", while team matches
                // and plain local matches both read "Aynı cihazda".
                int localPerspective = ActivePerspectivePlayer;
                myName = model.PlayerName(localPerspective);
                if (model.IsTeamMode) myTag = " · Aynı cihazda";
                else if (s.computerOpponent) myTag = " · Bilgisayara karşı";
                else myTag = " · Aynı cihazda";
            }

            GUIStyle pSt = new GUIStyle(v1Body) { fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            pSt.normal.textColor = GameplayLayout.TextSecondary;
            // Example: an online player who is connected sees "Sen: <name> · Bağlı".
            AtlasGraphics.Label(playerRect, "Sen: " + myName + myTag, pSt);

            // 3. Human Player Card (Left)
            Rect humanCard = GameplayLayout.GetHumanTeamCardRect();
            // On scaled-down screens the card is stretched so its chip area still meets a minimum
            // physical touch size: 42 points of header plus the touch value plus 6 of padding,
            // never below 72. If the touch helper returns 44, the height becomes max(72, 92) = 92.
            if (GameplayLayout.CurrentScale < 1f)
            {
                float minPhysTouch = GameplayLayout.EnsureMinPhysicalTouch(44f, GameplayLayout.CurrentScale, 44f);
                humanCard.height = Mathf.Max(72f, 42f + minPhysTouch + 6f);
            }

            // The left card lights up when the current player belongs to team 0 in team mode, or
            // is player 0 otherwise, and only while nobody has won.
            bool humanActive = s.winner < 0 && (model.IsTeamMode ? model.Team(s.player) == 0 : s.player == 0);
            Fill(humanCard, new Color32(10, 32, 42, 245));
            // A 3-point orange strip across the top marks the left side; the right card puts a
            // blue strip in the same place.
            Fill(new Rect(humanCard.x, humanCard.y, humanCard.width, 3f), new Color32(230, 140, 70, 255));
            DrawRectOutline(humanCard, humanActive ? V1Theme.ActiveGold : new Color32(24, 68, 82, 220), humanActive ? 2f : 1f);

            // Title rule: team mode shows team 0's name, a two-player match shows player 0's name,
            // and any other non-team match falls back to the fixed "TAKIM A".
            string humanTitle = model.IsTeamMode ? model.TeamName(0).ToUpperInvariant() : (model.PlayerCount == 2 ? model.PlayerName(0).ToUpperInvariant() : "TAKIM A");
            Rect humanTitleRect = GameplayLayout.GetHumanTeamTitleRect();
            int humanTitleFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle hTitleSt = new GUIStyle(v1Heading) { fontSize = humanTitleFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            hTitleSt.normal.textColor = GameplayLayout.MetalGold;
            AtlasGraphics.Label(humanTitleRect, humanTitle, hTitleSt);

            Rect humanTotalRect = GameplayLayout.GetHumanTeamTotalRect();
            // Counts every map region whose owner maps to team 0, looking the owner up in s.owners
            // by region id; the result is shown against a fixed total of 42.
            int humanOwned = model.Map.regions.Count(r => model.Team(s.owners[r.id]) == 0);
            int humanTotalFontSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 12f);
            GUIStyle hTotalSt = new GUIStyle(v1Body) { fontSize = humanTotalFontSize, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight, wordWrap = false };
            hTotalSt.normal.textColor = GameplayLayout.TextSecondary;
            AtlasGraphics.Label(humanTotalRect, humanOwned + " / 42", hTotalSt);

            // In team mode this card lists every player on team 0. Without teams it lists only
            // player 0.
            int[] humanPlayers = model.IsTeamMode
                ? Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == 0).ToArray()
                : new int[] { 0 };

            // At most three chips are drawn per card: players past the third get no chip, and
            // slots without a player stay empty.
            for (int chip = 0; chip < 3; chip++)
            {
                if (chip < humanPlayers.Length)
                {
                    int p = humanPlayers[chip];
                    Rect chipRect = GameplayLayout.GetHumanPlayerChipRect(chip);
                    // pTurn marks the player to move; pElim treats a player as out when the model
                    // flags them eliminated or when they own zero regions, so a player stripped of
                    // territory shows as out at once.
                    bool pTurn = s.player == p && s.winner < 0;
                    bool pElim = model.IsEliminated(p) || model.Owned(p) == 0;

                    int localPerspective = ActivePerspectivePlayer;
                    // Online, local means the seat index reported by the network manager, and is
                    // false when there is no manager; offline it means the current perspective
                    // player.
                    bool isLocalPlayer = isOnlineMatch
                        ? (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex == p)
                        : (p == localPerspective);

                    Color chipColor = PlayerColor(p);
                    Color chipBg = pTurn ? new Color32(18, 54, 68, 255) : new Color32(8, 26, 34, 230);

                    // Soft background fill
                    Fill(chipRect, chipBg);
                    // The chip of the player to move gets a 2.5-point gold outline; the others get
                    // a 1-point outline in their own colour at 45% alpha.
                    DrawRectOutline(chipRect, pTurn ? V1Theme.ActiveGold : new Color(chipColor.r, chipColor.g, chipColor.b, 0.45f), pTurn ? 2.5f : 1f);

                    // Clean, vertically centered color square
                    float squareY = chipRect.y + (chipRect.height - 18f) * 0.5f;

                    // The 18×18 colour square sits 5 points in and is centred vertically, so for a
                    // 40-point chip squareY is y + 11; text starts at x + 27, just past the
                    // square's right edge at x + 23.
                    Rect colorSq = new Rect(chipRect.x + 5f, squareY, 18f, 18f);
                    Fill(colorSq, chipColor);
                    DrawRectOutline(colorSq, pTurn ? Color.white : new Color(0f, 0f, 0f, 0.50f), 1f);

                    string pLabelName = model.PlayerName(p);
                    // The name line is "P" plus the one-based index, and a live local player also
                    // gets "Sen ·" inserted: player index 1 viewed locally becomes "P2 Sen ·
                    // <name>". Eliminated players never get the marker.
                    string pName = pElim
                        ? ("P" + (p + 1) + " " + pLabelName)
                        : (isLocalPlayer ? ("P" + (p + 1) + " Sen · " + pLabelName) : ("P" + (p + 1) + " " + pLabelName));
                    int chipNameFontSize = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 13f);
                    // Ellipsis clipping keeps long names inside availableWidth; the name is bold
                    // for the player to move or for the local player.
                    GUIStyle pnSt = new GUIStyle(v1Small) { fontSize = chipNameFontSize, fontStyle = (pTurn || isLocalPlayer) ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Ellipsis };
                    // Colour priority: gold for the player to move, faded white for an eliminated
                    // player, otherwise primary text.
                    pnSt.normal.textColor = pTurn ? V1Theme.ActiveGold : pElim ? new Color(1f, 1f, 1f, 0.40f) : GameplayLayout.TextPrimary;

                    int chipStatFontSize = GameplayLayout.EnsureMinPhysicalFontSize(11, GameplayLayout.CurrentScale, 12f);
                    GUIStyle cardInfoSt = new GUIStyle(v1Small) { fontSize = chipStatFontSize, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
                    cardInfoSt.normal.textColor = pElim ? new Color(1f, 0.4f, 0.4f, 0.8f) : GameplayLayout.TextSecondary;

                    int owned = model.Owned(p);
                    int pTroops = PlayerTotalTroops(p);
                    float statPadding = 29f;
                    // availableWidth is the chip width less 29 points for the square and margins;
                    // a 200-point chip leaves 171 for both text lines.
                    float availableWidth = chipRect.width - statPadding;
                    // Eliminated players show "(ELENDİ)" instead of stats; otherwise
                    // GameplayLayout builds the second line from region count, troop total, the
                    // width left and the style, so it can pick a form that fits.
                    string combinedInfo = pElim ? "(ELENDİ)" : GameplayLayout.FormatPlayerChipLine2(owned, pTroops, availableWidth, cardInfoSt);

                    // Each line takes a share of the chip height with a floor: a 40-point chip
                    // gives max(20, 19.2) = 20 and max(18, 17.6) = 18, so the second line starts
                    // at y + 21, while taller chips grow both lines proportionally.
                    float lineHeight1 = Mathf.Max(20f, chipRect.height * 0.48f);
                    float lineHeight2 = Mathf.Max(18f, chipRect.height * 0.44f);

                    AtlasGraphics.Label(new Rect(chipRect.x + 27f, chipRect.y + 2f, availableWidth, lineHeight1), pName, pnSt);
                    AtlasGraphics.Label(new Rect(chipRect.x + 27f, chipRect.y + lineHeight1 + 1f, availableWidth, lineHeight2), combinedInfo, cardInfoSt);

                    // IMGUI calls this method for every event, so the click test runs only on a
                    // MouseDown inside the chip; Use() consumes the event so later controls in the
                    // same pass do not also react to it.
                    if (Event.current.type == EventType.MouseDown && chipRect.Contains(Event.current.mousePosition))
                    {
                        // The notice spells the chip out, e.g. "P2 · <name> — 5 bölge, 30 asker",
                        // or ends with " (Elendi)" for an eliminated player.
                        Notify("P" + (p + 1) + " · " + pLabelName + (pElim ? " (Elendi)" : " — " + owned + " bölge, " + pTroops + " asker"));
                        Event.current.Use();
                    }
                }
            }

            // 4. Turn Action Indicator Header (Center top)
            Rect turnHeaderRect = GameplayLayout.GetTurnHeaderRect();
            int actualHeaderFontSize = GameplayLayout.EnsureMinPhysicalFontSize(19, GameplayLayout.CurrentScale, 16f);
            GUIStyle hSt = new GUIStyle(v1Heading) { fontSize = actualHeaderFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            hSt.normal.textColor = GameplayLayout.MetalGold;
            string turnHeader;
            // A finished match replaces the turn text: team mode looks s.winner up as a team name,
            // otherwise it is passed to Player() as a player index.
            if (s.winner >= 0)
            {
                turnHeader = model.IsTeamMode ? model.TeamName(s.winner).ToUpperInvariant() + " KAZANDI!" : Player(s.winner) + " KAZANDI!";
            }
            else if (isOnlineMatch)
            {
                // Online, turn ownership comes from IsOnlineMyTurn(); otherwise the header names
                // the player whose turn it is.
                if (IsOnlineMyTurn()) turnHeader = "TUR " + s.turn + " · SIRA SENDE";
                else turnHeader = "TUR " + s.turn + " · " + model.PlayerName(s.player);
            }
            else
            {
                // Offline, "SIRA SENDE" needs a human current player who is also the perspective
                // player, and a bot's turn always shows its name; turn 3 with human player 0 in
                // view gives "TUR 3 · SIRA SENDE".
                if (!model.IsBot(s.player) && s.player == ActivePerspectivePlayer) turnHeader = "TUR " + s.turn + " · SIRA SENDE";
                else turnHeader = "TUR " + s.turn + " · " + model.PlayerName(s.player);
            }
            AtlasGraphics.Label(turnHeaderRect, turnHeader, hSt);

            // 5. Phase indicators row (Center bottom)
            string[] phases = { "Yerleştir", "Saldır", "Takviye" };
            int actualPhaseFontSize = GameplayLayout.EnsureMinPhysicalFontSize(15, GameplayLayout.CurrentScale, 14f);
            for (int i = 0; i < 3; i++)
            {
                Rect pRect = GameplayLayout.GetPhaseIndicatorRect(i);
                // The label order relies on (int)s.phase being 0, 1 and 2 for deploy, attack and
                // fortify; any other phase value, or a decided match, leaves all three
                // unhighlighted.
                bool currentPhase = (int)s.phase == i && s.winner < 0;
                Fill(pRect, currentPhase ? new Color32(106, 86, 57, 255) : new Color32(16, 45, 55, 255));
                DrawRectOutline(pRect, currentPhase ? GameplayLayout.MetalGold : new Color32(65, 92, 97, 255), currentPhase ? 1.8f : 1f);
                GUIStyle phaseSt = new GUIStyle(v1Body) { fontSize = actualPhaseFontSize, fontStyle = currentPhase ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                phaseSt.normal.textColor = currentPhase ? GameplayLayout.TextPrimary : GameplayLayout.TextSecondary;
                AtlasGraphics.Label(pRect, phases[i], phaseSt);
            }

            // 6. Bot Team Card (Right)
            Rect botCard = GameplayLayout.GetBotTeamCardRect(w);
            // Same touch-size stretch as the left card, using the same formula.
            if (GameplayLayout.CurrentScale < 1f)
            {
                float minPhysTouch = GameplayLayout.EnsureMinPhysicalTouch(44f, GameplayLayout.CurrentScale, 44f);
                botCard.height = Mathf.Max(72f, 42f + minPhysTouch + 6f);
            }

            // Mirror of the left card for team 1, or for player 1 in a non-team match.
            bool botActive = s.winner < 0 && (model.IsTeamMode ? model.Team(s.player) == 1 : s.player == 1);
            Fill(botCard, new Color32(10, 32, 42, 245));
            Fill(new Rect(botCard.x, botCard.y, botCard.width, 3f), new Color32(52, 152, 219, 255));
            DrawRectOutline(botCard, botActive ? V1Theme.ActiveGold : new Color32(24, 68, 82, 220), botActive ? 2f : 1f);

            // Same title rule as the left card, with team 1, player 1 and the fallback "TAKIM B".
            string botTitle = model.IsTeamMode ? model.TeamName(1).ToUpperInvariant() : (model.PlayerCount == 2 ? model.PlayerName(1).ToUpperInvariant() : "TAKIM B");
            Rect botTitleRect = GameplayLayout.GetBotTeamTitleRect(w);
            int botTitleFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle bTitleSt = new GUIStyle(v1Heading) { fontSize = botTitleFontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            bTitleSt.normal.textColor = new Color32(145, 201, 220, 255);
            AtlasGraphics.Label(botTitleRect, botTitle, bTitleSt);

            Rect botTotalRect = GameplayLayout.GetBotTeamTotalRect(w);
            // Counts regions whose owner maps to team 1, again against a fixed 42.
            int botOwned = model.Map.regions.Count(r => model.Team(s.owners[r.id]) == 1);
            // Reuses the left card's right-aligned total style, so both totals share one font size
            // and colour.
            AtlasGraphics.Label(botTotalRect, botOwned + " / 42", hTotalSt);

            // Without teams the right card holds player 1 only in a two-player match; with more
            // players the list is empty and no chips are drawn here.
            int[] botPlayers = model.IsTeamMode
                ? Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == 1).ToArray()
                : (model.PlayerCount == 2 ? new int[] { 1 } : new int[] { });

            for (int chip = 0; chip < 3; chip++)
            {
                if (chip < botPlayers.Length)
                {
                    int p = botPlayers[chip];
                    Rect chipRect = GameplayLayout.GetBotPlayerChipRect(w, chip);
                    // Chip drawing repeats the left card's logic; the chip rects, which take w,
                    // and the name style are what differ.
                    bool pTurn = s.player == p && s.winner < 0;
                    bool pElim = model.IsEliminated(p) || model.Owned(p) == 0;

                    int localPerspective2 = ActivePerspectivePlayer;
                    bool isLocalPlayer2 = isOnlineMatch
                        ? (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex == p)
                        : (p == localPerspective2);

                    Color chipColor = PlayerColor(p);
                    Color chipBg = pTurn ? new Color32(18, 54, 68, 255) : new Color32(8, 26, 34, 230);

                    Fill(chipRect, chipBg);
                    DrawRectOutline(chipRect, pTurn ? V1Theme.ActiveGold : new Color(chipColor.r, chipColor.g, chipColor.b, 0.45f), pTurn ? 2.5f : 1f);

                    float squareY = chipRect.y + (chipRect.height - 18f) * 0.5f;

                    Rect colorSq = new Rect(chipRect.x + 5f, squareY, 18f, 18f);
                    Fill(colorSq, chipColor);
                    DrawRectOutline(colorSq, pTurn ? Color.white : new Color(0f, 0f, 0f, 0.50f), 1f);

                    string pLabelName = model.PlayerName(p);
                    string pName = pElim
                        ? ("P" + (p + 1) + " " + pLabelName)
                        : (isLocalPlayer2 ? ("P" + (p + 1) + " Sen · " + pLabelName) : ("P" + (p + 1) + " " + pLabelName));
                    int chipNameFontSize = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 13f);
                    // Here the name is bold only for the player to move, and an idle live player
                    // uses secondary rather than primary text.
                    GUIStyle pnSt = new GUIStyle(v1Small) { fontSize = chipNameFontSize, fontStyle = pTurn ? FontStyle.Bold : FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Ellipsis };
                    pnSt.normal.textColor = pTurn ? V1Theme.ActiveGold : pElim ? new Color(1f, 1f, 1f, 0.40f) : GameplayLayout.TextSecondary;

                    int chipStatFontSize = GameplayLayout.EnsureMinPhysicalFontSize(11, GameplayLayout.CurrentScale, 12f);
                    GUIStyle cardInfoSt = new GUIStyle(v1Small) { fontSize = chipStatFontSize, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
                    cardInfoSt.normal.textColor = pElim ? new Color(1f, 0.4f, 0.4f, 0.8f) : GameplayLayout.TextSecondary;

                    int owned = model.Owned(p);
                    int pTroops = PlayerTotalTroops(p);
                    float statPadding = 29f;
                    float availableWidth = chipRect.width - statPadding;
                    string combinedInfo = pElim ? "(ELENDİ)" : GameplayLayout.FormatPlayerChipLine2(owned, pTroops, availableWidth, cardInfoSt);

                    float lineHeight1 = Mathf.Max(20f, chipRect.height * 0.48f);
                    float lineHeight2 = Mathf.Max(18f, chipRect.height * 0.44f);

                    AtlasGraphics.Label(new Rect(chipRect.x + 27f, chipRect.y + 2f, availableWidth, lineHeight1), pName, pnSt);
                    AtlasGraphics.Label(new Rect(chipRect.x + 27f, chipRect.y + lineHeight1 + 1f, availableWidth, lineHeight2), combinedInfo, cardInfoSt);

                    if (Event.current.type == EventType.MouseDown && chipRect.Contains(Event.current.mousePosition))
                    {
                        Notify("P" + (p + 1) + " · " + pLabelName + (pElim ? " (Elendi)" : " — " + owned + " bölge, " + pTroops + " asker"));
                        Event.current.Use();
                    }
                }
            }

            // 7. Menu Pause Button (Right side)
            Rect menuRect = GameplayLayout.GetMenuButtonRect(w);
            // V1Button reports a click during this pass; pressing Menu plays the select cue,
            // clears previousModal and opens the "pause" modal.
            if (V1Button(menuRect, "Menü", v1BtnDark))
            {
                PlayCue(GameCue.Select);
                previousModal = "";
                modal = "pause";
            }
        }

        // ================================================================
        // V1 MAP TOOLBAR AND ZOOM PANNING CONTROL
        // ================================================================
        private void DrawV1MapToolbar(float w)
        {
            Rect toolbar = GameplayLayout.GetToolbarRect(w);

            Rect zoomOutRect = GameplayLayout.GetZoomOutButtonRect();
            // Zoom steps use a factor of 1.3 anchored at the board centre: from zoom 1, one press
            // out asks for about 0.769 and one press in asks for 1.3. MapNavigation.ZoomAt
            // receives zoom and pan by ref and updates them.
            if (V1Button(zoomOutRect, "−", v1BtnDark))
            {
                MapNavigation.ZoomAt(board, board.size / 2f, zoom / 1.3f, ref zoom, ref pan);
            }

            Rect fitRect = GameplayLayout.GetFitToMapButtonRect();
            GUIStyle fitSt = new GUIStyle(v1BtnDark) { fontSize = 14 };
            if (V1Button(fitRect, "HARİTAYI SIĞDIR", fitSt))
            {
                // Fit resets straight to the default view, with zoom 1 and no pan, without going
                // through ZoomAt.
                zoom = 1f;
                pan = Vector2.zero;
            }

            Rect zoomInRect = GameplayLayout.GetZoomInButtonRect();
            if (V1Button(zoomInRect, "+", v1BtnDark))
            {
                MapNavigation.ZoomAt(board, board.size / 2f, zoom * 1.3f, ref zoom, ref pan);
            }

            Rect statusRect = GameplayLayout.GetToolbarStatusRect(w);
            // These teal defaults stay in effect for the guide branch below, which only sets text.
            Color32 statusBg = new Color32(18, 59, 57, 255);
            Color32 statusBorder = new Color32(62, 114, 101, 255);
            Color statusText = new Color32(203, 229, 215, 255);
            string statusLine = "";

            // Exactly one message is shown, picked by the first match in this chain: own
            // reconnecting, own disconnect, another player's disconnect notice, a move awaiting
            // the server, a timed message, the my-turn banner, guide hints, and finally a plain
            // turn-and-phase line.
            if (isOnlineMatch && isReconnecting)
            {
                statusBg = new Color32(75, 45, 12, 255);
                statusBorder = new Color32(185, 125, 30, 255);
                statusText = V1Theme.ActiveGold;
                statusLine = "● Yeniden bağlanılıyor… Lütfen bekleyin.";
            }
            else if (isOnlineMatch && isOnlineDisconnected)
            {
                statusBg = new Color32(75, 18, 18, 255);
                statusBorder = new Color32(185, 50, 50, 255);
                statusText = new Color(1f, 0.45f, 0.45f);
                statusLine = "● Bağlantı kesildi — Çevrimdışı bekleniyor";
            }
            else if (isOnlineMatch && OnlineManager.Instance != null && OnlineManager.Instance.ActiveDisconnect != null)
            {
                DisconnectNoticeData hb = OnlineManager.Instance.ActiveDisconnect;
                // The remaining timeout is rounded up and clamped at zero: 4.2 seconds shows as 5,
                // and a negative value shows as 0.
                int hSec = Mathf.Max(0, Mathf.CeilToInt(hb.timeoutSeconds));
                statusBg = new Color32(75, 20, 20, 255);
                statusBorder = new Color32(185, 60, 50, 255);
                statusText = new Color(1f, 0.6f, 0.6f);
                // When a bot has taken over the seat, the countdown is dropped and the text
                // reports the takeover instead.
                statusLine = hb.isBotTakeover
                    ? hb.playerName + "'in kontrolünü bot devraldı"
                    : hb.playerName + " koptu · geri dönüş için " + hSec + " sn";
            }
            else if (isOnlineMatch && HasPendingOnlineMove)
            {
                statusBg = new Color32(50, 45, 20, 255);
                statusBorder = new Color32(150, 130, 40, 255);
                statusText = V1Theme.ActiveGold;
                // A non-empty pendingCommandId selects the wording about the result being
                // verified; otherwise the move is reported as sent and awaiting acknowledgement.
                statusLine = !string.IsNullOrEmpty(pendingCommandId)
                    ? "Hamlenin sonucu doğrulanıyor… Lütfen bekleyin."
                    : "Hamle sunucuya iletildi, onay bekleniyor…";
            }
            else if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message))
            {
                // Timed messages compare against realtimeSinceStartup, so they expire on
                // wall-clock time whatever Time.timeScale is, and an empty message is skipped even
                // before it expires.
                statusBg = new Color32(60, 24, 24, 255);
                statusBorder = new Color32(160, 50, 50, 255);
                statusText = GameplayLayout.TextPrimary;
                statusLine = message;
            }
            else if (isOnlineMatch && IsOnlineMyTurn() && Time.realtimeSinceStartup < myTurnBannerUntil)
            {
                // The green banner appears only online, on the local player's turn, until
                // myTurnBannerUntil passes.
                statusBg = new Color32(18, 65, 40, 255);
                statusBorder = new Color32(50, 160, 90, 255);
                statusText = Color.white;
                string who = OnlineManager.Instance != null && !string.IsNullOrEmpty(OnlineManager.Instance.MyPlayerName)
                    ? OnlineManager.Instance.MyPlayerName
                    : "Sen";
                statusLine = "Sıra sende! (" + who + ") · Hamleni yap";
            }
            else if (model.State.guideEnabled)
            {
                MatchState s = model.State;
                // Guide hints follow the phase and the current selection; a selected or target
                // value of 0 counts as nothing chosen, and the deploy hint also needs the selected
                // region to belong to the player to move.
                if (s.phase == Phase.Deploy)
                {
                    if (selected > 0 && s.owners[selected] == s.player) statusLine = model.Region(selected).name + " seçili · Yerleştirmek istediğin miktarı belirle.";
                    else statusLine = "Asker eklemek istediğin kendi bölgelerinden birini seç.";
                }
                else if (s.phase == Phase.Attack)
                {
                    // A positive advanceSource means a conquest is waiting for its troop split,
                    // and that outranks the selection hints; a null AttackError marks the chosen
                    // pair as a valid attack.
                    if (s.advanceSource > 0) statusLine = model.Region(s.advanceTarget).name + " fethedildi · Asker dağılımını tamamla.";
                    else if (selected > 0 && target > 0 && model.AttackError(selected, target) == null) statusLine = model.Region(selected).name + " → " + model.Region(target).name + " · Saldırıyı sağ panelden başlat.";
                    else if (selected > 0) statusLine = model.Region(selected).name + " seçili · Saldırmak için komşu bir rakip bölge seç.";
                    else statusLine = "Saldırı başlatmak için en az 2 askerli bir bölgeni seç.";
                }
                else if (s.phase == Phase.Fortify)
                {
                    // Once s.fortified is set, the turn's single transfer is spent, so the hint
                    // only suggests ending the turn; a null FortifyError marks a valid source and
                    // target.
                    if (s.fortified) statusLine = "Bu tur aktarım hakkını kullandın. Turu bitirebilirsin.";
                    else if (selected > 0 && target > 0 && model.FortifyError(selected, target) == null) statusLine = model.Region(selected).name + " → " + model.Region(target).name + " · Asker miktarını belirle ve aktar.";
                    else if (selected > 0) statusLine = model.Region(selected).name + " seçili · Asker aktarmak için bağlı bir dost bölge seç.";
                    else statusLine = "Asker aktarımı için en az 2 askerli bir bölgeni seç.";
                }
                else statusLine = "Oyun tamamlandı.";
            }
            else
            {
                statusBg = new Color32(10, 38, 49, 255);
                statusBorder = new Color32(40, 75, 85, 255);
                statusText = GameplayLayout.TextSecondary;
                // Fallback line, e.g. "<name> turu · " followed by PhaseText().
                statusLine = model.PlayerName(model.State.player) + " turu · " + PhaseText();
            }

            Fill(statusRect, statusBg);
            DrawRectOutline(statusRect, statusBorder, 1.2f);
            GUIStyle statSt = new GUIStyle(v1Body) { fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Ellipsis };
            statSt.normal.textColor = statusText;
            // The label is inset 18 points left and right and 4 top and bottom; ellipsis clipping
            // cuts long messages to one line.
            AtlasGraphics.Label(new Rect(statusRect.x + 18f, statusRect.y + 4f, statusRect.width - 36f, statusRect.height - 8f), statusLine, statSt);
        }

        // ================================================================
        // V1 SIDEBAR CARD DRAWING HELPERS
        // ================================================================
        private void DrawSidebarRegionCard(Rect cardRect, string roleTag, string regionName, string troopCountStr, Color tagColor, Color borderColor)
        {
            // Fills a fixed dark background and a 1.2-point outline in the caller's border colour,
            // then puts the role tag in an 18-point strip across the top.
            Fill(cardRect, new Color32(10, 38, 48, 255));
            DrawRectOutline(cardRect, borderColor, 1.2f);

            GUIStyle tagSt = new GUIStyle(v1Small) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            tagSt.normal.textColor = tagColor;
            AtlasGraphics.Label(new Rect(cardRect.x + 16f, cardRect.y + 6f, cardRect.width - 32f, 18f), roleTag, tagSt);

            // A card counts as empty when it has no troop text or only the dash placeholder; the
            // empty form dims the title, centres it vertically, lets it use the full width and
            // skips the count.
            bool isEmpty = string.IsNullOrEmpty(troopCountStr) || troopCountStr == "—";

            // Dynamic title size to accommodate longer team/player names
            int dynamicTitleFont = regionName.Length > 24 ? 15 : (regionName.Length > 16 ? 17 : 19);
            // Font size steps down with length: 16 or fewer characters use 19, 17 to 24 use 17,
            // and longer names use 15. regionName must not be null, since its Length is read; word
            // wrap lets long names break within the 52-point title area.
            GUIStyle titleSt = new GUIStyle(v1Heading) { fontSize = dynamicTitleFont, fontStyle = FontStyle.Bold, alignment = isEmpty ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft, wordWrap = true, clipping = TextClipping.Overflow };
            titleSt.normal.textColor = isEmpty ? GameplayLayout.TextMuted : GameplayLayout.TextPrimary;

            // With a count present, 110 points are held back on the right of the title for it.
            float maxTitleWidth = isEmpty ? cardRect.width - 32f : cardRect.width - 110f;
            AtlasGraphics.Label(new Rect(cardRect.x + 16f, cardRect.y + 24f, maxTitleWidth, 52f), regionName, titleSt);

            if (!isEmpty)
            {
                GUIStyle countSt = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Overflow };
                countSt.normal.textColor = GameplayLayout.TextSecondary;
                // The count sits 100 points wide, ending 16 points from the right edge and 32
                // above the bottom.
                AtlasGraphics.Label(new Rect(cardRect.xMax - 116f, cardRect.yMax - 32f, 100f, 24f), troopCountStr, countSt);
            }
        }

        /// <summary>
        /// Shows how many dice each side rolls, the attacker on the left and the defender
        /// right-aligned on the right, each in a 140-point label inset 14 from its edge.
        /// </summary>
        private void DrawAttackDiceBox(Rect diceRect, int aDice, int dDice)
        {
            Fill(diceRect, new Color32(11, 41, 51, 240));
            DrawRectOutline(diceRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1f);

            // Both counts must be at least 1; a zero or negative on either side, as before a
            // target is chosen, shows the centred placeholder instead.
            if (aDice >= 1 && dDice >= 1)
            {
                GUIStyle attSt = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                attSt.normal.textColor = GameplayLayout.TextPrimary;

                GUIStyle defSt = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight };
                defSt.normal.textColor = GameplayLayout.TextSecondary;

                AtlasGraphics.Label(new Rect(diceRect.x + 14f, diceRect.y + 12f, 140f, 24f), "Saldıran " + aDice + " zar", attSt);
                AtlasGraphics.Label(new Rect(diceRect.xMax - 154f, diceRect.y + 12f, 140f, 24f), "Savunan " + dDice + " zar", defSt);
            }
            else
            {
                GUIStyle waitSt = new GUIStyle(v1Small) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                waitSt.normal.textColor = GameplayLayout.TextMuted;
                AtlasGraphics.Label(diceRect, "Saldırı için hedef belirle", waitSt);
            }
        }
    }
}
