/*
 * Draws the right-hand action sidebar of the world map as immediate-mode GUI, so the whole panel
 * is rebuilt and its buttons are polled on every GUI pass. DrawV1ActionSidebar picks one layout in
 * priority order: the finished-match panel, then the read-only spectator panel, then a panel for
 * the current phase (Draft, Attack or Fortify). Each phase panel reads the shared selection fields
 * selected, target and amount, previews what the pending move would change, and hands confirmed
 * clicks to the TryTrigger, tactical and battle methods of the WorldGame partial class. Most
 * panels end with a reason line and a phase-advance button in fixed GameplayLayout slots.
 */
using System;
using System.Linq;
using BraleMex.Online;
using BraleMex.TacticalBattle;

using Color = UnityEngine.Color;
using Color32 = UnityEngine.Color32;
using Rect = UnityEngine.Rect;
using RectOffset = UnityEngine.RectOffset;
using Texture2D = UnityEngine.Texture2D;
using GUI = UnityEngine.GUI;
using GUIContent = UnityEngine.GUIContent;
using GUIStyle = UnityEngine.GUIStyle;
using TextAnchor = UnityEngine.TextAnchor;
using FontStyle = UnityEngine.FontStyle;
using TextClipping = UnityEngine.TextClipping;
using TouchScreenKeyboardType = UnityEngine.TouchScreenKeyboardType;
using Application = UnityEngine.Application;
using Screen = UnityEngine.Screen;
using Time = UnityEngine.Time;
using Vector2 = UnityEngine.Vector2;
using Mathf = UnityEngine.Mathf;
using Random = UnityEngine.Random;

namespace BraleMex
{
    public partial class WorldGame
    {
        /// <summary>
        /// Renders the sidebar into area. The rect helpers and the fixed cards take w and h, and
        /// the cards are placed as offsets from w, so the panel hugs the right edge whatever area
        /// is. Because this runs every GUI pass, the early returns matter: once a branch has drawn
        /// its panel or fired a phase-changing action, nothing else is drawn against the old state
        /// in the same pass.
        /// </summary>
        private void DrawV1ActionSidebar(Rect area, float w, float h)
        {
            GUI.Box(area, GUIContent.none, v1Panel);
            DrawRectOutline(area, new Color32(140, 121, 83, 255), 1.2f);

            MatchState s = model.State;
            // Worked out once per pass and reused by every phase panel below. An online match
            // counts as disconnected if the local flags say so, or if the OnlineManager singleton
            // is missing or reports no connection. An offline match is never disconnected here, so
            // those checks only affect online play.
            bool disconnected = isOnlineMatch
                && (isOnlineDisconnected
                    || isReconnecting
                    || OnlineManager.Instance == null
                    || !OnlineManager.Instance.IsConnected);

            // The finished-match panel takes precedence over everything else and always ends the
            // method, so no phase controls are drawn after a win.
            if (IsMatchFinishedSidebarActive)
            {
                GUIStyle heading = new GUIStyle(v1Heading)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 25,
                    fontStyle = FontStyle.Bold
                };
                heading.normal.textColor = GameplayLayout.MetalGold;
                AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), "MAÇ BİTTİ", heading);

