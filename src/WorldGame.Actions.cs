/*
 * Draws the match-setup team panel and exposes the gameplay moves as Can/Try pairs, plus the
 * conquest banner and the main desktop gameplay frame. The setup panel edits setupConfig in place:
 * team names, slot colours, human/bot type, bot difficulty, and adding or removing slots. Each Can
 * method only reads the modal, screen, online flags and model.State. Each Try method re-runs its
 * Can check and then either sends an online command, hands off to a tactical-mode helper, or
 * mutates the model through Action and shows feedback. DrawV1Gameplay maps Enter to the current
 * phase's primary Try method, draws every panel with GUI disabled while a modal is open, and then
 * draws the modal and the disconnect modal on top. The selected, target and amount fields are the
 * shared inputs for every move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        // Setup ve diğer custom panel fonksiyonları (V1 uyumlu)
        private void DrawSetupTeamPanel(float refX, float refY, int teamId)
        {
            // The frame colour is gold for team 0 and cool blue otherwise; teamCol is reused later
            // for the empty-name placeholder.
            Rect pr = MatchSetupLayout.GetTeamPanelRect(refX, refY, teamId);
            Fill(pr, MatchSetupLayout.ColorPanelBg);
            Color teamCol = teamId == 0 ? MatchSetupLayout.ColorGold : MatchSetupLayout.ColorCoolBlue;
            DrawRectOutline(pr, teamCol, 1.4f);

            // Takım Adı Input
            Rect titleR = MatchSetupLayout.GetTeamTitleRect(refX, refY, teamId);
            // A null name is read as "" so the comparison with the TextField result works; the
            // field accepts at most 24 characters.
            string currentName = teamId == 0 ? setupConfig.teamAName ?? "" : setupConfig.teamBName ?? "";
            string newName = GUI.TextField(titleR, currentName, 24, v1InputBox);
            // Only a real edit is stored, after passing through SanitizeTeamName. Like most edits
            // in this panel, it also switches preset to "custom".
            if (newName != currentName)
            {
                string sanitized = MatchConfig.SanitizeTeamName(newName);
                if (teamId == 0) setupConfig.teamAName = sanitized;
                else setupConfig.teamBName = sanitized;
                setupConfig.preset = "custom";
            }

            // Takım adı boşsa yer tutucu etiket gösterilir
            if (string.IsNullOrEmpty(currentName))
            {
                GUIStyle plStyle = new GUIStyle(v1Body) { fontSize = 17, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft };
                plStyle.normal.textColor = new Color(teamCol.r, teamCol.g, teamCol.b, 0.45f);
                AtlasGraphics.Label(new Rect(titleR.x + 8, titleR.y, titleR.width - 16, titleR.height), teamId == 0 ? "TAKIM A (Adı Değiştir)" : "TAKIM B (Adı Değiştir)", plStyle);
            }

            // Üye Sayacı
            Rect countR = MatchSetupLayout.GetTeamCountRect(refX, refY, teamId);
            // activeCount is computed once before the loop. It gates both the remove button (more
            // than one active) and the add button (fewer than three active), so changes made by
            // clicks in this frame do not update it until the next repaint.
            int activeCount = setupConfig.TeamCount(teamId);
            GUIStyle countStyle = new GUIStyle(v1Body) { fontSize = 16, alignment = TextAnchor.MiddleRight };
            countStyle.normal.textColor = MatchSetupLayout.ColorTextSecondary;
            AtlasGraphics.Label(countR, $"{activeCount} / 3 Oyuncu", countStyle);

            // Each team has three rows. Team 0 uses slot ids 0–2 and team 1 uses 3–5, so team 1
            // row 2 maps to slotId 5. A slot may be absent from setupConfig.slots, leaving it
            // null.
            for (int i = 0; i < 3; i++)
            {
                int slotId = teamId == 0 ? i : i + 3;
                MatchSlot slot = setupConfig.slots.FirstOrDefault(s => s.slotId == slotId);
                Rect rowR = MatchSetupLayout.GetSlotRowRect(refX, refY, teamId, i);

                if (slot != null && slot.isActive)
                {
                    Fill(rowR, MatchSetupLayout.ColorSlotActiveBg);
                    DrawRectOutline(rowR, MatchSetupLayout.ColorSlotBorder, 1f);

                    // Renk butonu
                    Rect colR = MatchSetupLayout.GetSlotColorButtonRect(rowR);
                    // The swatch shows the effective colour index, which is the same value the
                    // cycling and collision checks below compare against.
                    int effCol = setupConfig.GetEffectiveColorIndex(slot.slotId);
                    Color uiCol = PaletteColor(effCol);
                    Fill(colR, uiCol);
                    DrawRectOutline(colR, Color.white, 1.5f);

                    GUIStyle pIdStyle = new GUIStyle(v1Body) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    // Palette indices 2 and 5 get a dark label; all other indices get a white one.
                    pIdStyle.normal.textColor = (effCol == 2 || effCol == 5) ? new Color(0.1f, 0.12f, 0.15f, 1f) : Color.white;
                    // The label shows the 1-based player index of the slot, for example index 0
                    // shows "P1".
                    int pNum = setupConfig.GetPlayerIndexForSlot(slot.slotId) + 1;
                    AtlasGraphics.Label(colR, "P" + pNum, pIdStyle);

                    // An invisible button over the swatch advances to the next of six colours,
                    // wrapping 5 to 0. If another active slot already shows that colour, the two
                    // slots swap colours instead of sharing one. For example, if this slot is 4
                    // and another slot is 5, a click gives this slot 5 and the other slot 4.
                    if (AtlasGraphics.Button(colR, GUIContent.none, GUIStyle.none))
                    {
                        PlayCue(GameCue.Select);
                        int nextCand = (effCol + 1) % 6;
                        MatchSlot occupying = setupConfig.ActiveSlots.FirstOrDefault(s => s.slotId != slot.slotId && setupConfig.GetEffectiveColorIndex(s.slotId) == nextCand);
                        if (occupying != null) { occupying.colorIndex = effCol; slot.colorIndex = nextCand; }
                        else { slot.colorIndex = nextCand; }
                        setupConfig.preset = "custom";
                    }

                    // İsim tuşu
                    Rect nameR = MatchSetupLayout.GetSlotNameRect(rowR);
                    // The online host's own slot (id 0) is a fixed label. Local humans get an
                    // editable field of up to 14 characters, written straight into slot.name each
                    // frame. Bots, and humans in online setup, show a plain label.
                    if (slot.slotId == 0 && isOnlineSetup)
                    {
                        GUIStyle hostTextStyle = new GUIStyle(v1Body) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                        hostTextStyle.normal.textColor = MatchSetupLayout.ColorTextPrimary;
                        AtlasGraphics.Label(nameR, slot.name + " (Sen / Host)", hostTextStyle);
                    }
                    else if (slot.IsHuman && !isOnlineSetup)
                    {
                        slot.name = GUI.TextField(nameR, slot.name, 14, v1InputBox);
                    }
                    else
                    {
                        GUIStyle bNameStyle = new GUIStyle(v1Body) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                        bNameStyle.normal.textColor = MatchSetupLayout.ColorTextPrimary;
                        AtlasGraphics.Label(nameR, slot.name, bNameStyle);
                    }

                    // Alt satır: insan/bot bilgisi ve bot zorluk döngüsü
                    Rect subTR = MatchSetupLayout.GetSlotSubtitleRect(rowR);
                    // The subtitle follows the same three cases as the name. Only the bot case is
                    // clickable.
                    if (slot.slotId == 0 && isOnlineSetup)
                    {
                        GUIStyle infoStyle = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                        infoStyle.normal.textColor = MatchSetupLayout.ColorTextMuted;
                        AtlasGraphics.Label(subTR, "1. İnsan (Oda Kurucusu)", infoStyle);
                    }
                    else if (slot.IsHuman)
                    {
                        GUIStyle infoStyle = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                        infoStyle.normal.textColor = MatchSetupLayout.ColorTextMuted;
                        string txT = isOnlineSetup ? "İnsan oyuncu / Kodla bağlanacak" : $"İnsan ({slot.slotId + 1}. Oyuncu)";
                        AtlasGraphics.Label(subTR, txT, infoStyle);
                    }
                    else
                    {
                        // The clamp protects only the lookup into BotDifficultyNames; the stored
                        // level is cycled as-is with modulo 6. A stored level of 7 displays the
                        // name at index 5, and a click sets it to (7+1)%6 = 2.
                        int l = Mathf.Clamp(slot.botLevel, 0, 5);
                        string zorlukAdi = MatchConfig.BotDifficultyNames[l];
                        GUIStyle botInfoStyle = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                        botInfoStyle.normal.textColor = GameplayLayout.MetalGold;
                        if (AtlasGraphics.Button(subTR, new GUIContent("Bot (" + zorlukAdi + ") · değiştir", "Bu botun zorluk seviyesini değiştir"), botInfoStyle))
                        {
                            PlayCue(GameCue.Select);
                            slot.botLevel = (slot.botLevel + 1) % 6;
                            setupConfig.preset = "custom";
                        }
                    }

                    // Insan / Bot toggle tuşu
                    Rect typeBtnR = MatchSetupLayout.GetSlotTypeButtonRect(refX, refY, teamId, i);
                    // The online host slot shows a disabled "İnsan" button whose click result is
                    // ignored, so the host cannot become a bot.
                    if (slot.slotId == 0 && isOnlineSetup)
                    {
                        GUIStyle disableKickStyle = new GUIStyle(v1BtnDisabled) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                        V1Button(typeBtnR, "İnsan", disableKickStyle);
                    }
                    else
                    {
                        string currentTypeLabel = slot.IsHuman ? "İnsan" : "Bot";
                        GUIStyle typeStyle = new GUIStyle(v1BtnDark) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                        if (V1Button(typeBtnR, currentTypeLabel, typeStyle))
                        {
                            PlayCue(GameCue.Select);
                            // Toggling the type also swaps default names. Becoming a bot replaces
                            // an empty name, or one starting with "Oyuncu" or "İnsan", with a bot
                            // name chosen by slotId mod 6, so slot 4 gets "Bot Epsilon". Becoming
                            // human replaces a "Bot…" name with "Oyuncu n", where n is slotId+1.
                            // Any other custom name is kept.
                            slot.slotType = slot.IsHuman ? SlotType.Bot : SlotType.Human;
                            if (slot.IsBot && (string.IsNullOrEmpty(slot.name) || slot.name.StartsWith("Oyuncu") || slot.name.StartsWith("İnsan")))
                            {
                                string[] defs = { "Bot Alfa", "Bot Beta", "Bot Gama", "Bot Delta", "Bot Epsilon", "Bot Zeta" };
                                slot.name = defs[slot.slotId % defs.Length];
                            }
                            else if (slot.IsHuman && slot.name.StartsWith("Bot"))
                            {
                                slot.name = $"Oyuncu {slot.slotId + 1}";
                            }
                            setupConfig.preset = "custom";
                        }
                    }

                    // Kaldır tuşu
                    if (activeCount > 1 && !(slot.slotId == 0 && isOnlineSetup))
                    {
                        Rect remR = MatchSetupLayout.GetSlotRemoveButtonRect(refX, refY, teamId, i);
                        GUIStyle remStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                        if (V1Button(remR, "✕", remStyle))
                        {
                            PlayCue(GameCue.Select);
                            slot.isActive = false;
                            setupConfig.preset = "custom";
                        }
                    }
                }
                else
                {
                    // Sönük vakant slot kartı
                    Fill(rowR, MatchSetupLayout.ColorSlotInactiveBg);
                    DrawRectOutline(rowR, new Color(0.12f, 0.2f, 0.22f, 0.6f), 1f);
                    // A vacant row offers the add button only while the team has fewer than three
                    // active slots. An added slot always starts as a bot.
                    if (activeCount < 3)
                    {
                        Rect addR = new Rect(rowR.x + 16f, rowR.y + 24f, rowR.width - 32f, 44f);
                        GUIStyle addStyle = new GUIStyle(v1BtnDark) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
                        if (V1Button(addR, "+ Oyuncu Ekle", addStyle))
                        {
                            PlayCue(GameCue.Select);
                            // A slot missing from the list is created with a bot name and colour
                            // chosen by slotId (slotId % 6). An existing slot is reactivated as a
                            // bot; it keeps its name unless that is empty, and keeps its colour
                            // unless colorIndex is negative.
                            if (slot == null)
                            {
                                string[] defs = { "Bot Alfa", "Bot Beta", "Bot Gama", "Bot Delta", "Bot Epsilon", "Bot Zeta" };
                                slot = new MatchSlot { slotId = slotId, teamId = teamId, slotType = SlotType.Bot, name = defs[slotId % defs.Length], isActive = true, colorIndex = slotId % 6 };
                                setupConfig.slots.Add(slot);
                            }
                            else
                            {
                                slot.isActive = true;
                                slot.slotType = SlotType.Bot;
                                if (slot.colorIndex < 0) slot.colorIndex = slotId % 6;
                                if (string.IsNullOrEmpty(slot.name))
                                {
                                    string[] defs = { "Bot Alfa", "Bot Beta", "Bot Gama", "Bot Delta", "Bot Epsilon", "Bot Zeta" };
                                    slot.name = defs[slotId % defs.Length];
                                }
                            }
                            // If the activated slot's colour collides with another active slot, it
                            // takes the lowest free index from 0–5. For example, with 0, 1 and 3
                            // taken, it gets 2. If no index is free, colorIndex is left unchanged.
                            var taken = new HashSet<int>(setupConfig.ActiveSlots.Where(s => s.slotId != slot.slotId).Select(s => setupConfig.GetEffectiveColorIndex(s.slotId)));
                            if (taken.Contains(setupConfig.GetEffectiveColorIndex(slot.slotId)))
                            {
                                for (int cand = 0; cand < 6; cand++) { if (!taken.Contains(cand)) { slot.colorIndex = cand; break; } }
                            }
                            setupConfig.preset = "custom";
                        }
                    }
                }
            }
        }

        /// <summary>Seçili bölge (raw id).</summary>
        public int SelectedRegion { get { return selected; } set { selected = value; } }

        /// <summary>Hedef bölge (raw id).</summary>
        public int TargetRegion { get { return target; } set { target = value; } }

        /// <summary>Hareket miktarı (asker).</summary>
        public int MoveAmount { get { return amount; } set { amount = value; } }

        // ===================================================================
        // Can*/Try* çiftleri: CanX() yalnız durumu okur ve hamlenin şu an
        // geçerli olup olmadığını söyler; TryX() geçerliyse hamleyi uygular
        // (online maçta hamleyi gönderir).

        /// <summary>Yerleştir butonu şu an geçerli bir hamle ise true.
        /// Pure: state'teki alanlara bakar, dokunmaz.</summary>
        public bool CanTriggerPlace()
        {
            // This gate is repeated in the Can methods: no modal, the gameplay screen, and no
            // computer turn. Online it also requires our turn, no pending move, and no disconnect
            // or reconnect in progress.
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            var State = model?.State;
            if (State == null) return false;
            if (State.phase != Phase.Draft || State.winner >= 0) return false;
            // A selection of zero or below counts as nothing selected; the Try methods reset
            // selected to -1 after a phase change.
            if (selected <= 0 || State.owners[selected] != State.player) return false;
            if (State.reserve <= 0) return false;
            // Stack cap: bölgeye yığılabilecek kalan asker.
            int cap = model != null ? model.EffectiveArmyCap : WorldModel.MaximumArmy;
            int stackCap = Math.Min(State.reserve, cap - State.troops[selected]);
            if (amount < 1 || amount > stackCap) return false;
            // Bölge zaten tam cap yığılmışsa hamle geçersiz (saf alan kontrolü).
            if (State.troops[selected] >= cap) return false;
            return true;
        }

        /// <summary>TryTriggerPlace: Can geçerliyse model.Place'ı çalıştırır ve
        /// hamle başarılıysa feedback hazırlar. Widget render düzeyine
        /// inmez. Geri dönüş: hamle denendi mi.</summary>
        public bool TryTriggerPlace()
        {
            // Routing order: an online match sends a Place command without touching the local
            // model; tactical birlik mode deploys units of chosenDeployType; otherwise model.Place
            // runs through Action. Feedback appears only if Action reports success. Outside
            // tactical mode, a true result means the move was attempted, not that it succeeded.
            if (!CanTriggerPlace()) return false;
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                SendOnlineMove(CommandType.Place, selected, -1, amount, null);
                return true;
            }
            // Birlik modunda birimleri haritaya yerleştir (tactical deploy).
            if (model?.State != null && model.State.isTacticalBirlikMatch)
            {
                return DeployTacticalUnits(selected, chosenDeployType, amount);
            }
            if (Action(() => model.Place(selected, amount)))
            {
                ShowFeedback(selected, selected, amount, model.State.player, model.State.player, FeedbackKind.Reinforcement);
            }
            return true;
        }

        /// <summary>Destek Ver: seçili bölgeye yedekten asker bağışı.
        /// Kurallar model.DonateAidError içinde denetlenir.</summary>
        public bool CanTriggerDraftAid()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            var State = model?.State;
            if (State == null) return false;
            if (State.phase != Phase.Draft || State.winner >= 0) return false;
            if (selected <= 0) return false;
            // Ownership, amount and every other aid rule are left to DonateAidError; a null result
            // means the donation is allowed.
            return model.DonateAidError(selected, amount) == null;
        }

        public bool TryTriggerDraftAid()
        {
            if (!CanTriggerDraftAid()) return false;
            // The receiving owner is read before the move and used as the receiving side of the
            // feedback. The online command puts the region in the target argument with -1 as the
            // source.
            int teamMateOwner = model.State.owners[selected];
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                SendOnlineMove(CommandType.DonateAid, -1, selected, amount, null);
                return true;
            }
            if (Action(() => model.DonateAid(selected, amount)))
            {
                ShowFeedback(selected, selected, amount, model.State.player, teamMateOwner, FeedbackKind.Reinforcement);
            }
            return true;
        }

        /// <summary>Saldır: geçerli bir kaynak/hedef çifti seçiliyse true. Pure trigger.</summary>
        public bool CanTriggerAttack()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            var State = model?.State;
            if (State == null) return false;
            if (State.phase != Phase.Attack || State.winner >= 0) return false;
            if (selected <= 0 || target <= 0) return false;
            // Seçili bölge oyuncuya ait olmalı, hedef bölge rakibe ait olmalı.
            if (State.owners[selected] != State.player || State.owners[target] == State.player) return false;
            // Model saldırıyı reddediyorsa attack açılmaz.
            if (model.AttackError(selected, target) != null) return false;
            return true;
        }

        public bool TryTriggerAttack()
        {
            // Attack has no online or tactical branch here; both regions go straight to
            // StartBattle.
            if (!CanTriggerAttack()) return false;
            StartBattle(selected, target);
            return true;
        }

        public bool CanTriggerRepeatAttack()
        {
            // Tekrar Saldır : aynı source→target ile ikinci battle. Bölge ele geçirilmemiş ve
            // saldıran tarafında hâlâ kuvvet olmalı.
            if (modal != "battle" || screenState != ScreenState.Gameplay) return false;
            // Unlike the other Can methods, this one requires the "battle" modal to be open. The
            // last battle must not have captured the region, and repeating waits until
            // battleRevealAt in unscaled time has passed.
            if (battle == null || battle.captured) return false;
            // A repeat is blocked until the previous battle's dice are revealed.
            if (UnityEngine.Time.unscaledTime < battleRevealAt) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            var State = model?.State;
            if (State == null) return false;
            if (State.phase != Phase.Attack || State.winner >= 0) return false;
            // The regions come from the last battle rather than the current selection, so a repeat
            // targets the same pair even if the selection has changed. The local target shadows
            // the field.
            int source = battle.source;
            int target = battle.target;
            if (source <= 0 || target <= 0) return false;
            if (State.owners[source] != State.player || State.owners[target] == State.player) return false;
            // Battle arasında blokaj oluşmuşsa tekrar saldırı açılmaz.
            if (model.AttackError(source, target) != null) return false;
            return true;
        }

        public bool TryTriggerRepeatAttack()
        {
            if (!CanTriggerRepeatAttack()) return false;
            int source = battle.source;
            int target = battle.target;
            StartBattle(source, target);
            return true;
        }

        public bool CanTriggerFortify()
        {
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            // Apart from the modal and screen checks, every fortify rule lives in
            // FortifyBlockReason; a null reason means allowed. TryTriggerFortify shows that same
            // reason when it refuses.
            return FortifyBlockReason() == null;
        }

        public bool TryTriggerFortify()
        {
            if (!CanTriggerFortify()) { Notify(FortifyBlockReason()); return false; }
            // The receiving owner is read before the move for the transfer feedback. Unlike Place,
            // the local path returns false when Action fails, so the result reflects success.
            int teamMateOwner = model.State.owners[target];
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                SendOnlineMove(CommandType.Fortify, selected, target, amount, null);
                return true;
            }
            // Birlik modunda taktik taşıma
            if (model?.State != null && model.State.isTacticalBirlikMatch)
            {
                return FortifyTactical(selected, target, amount);
            }
            if (!Action(() => model.Fortify(selected, target, amount))) return false;
            ShowFeedback(selected, target, amount, model.State.player, teamMateOwner, FeedbackKind.Transfer);
            return true;
        }

        public bool CanTriggerDiscardReserve()
        {
            // Boş Ele Dön : draft aşamasında, reserve > 0 ve eldeki askerler için
            // artık yerleştirilebilecek hedef yok.
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            var State = model?.State;
            if (State == null) return false;
            if (State.phase != Phase.Draft || State.winner >= 0) return false;
            // Discarding is offered only when no trade is forced, the reserve is positive, and
            // TotalRemainingDraftCapacity reports that no region of the current player can take
            // another soldier.
            if (model.MustTrade) return false;
            if (State.reserve <= 0) return false;
            return model.TotalRemainingDraftCapacity(State.player) == 0;
        }

        public bool TryTriggerDiscardReserve()
        {
            if (!CanTriggerDiscardReserve()) return false;
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                // The DiscardReserve command carries no region or amount, so all three numeric
                // arguments are zero.
                SendOnlineMove(CommandType.DiscardReserve, 0, 0, 0, null);
                return true;
            }
            if (Action(() => model.DiscardUnusableReserve())) PlayCue(GameCue.Turn);
            return true;
        }

        public bool CanTriggerAdvancePhase()
        {
            // Aşamayı Geç / Sırayı Bitir : pure state-machine.
            //  Draft : reserve == 0 ve MustTrade değilse geçilebilir.
            //  Attack / Fortify: her zaman geçilebilir.
            // ComputerTurn iken butonlar pasif (modal yoksa bile insan input'unu blokaj).
            if (modal != "" || screenState != ScreenState.Gameplay) return false;
            if (isOnlineMatch)
            {
                if (!IsOnlineMyTurn() || HasPendingOnlineMove || isOnlineDisconnected || isReconnecting) return false;
            }
            if (ComputerTurn) return false;
            var State = model?.State;
            if (State == null) return false;
            if (State.winner >= 0) return false;
            // Birlik modunda, aktif bölgedeki savaş henüz onaylanmadıysa sıra/aşama geçilmez.
            if (State.isTacticalBirlikMatch &&
                ((tacticalMapEngagement != null && !tacticalMapEngagement.isConfirmed) ||
                 (State.activeEngagement != null && !string.IsNullOrEmpty(State.activeEngagement.engagementId) && !State.activeEngagement.isConfirmed)))
                return false;
            // Draft can be left only with an empty reserve and no forced trade. Attack and Fortify
            // can always be left. Any other phase returns false.
            if (State.phase == Phase.Draft)
            {
                return State.reserve == 0 && !model.MustTrade;
            }
            else if (State.phase == Phase.Attack)
            {
                return true;
            }
            else if (State.phase == Phase.Fortify)
            {
                return true;
            }
            return false;
        }

        public bool TryTriggerAdvancePhase()
        {
            if (!CanTriggerAdvancePhase()) return false;
            var State = model.State;
            // Draft and Attack advance with NextPhase; Fortify ends the turn with EndTurn. In
            // online play the selection is cleared right after sending. Locally it is cleared only
            // when Action reports success.
            if (State.phase == Phase.Draft || State.phase == Phase.Attack)
            {
                if (isOnlineMatch && OnlineManager.Instance != null)
                {
                    SendOnlineMove(CommandType.NextPhase, -1, -1, 0, null);
                    selected = target = -1;
                    PlayCue(GameCue.Select);
                    return true;
                }
                if (Action(() => model.NextPhase()))
                {
                    selected = target = -1;
                    PlayCue(GameCue.Select);
                }
                return true;
            }
            if (State.phase == Phase.Fortify)
            {
                // touchInspectedRegion is cleared on every end-turn attempt, before the online or
                // local branch and whatever the outcome.
                touchInspectedRegion = -1;
                if (isOnlineMatch && OnlineManager.Instance != null)
                {
                    SendOnlineMove(CommandType.EndTurn, -1, -1, 0, null);
                    selected = target = -1;
                    PlayCue(GameCue.Turn);
                    return true;
                }
                if (Action(() => model.EndTurn()))
                {
                    selected = target = -1;
                    PlayCue(GameCue.Turn);
                    // After a local end turn, a non-bot next player gets the "handoff" modal, in
                    // team mode or in matches without a computer opponent.
                    if (!model.IsBot(model.State.player))
                    {
                        if (model.IsTeamMode || !State.computerOpponent)
                        {
                            modal = "handoff";
                        }
                    }
                }
                return true;
            }
            return false;
        }

        private void DrawConquestBanner(Rect board)
        {
            // The banner shows only while no modal is open and until conquestBannerUntil in
            // unscaled time.
            if (modal != "" || Time.unscaledTime >= conquestBannerUntil)
            {
                return;
            }

            Rect banner = BattleLayout.GetConquestBannerRect(board);
            // Without a stored name, the attacker index is shown 1-based, so attacker 2 appears as
            // "Oyuncu 3".
            string attacker = !string.IsNullOrEmpty(conquestBannerAttackerName)
                ? conquestBannerAttackerName
                : "Oyuncu " + (conquestBannerAttacker + 1);
            string title = attacker + " → " + conquestBannerRegionName;
            string detail = conquestBannerMoved + " asker bölgeye geçti.";
            // Font sizes are scaled with a physical minimum (18 for the title, 13 for the body and
            // tag) so the text stays readable at small UI scales.
            int titleFont = GameplayLayout.EnsureMinPhysicalFontSize(24, GameplayLayout.CurrentScale, 18f);
            GUIStyle titleStyle = new GUIStyle(v1Title ?? heading) { fontSize = titleFont, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            titleStyle.normal.textColor = V1Theme.TextPrimary;
            GUIStyle bodyStyle = new GUIStyle(v1Body ?? label) { fontSize = GameplayLayout.EnsureMinPhysicalFontSize(16, GameplayLayout.CurrentScale, 13f), alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Overflow };
            bodyStyle.normal.textColor = new Color32(182, 203, 208, 255);

            // Başlık ve detay yüksekliği içeriğe göre hesaplanır; kart gerekirse uzatılır.
            float contentWidth = banner.width - 72f;
            float heightAtLarge = titleStyle.CalcHeight(new UnityEngine.GUIContent(title), contentWidth);
            heightAtLarge = Mathf.Max(32f, heightAtLarge);
            float bodyH = Mathf.Max(32f, bodyStyle.CalcHeight(new UnityEngine.GUIContent(detail), contentWidth));
            float required = 42f + heightAtLarge + 6f + bodyH + 16f;
            if (required > banner.height) banner.height = required;

            // A mouse-down inside the banner is consumed, so controls handled later in this OnGUI
            // pass see a used event. DrawV1Gameplay draws the board before this banner.
            if (Event.current.isMouse && banner.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown)
            {
                Event.current.Use();
            }

            Fill(banner, BattleLayout.BannerBg);
            DrawRectOutline(banner, BattleLayout.BannerBorder, 1.5f);
            int tagFont = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle tagStyle = new GUIStyle(v1Heading ?? heading) { fontSize = tagFont, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            tagStyle.normal.textColor = BattleLayout.BannerBorder;
            // The tag sits at y+16, the title at y+40, and the body 4 px below the title.
            AtlasGraphics.Label(new Rect(banner.x + 36f, banner.y + 16f, banner.width - 72f, 20f), "BÖLGE FETHEDİLDİ", tagStyle);
            AtlasGraphics.Label(new Rect(banner.x + 36f, banner.y + 40f, banner.width - 72f, heightAtLarge), title, titleStyle);
            AtlasGraphics.Label(new Rect(banner.x + 36f, banner.y + 44f + heightAtLarge, banner.width - 72f, bodyH), detail, bodyStyle);
        }

        private void DrawV1Gameplay(float w, float h)
        {
            // On mobile with atlas graphics available, a separate layout draws the whole frame and
            // this method returns early.
            if (AtlasGraphics.Available && IsMobilePlatform)
            {
                DrawAtlasMobileGameplay(w, h);
                return;
            }

            // Deep background
            Fill(new Rect(0, 0, w, h), GameplayLayout.DeepBg);

            // While a modal is open, all controls below are disabled. GUI.enabled is restored
            // before the modal is drawn so the modal stays interactive.
            bool modalOpen = modal != "";
            bool prevEnabled = GUI.enabled;
            GUI.enabled = prevEnabled && !modalOpen;

            // Klavye kisayolu: Enter = aktif asamanin birincil eylemi.
            // Draft'ta Yerleştir, Attack'ta Saldır, Fortify'da Devam et. Modal acilmis
            // iken tetiklenmez. Keyboard event consume edilir.
            if (!modalOpen && Event.current.type == EventType.KeyDown)
            {
                // The Can check runs before Use, so Enter stays unconsumed when the phase's
                // primary action is not valid. model.State is read directly here.
                if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                {
                    MatchState state = model.State;
                    if (state.phase == Phase.Draft && CanTriggerPlace())
                    {
                        Event.current.Use();
                        TryTriggerPlace();
                    }
                    else if (state.phase == Phase.Attack && CanTriggerAttack())
                    {
                        Event.current.Use();
                        TryTriggerAttack();
                    }
                    else if (state.phase == Phase.Fortify && CanTriggerFortify())
                    {
                        Event.current.Use();
                        TryTriggerFortify();
                    }
                }
            }

            // ============ TOP BAR ============
            if (AtlasGraphics.Available)
            {
                DrawAtlasTopBar(w);
            }
            else
            {
                DrawV1TopBar(w);
            }

            // Araç paneli — üst barın altında.
            DrawV1MapToolbar(w); // h burada kullanılmıyor (panel w'ye göre konumlanıyor)

            // ============ MAP AREA ============
            board = GameplayLayout.GetBoardRect(w, h);
            Fill(board, GameplayLayout.OceanBg);
            DrawRectOutline(board, GameplayLayout.BoardBorder, 1.5f);

            // Shared coordinate-normalized ocean map background (entirely splashed behind overlays)
            if (V1Theme.OceanMapTex != null)
            {
                GUI.DrawTexture(board, V1Theme.OceanMapTex, ScaleMode.StretchToFill);
            }

            // Board Polygons & Hover Pulsing
            DrawBoard(board, !modalOpen);

            // Conquest banner, then compass rose marker on bottom-left
            DrawConquestBanner(board);
            // The compass rose is drawn only when atlas graphics are unavailable, in the board's
            // bottom-left corner with a 16 px margin.
            if (V1Theme.CompassRoseTex != null && !AtlasGraphics.Available)
            {
                float roseSize = 96f;
                GUI.DrawTexture(new Rect(board.x + 16f, board.y + board.height - roseSize - 16f, roseSize, roseSize), V1Theme.CompassRoseTex, ScaleMode.ScaleToFit, true);
            }

            // ============ SIDEBAR ============
            Rect sidebarRect = GameplayLayout.GetSidebarRect(w, h);
            DrawV1ActionSidebar(sidebarRect, w, h);

            // ============ STATUS BAR ============
            DrawV1BottomStrip(w, h);

            GUI.enabled = prevEnabled;
            if (modalOpen)
            {
                // The modal is an 800×650 rect centred on the screen.
                DrawModal(new Rect((w - 800f) / 2f, (h - 650f) / 2f, 800f, 650f), w, h);
            }

            // The disconnect modal is drawn last, so it appears above both the gameplay frame and
            // any other modal.
            if (isOnlineDisconnected)
            {
                DrawOnlineDisconnectModal(w, h);
            }
        }
    }
}
