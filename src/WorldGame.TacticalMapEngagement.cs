/*
 * Closes a tactical battle launched from the world map and writes its result back to the
 * per-region unit lists, then handles conquest, elimination, victory and the capture advance. It
 * also moves units in the fortify phase, drives a bot through reinforce, attack and fortify, and
 * mirrors live battle progress onto the engagement record. Control runs from
 * StartTacticalMapAttack through the battle, with SyncTacticalEngagementProgress copying progress,
 * to ConfirmTacticalMapEngagementAndReturnToMap, which calls ExecuteTacticalConquest on a capture.
 * All of it shares model.State's owners, troops and tacticalArmies arrays, where troops is kept
 * equal to each region's unit count, plus the modal, selected, target and nextAiTime fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Returns to gameplay with no change when there is no engagement or it is already
        /// confirmed, and refuses while the battle is unresolved. It checks everything first and
        /// then writes, so any mismatch leaves both regions untouched. It copies each wave unit's
        /// battle HP to the map, removes dead units, resyncs troop counts and then picks the
        /// outcome: conquest, both sides wiped out, or a held defence.
        /// </summary>
        public void ConfirmTacticalMapEngagementAndReturnToMap()
        {
            if (tacticalMapEngagement == null)
            {
                screenState = ScreenState.Gameplay;
                return;
            }
            // This flag keeps one battle result from being applied twice.
            if (tacticalMapEngagement.isConfirmed)
            {
                screenState = ScreenState.Gameplay;
                return;
            }
            // A null battle state also blocks confirmation, so the later loops can dereference it
            // without checks.
            if (tacticalBattleState == null || tacticalBattleState.Outcome == BraleMex.TacticalBattle.TacticalBattleOutcome.Ongoing)
            {
                Notify("Savaş henüz sonuçlanmadı.");
                return;
            }

            var s = model.State;
            // The owner checks below compare against the players stored in the engagement; if
            // either region changed hands since the battle began, the result is dropped and the
            // engagement stays open.
            int sourceRegionId = tacticalMapEngagement.sourceRegion;
            int targetRegionId = tacticalMapEngagement.targetRegion;

            // Validation
            if (s.owners[sourceRegionId] != tacticalMapEngagement.attackerPlayer)
            {
                Debug.LogError("TACTICAL_CONFIRM_ERR: Kaynak bölge sahibi eşleşmiyor.");
                Notify("Savaş doğrulama hatası: Kaynak bölge sahibi uyuşmuyor.");
                return;
            }
            if (s.owners[targetRegionId] != tacticalMapEngagement.defenderPlayer)
            {
                Debug.LogError("TACTICAL_CONFIRM_ERR: Hedef bölge sahibi eşleşmiyor.");
                Notify("Savaş doğrulama hatası: Hedef bölge sahibi uyuşmuyor.");
                return;
            }
            // The write-back loops index these army records directly, so both must exist before
            // anything is applied.
            if (s.tacticalArmies[sourceRegionId] == null || s.tacticalArmies[targetRegionId] == null)
            {
                Debug.LogError("TACTICAL_CONFIRM_ERR: Ordu verisi null.");
                Notify("Savaş doğrulama hatası: Bölge ordu kaydı eksik.");
                return;
            }

            // Strict ID & Type Validation before write-back (atomic apply)
            foreach (var waveUnit in tacticalMapEngagement.attackingWave)
            {
                // Each wave unit must exist with the same id and type in both the battle roster
                // and the region's list. FirstOrDefault matches only the first unit with an id, so
                // later duplicates are never checked. Because the defending loop also runs before
                // any write, a failure there still leaves the attacker's region unchanged.
                var bUnit = tacticalBattleState.Attacker.Units.FirstOrDefault(u => u.Id == waveUnit.id);
                if (bUnit == null || bUnit.Type != waveUnit.type)
                {
                    Debug.LogError("TACTICAL_CONFIRM_ERR: Saldıran savaş birliği eşleşmiyor: " + waveUnit.id);
                    Notify("Savaş doğrulama hatası: Saldıran birlik kimliği veya türü eşleşmiyor.");
                    return;
                }
                var mUnit = s.tacticalArmies[sourceRegionId].units.FirstOrDefault(u => u.id == waveUnit.id);
                if (mUnit == null || mUnit.type != waveUnit.type)
                {
                    Debug.LogError("TACTICAL_CONFIRM_ERR: Saldıran bölge birliği eşleşmiyor: " + waveUnit.id);
                    Notify("Savaş doğrulama hatası: Kaynak bölgede bu birlik bulunamadı.");
                    return;
                }
            }
            foreach (var waveUnit in tacticalMapEngagement.defendingWave)
            {
                var bUnit = tacticalBattleState.Defender.Units.FirstOrDefault(u => u.Id == waveUnit.id);
                if (bUnit == null || bUnit.Type != waveUnit.type)
                {
                    Debug.LogError("TACTICAL_CONFIRM_ERR: Savunan savaş birliği eşleşmiyor: " + waveUnit.id);
                    Notify("Savaş doğrulama hatası: Savunan birlik kimliği veya türü eşleşmiyor.");
                    return;
                }
                var mUnit = s.tacticalArmies[targetRegionId].units.FirstOrDefault(u => u.id == waveUnit.id);
                if (mUnit == null || mUnit.type != waveUnit.type)
                {
                    Debug.LogError("TACTICAL_CONFIRM_ERR: Savunan bölge birliği eşleşmiyor: " + waveUnit.id);
                    Notify("Savaş doğrulama hatası: Hedef bölgede bu birlik bulunamadı.");
                    return;
                }
            }

            // Write-back combat results back to tactical armies
            foreach (var waveUnit in tacticalMapEngagement.attackingWave)
            {
                // First cannot throw here because the checks above found every id. The wave entry
                // gets the battle HP too, and that copy later decides who survives for the
                // conquest move. Example: a unit ending at 0 is removed from the source region,
                // and one ending at 7 has its map HP set to 7.
                var bUnit = tacticalBattleState.Attacker.Units.First(u => u.Id == waveUnit.id);
                var mUnit = s.tacticalArmies[sourceRegionId].units.First(u => u.id == waveUnit.id);
                waveUnit.currentHp = bUnit.CurrentHp;
                if (bUnit.CurrentHp <= 0)
                {
                    // The loop walks the wave, not the region list, so removing from the list
                    // while looping is allowed.
                    s.tacticalArmies[sourceRegionId].units.Remove(mUnit);
                }
                else
                {
                    mUnit.currentHp = bUnit.CurrentHp;
                }
            }
            foreach (var waveUnit in tacticalMapEngagement.defendingWave)
            {
                var bUnit = tacticalBattleState.Defender.Units.First(u => u.Id == waveUnit.id);
                var mUnit = s.tacticalArmies[targetRegionId].units.First(u => u.id == waveUnit.id);
                waveUnit.currentHp = bUnit.CurrentHp;
                if (bUnit.CurrentHp <= 0)
                {
                    s.tacticalArmies[targetRegionId].units.Remove(mUnit);
                }
                else
                {
                    mUnit.currentHp = bUnit.CurrentHp;
                }
            }

            // Sync troops
            s.troops[sourceRegionId] = s.tacticalArmies[sourceRegionId].units.Count;
            // troops must equal the unit count, because FortifyTactical refuses to move units when
            // the two differ.
            s.troops[targetRegionId] = s.tacticalArmies[targetRegionId].units.Count;

            // Phase outcomes
            if (s.troops[targetRegionId] == 0)
            {
                // Target region is conquered!
                if (tacticalMapEngagement.attackingWave.Count(w => w.currentHp > 0) > 0)
                {
                    // Reached when the target has no units left and at least one attacker
                    // survived, so the survivors move in. Survivors are picked by wave ids with
                    // positive HP, and dead units were already removed. Example: a wave of 3 with
                    // one killed moves 2 units, and the source count drops by 2.
                    int movedSurvivors = 0;
                    var survivorIds = new HashSet<string>(tacticalMapEngagement.attackingWave.Where(w => w.currentHp > 0).Select(w => w.id));
                    // ToList takes a snapshot because the loop changes the source list it reads
                    // from.
                    foreach (var surviving in s.tacticalArmies[sourceRegionId].units.Where(u => survivorIds.Contains(u.id)).ToList())
                    {
                        s.tacticalArmies[sourceRegionId].units.Remove(surviving);
                        s.tacticalArmies[targetRegionId].units.Add(surviving);
                        movedSurvivors++;
                    }

                    s.troops[sourceRegionId] = s.tacticalArmies[sourceRegionId].units.Count;
                    s.troops[targetRegionId] = s.tacticalArmies[targetRegionId].units.Count;

                    // A mismatch is only logged, and the conquest still goes ahead with the units
                    // that did move.
                    if (movedSurvivors != tacticalMapEngagement.attackingWave.Count(w => w.currentHp > 0))
                    {
                        Debug.LogWarning("TACTICAL_CONFIRM_WARN: Conquest troop transfer count mismatch.");
                    }

                    // owners[target] still holds the defender here, because
                    // ExecuteTacticalConquest changes it only on the next call.
                    Notify(model.PlayerName(s.owners[targetRegionId]) + " savunması yıkıldı, " + model.Region(targetRegionId).name + " fethedildi. " + movedSurvivors + " birlik ilerledi.");
                    modal = "";
                    // Called after the troop counts are resynced, so the banner, the feedback and
                    // the advance check see the moved units.
                    ExecuteTacticalConquest(sourceRegionId, targetRegionId);
                }
                else
                {
                    // Both sides are wiped out, so the defender keeps the region with zero troops.
                    // The bot's attack step picks such regions first as undefended targets.
                    model.Record(model.Region(targetRegionId).name + " bölgesindeki tüm birlikler elendi. Bölge 0 birlik ile savunmasız kaldı.");
                    modal = "";
                }
            }
            else
            {
                // Defenders remain, so ownership does not change; only the losses written above
                // apply.
                Notify("Savunma korundu; hedef bölgede savunmacı kaldı.");
                modal = "";
            }

            // Confirm & Close
            tacticalMapEngagement.isConfirmed = true;
            // isConfirmed is set on the object before the reference is dropped, so any other
            // holder of the same engagement sees it as settled.
            tacticalMapEngagement = null;
            s.activeEngagement = null;
            screenState = ScreenState.Gameplay;
            tacticalSubState = WorldGame.TacticalBattleSubState.Setup;
            ResetVisualAnimationState();

            // If a bot moves next, it waits one move delay, or 1.2 seconds without preferences,
            // before acting.
            if (model != null && model.IsBot(s.player))
            {
                float delay = preferences != null ? preferences.TacticalMoveDelay(MovementVisible) : 1.2f;
                nextAiTime = Time.unscaledTime + delay;
            }

            // Saves only after every state change above, so a saved game never holds a
            // half-applied battle.
            Save();
        }


        /// <summary>
        /// Gives region b to the current player, counts the conquest and shows the feedback. If the
        /// old owner has no regions left, they are eliminated and their cards go to the conqueror.
        /// Win checks come next: in team mode every region must belong to the player's team,
        /// otherwise to the player. If neither wins, sets up a capture advance from a when it holds
        /// more than one troop.
        /// </summary>
        private void ExecuteTacticalConquest(int a, int b)
        {
            var s = model.State;
            // The previous owner is read before the write so the elimination check and the
            // feedback can use it.
            int oldOwner = s.owners[b]; 
            s.owners[b] = s.player; 
            s.capturedThisTurn = true;
            // The counter is raised only when the array exists and covers this player index.
            if (s.conquestCountThisTurn != null && s.player < s.conquestCountThisTurn.Length)
                s.conquestCountThisTurn[s.player]++;
            TriggerConquestBanner(b, s.player, s.troops[b]);
            ShowFeedback(a, b, s.troops[b], s.player, oldOwner, FeedbackKind.Conquest, true);
            model.Record(model.Region(a).name + " → " + model.Region(b).name + ": Fetih! Bölge ele geçirildi.");
            // A count of zero means region b was the old owner's last region. Their hand is
            // appended to the conqueror's hand in order and then cleared.
            if (model.Owned(oldOwner) == 0)
            {
                if (s.eliminated != null && oldOwner < s.eliminated.Length) s.eliminated[oldOwner] = true;
                var hand = model.Hand(oldOwner); int c = hand.Count;
                if (c > 0) { model.Hand(s.player).AddRange(hand); hand.Clear(); model.Record(model.PlayerName(oldOwner) + " elendi! " + c + " kartı " + model.PlayerName(s.player) + " oyuncusuna devredildi."); }
                else model.Record(model.PlayerName(oldOwner) + " elendi!");
            }
            if (model.IsTeamMode)
            {
                int t = model.Team(s.player);
                // Counts regions whose owner's team equals the player's team; victory needs that
                // count to equal the total number of regions.
                if (model.Map.regions.Count(r => model.Team(s.owners[r.id]) == t) == model.Map.regions.Length)
                {
                    model.ClearAdvance(); // Zafer anında bekleyen ilerleme modalını temizle
                    s.winner = t;
                    s.phase = Phase.Finished;
                    model.Record(model.TeamName(t) + " tüm dünyayı ele geçirdi. Zafer!");
                    StartDeferredFeedback();
                    modal = "victory";
                    return;
                }
            }
            else if (model.Owned(s.player) == model.Map.regions.Length)
            {
                model.ClearAdvance(); // Zafer anında bekleyen ilerleme modalını temizle
                s.winner = s.player;
                s.phase = Phase.Finished;
                model.Record("42 bölge ele geçirildi. Zafer!");
                modal = "victory";
                return;
            }
            // Example: after survivors move, a source with 3 units records the pair a and b. A
            // human gets the advance modal, while a bot settles it through
            // ResolveBotPendingCaptureAdvance on its next step. A source with one unit left clears
            // the pending advance instead.
            if (s.troops[a] > 1)
            {
                s.advanceSource = a;
                s.advanceTarget = b;
                if (!model.IsBot(s.player)) modal = "advance";
                else modal = "";
            }
            else
            {
                model.ClearAdvance();
                modal = "";
                StartDeferredFeedback();
            }
        }

        /// <summary>
        /// Moves n units from a to b once per turn, only in a tactical unit match during the
        /// fortify phase. The model's FortifyError and MaxFortifyAmount checks come first, then the
        /// unit lists are checked against the troop counts. It returns true only when units
        /// actually moved, and any failed check leaves the state unchanged.
        /// </summary>
        public bool FortifyTactical(int a, int b, int n)
        {
            var s = model?.State;
            if (s == null || !s.isTacticalBirlikMatch || s.phase != Phase.Fortify) return false;
            if (s.fortified)
            {
                Notify("Bu tur zaten manevra yaptın.");
                return false;
            }

            string fortifyError = model.FortifyError(a, b);
            if (fortifyError != null)
            {
                Notify(fortifyError);
                return false;
            }

            int maxAmount = model.MaxFortifyAmount(a, b);
            if (n < 1 || n > maxAmount)
            {
                Notify("Geçersiz birlik miktarı veya bölge kapasitesi aşıldı.");
                return false;
            }
            // Out-of-range region ids fail quietly before any army record is created.
            if (s.tacticalArmies == null || a >= s.tacticalArmies.Length || b >= s.tacticalArmies.Length) return false;
            if (s.tacticalArmies[a] == null) s.tacticalArmies[a] = new TacticalTerritoryArmy(a);
            if (s.tacticalArmies[b] == null) s.tacticalArmies[b] = new TacticalTerritoryArmy(b);

            var sourceArmy = s.tacticalArmies[a];
            var targetArmy = s.tacticalArmies[b];
            if (sourceArmy == null || targetArmy == null || sourceArmy.units == null || targetArmy.units == null) return false;

            // A count mismatch means the unit lists and the troop numbers disagree, so nothing is
            // moved.
            if (sourceArmy.units.Count != s.troops[a] || targetArmy.units.Count != s.troops[b])
            {
                Notify("Bölge asker sayısı ile taktik birlik listesi uyuşmuyor.");
                return false;
            }
            // At least one unit must stay behind: with 4 units in the source, n = 3 is allowed and
            // n = 4 fails with no message.
            if (sourceArmy.units.Count - n < 1) return false;
            if (targetArmy.units.Count + n > model.EffectiveArmyCap) return false;

            // The first n units in list order move, whatever their type or HP. ToList takes a
            // snapshot before the list is changed.
            var unitsToMove = sourceArmy.units.Take(n).ToList();
            foreach (var u in unitsToMove)
            {
                sourceArmy.units.Remove(u);
                targetArmy.units.Add(u);
            }

            s.troops[a] = sourceArmy.units.Count;
            s.troops[b] = targetArmy.units.Count;
            s.fortified = true;
            bool distantFortify = model.IsDistantFortify(a, b);
            model.Record($"{model.Region(a).name} → {model.Region(b).name}: {n}{(distantFortify ? " birlik uzak nakil ile aktarıldı." : " birlik aktarıldı.")}");
            ShowFeedback(a, b, n, s.player, s.player, FeedbackKind.Transfer, false);
            PlayCue(GameCue.Select);
            Save();
            return true;
        }
        /// <summary>
        /// Gives the extra troops a bot sends into a newly captured region. If the target borders
        /// no enemy, it sends none. Otherwise it keeps the strongest enemy next to the source plus
        /// one, at least 1, and sends the rest up to AdvanceMaximum. Example: source 8 and
        /// strongest enemy 4 keep 5, which leaves 3, and with AdvanceMaximum 2 the result is 2.
        /// </summary>
        public int CalculateBotCaptureAdvance(int source, int target)
        {
            if (model == null || model.State == null || source <= 0 || target <= 0) return 0;

            int maxAdvance = Math.Max(0, model.AdvanceMaximum);
            if (maxAdvance <= 0) return 0;

            bool targetBordersEnemy = model.Region(target).neighbors.Any(n => model.IsEnemy(n));
            // Conservative: leave enough troops for the conquered region and strongest adjacent defender.
            int strongestAdjacentDefender = model.Region(source).neighbors
                .Where(n => model.IsEnemy(n))
                .Select(n => model.State.troops[n])
                .DefaultIfEmpty(0)
                .Max();
            int minRemainingStrength = Math.Max(1, strongestAdjacentDefender + 1);

            int conservative = targetBordersEnemy
                ? Math.Max(0, model.State.troops[source] - minRemainingStrength)
                : 0;
            return Math.Max(0, Math.Min(conservative, maxAdvance));
        }

        /// <summary>
        /// Settles a pending capture advance for a bot in an offline match. With no pending pair it
        /// only clears the advance modal. An invalid pair, meaning the wrong phase, an id over 42
        /// or a region no longer owned, is cleared instead. Otherwise it applies
        /// CalculateBotCaptureAdvance through FinishCaptureAdvance and clears the pair if that
        /// fails. It returns whether the finish succeeded.
        /// </summary>
        public bool ResolveBotPendingCaptureAdvance()
        {
            var s = model?.State;
            if (s == null || !model.IsBot(s.player) || isOnlineMatch) return false;
            if (s.advanceSource <= 0 || s.advanceTarget <= 0)
            {
                if (modal == "advance") modal = "";
                return false;
            }
            if (s.phase != Phase.Attack || s.advanceSource > 42 || s.advanceTarget > 42 || s.owners[s.advanceSource] != s.player || s.owners[s.advanceTarget] != s.player)
            {
                model.ClearAdvance();
                if (modal == "advance") modal = "";
                return false;
            }

            int source = s.advanceSource;
            int target = s.advanceTarget;
            int extra = CalculateBotCaptureAdvance(source, target);
            bool ok = Action(() => model.FinishCaptureAdvance(extra));
            if (!ok)
            {
                model.ClearAdvance();
            }
            if (modal == "advance") modal = "";
            // The attack trail and deferred feedback run whether or not the advance succeeded.
            if (lastAttackTrail != null) lastAttackTrail.ActivateOnMap(2.5f);
            StartDeferredFeedback();
            Save();
            return ok;
        }

        /// <summary>
        /// Makes one bot action per call and usually sets nextAiTime so the next call waits a move
        /// delay. A pending capture advance always goes first. In reinforce it trades forced card
        /// sets, then deploys the reserve, then moves to the next phase. In attack it makes up to
        /// two attacks per turn, and in fortify it makes at most one move and then ends the turn.
        /// </summary>
        public void ExecuteTacticalBotStep()
        {
            var s = model?.State;
            // A winner of 0 or more means the game is over, so the bot stops.
            if (s == null || !s.isTacticalBirlikMatch || !ComputerTurn || s.winner >= 0) return;

            // Bot Senkronizasyon ve İç Döngü Guard'ı
            if (tacticalBotPresentationPaused) return;

            float moveDelay = preferences != null ? preferences.TacticalMoveDelay(MovementVisible) : 1.2f;

            // Pending capture advance guard: the bot never proceeds while a capture advance decision is pending
            if (s.advanceSource > 0 && s.advanceTarget > 0)
            {
                ResolveBotPendingCaptureAdvance();
                nextAiTime = Time.unscaledTime + moveDelay;
                return;
            }

            // Origin choice rule: Reserve must deploy ONLY into a region that can attack someone TODAY (has a live enemy neighbor)
            if (s.phase == Phase.Attack || s.phase == Phase.Reinforce)
            {
                if (s.phase == Phase.Reinforce)
                {
                    // With five cards the draft cannot end before a trade.
                    if (model.MustTrade && Action(() => model.TradeCards(model.FindCardSet()))) { nextAiTime = Time.unscaledTime + moveDelay; return; }
                    if (s.reserve > 0)
                    {
                        // Picks the owned region below the army cap with the most neighbours owned
                        // by someone else; because the test is strict, ties keep the first region
                        // in map order. Example: a region with 3 such neighbours beats one with 2.
                        // chosenType is set only when a region is picked, so it counters the first
                        // unit of that region's first enemy neighbour.
                        int bestRegion = -1;
                        int maxAttackVectors = -1;
                        BraleMex.TacticalBattle.TacticalUnitType chosenType = BraleMex.TacticalBattle.TacticalUnitType.Taarruz;

                        var ownedRegions = model.Map.regions.Where(r => s.owners[r.id] == s.player).ToList();
                        foreach (var owned in ownedRegions)
                        {
                            // Every neighbour owned by another player counts, even one with zero
                            // troops.
                            var liveEnemyNeighbors = owned.neighbors.Where(n => s.owners[n] != s.player).ToList();
                            if (liveEnemyNeighbors.Count > maxAttackVectors)
                            {
                                if (s.troops[owned.id] >= model.EffectiveArmyCap) continue;
                                maxAttackVectors = liveEnemyNeighbors.Count;
                                bestRegion = owned.id;

                                // RPS Composition: Primary Enemy Attack Vector Analysis to Choose Counter (Taarruz -> Muhafiz, Muhafiz -> Topcu, Topcu -> Taarruz)
                                int primaryEnemyNeighborId = liveEnemyNeighbors.FirstOrDefault();
                                if (primaryEnemyNeighborId > 0 && s.tacticalArmies[primaryEnemyNeighborId] != null && s.tacticalArmies[primaryEnemyNeighborId].units.Count > 0)
                                {
                                    var primaryType = s.tacticalArmies[primaryEnemyNeighborId].units[0].type;
                                    if (primaryType == BraleMex.TacticalBattle.TacticalUnitType.Muhafiz) chosenType = BraleMex.TacticalBattle.TacticalUnitType.Topcu;
                                    else if (primaryType == BraleMex.TacticalBattle.TacticalUnitType.Topcu) chosenType = BraleMex.TacticalBattle.TacticalUnitType.Taarruz;
                                    else chosenType = BraleMex.TacticalBattle.TacticalUnitType.Muhafiz;
                                }
                            }
                        }

                        // If no region qualified, the first owned region is used, even if it is
                        // already at the cap.
                        if (bestRegion <= 0 && ownedRegions.Count > 0)
                        {
                            bestRegion = ownedRegions[0].id;
                        }

                        if (bestRegion > 0)
                        {
                            // Sends the smaller of the reserve and the free space, but at least 1.
                            // Example: reserve 5, cap 10 and 8 troops gives 2; a full region gives
                            // 0, which is raised to 1.
                            int deployAmount = Math.Min(s.reserve, model.EffectiveArmyCap - s.troops[bestRegion]);
                            if (deployAmount < 1) deployAmount = 1;
                            selected = bestRegion;
                            target = bestRegion;
                            // Every region at the cap: the reserve cannot be used, so the draft ends.
                            if (!DeployTacticalUnits(bestRegion, chosenType, deployAmount)) model.DiscardUnusableReserve();
                        }
                        nextAiTime = Time.unscaledTime + moveDelay;
                        return;
                    }
                    else
                    {
                        selected = target = -1;
                        model.NextPhase();
                        nextAiTime = Time.unscaledTime + moveDelay;
                        return;
                    }
                }
                else if (s.phase == Phase.Attack)
                {
                    // aiAttacks counts this turn's attacks and is reset only when the bot ends its
                    // turn in fortify.
                    int maxAttacksPerTurn = 2;
                    if (aiAttacks < maxAttacksPerTurn)
                    {
                        // Option A: Undefended enemy regions
                        var ownedRegions = model.Map.regions.Where(r => s.owners[r.id] == s.player && s.troops[r.id] >= 2).ToList();
                        foreach (var owned in ownedRegions)
                        {
                            foreach (int n in owned.neighbors)
                            {
                                // Enemy regions with zero troops, such as those left after both
                                // sides were wiped out, are taken first.
                                if (s.owners[n] != s.player && s.troops[n] == 0)
                                {
                                    aiAttacks++;
                                    selected = owned.id;
                                    target = n;
                                    model.Record(model.PlayerName(s.player) + " savunmasız " + model.Region(n).name + " bölgesine ilerliyor.");
                                    Notify(model.PlayerName(s.player) + " savunmasız " + model.Region(n).name + " bölgesine ilerliyor.");
                                    StartTacticalMapAttack(owned.id, n);
                                    nextAiTime = Time.unscaledTime + moveDelay;
                                    return;
                                }
                            }
                        }

                        // Conservative attack evaluation (no random dice odds)
                        int bestSource = -1, bestTarget = -1;
                        int bestScore = -999;
                        foreach (var owned in ownedRegions)
                        {
                            foreach (int n in owned.neighbors)
                            {
                                if (s.owners[n] != s.player && s.troops[n] > 0)
                                {
                                    // Caps both sides at 6 and leaves one troop home, then attacks
                                    // only when atk is at least def, preferring the largest gap.
                                    // Example: 5 against 3 gives 4 against 3, a score of 1. 8
                                    // against 9 gives 6 against 6, a score of 0, which still
                                    // qualifies. On equal scores the first pair found is kept.
                                    int atk = Math.Min(6, s.troops[owned.id] - 1);
                                    int def = Math.Min(6, s.troops[n]);
                                    if (atk >= def)
                                    {
                                        int score = atk - def;
                                        if (score > bestScore)
                                        {
                                            bestScore = score;
                                            bestSource = owned.id;
                                            bestTarget = n;
                                        }
                                    }
                                }
                            }
                        }

                        if (bestSource > 0 && bestTarget > 0)
                        {
                            aiAttacks++;
                            selected = bestSource;
                            target = bestTarget;
                            model.Record(model.PlayerName(s.player) + " saldırıyor: " + model.Region(bestSource).name + " → " + model.Region(bestTarget).name);
                            Notify(model.PlayerName(s.player) + " saldırıyor: " + model.Region(bestSource).name + " → " + model.Region(bestTarget).name);
                            StartTacticalMapAttack(bestSource, bestTarget);
                            // Unlike the undefended case, this path returns without setting
                            // nextAiTime.
                            return;
                        }
                    }

                    // Reached once two attacks have been made or no pair qualifies, so the bot
                    // leaves the attack phase.
                    selected = target = -1;
                    model.NextPhase();
                    nextAiTime = Time.unscaledTime + moveDelay;
                    return;
                }
            }
            else if (s.phase == Phase.Fortify)
            {
                // Only one move is made per turn; once it is done, or no move qualifies, control
                // falls through to end the turn.
                if (!s.fortified)
                {
                    var ownedRegions = model.Map.regions.Where(r => s.owners[r.id] == s.player).ToList();
                    // Only interior regions (every neighbour owned) with 2 or more troops can give
                    // troops. One unit moves from the first such region to the first border region
                    // below the army cap that model.Connected accepts.
                    var movable = ownedRegions.Where(r =>
                        s.troops[r.id] >= 2 &&
                        r.neighbors.All(n => s.owners[n] == s.player)
                    ).ToList();
                    // Border targets are owned regions with at least one neighbour owned by
                    // another player.
                    var borderTargets = ownedRegions.Where(r =>
                        r.neighbors.Any(n => s.owners[n] != s.player)
                    ).ToList();
                    if (movable.Count > 0 && borderTargets.Count > 0)
                    {
                        Region bestSource = movable[0];
                        // Takes the first border region below the cap that model.Connected links
                        // to the first interior source.
                        Region bestTarget = borderTargets.FirstOrDefault(b => s.troops[b.id] < model.EffectiveArmyCap && model.Connected(bestSource.id, b.id));
                        if (bestTarget != null)
                        {
                            selected = bestSource.id;
                            target = bestTarget.id;
                            // If the move fails, control also falls through and the turn ends.
                            if (FortifyTactical(bestSource.id, bestTarget.id, 1))
                            {
                                nextAiTime = Time.unscaledTime + moveDelay;
                                return;
                            }
                        }
                    }
                }

                // Turn over
                selected = target = -1; aiAttacks = 0;
                // aiAttacks was reset just above, so the next bot turn starts with no attacks
                // counted.
                model.EndTurn(); PlayCue(GameCue.Turn);
                if (!model.IsBot(s.player)) Notify(model.PlayerName(s.player) + " sırası. Bölgelerine asker yerleştir.");
                nextAiTime = Time.unscaledTime + moveDelay;
            }
        }

        /// <summary>
        /// Passes the call through to TacticalMapEngagement.BuildRosterFromWave.
        /// </summary>
        public static BraleMex.TacticalBattle.TacticalRoster BuildRosterFromWave(
            System.Collections.Generic.List<TacticalMapUnit> wave) => TacticalMapEngagement.BuildRosterFromWave(wave);

        /// <summary>
        /// Copies the battle's round, outcome, resolved flag and RNG step count onto the
        /// engagement, then rebuilds both live unit lists as new TacticalMapUnit entries on each
        /// call. Nothing happens unless both the engagement and the battle state exist.
        /// </summary>
        public void SyncTacticalEngagementProgress()
        {
            if (tacticalMapEngagement == null || tacticalBattleState == null) return;

            tacticalMapEngagement.currentRound = tacticalBattleState.RoundCount;
            tacticalMapEngagement.outcome = tacticalBattleState.Outcome;
            tacticalMapEngagement.isResolved = tacticalBattleState.Outcome != BraleMex.TacticalBattle.TacticalBattleOutcome.Ongoing;
            // The step count falls back to 0 when the battle has no RNG.
            tacticalMapEngagement.rngStepCount = tacticalBattleState != null && tacticalBattleState.Rng != null ? tacticalBattleState.Rng.StepCount : 0;

            // Copy live units
            tacticalMapEngagement.liveAttackerUnits.Clear();
            foreach (var unit in tacticalBattleState.Attacker.Units)
            {
                tacticalMapEngagement.liveAttackerUnits.Add(new TacticalMapUnit(unit.Type, unit.CurrentHp, unit.Id));
            }
            tacticalMapEngagement.liveDefenderUnits.Clear();
            foreach (var unit in tacticalBattleState.Defender.Units)
            {
                tacticalMapEngagement.liveDefenderUnits.Add(new TacticalMapUnit(unit.Type, unit.CurrentHp, unit.Id));
            }

            // Copy history summaries
            if (tacticalBattleState.History != null)
            {
                // The history list is rebuilt only when History exists; otherwise the earlier
                // summaries stay. Each entry reads like R3:Taarruz->Muhafiz|A_HP:5|D_HP:0.
                tacticalMapEngagement.historySummaries.Clear();
                foreach (var log in tacticalBattleState.History)
                {
                    tacticalMapEngagement.historySummaries.Add(
                        $"R{log.RoundNumber}:{log.AttackerType}->{log.DefenderType}|A_HP:{log.AttackerHpAfter}|D_HP:{log.DefenderHpAfter}");
                }
            }
        }
    }
}