                GUIStyle info = new GUIStyle(v1Body)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 15
                };
                info.normal.textColor = GameplayLayout.TextSecondary;
                // In team mode s.winner is used as a team index for TeamName; otherwise it is a
                // player index passed to Player. Both paths append the same suffix.
                string winnerName = model.IsTeamMode
                    ? model.TeamName(s.winner) + " kazandı!"
                    : Player(s.winner) + " kazandı!";

                AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), winnerName, info);

                // The card starts at w - 376 and is 328 wide, so it ends 48 units before w. The
                // spectator card and the attack-phase info text use the same column.
                Rect statCard = new Rect(w - 376f, 220f, 328f, 80f);
                Fill(statCard, new Color32(10, 38, 48, 255));
                DrawRectOutline(statCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1.0f);

                GUIStyle statLabel = new GUIStyle(v1Body)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 16
                };
                statLabel.normal.textColor = GameplayLayout.TextPrimary;
                AtlasGraphics.Label(statCard, s.turn.ToString() + " turda dünyayı fethetti.", statLabel);

                if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "MAÇ ÖZETİ", v1BtnGold))
                {
                    PlayCue(GameCue.Select);
                    previousModal = "";
                    // Online matches open the victory modal and offline matches open the overview
                    // modal. previousModal is emptied first, so the summary has no earlier modal
                    // recorded behind it.
                    modal = isOnlineMatch ? "victory" : "overview";
                }

                if (isOnlineMatch)
                {
                    if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Odaya dön", v1BtnCoral))
                    {
                        PlayCue(GameCue.Select);
                        // This is a null-conditional call. If the online manager is already gone,
                        // the click only plays the cue.
                        OnlineManager.Instance?.RequestReturnToLobby();
                    }

                    // Leaving shuts the network down and also clears isOnlineMatch. Later passes
                    // then treat the game as offline, and the disconnected check above stops
                    // applying.
                    if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "ODADAN AYRIL", v1BtnDark))
                    {
                        PlayCue(GameCue.Select);
                        OnlineManager.Instance?.ShutdownNetwork();
                        isOnlineMatch = false;
                        showPlayOptions = false;
                        screenState = ScreenState.MainMenu;
                        modal = "";
                        // Returns at once because the screen has already been switched to the main
                        // menu with no modal open.
                        return;
                    }
                }
                else
                {
                    if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Yeni maç başlat", v1BtnCoral))
                    {
                        // The screen change runs inside the callback given to RequestGuardedEntry
                        // with true, so the cue and the switch happen only if that guard invokes
                        // it. The last match's player names seed the setup form. A null model, a
                        // null state or an empty name falls back to a fixed default name for that
                        // seat.
                        RequestGuardedEntry(() =>
                        {
                            PlayCue(GameCue.Select);
                            setupPlayer1Name = !string.IsNullOrEmpty(model?.State?.player1Name)
                                ? model.State.player1Name
                                : "Elif";
                            setupPlayer2Name = !string.IsNullOrEmpty(model?.State?.player2Name)
                                ? model.State.player2Name
                                : "Kerem";
                            screenState = ScreenState.Setup;
                        }, true);
                    }

                    // The offline main-menu exit only switches screens and closes any modal. It
                    // leaves the model as it is.
                    if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "ANA MENÜ", v1BtnDark))
                    {
                        PlayCue(GameCue.Select);
                        screenState = ScreenState.MainMenu;
                        showPlayOptions = false;
                        modal = "";
                    }
                }
                return;
            }
            // The spectator panel shows whose turn it is and what they are doing. The slots the
            // active player would use are still filled, with disabled buttons whose click results
            // are ignored, so the layout stays the same when control comes back.
            if (IsSpectatorSidebarActive)
            {
                // s.player is the player whose turn it is. The name, bot flag, colour swatch and
                // team label all come from this index.
                int turnPlayer = s.player;
                string currentName = model.PlayerName(turnPlayer);
                bool isBotTurn = model.IsBot(turnPlayer);

                GUIStyle heading = new GUIStyle(v1Heading)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 25,
                    fontStyle = FontStyle.Bold
                };
                heading.normal.textColor = GameplayLayout.MetalGold;
                AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), currentName.ToUpper(), heading);

                GUIStyle info = new GUIStyle(v1Body)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 15
                };
                info.normal.textColor = GameplayLayout.TextSecondary;
                AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), (isBotTurn ? "BOT" : "OYUNCU") + " TURU", info);

                Rect infoCard = new Rect(w - 376f, 220f, 328f, 100f);
                Fill(infoCard, new Color32(10, 38, 48, 255));
                DrawRectOutline(infoCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1.0f);

                Fill(new Rect(infoCard.x + 16f, infoCard.y + 16f, 16f, 16f), PlayerColor(turnPlayer));

                GUIStyle statsLabel = new GUIStyle(v1Heading)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
                statsLabel.normal.textColor = GameplayLayout.TextPrimary;
                AtlasGraphics.Label(new Rect(infoCard.x + 42f, infoCard.y + 12f, infoCard.width - 54f, 24f), currentName, statsLabel);

                GUIStyle subLabel = new GUIStyle(v1Small)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
                // The red team accent is used only for team 0 in team mode. Every other case,
                // including matches without teams, gets the blue accent.
                subLabel.normal.textColor = (model.IsTeamMode && model.Team(turnPlayer) == 0) ? V1Theme.RedTeam : V1Theme.BlueTeam;
                AtlasGraphics.Label(new Rect(infoCard.x + 42f, infoCard.y + 38f, infoCard.width - 54f, 20f),
                    (isBotTurn ? "BOT · " : "İNSAN · ") + (model.IsTeamMode ? model.TeamName(model.Team(turnPlayer)) : "OYUNCU"), subLabel);

                // This animates 0 to 3 trailing dots from unscaled time, so it keeps moving even
                // when the game time scale is zero. For example, at 1.0 s it gives 2.5 → 2 dots,
                // at 1.2 s it gives 3 dots, and at 1.6 s it gives 4 % 4 = 0 dots, then the cycle
                // restarts.
                int dotCount = (int)(Time.unscaledTime * 2.5f) % 4;
                string dots = new string('.', dotCount);

                GUIStyle statusLabel = new GUIStyle(v1Body)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontSize = 14,
                    fontStyle = FontStyle.Normal
                };
                statusLabel.normal.textColor = GameplayLayout.MetalGold;
                AtlasGraphics.Label(new Rect(infoCard.x + 16f, infoCard.y + 66f, infoCard.width - 32f, 22f), (isBotTurn ? (currentName + " oynuyor" + dots) : (currentName + " düşünüyor" + dots)), statusLabel);

                GUIStyle descLabel = new GUIStyle(v1Body)
                {
                    fontSize = 14,
                    wordWrap = true,
                    alignment = TextAnchor.UpperLeft
                };
                descLabel.normal.textColor = GameplayLayout.TextSecondary;
                AtlasGraphics.Label(new Rect(w - 376f, 336f, 328f, 48f), "Hamlesini izleyebilirsin.\nAşama: " + PhaseText(), descLabel);

                // The pause toggle is offered only for an offline tactical match during a computer
                // turn. In every other spectator case the primary slot holds a disabled waiting
                // placeholder. The label and style flip with tacticalBotPresentationPaused, so the
                // same button both pauses and resumes.
                if (!isOnlineMatch && ComputerTurn && s.isTacticalBirlikMatch)
                {
                    string pauseLabel = tacticalBotPresentationPaused ? "DEVAM ET ▶" : "DURAKLAT ⏸";
                    GUIStyle pauseStyle = tacticalBotPresentationPaused ? v1BtnGold : v1BtnDark;
                    if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), pauseLabel, pauseStyle))
                    {
                        PlayCue(GameCue.Select);
                        ToggleTacticalBotPause();
                    }
                }
                else
                {
                    AtlasGraphics.Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "BEKLENİYOR...", v1BtnDisabled);
                }

                // Placeholder only. AtlasGraphics.Button's result is discarded here, so the
                // clear-selection control cannot change selection while another player is acting.
                AtlasGraphics.Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDisabled);

                GUIStyle reasonLabel = new GUIStyle(v1Small)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 13,
                    wordWrap = true
                };
                reasonLabel.normal.textColor = GameplayLayout.TextDisabled;
                AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), "Sıra sana geldiğinde kontroller açılacak.", reasonLabel);
                // The advance slot shows the current phase name as a disabled button, in the place
                // where the active player's phase-advance button would be.
                AtlasGraphics.Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), PhaseText().ToUpper(), v1BtnDisabled);
                return;
            }
            // These styles are shared by all three phase panels: c for titles, d for step lines,
            // draftValue for the big amount box and small for the reason line. They are built anew
            // on each pass from the base v1 styles, so changing them here never alters the base
            // styles.
            GUIStyle c = new GUIStyle(v1Heading)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                clipping = TextClipping.Overflow
            };
            c.normal.textColor = GameplayLayout.MetalGold;
            GUIStyle d = new GUIStyle(v1Body)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 15
            };
            d.normal.textColor = GameplayLayout.TextSecondary;
            GUIStyle draftValue = new GUIStyle(v1Heading)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 25,
                fontStyle = FontStyle.Bold
            };
            draftValue.normal.textColor = GameplayLayout.TextPrimary;
            GUIStyle small = new GUIStyle(v1Small)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 13,
                wordWrap = true
            };
            small.normal.textColor = GameplayLayout.TextSecondary;
            // Miktar tıklama alanı: kutucuğun içindeki kadar küçük kalmasın.
            GUIStyle draftAmountButton = new GUIStyle(v1BtnDark)
            {
                fontSize = 17,
                padding = new RectOffset(6, 6, 6, 6),
                alignment = TextAnchor.MiddleCenter
            };

            // The draft panel covers placing reserve troops on your own regions and, in team mode,
            // donating reserve troops to a teammate's region.
            if (s.phase == Phase.Draft)
            {
                // Aid mode means the selected region belongs to another player on the current
                // player's team. It can only be true in team mode, and the selected > 0 test comes
                // first so owners is not indexed with the -1 cleared value. Aid mode switches the
                // amount limits, labels and confirm action below.
                bool draftAidMode = selected > 0 && s.owners[selected] != s.player && model.IsTeamMode && model.Team(s.owners[selected]) == model.Team(s.player);
                string sidebarTitle = model.IsTeamMode
                    ? (draftAidMode ? "YERLEŞTİRME / MÜTTEFİKE TAKVİYE" : "YERLEŞTİRME / KENDİ BÖLGELERİM")
                    : "YERLEŞTİRME";
                // Titles longer than 20 characters drop from 22 to 17 points. Both team-mode
                // titles are that long, so they use the smaller size. The plain title stays at 22.
                GUIStyle sidebarDraftTitle = new GUIStyle(c)
                {
                    fontSize = sidebarTitle.Length > 20 ? 17 : 22
                };
                AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), sidebarTitle, sidebarDraftTitle);
                GUIStyle step = new GUIStyle(d)
                {
                    fontStyle = FontStyle.Bold
                };
                step.normal.textColor = new Color32(203, 229, 215, 255);
                // Team mode also shows the remaining aid budget against its total, for example
                // "KALAN ASKER: 5 · YARDIM LİMİTİ: 2/3".
                string reserveLine = !model.IsTeamMode
                    ? "KALAN ASKER: " + s.reserve
                    : "KALAN ASKER: " + s.reserve + " · YARDIM LİMİTİ: " + model.RemainingDraftAidBudget + "/" + model.DraftAidBudget;
                AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), reserveLine, step);

                // There are three source-card cases: your own region, an ally's region in aid
                // mode, or a muted prompt. The prompt covers no selection as well as an enemy
                // region, or an ally's region outside team mode.
                if (selected > 0 && s.owners[selected] == s.player)
                {
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "SEÇİLİ BÖLGE · SENİN",
                        model.Region(selected).name,
                        s.troops[selected] + " asker",
                        GameplayLayout.MetalGold,
                        GameplayLayout.MetalGold);
                }
                else if (draftAidMode)
                {
                    int owningPlayer = s.owners[selected];
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "MÜTTEFİK BÖLGESİ · P" + (owningPlayer + 1),
                        model.Region(selected).name + " (" + model.PlayerName(owningPlayer) + ")",
                        s.troops[selected] + " asker",
                        GameplayLayout.MetalGold,
                        GameplayLayout.MetalGold);
                }
                else
                {
                    string noTargetSubLabel = model.IsTeamMode ? "Kendi veya müttefik bölgeni seç" : "Kendi bölgeni seç";
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "SEÇİLİ BÖLGE",
                        noTargetSubLabel,
                        "—",
                        GameplayLayout.TextMuted,
                        new Color32(65, 92, 97, 255));
                }

                // Hibrit Taktik Birlik Sistemi Taslak Birlik Seçimi (UnitType Tabanlı Gerçek Sayım)
                if (s.isTacticalBirlikMatch)
                {
                    // Tactical draft places one typed unit at a time. There is no amount stepper,
                    // and the type buttons reuse the slots that hold the minus, value, plus and
                    // all controls in the normal draft.
                    GUIStyle chooseTypeLabel = new GUIStyle(v1Small)
                    {
                        fontSize = 13,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft
                    };
                    chooseTypeLabel.normal.textColor = GameplayLayout.MetalGold;
                    AtlasGraphics.Label(GameplayLayout.GetDraftAmountLabelRect(w), "YERLEŞTİRİLECEK BİRLİK TÜRÜ", chooseTypeLabel);

                    Rect typeRowRect = GameplayLayout.GetDraftAmountMinusRect(w);
                    // The three buttons share the span from the minus slot's left edge to the all
                    // slot's right edge, minus two 4-unit gaps. For example, a 308-wide span gives
                    // tw = 100, with buttons at x, x + 104 and x + 208; the last one ends exactly
                    // at the span's right edge.
                    float tw = (GameplayLayout.GetDraftAmountAllRect(w).xMax - typeRowRect.x - 8f) / 3f;
                    string[] typeLabels = { "Taarruz", "Muhafız", "Topçu" };
                    TacticalUnitType[] typeValues = { TacticalUnitType.Taarruz, TacticalUnitType.Muhafiz, TacticalUnitType.Topcu };
                    for (int i = 0; i < 3; i++)
                    {
                        // chosenDeployType is a field, so the chosen type survives between passes
                        // and between placements until another type button is clicked.
                        bool isSelected = chosenDeployType == typeValues[i];
                        var rTypeButtonRect = new Rect(typeRowRect.x + i * (tw + 4f), typeRowRect.y, tw, typeRowRect.height);
                        string typeBtnLabel = isSelected ? "★ " + typeLabels[i] : typeLabels[i];
                        if (V1Button(rTypeButtonRect, typeBtnLabel, isSelected ? v1BtnGold : v1BtnDark))
                        {
                            chosenDeployType = typeValues[i];
                            PlayCue(GameCue.Select);
                        }
                    }

                    // Placement Preview
                    GUIStyle previewTitleStyle = new GUIStyle(v1Body)
                    {
                        fontSize = 14,
                        alignment = TextAnchor.MiddleLeft
                    };
                    previewTitleStyle.normal.textColor = GameplayLayout.TextSecondary;
                    AtlasGraphics.Label(GameplayLayout.GetDraftPreviewHeaderRect(w), "Yerleştirme sonrası", previewTitleStyle);

                    GUIStyle previewTroopsStyle = new GUIStyle(v1Body)
                    {
                        fontSize = 18,
                        fontStyle = FontStyle.Normal,
                        alignment = TextAnchor.MiddleLeft
                    };
                    previewTroopsStyle.normal.textColor = GameplayLayout.TextPrimary;
                    // The preview always shows +1 because each tactical placement adds a single
                    // unit of the chosen type. With nothing selected it shows a dash.
                    string selectedRegText = selected > 0 ? string.Format("Bölgedeki asker: {0} → {1} (+1 {2})", s.troops[selected], s.troops[selected] + 1, chosenDeployType) : "Bölgedeki asker: —";
                    AtlasGraphics.Label(GameplayLayout.GetDraftPreviewTroopsRect(w), selectedRegText, previewTroopsStyle);

                    GUIStyle previewReserveStyle = new GUIStyle(v1Body)
                    {
                        fontSize = 16,
                        alignment = TextAnchor.MiddleLeft
                    };
                    previewReserveStyle.normal.textColor = GameplayLayout.TextSecondary;
                    AtlasGraphics.Label(GameplayLayout.GetDraftPreviewReserveRect(w), string.Format("Kalan yerleştirme: {0} → {1}", s.reserve, Math.Max(0, s.reserve - 1)), previewReserveStyle);

                    // Tactical placement needs your own region, since there is no ally aid path
                    // here, at least one reserve troop, and a troop count still below
                    // EffectiveArmyCap. DeployTacticalUnit is called with the current selection
                    // and type.
                    bool canDeployT = selected > 0 && s.owners[selected] == s.player && s.reserve > 0 && s.troops[selected] < model.EffectiveArmyCap;
                    string typeDeployLabel = $"1 {chosenDeployType.ToString().ToUpper()} YERLEŞTİR";
                    if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), typeDeployLabel, canDeployT ? v1BtnCoral : v1BtnDisabled, canDeployT))
                    {
                        DeployTacticalUnit(selected, chosenDeployType);
                    }
                }
                else
                {
                    // Normal Stratejik Conquest Mod Sidebar Dağılım Kalan Mekanikleri
                    GUIStyle chooseLabel = new GUIStyle(v1Small)
                    {
                        fontSize = 13,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft
                    };
                    chooseLabel.normal.textColor = GameplayLayout.MetalGold;
                    string chooseLabelText = (draftAidMode) ? "MÜTTEFİKE GÖNDERİLECEK ASKER" : "YERLEŞTİRİLECEK MİKTAR";
                    AtlasGraphics.Label(GameplayLayout.GetDraftAmountLabelRect(w), chooseLabelText, chooseLabel);
                    // This is the ceiling for the amount stepper. Aid takes the smallest of
                    // reserve, remaining aid budget and the target's headroom under the cap. Your
                    // own region takes reserve or headroom, whichever is smaller. With no valid
                    // selection it is just reserve. For example, reserve 5, 8 troops and a cap of
                    // 10 give min(5, 2) = 2.
                    int maxDeployable = (draftAidMode)
                        ? Math.Min(s.reserve, Math.Min(model.RemainingDraftAidBudget, model.EffectiveArmyCap - s.troops[selected]))
                        : (selected > 0 && s.owners[selected] == s.player) ? Math.Min(s.reserve, model.EffectiveArmyCap - s.troops[selected]) : s.reserve;
                    // amount is a field shared with the fortify panel, so it is clamped again on
                    // every pass before use. With a ceiling of 2, a leftover 4 becomes 2. A
                    // ceiling of 0 or less still leaves amount at 1, while plus and all stay
                    // disabled because amount is not below the ceiling.
                    amount = Mathf.Clamp(amount, 1, Math.Max(1, maxDeployable));
                    if (V1Button(GameplayLayout.GetDraftAmountMinusRect(w), "−", v1BtnDark, amount > 1))
                    {
                        // Changes made by the stepper only last until the next pass, when the
                        // clamp above applies again.
                        amount--;
                    }

                    Rect amountValueRect = GameplayLayout.GetDraftAmountValueRect(w);
                    Fill(amountValueRect, new Color32(24, 58, 65, 255));
                    DrawRectOutline(amountValueRect, GameplayLayout.MetalGold, 1.2f);
                    AtlasGraphics.Label(amountValueRect, amount.ToString(), draftValue);

                    if (V1Button(GameplayLayout.GetDraftAmountPlusRect(w), "+", v1BtnDark, amount < maxDeployable))
                    {
                        amount++;
                    }

                    if (V1Button(GameplayLayout.GetDraftAmountAllRect(w), "Tümü", draftAmountButton, amount < maxDeployable))
                    {
                        // Jumps straight to the ceiling, keeping at least 1 to match the clamp.
                        amount = Math.Max(1, maxDeployable);
                    }

                    GUIStyle previewTitle = new GUIStyle(v1Body)
                    {
                        fontSize = 14,
                        alignment = TextAnchor.MiddleLeft
                    };
                    previewTitle.normal.textColor = GameplayLayout.TextSecondary;
                    AtlasGraphics.Label(GameplayLayout.GetDraftPreviewHeaderRect(w), draftAidMode ? "Yardım sonrası" : "Yerleştirme sonrası", previewTitle);

                    GUIStyle previewTroops = new GUIStyle(v1Body)
                    {
                        fontSize = 18,
                        fontStyle = FontStyle.Normal,
                        alignment = TextAnchor.MiddleLeft
                    };
                    previewTroops.normal.textColor = GameplayLayout.TextPrimary;
                    // The troop preview adds amount to the selected region's current count, for
                    // example 8 → 10 with amount 2. The same formula is used for own and allied
                    // regions.
                    string regAfter = (selected <= 0) ? "Bölgedeki asker: —" : ("Bölgedeki asker: " + s.troops[selected] + " → " + (s.troops[selected] + amount));
                    AtlasGraphics.Label(GameplayLayout.GetDraftPreviewTroopsRect(w), regAfter, previewTroops);

                    GUIStyle previewReserve = new GUIStyle(v1Body)
                    {
                        fontSize = 16,
                        alignment = TextAnchor.MiddleLeft
                    };
                    previewReserve.normal.textColor = GameplayLayout.TextSecondary;
                    // Aid mode states that the donation comes out of the current player's reserve.
                    // Normal placement shows the reserve after placing, floored at 0.
                    string reserveAfter = draftAidMode
                        ? ("Bu askerler senin " + s.reserve + " kişilik takviyenden düşecek.")
                        : ("Kalan yerleştirme: " + s.reserve + " → " + Math.Max(0, s.reserve - amount));
                    AtlasGraphics.Label(GameplayLayout.GetDraftPreviewReserveRect(w), reserveAfter, previewReserve);

                    // Whether the confirm button is enabled and what it does both depend on the
                    // mode. Aid mode uses CanTriggerDraftAid and TryTriggerDraftAid, and placement
                    // uses CanTriggerPlace and TryTriggerPlace. The amount and selection are left
                    // for those methods to read.
                    bool canDraftAction = draftAidMode ? CanTriggerDraftAid() : CanTriggerPlace();
                    string confirmLabel = draftAidMode
                        ? amount + " ASKER BAĞIŞLA"
                        : amount + " ASKER YERLEŞTİR";

                    if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), confirmLabel, canDraftAction ? v1BtnCoral : v1BtnDisabled, canDraftAction))
                    {
                        if (draftAidMode)
                        {
                            TryTriggerDraftAid();
                        }
                        else
                        {
                            TryTriggerPlace();
                        }
                    }
                }

                // Every check in this method treats values above 0 as a selection, so -1 clears
                // it. The draft only clears the source, because this phase has no target.
                if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark))
                {
                    selected = -1;
                    PlayCue(GameCue.Select);
                }

                // The reason line is picked in priority order: connection lost, then a move still
                // waiting on the server, then a forced card trade, then reserve that cannot be
                // placed anywhere, then reserve still to place, and finally the ready-to-attack
                // hint.
                string reason;
                if (disconnected)
                {
                    reason = "(Bağlantı bekleniyor)";
                }
                else if (HasPendingOnlineMove)
                {
                    // A non-empty pendingCommandId selects the "result being verified" text.
                    // Otherwise the move is shown as awaiting server approval.
                    reason = !string.IsNullOrEmpty(pendingCommandId)
                        ? "(Hamle sonucu doğrulanıyor…)"
                        : "(Hamle sunucuda onaylanıyor)";
                }
                else if (model.MustTrade)
                {
                    reason = "5 kartın var! Saldırıya geçmeden önce takas yapmalısın.";
                }
                else if (s.reserve > 0 && model.TotalRemainingDraftCapacity(s.player) == 0)
                {
                    // Takviye dolu bölgelere yerleştirilemiyorsa kalan asker
                    // sessizce kaybolmaz; oyuncuya açıkça bildirilir ve takviyeyi bu
                    // tur kullanmadan saldırı aşamasına geçebileceği söylenir.
                    reason = "Tüm bölgelerin asker sınırında (" + model.EffectiveArmyCap + "). Yerleştirilemeyen " + s.reserve + " takviye bu tur kullanılamayacak.";
                }
                else if (s.reserve > 0)
                {
                    reason = "Önce kalan askerlerini yerleştir.";
                }
                else
                {
                    reason = "Tüm askerler yerleştirildi. Saldırıya geçebilirsin.";
                }

                AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), reason, small);
                // This is the same stuck-reserve test as in the reason chain. When no owned region
                // has room left, the advance slot becomes a discard-and-continue button instead of
                // the normal advance to attack.
                if (s.reserve > 0 && model.TotalRemainingDraftCapacity(s.player) == 0)
                {
                    bool canDiscardReserve = CanTriggerDiscardReserve();
                    if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "KULLANILAMAYAN TAKVİYEYİ BIRAK VE DEVAM ET", canDiscardReserve ? v1BtnCoral : v1BtnDisabled, canDiscardReserve))
                    {
                        TryTriggerDiscardReserve();
                        // Returns right after a phase-changing trigger so the rest of this pass
                        // does not draw against the previous phase.
                        return;
                    }
                }
                else
                {
                    bool canAdvanceDraft = CanTriggerAdvancePhase();
                    if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "SALDIRIYA GEÇ", canAdvanceDraft ? v1BtnCoral : v1BtnDisabled, canAdvanceDraft))
                    {
                        TryTriggerAdvancePhase();
                        return;
                    }
                }
            }
            else if (s.phase == Phase.Attack)
            {
                // A positive advanceSource means a conquest is waiting for its troop split. This
                // sub-panel replaces the whole attack panel until the split is settled, and then
                // returns.
                if (s.advanceSource > 0)
                {
                    AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), "FETİH", c);
                    AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), "ASKER DAĞILIMINI TAMAMLA", d);

                    DrawSidebarRegionCard(BattleLayout.GetAdvanceSidebarSourceCardRect(w), "KAYNAK · SENİN BÖLGEN", model.Region(s.advanceSource).name, s.troops[s.advanceSource] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);

                    DrawSidebarRegionCard(BattleLayout.GetAdvanceSidebarTargetCardRect(w), "YENİ BÖLGEN", model.Region(s.advanceTarget).name, s.troops[s.advanceTarget] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);

                    // Each v1 style falls back to the generic label or button style when it is
                    // null, so this sub-panel still draws without the themed styles.
                    GUIStyle infoStyle = new GUIStyle(v1Body ?? label)
                    {
                        fontSize = 15,
                        alignment = TextAnchor.UpperLeft,
                        wordWrap = true
                    };
                    infoStyle.normal.textColor = GameplayLayout.TextSecondary;

                    // If the live battle record belongs to this target, its moved count is shown.
                    // Otherwise the target's current troop count stands in for the troops that
                    // crossed over.
                    int moved = battle != null && battle.target == s.advanceTarget ? battle.moved : s.troops[s.advanceTarget];
                    AtlasGraphics.Label(new Rect(w - 376f, 420f, 328f, 60f), model.Region(s.advanceTarget).name + " bölgesine " + moved + " asker geçti.\nİstersen ek asker gönderebilirsin.", infoStyle);

                    if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "ASKERLERİ DÜZENLE", v1BtnCoral ?? button))
                    {
                        OpenCaptureAdvance();
                    }
                    if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Bu dağılımla devam", v1BtnDark ?? button))
                    {
                        // Continues with an argument of 0, keeping the split as it stands. The
                        // edit button opens the capture-advance editor instead.
                        CompleteCaptureAdvance(0);
                    }

                    AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), "Kaynakta en az 1 asker kalır.", small);
                    // The advance slot is disabled until the split is finished, so the attack
                    // phase cannot end with a conquest still unsettled.
                    AtlasGraphics.Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "ÖNCE DAĞILIMI TAMAMLA", v1BtnDisabled ?? button);
                    return;
                }

                // Fetih Animasyonu Çakışma Önleyici (Animation Collision Guard)
                // Eğer mevcut hedef bölge (target) oyuncunun kendi bölgesine geçmişse veya oyuncu artık zaten o hedefe saldıramıyorsa,
                // hedef seçimi otomatik olarak sıfırlanarak panelin 'SALDIRILACAK BÖLGE BEKLENİYOR' ile tutarlı kalmasını sağlar.
                if (target > 0)
                {
                    // AttackError returning non-null marks the pair as not attackable, just like a
                    // target that is already owned by the current player.
                    if (s.owners[target] == s.player || model.AttackError(selected, target) != null)
                    {
                        target = -1;
                    }
                }

                // This is worked out again after the reset above and gates both the target card
                // and the dice or wave figures. A stale target can therefore never drive the
                // attack controls.
                bool hasTarget = target > 0 && s.owners[target] != s.player && model.AttackError(selected, target) == null;

                AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), "SALDIRI", c);

                // The step line follows the selection: no source gives step 1, a source without a
                // valid target gives step 2, and both give step 3.
                string step = selected > 0 & hasTarget
                    ? "3. ADIM · SALDIRIYI BAŞLAT"
                    : selected > 0
                        ? "2. ADIM · HEDEF BÖLGE SEÇ"
                        : "1. ADIM · KAYNAK BÖLGE SEÇ";

                AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), step, d);

                if (selected > 0 && s.owners[selected] == s.player)
                {
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "KAYNAK · SENİN BÖLGEN",
                        model.Region(selected).name,
                        s.troops[selected] + " asker",
                        GameplayLayout.MetalGold,
                        GameplayLayout.MetalGold);
                }
                else
                {
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "KAYNAK · SENİN BÖLGEN",
                        "En az 2 askerli bölgeni seç",
                        "—",
                        GameplayLayout.TextMuted,
                        new Color32(65, 92, 97, 255));
                }

                if (hasTarget)
                {
                    // The header marks bot owners and shows the defender's name in upper case.
                    string targetHeader = "HEDEF · " + (model.IsBot(s.owners[target]) ? "BOT " : "") + model.PlayerName(s.owners[target]).ToUpper();
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarTargetCardRect(w),
                        targetHeader,
                        model.Region(target).name,
                        s.troops[target] + " asker",
                        GameplayLayout.TargetCoral,
                        GameplayLayout.TargetCoral);
                }
                else
                {
                    string targetPrompt = selected > 0 ? "Komşu bir rakip bölge seç" : "Önce kaynak bölge seç";
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarTargetCardRect(w),
                        "HEDEF BÖLGE",
                        targetPrompt,
                        "—",
                        GameplayLayout.TextMuted,
                        new Color32(65, 92, 97, 255));
                }

                if (s.isTacticalBirlikMatch)
                {
                    // --- HİBRİT TAKTİK BİRLİK BATTLE SLOT LAYOUT ---
                    // Sidebar zar kutucuğunu banner yüksekliğine uygun alan ayırmak için genişletiyoruz.
                    Rect tacticalBannerRect = new Rect(
                        GameplayLayout.GetAttackDiceBoxRect(w).x,
                        GameplayLayout.GetAttackDiceBoxRect(w).y,
                        GameplayLayout.GetAttackDiceBoxRect(w).width,
                        160f
                    );
                    // The tactical banner reuses the dice box's position and width but has a fixed
                    // height of 160, taller than the dice box, to fit the header, two force lines
                    // and the advantage cycle text.
                    Fill(tacticalBannerRect, new Color32(10, 38, 48, 255));
                    DrawRectOutline(tacticalBannerRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1.0f);

                    // One troop always stays home, so the attack wave is troops - 1 capped at 6,
                    // while the defender fields up to 6 of all its troops. The rest are garrison
                    // or reserve. For example, attacker 10 vs defender 3 gives waves 6v3, garrison
                    // 4 and reserve 0.
                    int atkWaveSizeSide = selected > 0 ? Math.Min(6, Math.Max(0, s.troops[selected] - 1)) : 0;
                    int defWaveSizeSide = target > 0 ? Math.Min(6, Math.Max(0, s.troops[target])) : 0;
                    int atkGarrisonSide = selected > 0 ? Math.Max(0, s.troops[selected] - atkWaveSizeSide) : 0;
                    int defGarrisonSide = target > 0 ? Math.Max(0, s.troops[target] - defWaveSizeSide) : 0;

                    GUIStyle tacticalHeader = new GUIStyle(v1Small)
                    {
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft
                    };
                    tacticalHeader.normal.textColor = GameplayLayout.MetalGold;
                    // There are three header forms: both regions picked shows "AvD", a source
                    // alone shows its wave size, and otherwise the 6v6 maximum is shown.
                    string dynamicHeader = (selected > 0 && target > 0)
                        ? string.Format("⚔ TAKTİK BİRLİK SAVAŞI ({0}v{1})", atkWaveSizeSide, defWaveSizeSide)
                        : ((selected > 0) ? string.Format("⚔ TAKTİK BİRLİK SAVAŞI (Dalga: {0})", atkWaveSizeSide) : "⚔ TAKTİK BİRLİK SAVAŞI (Maks 6v6)");
                    AtlasGraphics.Label(new Rect(tacticalBannerRect.x + 10f, tacticalBannerRect.y + 6f, tacticalBannerRect.width - 20f, 20f), dynamicHeader, tacticalHeader);

                    // An army is read only when the index is inside tacticalArmies. A missing
                    // array or an index outside it gives null, and the type counts below fall back
                    // to 0.
                    TacticalTerritoryArmy atkArmy = (selected > 0 && s.tacticalArmies != null && selected < s.tacticalArmies.Length) ? s.tacticalArmies[selected] : null;
                    TacticalTerritoryArmy defArmy = (target > 0 && s.tacticalArmies != null && target < s.tacticalArmies.Length) ? s.tacticalArmies[target] : null;

                    int aT = atkArmy != null ? atkArmy.CountType(TacticalUnitType.Taarruz) : 0;
                    int aM = atkArmy != null ? atkArmy.CountType(TacticalUnitType.Muhafiz) : 0;
                    int aA = atkArmy != null ? atkArmy.CountType(TacticalUnitType.Topcu) : 0;
                    int dT = defArmy != null ? defArmy.CountType(TacticalUnitType.Taarruz) : 0;
                    int dM = defArmy != null ? defArmy.CountType(TacticalUnitType.Muhafiz) : 0;
                    int dA = defArmy != null ? defArmy.CountType(TacticalUnitType.Topcu) : 0;

                    GUIStyle tacticalRow = new GUIStyle(v1Small)
                    {
                        fontSize = 12,
                        alignment = TextAnchor.MiddleLeft
                    };
                    tacticalRow.normal.textColor = GameplayLayout.TextPrimary;

                    string atkFormLine = (selected > 0) ? string.Format("Saldıran Dalga: {0} Birlik (Garnizon: {1}) · {2}T {3}M {4}A", atkWaveSizeSide, atkGarrisonSide, aT, aM, aA) : "Saldıran: Önce kaynak bölge seç";
                    AtlasGraphics.Label(new Rect(tacticalBannerRect.x + 10f, tacticalBannerRect.y + 30f, tacticalBannerRect.width - 20f, 18f), atkFormLine, tacticalRow);

                    if (target > 0)
                    {
                        // A target with 0 troops is reported as undefended instead of showing an
                        // empty wave.
                        string defFormLine = s.troops[target] == 0 ? "Savunan: 0 Birlik (Savunmasız Bölge)" : string.Format("Savunan Dalga: {0} Birlik (Rezerv: {1}) · {2}T {3}M {4}A", defWaveSizeSide, defGarrisonSide, dT, dM, dA);
                        AtlasGraphics.Label(new Rect(tacticalBannerRect.x + 10f, tacticalBannerRect.y + 52f, tacticalBannerRect.width - 20f, 18f), defFormLine, tacticalRow);
                    }
                    else
                    {
                        AtlasGraphics.Label(new Rect(tacticalBannerRect.x + 10f, tacticalBannerRect.y + 52f, tacticalBannerRect.width - 20f, 18f), "Savunan: Komşu bir rakip bölge seç", tacticalRow);
                    }

                    GUIStyle tacticalCycle = new GUIStyle(v1Small)
                    {
                        fontSize = 11,
                        wordWrap = true
                    };
                    tacticalCycle.normal.textColor = GameplayLayout.TextSecondary;
                    AtlasGraphics.Label(new Rect(tacticalBannerRect.x + 10f, tacticalBannerRect.y + 76f, tacticalBannerRect.width - 20f, 48f),
                        "★ Üstünlük Döngüsü (+2 Hasar):\nTaarruz ➔ Topçu ➔ Muhafız ➔ Taarruz\nHer çarpışmada en fazla 6 birlik karşı karşıya gelir.",
                        tacticalCycle);

                    // The call-to-action label shows occupation wording for an empty target, the
                    // wave sizes when the target is valid, and a generic label otherwise. Whether
                    // the button is enabled depends only on the flag below.
                    string tacticalCta = (target > 0 && s.troops[target] == 0) ? "SAVUNMASIZ BÖLGEYİ İŞGAL ET" : (hasTarget ? string.Format("⚔ BİRLİK SAVAŞINI BAŞLAT ({0}v{1})", atkWaveSizeSide, defWaveSizeSide) : "⚔ BİRLİK SAVAŞINI BAŞLAT");
                    // The source must have more than one troop, so at least one unit can leave
                    // while one stays. A valid target is also required.
                    bool canTriggerTactConflict = selected > 0 && hasTarget && s.troops[selected] > 1;
                    if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), tacticalCta, canTriggerTactConflict ? v1BtnCoral : v1BtnDisabled, canTriggerTactConflict))
                    {
                        StartTacticalMapAttack(selected, target);
                    }

                    if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark))
                    {
                        target = selected = -1;
                        PlayCue(GameCue.Select);
                    }
                }
                else
                {
                    // Dice counts follow the classic rule: the attacker rolls up to 3 with one
                    // troop kept home, and the defender rolls up to 2. For example, 5 vs 1 troops
                    // gives 3 vs 1 dice, and no valid target gives 0 vs 0.
                    int attackerDice = selected > 0 & hasTarget ? Math.Min(3, s.troops[selected] - 1) : 0;
                    int defenderDice = selected > 0 & hasTarget ? Math.Min(2, s.troops[target]) : 0;
                    DrawAttackDiceBox(GameplayLayout.GetAttackDiceBoxRect(w), attackerDice, defenderDice);
                    DrawAttackForecastBox(GameplayLayout.GetAttackForecastBoxRect(w), attackerDice, defenderDice);
                    bool canAttack = CanTriggerAttack();

                    if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "ZAR AT", canAttack ? v1BtnCoral : v1BtnDisabled, canAttack))
                    {
                        TryTriggerAttack();
                    }

                    if (isOnlineMatch)
                    {
                        if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark))
                        {
                            target = selected = -1;
                            PlayCue(GameCue.Select);
                        }
                    }
                    else
                    {
                        // Series attack is offered only offline, needs a connection, and needs the
                        // source to have at least 2 more troops than the target. For example, 7 vs
                        // 5 qualifies, while 6 vs 5 does not.
                        bool canSeries = selected > 0 & hasTarget && s.troops[selected] >= s.troops[target] + 2 && !disconnected;
                        if (V1Button(GameplayLayout.GetSidebarSecondaryLeftRect(w, h), "Seri saldırı", canSeries ? v1BtnDark : v1BtnDisabled, canSeries))
                        {
                            StartSeriesBattle(selected, target);
                        }

                        if (V1Button(GameplayLayout.GetSidebarSecondaryRightRect(w, h), "Temizle", v1BtnDark))
                        {
                            target = selected = -1;
                            PlayCue(GameCue.Select);
                        }
                    }
                }

                // The conquest counter appears only when a per-turn cap is set, that is when
                // MaxConquestsPerTurn is above 0. For example, with a cap of 3 and 1 conquest so
                // far, " · Bu tur fetih: 1/3" is appended.
                string conqStr = model.MaxConquestsPerTurn > 0 ? " · Bu tur fetih: " + model.ConquestCountThisTurn.ToString() + "/" + model.MaxConquestsPerTurn.ToString() : "";
                // This uses the same priority as the draft reason: connection, then pending server
                // move. After those, a reached conquest cap overrides the default hint. For
                // example, cap 3 with count 3 shows the limit message followed by "3/3".
                string reason = disconnected
                    ? "(Bağlantı bekleniyor)"
                    : (HasPendingOnlineMove
                        ? (!string.IsNullOrEmpty(pendingCommandId)
                            ? "(Hamle sonucu doğrulanıyor…)"
                            : "(Hamle sunucuda onaylanıyor)")
                        : (model.MaxConquestsPerTurn > 0 && model.ConquestCountThisTurn >= model.MaxConquestsPerTurn
                            ? "Bu tur fetih sınırına (" + model.MaxConquestsPerTurn.ToString() + ") ulaşıldı." + conqStr
                            : ($"Kaynakta en az 1 asker kalır.\nOlasılıklar yalnız tek atış içindir.{conqStr}")));

                AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), reason, small);
                bool canAdvanceAttack = CanTriggerAdvancePhase();
                // Returns after advancing so the attack controls are not drawn again once the
                // phase has moved to fortify.
                if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "TAKVİYEYE GEÇ", canAdvanceAttack ? v1BtnCoral : v1BtnDisabled, canAdvanceAttack))
                {
                    TryTriggerAdvancePhase();
                    return;
                }
            }
            else if (s.phase == Phase.Fortify)
            {
                // A distant fortify is a long-range transfer as judged by the model for this
                // source and target. It changes the title and the reason line, and
                // MaxFortifyAmount may allow fewer troops.
                bool distantFortify = selected > 0 && target > 0 && model.IsDistantFortify(selected, target);
                string sidebarTitle = (selected > 0 && target > 0) ? (distantFortify ? "TAKVİYE / UZAK NAKİL" : "TAKVİYE / KARA AKTARIMI") : "TAKVİYE";
                // Titles longer than 16 characters drop to 18 points. That covers both titles
                // shown once a pair is chosen, and the bare title stays at 22.
                GUIStyle sidebarFortifyTitle = new GUIStyle(c)
                {
                    fontSize = sidebarTitle.Length > 16 ? 18 : 22
                };
                AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), sidebarTitle, sidebarFortifyTitle);
                // s.fortified overrides the step text, so once this turn's single transfer is done
                // the steps are no longer shown.
                string step = s.fortified
                    ? "AKTARIM TAMAMLANDI"
                    : selected > 0 && target > 0
                        ? "3. ADIM · ASKER MİKTARINI AKTAR"
                        : selected > 0
                            ? "2. ADIM · HEDEF DOST BÖLGEYİ SEÇ"
                            : "1. ADIM · KAYNAK BÖLGE SEÇ";

                AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), step, d);

                if (selected > 0 && s.owners[selected] == s.player)
                {
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "KAYNAK · SENİN BÖLGEN",
                        model.Region(selected).name,
                        s.troops[selected] + " asker",
                        GameplayLayout.MetalGold,
                        GameplayLayout.MetalGold);
                }
                else
                {
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarSourceCardRect(w),
                        "KAYNAK · SENİN BÖLGEN",
                        "En az 2 askerli bölgeni seç",
                        "—",
                        GameplayLayout.TextMuted,
                        new Color32(65, 92, 97, 255));
                }

                // The target card only appears when FortifyError finds nothing wrong with the
                // pair. A target owned by someone else is shown as support for that teammate,
                // using the gold accent instead of teal.
                if (selected > 0 && target > 0 && model.FortifyError(selected, target) == null)
                {
                    int owningPlayer = s.owners[target];
                    bool teamSupport = owningPlayer != s.player;
                    string subLabel = teamSupport ? "MÜTTEFİKE DESTEK" : "HEDEF · SENİN BÖLGEN";
                    string header = teamSupport ? "P" + (owningPlayer + 1) + " " + model.PlayerName(owningPlayer) + " · " + model.Region(target).name : model.Region(target).name;
                    // The preview adds the shared amount to the target, for example 3 → 7 asker
                    // with amount 4.
                    string leftText = s.troops[target] + " → " + (s.troops[target] + amount) + " asker";
                    Color teamTargetAccent = teamSupport ? GameplayLayout.MetalGold : GameplayLayout.FortifyTeal;
                    DrawSidebarRegionCard(GameplayLayout.GetSidebarTargetCardRect(w), subLabel, header, leftText, teamTargetAccent, teamTargetAccent);
                }
                else
                {
                    string targetPrompt = (selected <= 0) ? "Önce kaynak bölge seç" : (model.IsTeamMode ? "Bağlantılı dost bölge seç" : "Bağlantılı bir kendi bölgende seç");
                    DrawSidebarRegionCard(
                        GameplayLayout.GetSidebarTargetCardRect(w),
                        "HEDEF BÖLGE",
                        targetPrompt,
                        "—",
                        GameplayLayout.TextMuted,
                        new Color32(65, 92, 97, 255));
                }

                // With a full pair, the model sets the transfer ceiling. With only your own source
                // picked, it is every troop but one, for example 6 troops give 5. Otherwise it is
                // 0, which leaves amount at 1 with the stepper frozen.
                int maxF = selected > 0 && target > 0
                    ? model.MaxFortifyAmount(selected, target)
                    : selected > 0 && s.owners[selected] == s.player
                        ? Math.Max(0, s.troops[selected] - 1)
                        : 0;

                // This re-clamps the amount shared with the draft panel, so a value carried over
                // from placing troops cannot go past this phase's ceiling.
                amount = Mathf.Clamp(amount, 1, Math.Max(1, maxF));
                if (V1Button(GameplayLayout.GetFortifyAmountMinusRect(w), "−", v1BtnDark, amount > 1))
                {
                    amount--;
                }

                Rect fortifyAmountValueRect = GameplayLayout.GetFortifyAmountValueRect(w);
                Fill(fortifyAmountValueRect, new Color32(24, 58, 65, 255));
                DrawRectOutline(fortifyAmountValueRect, GameplayLayout.MetalGold, 1.2f);
                AtlasGraphics.Label(fortifyAmountValueRect, amount.ToString(), draftValue);

                if (V1Button(GameplayLayout.GetFortifyAmountPlusRect(w), "+", v1BtnDark, amount < maxF))
                {
                    amount++;
                }

                if (V1Button(GameplayLayout.GetFortifyAmountAllRect(w), "Tümü", draftAmountButton, amount < maxF))
                {
                    amount = Math.Max(1, maxF);
                }

                // Tactical matches check the pair and the once-per-turn fortified flag here
                // directly. Other matches defer to CanTriggerFortify. The click goes to the
                // matching path below.
                bool canTriggerFort = (s.isTacticalBirlikMatch) ? (selected > 0 && target > 0 && model.FortifyError(selected, target) == null && !s.fortified) : CanTriggerFortify();
                bool isTeamAidT = selected > 0 && target > 0 && s.owners[target] != s.player;
                string cta = isTeamAidT ? "MÜTTEFİKE AKTAR" : "ASKER AKTAR";
                if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), cta, canTriggerFort ? v1BtnCoral : v1BtnDisabled, canTriggerFort))
                {
                    if (s.isTacticalBirlikMatch)
                    {
                        // The tactical path passes the selection and the clamped amount
                        // explicitly. TryTriggerFortify takes no arguments.
                        FortifyTactical(selected, target, amount);
                    }
                    else
                    {
                        TryTriggerFortify();
                    }
                }

                if (isOnlineMatch)
                {
                    if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark))
                    {
                        target = selected = -1;
                        PlayCue(GameCue.Select);
                    }
                }
                else
                {
                    // The route button is offered only offline and needs a valid pair. Online
                    // matches get a single clear button in its place.
                    bool canRoute = selected > 0 && target > 0 && model.FortifyError(selected, target) == null;
                    if (V1Button(GameplayLayout.GetSidebarSecondaryLeftRect(w, h), "Rota", canRoute ? v1BtnDark : v1BtnDisabled, canRoute))
                    {
                        OpenTransferRoute();
                    }

                    if (V1Button(GameplayLayout.GetSidebarSecondaryRightRect(w, h), "Temizle", v1BtnDark))
                    {
                        target = selected = -1;
                        PlayCue(GameCue.Select);
                    }
                }

                // The reason line is picked in priority order: connection, pending server move,
                // transfer already made, the model's FortifyError text in brackets, the
                // distant-transfer ceiling, and then the team-aid or default hint.
                string reason = disconnected
                    ? "(Bağlantı bekleniyor)"
                    : (HasPendingOnlineMove
                        ? (!string.IsNullOrEmpty(pendingCommandId)
                            ? "(Hamle sonucu doğrulanıyor…)"
                            : "(Hamle sunucuda onaylanıyor)")
                        : (s.fortified
                            ? "Bu tur takviye yapıldı."
                            : (selected > 0 && target > 0 && model.FortifyError(selected, target) != null
                                ? "(" + model.FortifyError(selected, target) + ")"
                                : ((distantFortify)
                                    ? "Uzak nakil: bu tur taşınabilecek en fazla " + maxF + " asker"
                                    : (isTeamAidT ? "Müttefike destek · Bu turdaki takviye hakkını kullanır." : "İki bağlı bölgen arasında 1 kez aktarım yapabilirsin.")))));

                AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), reason, small);
                bool canAdvanceFortify = CanTriggerAdvancePhase();
                // TURU BİTİR (end turn) is the last control drawn, so no early return is needed
                // after advancing here.
                if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "TURU BİTİR", canAdvanceFortify ? v1BtnCoral : v1BtnDisabled, canAdvanceFortify))
                {
                    TryTriggerAdvancePhase();
                }
            }
        }
    }
}
