/*
 * Applies server broadcasts for an online match to the local match state and screen, and drives
 * the battle and session flow that follows from them. HandleOnlineStateUpdated copies each
 * snapshot into model.State, settles the local in-flight and pending commands, works out which
 * region changed, and opens or closes the advance, battle and victory modals.
 * HandleOnlineBattlePrepared and HandleOnlineCombatCardSelected fill activePrepareBattle while
 * both sides choose dice and cards, and HandleOnlineBattleReceived replaces it with a finished
 * Battle for animation. lastProcessedBattleId is shared by these handlers so a battle whose result
 * was already shown is not reopened. The session-end, error and back handlers reset the shared
 * connection and UI flags, either keeping a reconnect window open or returning to the main menu.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using BraleMex.Online;
using Unity.Services.Authentication;
using Unity.Netcode;
using Unity.Collections;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        // --- Online Birleşik Durum Makinesi Güncellemeleri ---
        // OnlineManager her yayın aldığında bu metodu çağırır.
        public void HandleOnlineStateUpdated(OnlineStateSnapshot snap)
        {
            // A null model, state or snapshot makes the whole update a no-op, so none of the
            // fields below change.
            if (model == null || model.State == null || snap == null) return;

            // Ana menüdeyken state alıp resetlememek için dönüyoruz
            if (screenState == ScreenState.MainMenu) return;

            MatchState s = model.State;
            
            // 0) Sunucudaki resmi oyuncu sayısını yerel modele zorunlu olarak uygula
            int expectedPlayerCount = snap.playerCount > 0 ? snap.playerCount : (snap.playerNames != null && snap.playerNames.Length > 0 ? snap.playerNames.Length : (s.playerCount > 0 ? s.playerCount : 6));
            // Per-player arrays are rebuilt only when the count or the name array disagrees with
            // the expected count. Every array copied from the snapshot must have exactly that
            // length, or the local one is kept.
            if (s.playerCount != expectedPlayerCount || s.playerNames == null || s.playerNames.Length != expectedPlayerCount)
            {
                s.playerCount = expectedPlayerCount;
                s.isTeamMode = snap.isTeamMode;
                // The mode string follows from the count alone: 6 players gives "team3v3" and any
                // other count gives "team".
                s.gameMode = (s.playerCount == 6) ? "team3v3" : "team";
                s.version = snap.saveVersion > 0 ? snap.saveVersion : 7;
                if (snap.playerNames != null && snap.playerNames.Length == expectedPlayerCount)
                {
                    s.playerNames = (string[])snap.playerNames.Clone();
                    s.player1Name = s.playerNames.Length > 0 ? s.playerNames[0] : "Elif";
                    s.player2Name = s.playerNames.Length > 1 ? s.playerNames[1] : s.player1Name;
                }
                if (snap.playerTeams != null && snap.playerTeams.Length == expectedPlayerCount)
                    s.playerTeams = (int[])snap.playerTeams.Clone();
                if (snap.playerIsBot != null && snap.playerIsBot.Length == expectedPlayerCount)
                    s.playerIsBot = (bool[])snap.playerIsBot.Clone();
                // Existing hands are kept when their length already fits; otherwise each slot gets
                // a new empty CardHand, which the card section further down fills.
                if (s.hands == null || s.hands.Length != expectedPlayerCount)
                    s.hands = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, expectedPlayerCount), _ => new CardHand()));
                // Elimination flags restart all false on a resize and are then overwritten from
                // the snapshot near the end of this method.
                s.eliminated = new bool[expectedPlayerCount];
            }

            // Bot flags are applied again outside the resize block, so a change to a bot slot
            // arrives even when the player count stays the same.
            if (snap.playerIsBot != null && snap.playerIsBot.Length == expectedPlayerCount)
                s.playerIsBot = (bool[])snap.playerIsBot.Clone();
            if (OnlineManager.Instance != null && snap.playerIsBotTakeover != null)
                OnlineManager.Instance.UpdateClientBotTakeoverState(snap.playerIsBotTakeover);

            if (!string.IsNullOrEmpty(snap.teamAName)) s.teamAName = snap.teamAName;
            if (!string.IsNullOrEmpty(snap.teamBName)) s.teamBName = snap.teamBName;

            if (snap.playerColors != null && snap.playerColors.Length == expectedPlayerCount)
                s.playerColors = (int[])snap.playerColors.Clone();

            // Rule limits and draft-aid counters are copied on every snapshot without checks, so
            // the host's values always replace the local ones.
            s.maxConquestsPerTurn = snap.maxConquestsPerTurn;
            s.maxArmyPerTerritory = snap.maxArmyPerTerritory;
            
            if (snap.conquestCountThisTurn != null && snap.conquestCountThisTurn.Length == expectedPlayerCount)
                s.conquestCountThisTurn = (int[])snap.conquestCountThisTurn.Clone();

            if (snap.saveVersion > 0) s.version = snap.saveVersion;
            s.allowDistantFortify = snap.allowDistantFortify;
            s.allowDraftAid = snap.allowDraftAid;
            s.allowSkillDice = snap.allowSkillDice;
            s.draftTotalGranted = snap.draftTotalGranted;
            s.draftAidUsed = snap.draftAidUsed;
            if (snap.playerBotLevels != null && snap.playerBotLevels.Length == expectedPlayerCount)
                s.playerBotLevels = (int[])snap.playerBotLevels.Clone();

            // Bağlantı restore edildi
            isOnlineDisconnected = false;

            // Acknowledge in-flight move once the server confirms or rejects its command id
            if (!string.IsNullOrEmpty(lastInFlightCommandId))
            {
                // The server reports the last command it applied and the last one it rejected. A
                // match with either releases the in-flight lock, so the player can act again; only
                // a rejection shows a notice.
                if (snap.lastCommandId == lastInFlightCommandId)
                {
                    isOnlineMoveInFlight = false;
                    lastInFlightCommandId = null;
                    lastInFlightExpectedRevision = -1;
                }
                else if (snap.rejectedCommandId == lastInFlightCommandId)
                {
                    isOnlineMoveInFlight = false;
                    lastInFlightCommandId = null;
                    lastInFlightExpectedRevision = -1;
                    Notify("Hamle sunucu tarafından reddedildi.");
                }
            }

            // Clear the pending command once it has been confirmed or rejected
            if (!string.IsNullOrEmpty(pendingCommandId))
            {
                // A pending (delayed) command is settled the same way, but here it is the success
                // that gets a notice and a rejection clears the id quietly.
                if (snap.lastCommandId == pendingCommandId)
                {
                    pendingCommandId = null;
                    pendingCommandExpectedRevision = -1;
                    Notify("Gecikmiş hamleniz sunucuda başarıyla işlendi.");
                }
                else if (snap.rejectedCommandId == pendingCommandId)
                {
                    pendingCommandId = null;
                    pendingCommandExpectedRevision = -1;
                }
            }

            // Record latest remote action for display and logs
            if (!string.IsNullOrEmpty(snap.latestHistory))
            {
                lastOnlineActionText = snap.latestHistory;
            }

            // Update client local logs/history from host's canonical state
            if (snap.history != null && s.history != null)
            {
                // The local history is replaced as a whole with the host's list, and only when a
                // local list already exists to fill.
                s.history.Clear();
                s.history.AddRange(snap.history);
            }

            // Remember the previous turn player before updating local turn data
            int oldPlayer = s.player;

            // Apply all server state parameters to client's local copy
            s.turn = snap.turn;
            s.player = snap.player;
            s.phase = (Phase)snap.phase;
            s.reserve = snap.reserve;
            s.winner = snap.winner;
            s.fortified = snap.fortified;
            s.advanceSource = snap.advanceSource;
            s.advanceTarget = snap.advanceTarget;

            // The advance modal is opened when this client owns the capture advance, and closed
            // when it is open but no longer owned. Both branches wait while a local move is still
            // unconfirmed, so the modal does not flicker under an in-flight command.
            if (OwnsCaptureAdvance && modal != "advance" && !HasPendingOnlineMove)
            {
                OpenCaptureAdvance();
            }
            else if (modal == "advance" && !HasPendingOnlineMove && !OwnsCaptureAdvance)
            {
                modal = "";
                previousModal = "";
                target = -1;
                // Conquest is already visible from the attack prepare event. Keep the short
                // troop-transfer feedback, but do not clear the successful attack trail or play
                // the normal conquest sound a second time at the end of the transfer.
                if (lastAttackTrail != null) lastAttackTrail.ActivateOnMap(2.5f);
                StartDeferredFeedback();
            }

            // 1. Detect turn transitions by comparing with the previous turn player
            if (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex >= 0)
            {
                int myIdx = OnlineManager.Instance.MyPlayerIndex;
                // The turn banner fires only on the switch to this player: either the previous
                // snapshot's player or lastObservedTurnPlayer must differ from the local index, so
                // repeated snapshots during one's own turn do not replay it.
                if (s.player == myIdx && (oldPlayer != myIdx || lastObservedTurnPlayer != myIdx))
                {
                    if (s.winner < 0)
                    {
                        // The banner stays up for 4 seconds of real time, measured with
                        // realtimeSinceStartup so time scale does not affect it.
                        myTurnBannerUntil = Time.realtimeSinceStartup + 4.0f;
                        PlayCue(GameCue.Turn);
                        Notify("SIRA SENDE! Bölgelerine asker yerleştir ve hamleni yap.");
                        touchInspectedRegion = -1;
                    }
                }
            }

            // Once a winner exists, any region opened for touch inspection is closed.
            if (s.winner >= 0)
            {
                touchInspectedRegion = -1;
            }

            lastObservedTurnPlayer = s.player;

            // 2. Deduce lastChangedRegion for host-authoritative state changes
            int deducedRegionId = -1;
            // Chooses the region to highlight, in order: the advance target, the advance source,
            // the first region (1 to 42) whose owner differs, the first whose troops grew, then
            // the first whose troops changed at all. The diff needs the old arrays, so it must run
            // before the Array.Copy calls below. For example, if region 7 gains troops and region
            // 3 loses some with no owner change, 7 is chosen.
            if (snap.advanceTarget > 0)
            {
                deducedRegionId = snap.advanceTarget;
            }
            else if (snap.advanceSource > 0)
            {
                deducedRegionId = snap.advanceSource;
            }
            else if (snap.revision > 1 && s.owners != null && snap.owners != null && s.troops != null && snap.troops != null && 
                     s.owners.Length == 43 && snap.owners.Length == 43 && 
                     s.troops.Length == 43 && snap.troops.Length == 43)
            {
                // Diff snapshot with current arrays to deduce the single mutated region
                for (int i = 1; i <= 42; i++)
                {
                    if (s.owners[i] != snap.owners[i])
                    {
                        deducedRegionId = i; 
                        break;
                    }
                }
                if (deducedRegionId < 0)
                {
                    for (int i = 1; i <= 42; i++)
                    {
                        if (snap.troops[i] > s.troops[i])
                        {
                            deducedRegionId = i; 
                            break;
                        }
                    }
                }
                if (deducedRegionId < 0)
                {
                    for (int i = 1; i <= 42; i++)
                    {
                        if (snap.troops[i] != s.troops[i])
                        {
                            deducedRegionId = i; 
                            break;
                        }
                    }
                }
            }
            if (deducedRegionId > 0)
            {
                lastChangedRegion = deducedRegionId;
            }

            if (snap.owners != null && snap.owners.Length == 43)
            {
                // Copies into the existing local arrays instead of replacing them, so other
                // holders of s.owners and s.troops see the new values.
                Array.Copy(snap.owners, s.owners, 43);
            }
            if (snap.troops != null && snap.troops.Length == 43)
            {
                Array.Copy(snap.troops, s.troops, 43);
            }

            // Deploy phase: drop a selected region the player no longer owns unless draft aid remains
            if (s.phase == Phase.Deploy && selected >= 1 && selected <= 42 && s.owners[selected] != s.player && model.RemainingDraftAidBudget <= 0)
            {
                selected = -1;
                target = -1;
                // Resets the amount to deploy; with a positive reserve, Math.Min(reserve, 1) also
                // gives 1.
                amount = s.reserve > 0 ? Math.Min(s.reserve, 1) : 1;
            }

            // === ÖZEL KART GÖRÜNÜRLÜĞÜ ===
            // Sunucunun kendi eli olarak yansıt; rakip kartlarını tip değeri gönderilmez.
            if (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex >= 0)
            {
                int myIdx = OnlineManager.Instance.MyPlayerIndex;
                // Kendi el kartlarını tam olarak state'e yaz
                if (s.hands != null && myIdx < s.hands.Length && s.hands[myIdx] != null)
                {
                    // The local player's hand is replaced with the real card values from myCards,
                    // or with an empty list when none are sent.
                    s.hands[myIdx].cards = snap.myCards != null
                        ? new System.Collections.Generic.List<int>(snap.myCards)
                        : new System.Collections.Generic.List<int>();
                }
                // Diğer oyuncular için yalnızca kart sayısı kadar boş kart tut
                if (snap.cardCounts != null)
                {
                    // Other hands hold one 0 per card, since the snapshot carries only counts for
                    // them. For example, cardCounts[2] = 3 leaves player 2 with three zeros,
                    // enough for count displays.
                    for (int p = 0; p < Math.Min(s.playerCount, snap.cardCounts.Length); p++)
                    {
                        if (p != myIdx && p < s.hands.Length && s.hands[p] != null)
                        {
                            s.hands[p].cards.Clear();
                            for (int k = 0; k < snap.cardCounts[p]; k++)
                                s.hands[p].cards.Add(0); // sadece sayı
                        }
                    }
                }
            }

            // Update elimination states
            if (snap.eliminated != null && s.eliminated != null)
            {
                // Copies only the overlap of the two arrays, so a shorter or longer snapshot array
                // does not throw.
                for (int i = 0; i < Math.Min(s.eliminated.Length, snap.eliminated.Length); i++)
                {
                    s.eliminated[i] = snap.eliminated[i];
                }
            }

            // A "handoff" modal is dismissed on every online update.
            if (modal == "handoff")
            {
                modal = "";
            }

            // Stock arrays are cloned whole, without the player-count length check used for the
            // other arrays.
            if (snap.combatCardFocusStocks != null)
                s.combatCardFocusStocks = (int[])snap.combatCardFocusStocks.Clone();
            if (snap.combatCardPrecisionStocks != null)
                s.combatCardPrecisionStocks = (int[])snap.combatCardPrecisionStocks.Clone();
            s.isCombatCardPrototypeMatch = snap.isCombatCardPrototypeMatch;

            // Sunucunun sunduğu prepared battle verisini işle
            if (snap.activeBattlePrepare != null)
            {
                // A prepare carried in the snapshot is applied when that battle is not already open,
                // so a client that missed the prepare message still opens the battle.
                if ((activePrepareBattle == null || activePrepareBattle.battleId != snap.activeBattlePrepare.battleId) &&
                    snap.activeBattlePrepare.battleId != lastProcessedBattleId)
                    HandleOnlineBattlePrepared(snap.activeBattlePrepare);
            }
            else if (activePrepareBattle != null || isAwaitingDefense)
            {
                // GameState'de prepare bitti/iptal edildiyse — battleEvent da yoksa pencereyi kapat
                if (snap.battleEvent == null)
                {
                    activePrepareBattle = null;
                    isAwaitingDefense = false;
                    defenseHasCommitted = false;
                    defenseTimeoutUntil = 0f;
                    battle = null; battleRevealAt = 0f; battleResultUntil = 0f;
                    if (modal == "battle")
                    {
                        // Returns to the modal that was open before the battle, unless that was
                        // itself "battle".
                        modal = (!string.IsNullOrEmpty(previousModal) && previousModal != "battle") ? previousModal : "";
                        previousModal = "";
                    }
                }
            }

            // 5) Victory Detection and modal opening
            if (s.winner >= 0 && modal != "victory" && modal != "battle")
            {
                PlayCue(GameCue.Victory);
                modal = "victory";
            }

            // 6) Re-save local reconnect session with the very latest snapshot timestamp!
            if (OnlineManager.Instance != null && !OnlineManager.Instance.IsHost && !string.IsNullOrEmpty(OnlineManager.Instance.ReconnectToken))
            {
                if (s.winner < 0)
                {
                    OnlineSessionStorage.SaveSession(new OnlineSavedSession
                    {
                        matchId = OnlineManager.Instance.MatchId,
                        roomCode = OnlineManager.Instance.RoomCode,
                        playerName = OnlineManager.Instance.MyPlayerName,
                        slotIndex = OnlineManager.Instance.MySlotIndex,
                        playerIndex = OnlineManager.Instance.MyPlayerIndex,
                        reconnectToken = OnlineManager.Instance.ReconnectToken,
                        isRelay = OnlineManager.Instance.IsRelaySession,
                        hostIp = OnlineManager.Instance.HostIp,
                        hostPort = OnlineManager.Instance.HostPort,
                        lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        disconnectUnixTime = 0  // connected — no disconnect
                    });
                }
                else
                {
                    // After a winner is known, the stored session and in-memory credentials are
                    // removed, so no reconnect is offered to a finished match.
                    OnlineSessionStorage.ClearSession();
                    if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
                }
            }
        }

        #region --- ONLINE EK CALLBACK & ACTION METOTLARI ---

        // 1) Olayın balans kartı seçim cevabı geldiğinde 
        public void HandleOnlineCombatCardSelected(OnlineSelectCombatCardResponseData resp)
        {
            // Responses are ignored when no battle is being prepared or when they belong to a
            // different battle id.
            if (resp == null || activePrepareBattle == null) return;
            // Filter: only handle responses that match our current active prepare battle
            if (resp.battleId != activePrepareBattle.battleId) return;

            // An explicit OnlinePlayerIndexOverride takes priority over the manager's index; -1
            // means no local player is known.
            int myIdx = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);
            if (resp.playerIndex == myIdx)
            {
                activeCombatCard = resp.cardType;
                timingInitialPhase = resp.newInitialPhase;
            }

            // An attacker's choice also updates the shared timing fields (frequency, zone
            // multiplier, initial phase) that drive the meter, while a defender's choice only
            // updates the defender fields.
            if (resp.isAttacker)
            {
                activePrepareBattle.attackerCard = resp.cardType;
                activePrepareBattle.attackerFrequency = resp.newFrequency;
                activePrepareBattle.attackerZoneMultiplier = resp.newZoneMultiplier;
                activePrepareBattle.attackerInitialPhase = resp.newInitialPhase;
                activePrepareBattle.timingFrequency = resp.newFrequency;
                activePrepareBattle.zoneMultiplier = resp.newZoneMultiplier;
                activePrepareBattle.timingInitialPhase = resp.newInitialPhase;
            }
            else
            {
                activePrepareBattle.defenderCard = resp.cardType;
                activePrepareBattle.defenderFrequency = resp.newFrequency;
                activePrepareBattle.defenderZoneMultiplier = resp.newZoneMultiplier;
                activePrepareBattle.defenderInitialPhase = resp.newInitialPhase;
            }

            // Update local model remaining stocks
            if (model != null && model.State != null && model.State.combatCardFocusStocks != null && resp.playerIndex >= 0 && resp.playerIndex < model.State.combatCardFocusStocks.Length)
            {
                // Remaining stocks are written for the responding player's slot, bounds-checked
                // against the focus stock array.
                model.State.combatCardFocusStocks[resp.playerIndex] = resp.remainingFocusStock;
                model.State.combatCardPrecisionStocks[resp.playerIndex] = resp.remainingPrecisionStock;
            }
        }

        // 2) Online muharebe hazırlanmaya girdiğinde Client tarafı
        public void HandleOnlineBattlePrepared(OnlineBattlePrepareData prep)
        {
            // Packets with no source or target region, or from another match id, are dropped
            // before any battle state changes. The match check runs only when both ids are known.
            if (prep == null) return;
            if (prep.source <= 0 || prep.target <= 0) return;
            if (model == null) return;
            if (OnlineManager.Instance != null && !string.IsNullOrEmpty(OnlineManager.Instance.MatchId) &&
                !string.IsNullOrEmpty(prep.matchId) && prep.matchId != OnlineManager.Instance.MatchId)
            {
                Debug.LogWarning($"[OnlineClient] Prepared battle rejected: matchId '{prep.matchId}' != '{OnlineManager.Instance.MatchId}'");
                return;
            }

            // Clears any shown result and the in-flight move lock, because the server has accepted
            // the attack that led to this prepare.
            battle = null;
            battleRevealAt = 0; battleResultUntil = 0;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;

            activePrepareBattle = prep; // Store current prepare packet

            // Initialize simultaneous race authorities
            isAwaitingDefense = true;
            // The defender may already have committed when the prepare arrives, as when it comes
            // from a snapshot after the fact.
            defenseHasCommitted = prep.defenderCommitted;
            // Deadline for the defender's answer, in unscaled seconds from now.
            defenseTimeoutUntil = Time.unscaledTime + prep.timeoutSeconds;

            battleSource = prep.source;
            battleTarget = prep.target;
            if (prep.requestedAttackDice > 0) chosenAttackDice = prep.requestedAttackDice;
            // Without a requested defense die count, the default is up to two dice, capped by the
            // defender's troops: one troop gives one die.
            if (prep.requestedDefenseDice > 0) chosenDefenseDice = prep.requestedDefenseDice;
            else chosenDefenseDice = Math.Min(2, prep.targetTroops);
            // Backdates the meter start by the time already spent on the host so both sides see
            // the same meter position. For example, 1.5 seconds elapsed at unscaled time 100 gives
            // a start of 98.5.
            timingStartTime = Time.unscaledTime - prep.hostElapsedSeconds;

            int localMyIdx = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);
            bool isDefender = localMyIdx == prep.defender;
            bool isAttacker = localMyIdx == prep.attacker;

            // Players who are neither attacker nor defender see the attacker's phase and no active
            // card.
            timingInitialPhase = isDefender ? prep.defenderInitialPhase : prep.attackerInitialPhase;
            timingMeterValue = 0.5f;

            if (isAttacker)
            {
                activeCombatCard = prep.attackerCard;
            }
            else if (isDefender)
            {
                activeCombatCard = prep.defenderCard;
            }
            else
            {
                activeCombatCard = CombatCardType.None;
            }

            // Relay committed stocks back to local copy
            if (model != null && model.State != null)
            {
                if (model.State.combatCardFocusStocks != null && prep.attacker >= 0 && prep.attacker < model.State.combatCardFocusStocks.Length)
                {
                    model.State.combatCardFocusStocks[prep.attacker] = prep.attackerFocusStock;
                    model.State.combatCardPrecisionStocks[prep.attacker] = prep.attackerPrecisionStock;
                }
                if (model.State.combatCardFocusStocks != null && prep.defender >= 0 && prep.defender < model.State.combatCardFocusStocks.Length)
                {
                    model.State.combatCardFocusStocks[prep.defender] = prep.defenderFocusStock;
                    model.State.combatCardPrecisionStocks[prep.defender] = prep.defenderPrecisionStock;
                }
                model.State.isCombatCardPrototypeMatch = prep.isCombatCardPrototypeMatch;
            }

            // A side that has already committed skips straight to rolling with its meter stopped;
            // otherwise it goes to choosing attack or defense.
            if ((isAttacker && prep.attackerCommitted) || (isDefender && prep.defenderCommitted))
            {
                battleFlow = BattleFlowState.Rolling;
                timingMeterStopped = true; 
            }
            else
            {
                battleFlow = isDefender ? BattleFlowState.ChooseDefense : BattleFlowState.ChooseAttack;
                timingMeterStopped = false;
            }
            
            // The current modal is remembered so closing the battle can return to it, but "battle"
            // itself is never stored.
            if (modal != "" && modal != "battle") previousModal = modal;
            modal = "battle";
        }

        // 3) İstemci hamle atarken Battle Race Input Protokolüne göre paketlenmiş gönderimi
        public void SendOnlineAttackInput(string battleId, int attackDice = 0, float timingValue = 0f, bool hasTiming = false, float elapsedSeconds = 0f, int cardUsed = 0)
        {
            // Thin wrapper: without an OnlineManager the input is dropped with no error or notice.
            if (OnlineManager.Instance != null)
            {
                OnlineManager.Instance.SendAttackInput(battleId, attackDice, timingValue, hasTiming, elapsedSeconds, cardUsed);
            }
        }

        /// <summary>
        /// Defense counterpart of SendOnlineAttackInput, with the same defaults and the same silent
        /// drop without a manager.
        /// </summary>
        public void SendOnlineDefenseInput(string battleId, int defenseDice = 0, float timingValue = 0f, bool hasTiming = false, float elapsedSeconds = 0f, int cardUsed = 0)
        {
            if (OnlineManager.Instance != null)
            {
                OnlineManager.Instance.SendDefenseInput(battleId, defenseDice, timingValue, hasTiming, elapsedSeconds, cardUsed);
            }
        }

        // 4) Sonucu gören istemci animasyon Tetikleyici
        public void HandleOnlineBattleReceived(OnlineBattleEventData b)
        {
            // Drops events with no source or target region, or from another match, before anything
            // is changed.
            if (b == null) return;
            if (b.source <= 0 || b.target <= 0) return;
            if (model == null) return;
            if (OnlineManager.Instance != null && !string.IsNullOrEmpty(OnlineManager.Instance.MatchId) &&
                !string.IsNullOrEmpty(b.matchId) && b.matchId != OnlineManager.Instance.MatchId)
            {
                Debug.LogWarning($"[OnlineClient] Battle event rejected: matchId '{b.matchId}' != '{OnlineManager.Instance.MatchId}'");
                return;
            }

            // === Client-side battle-event deduplication ===
            // If we already processed this exact battleId locally, skip silently.
            if (!string.IsNullOrEmpty(b.battleId) && b.battleId == lastProcessedBattleId)
            {
                Debug.Log($"[OnlineClient] Battle event deduplicated: already processed battleId {b.battleId}");
                return;
            }
            // A null id is stored as empty so the prepare check in HandleOnlineStateUpdated still
            // compares against a string.
            lastProcessedBattleId = b.battleId ?? "";

            // Prepared battle panelini temizle — artık final sonuç geldi
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;

            // Rebuilds the troop counts before the battle from the results. The attacker had
            // sourceAfter plus losses plus any troops moved on capture: 3 + 1 + 2 = 6. A captured
            // target had exactly the defender's losses, otherwise targetAfter plus losses: 4 + 2 =
            // 6.
            int attackerBefore = b.sourceAfter + b.lostAttack + (b.captured ? b.moved : 0);
            int defenderBefore = b.captured ? b.lostDefense : (b.targetAfter + b.lostDefense);

            // Base and skill dice counts fall back to the final dice counts when the event leaves
            // them out.
            battle = new Battle {
                source = b.source, target = b.target, attacker = b.attacker, defender = b.defender,
                attackDice = b.attackDice, defenseDice = b.defenseDice, baseAttackDice = b.baseAttackDice ?? b.attackDice, baseDefenseDice = b.baseDefenseDice ?? b.defenseDice,
                skillAttackDice = b.skillAttackDice ?? b.attackDice, skillDefenseDice = b.skillDefenseDice ?? b.defenseDice,
                attackSkillApplied = b.attackSkillApplied, defenseSkillApplied = b.defenseSkillApplied, attackSkillBonusIndex = b.attackSkillBonusIndex, defenseSkillBonusIndex = b.defenseSkillBonusIndex,
                lostAttack = b.lostAttack, lostDefense = b.lostDefense, captured = b.captured, moved = b.moved,
                sourceBefore = attackerBefore, sourceAfter = b.sourceAfter,
                targetBefore = defenderBefore, targetAfter = b.targetAfter,
                attackBonusEarned = b.attackBonusEarned, defenseBonusEarned = b.defenseBonusEarned,
                attackBonusApplied = b.attackBonusApplied, defenseBonusApplied = b.defenseBonusApplied,
                attackerActiveCard = b.attackerCard, defenderActiveCard = b.defenderCard,
                attackBoostedDieRaw = b.attackBoostedDieRaw, attackBoostedDieFinal = b.attackBoostedDieFinal,
                defenseBoostedDieRaw = b.defenseBoostedDieRaw, defenseBoostedDieFinal = b.defenseBoostedDieFinal,
                attackBonusAlteredOutcome = b.attackBonusAlteredOutcome, attackBonusUncompared = b.attackBonusUncompared
            };

            RecordAttackTrail(battle);
            PlayCue(GameCue.Dice);

            // With reduced motion the result shows at once; otherwise the dice roll for 1.2
            // seconds, and the result stays 3.5 seconds after that. At time 10 that gives a reveal
            // at 11.2 and an end at 14.7.
            float revealWait = (preferences != null && preferences.reducedMotion) ? 0f : 1.2f;
            battleRevealAt = Time.unscaledTime + revealWait;
            battleResultUntil = battleRevealAt + 3.5f;
            battleFlow = BattleFlowState.Rolling;
            
            if (modal != "" && modal != "battle") previousModal = modal;
            modal = "battle";

            // Both outcomes use conquest-style feedback; a failed attack reports 0 troops moved
            // and gets no conquest banner.
            if (b.captured)
            {
                TriggerConquestBanner(b.target, b.attacker, b.moved);
                ShowFeedback(b.source, b.target, b.moved, b.attacker, b.defender, FeedbackKind.Conquest, true);
            }
            else
            {
                ShowFeedback(b.source, b.target, 0, b.attacker, b.defender, FeedbackKind.Conquest, true);
            }
        }

        /// <summary>
        /// Sunucu oturumu sonlandırdığında (host kapatma veya disconnect) merkezi temizlik.
        /// </summary>
        private void HandleOnlineSessionEnded(string reason, bool isHostShutdown)
        {
            // Clear all transient UI/action locks because session is dying
            isOnlineConnecting = false;
            // In-progress UI locks are cleared on both paths, so no spinner or disabled button
            // outlives the session.
            currentDisconnectNotice = null;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;

            // Eğer oyun devam ediyorsa (Gameplay), geçici ağ kaybı olabilir:
            // oturumu kapatmadan yeniden bağlanma süresini başlat.
            if (!isHostShutdown && isOnlineMatch && screenState == ScreenState.Gameplay && 
                model != null && model.State != null && model.State.winner < 0 && 
                OnlineManager.Instance != null && !OnlineManager.Instance.IsHost)
            {
                isOnlineDisconnected = true;
                clientDisconnectCountdown = 60f;
                onlineDisconnectReason = reason ?? "Oyun sunucusu ile bağlantı kesildi.";
                Notify("Sunucu ile bağlantı kesildi! Yeniden bağlanma bekleniyor.");
                return;
            }

            // Past this point the session is final: stored and in-memory reconnect data are
            // removed and the game returns to the main menu.
            OnlineSessionStorage.ClearSession();
            if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();

            isOnlineMatch = false;
            isOnlineDisconnected = false;
            isReconnecting = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            pendingCommandId = null;
            onlineErrorMessage = "";
            screenState = ScreenState.MainMenu;
            showPlayOptions = false;
            showLeaveConfirmModal = false;

            // Clear local game UI states
            modal = "";
            previousModal = "";
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            defenseHasCommitted = false;
            defenseTimeoutUntil = 0f;
            battle = null;
            lastChangedRegion = -1;
            // A host shutdown prefixes its own notice; the reason, when given, replaces the
            // default wording.
            string noticeText = isHostShutdown ? ("Oda sahibi oturumu kapattı. " + (reason ?? "Maç sonlandırıldı.")) : (reason ?? "Çevrimiçi oturum sonlandı.");
            Notify(noticeText);

            // Force close network socket completely client-side to clear ghost connections
            if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected)
            {
                OnlineManager.Instance.ShutdownNetwork();
            }
        }

        /// <summary>
        /// Clears the same pending-action flags as session end so the UI unlocks, then stores the
        /// message and marks it as retryable.
        /// </summary>
        private void HandleOnlineError(string err)
        {
            isOnlineConnecting = false;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;

            onlineErrorMessage = err;
            onlineErrorCanRetry = true; 
            Notify(err);
        }

        /// <summary>
        /// The back action dismisses one layer per press, in order: leave confirmation, advanced
        /// options, error message, open modal, then a connection in progress.
        /// </summary>
        public void HandleOnlineBack()
        {
            // Android Back tuşu veya ekran üstü Geri butonuna basıldığında
            if (showLeaveConfirmModal)
            {
                showLeaveConfirmModal = false;
                return;
            }
            if (showAdvancedOptionsModal)
            {
                showAdvancedOptionsModal = false;
                return;
            }

            if (!string.IsNullOrEmpty(onlineErrorMessage))
            {
                onlineErrorMessage = "";
                return;
            }
            if (modal != "")
            {
                CloseModal();
                return;
            }
            if (isOnlineConnecting)
            {
                CancelOnlineConnecting();
                return;
            }
            
            // Oyun içindeyken geri basılırsa ayrılma uyarısı
            OnlineManager online = OnlineManager.Instance;
            // While connected, back only asks for confirmation; without a connection it goes
            // straight to the main menu.
            if (online != null && online.IsConnected)
            {
                showLeaveConfirmModal = true;
            }
            else
            {
                isOnlineMatch = false;
                onlineErrorMessage = "";
                showPlayOptions = false;
                screenState = ScreenState.MainMenu;
            }
        }

        #endregion
    }
}
