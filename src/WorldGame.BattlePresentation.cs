/*
 * Draws the battle modal on the atlas with immediate-mode GUI, once per GUI event, for offline
 * battles and for online battles described by an OnlineBattlePrepareData. It first works out the
 * local player's role and whether that player is the one rolling now, then lays out a title, two
 * side panels with dice, a command panel, a strategy panel and a footer. While the local player is
 * rolling it animates a timing meter and calls ExecuteBattleRoll from Space release, Enter, the
 * footer buttons or a timeout, returning at once after any of these. Once a result exists, it
 * reads the battle record and BattleComparison rows to show per-die outcomes, losses and captures.
 * It reads and writes fields of the partial class such as battleFlow, the chosen dice counts and
 * the timing meter state.
 */
using BraleMex.Online;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Renders one GUI pass of the battle between regions src and tgt; a non-null prep switches
        /// every role, timer and dice decision to the online path, and a null prep uses local
        /// battleFlow and model state.
        /// </summary>
        private void DrawAtlasBattlePresentation(int src, int tgt, int attacker, int defender, OnlineBattlePrepareData prep = null)
        {
            bool isOnline = prep != null;
            // The override wins when it is zero or more; otherwise the online manager's index is
            // used, and -1 when there is no manager, which matches no real player index.
            int localId = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride :
                         (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);

            bool isAttacker = localId == attacker;
            bool isDefender = localId == defender;
            // Spectators exist only online; offline the local viewer is treated as whichever side
            // the flow state is on.
            bool isSpectator = isOnline && !isAttacker && !isDefender;
            // Online the defending turn follows the local role; offline it follows the flow state,
            // so one screen serves both sides in turn.
            bool isDefendingTurn = isOnline ? isDefender : battleFlow == BattleFlowState.DefenderPreRoll;

            // Online, the attacker rolls only in AttackerPreRoll before committing, and the
            // defender rolls until either the local flag or the server flag says the defense is
            // committed; offline, rolling is allowed in either pre-roll state as long as no battle
            // result exists yet.
            bool isLocalRolling = isOnline
                ? ((isAttacker && battleFlow == BattleFlowState.AttackerPreRoll && !prep.attackerCommitted) || (isDefender && !defenseHasCommitted && !prep.defenderCommitted))
                : (battle == null && (battleFlow == BattleFlowState.AttackerPreRoll || battleFlow == BattleFlowState.DefenderPreRoll));
            bool isResult = battle != null && battleFlow == BattleFlowState.Result;
            // Rolling means a battle record already exists but the flow has not reached Result, so
            // dice animate without showing outcomes.
            bool isRolling = !isResult && battle != null;
            float now = PresentationTime;

            // Server Time Remaining
            float timeoutUtc = isOnline ? defenseTimeoutUntil : battleTimeoutAt;
            // Rounds up and floors at zero, so 2.3 seconds left shows as 3 and any elapsed
            // deadline gives 0, which the roll block below treats as a timeout.
            int serverDefenseRemainingSeconds = Mathf.Max(0, Mathf.CeilToInt(timeoutUtc - now));
            // Meter speed and zone size depend on the rolling side's platform online (defender's
            // when it is the defending turn, else attacker's) and on this device offline.
            float displayFreqMultiplier = CombatSkillConfig.GetPlatformFrequency(activeCombatCard, isOnline ? (isDefendingTurn ? prep.defenderIsMobile : prep.attackerIsMobile) : Application.isMobilePlatform);
            float displayZoneMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, isOnline ? (isDefendingTurn ? prep.defenderIsMobile : prep.attackerIsMobile) : Application.isMobilePlatform);

            // Timer fallback
            if (isLocalRolling)
            {
                // On timeout the roll is forced with the meter flag left false, the same path as
                // the automatic button in the footer.
                if (serverDefenseRemainingSeconds == 0)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                    return;
                }

                // While the meter runs, PingPong bounces the value between 0 and 1; the frequency
                // multiplier scales speed and the initial phase offsets the starting point.
                if (!timingMeterStopped)
                {
                    timingMeterValue = Mathf.PingPong((now - timingStartTime) * displayFreqMultiplier + timingInitialPhase, 1.0f);
                }

                // Space is a press-and-release gesture: pressing only arms it, and Use consumes
                // the event so other GUI controls do not react to it.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
                {
                    isTimingCharging = true;
                    Event.current.Use();
                }
                // Requiring the armed flag means a key release without a matching press in this
                // state does not roll.
                if (Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                    // Returning right after the roll skips drawing the rest of this pass with
                    // state that ExecuteBattleRoll has just changed.
                    return;
                }
                // Enter rolls immediately on key down, with no charge step.
                if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                    return;
                }
            }

            float cw = atlasModalSize.x;
            float ch = atlasModalSize.y;
            float gap = 28f;
            // Body text is kept between 21 and 32 points after the physical-size adjustment, so
            // titles range from 33 to 44.
            int bodySize = Mathf.Clamp(GameplayLayout.EnsureMinPhysicalFontSize(21, GameplayLayout.CurrentScale, 14f), 21, 32);
            int titleSize = bodySize + 12;

            // Two columns share the width after three gaps; for a width of 1200 each column is
            // (1200 − 84) / 2 = 558.
            float column = (cw - gap * 3f) / 2f;
            // Title priority: result wording first (capture, one-sided losses, or a generic
            // result), then rolling, then online waiting or spectating, then whose turn it is
            // locally.
            string battleTitle = isResult ? (battle.captured ? model.PlayerName(attacker) + ", " + model.Region(tgt).name + " bölgesini fethetti!" : (battle.lostAttack == 0 && battle.lostDefense > 0 ? "Saldıran Üstün Geldi · Savaş Sonucu" : (battle.lostDefense == 0 && battle.lostAttack > 0 ? "Savunan Püskürttü · Savaş Sonucu" : "Savaş Sonucu"))) :
                                         (isRolling ? "Zarlar Yuvarlanıyor..." :
                                         (isOnline && !isLocalRolling ? (isSpectator ? "Canlı Karşılaşma İzleniyor" :
                                         (isAttacker && prep.attackerCommitted ? "Savunmanın Zarı Bekleniyor" : "Rakibin Hamlesi Bekleniyor")) :
                                         (isLocalRolling ? (isDefendingTurn ? "Savunma Sırası Sende" : "Saldırı Sırası Sende") : "Canlı Savaş")));
            AtlasGraphics.Label(new Rect(gap, 6f, cw - 2f * gap, 58f), battleTitle, AtlasText(titleSize, true, TextAnchor.MiddleLeft));
            GUIStyle routeStyle = AtlasText(bodySize, false, TextAnchor.MiddleLeft);
            routeStyle.normal.textColor = V1Theme.TextSecondary;
            // Troop counts prefer the battle record's before-values, then the online prep, then
            // live model state, so the panels keep showing pre-battle numbers after losses are
            // applied.
            int originalSourceCount = battle != null ? battle.sourceBefore : (isOnline ? prep.sourceTroops : model.State.troops[src]);
            int originalTargetCount = battle != null ? battle.targetBefore : (isOnline ? prep.targetTroops : model.State.troops[tgt]);
            string routeDescription = model.Region(src).name + " (" + originalSourceCount + " asker)   →   " + model.Region(tgt).name + " (" + originalTargetCount + " asker)" + (model.IsTeamMode ? "   ·   " + model.TeamName(model.Team(attacker)) + " vs " + model.TeamName(model.Team(defender)) : "");
            AtlasGraphics.Label(new Rect(gap, 66f, cw - 2f * gap, 38f), routeDescription, routeStyle);

            // Attackers may use up to three dice but must leave one troop behind; a source of 5
            // allows 3, a source of 2 allows 1, and a source of 1 still clamps to 1 because of the
            // outer Max.
            chosenAttackDice = Mathf.Clamp(chosenAttackDice, 1, System.Math.Max(1, System.Math.Min(3, originalSourceCount - 1)));
            // Defenders may use up to two dice, capped by their troop count, so a target of 1
            // allows one die.
            chosenDefenseDice = Mathf.Clamp(chosenDefenseDice, 1, System.Math.Max(1, System.Math.Min(2, originalTargetCount)));

            // Side 0 is the attacker panel on the left, side 1 the defender panel on the right.
            for (int side = 0; side < 2; side++)
            {
                bool isAttackerSide = side == 0;
                int pid = isAttackerSide ? attacker : defender;
                int terr = isAttackerSide ? src : tgt;
                Rect panel = new Rect(gap + side * (column + gap), 106f, column, 126f);
                Fill(panel, V1Theme.CardBg);
                DrawRectOutline(panel, isAttackerSide ? new Color(0.780f, 0.380f, 0.250f, 0.500f) : new Color(0.250f, 0.550f, 0.720f, 0.500f), 1.5f);
                Texture2D id = AtlasGraphics.Identity(PlayerColorIndex(pid));
                Rect avatar = new Rect(panel.x + 16f, panel.y + 16f, 54f, 54f);
                Fill(new Rect(avatar.x - 2f, avatar.y - 2f, avatar.width + 4f, avatar.height + 4f), PaletteColors[PlayerColorIndex(pid)]);
                GUI.DrawTexture(avatar, id, ScaleMode.ScaleToFit, true);

                // The dice box is at least 210 wide; with a 558 column, 30 percent is about 167,
                // so 210 is used and the name text gets 558 − 84 − 210 − 24 = 240.
                float diceWidth = Mathf.Max(210f, column * 0.3f);
                Rect diceBox = new Rect(panel.xMax - diceWidth - 16f, panel.y + 16f, diceWidth, 94f);
                float textWidth = panel.width - 84f - diceWidth - 24f;
                AtlasGraphics.Label(new Rect(panel.x + 84f, panel.y + 6f, textWidth, 42f), model.PlayerName(pid), AtlasText(bodySize + 4, true, TextAnchor.MiddleLeft));
                GUIStyle roleStyle = AtlasText(bodySize - 1, false, TextAnchor.MiddleLeft);
                roleStyle.normal.textColor = isAttackerSide ? new Color(0.960f, 0.620f, 0.440f) : new Color(0.520f, 0.820f, 0.950f);
                AtlasGraphics.Label(new Rect(panel.x + 84f, panel.y + 48f, textWidth, 32f), (isAttackerSide ? "SALDIRAN" : "SAVUNAN") + (model.IsTeamMode ? " · " + model.TeamName(model.Team(pid)) : ""), roleStyle);
                AtlasGraphics.Label(new Rect(panel.x + 84f, panel.y + 80f, textWidth, 38f), model.Region(terr).name + " · " + (isAttackerSide ? originalSourceCount : originalTargetCount) + " asker", AtlasText(bodySize, true, TextAnchor.MiddleLeft));

                int[] liveDice = battle == null ? null : (isAttackerSide ? battle.attackDice : battle.defenseDice);
                // Live dice count wins once a battle exists; online, the other player's side shows
                // their requested count clamped to 1..3 or 1..2, and the local side shows the
                // local choice.
                int displayCount = liveDice != null ? liveDice.Length : (isAttackerSide ? (isOnline && localId != attacker ? Mathf.Clamp(prep.requestedAttackDice, 1, 3) : chosenAttackDice) : (isOnline && localId != defender ? Mathf.Clamp(prep.requestedDefenseDice, 1, 2) : chosenDefenseDice));
                // Only the side whose turn it is gets the clickable dice selector.
                bool showDiceControls = isLocalRolling && (isAttackerSide ? !isDefendingTurn : isDefendingTurn);

                if (showDiceControls)
                {
                    if (AtlasAction(diceBox, displayCount.ToString() + " zar", true, true, bodySize + 4))
                    {
                        // Each click cycles the count through 1..max; with a max of 3 it goes
                        // 1→2→3→1, and with a max of 1 it stays at 1.
                        if (isAttackerSide) chosenAttackDice = (chosenAttackDice % System.Math.Max(1, System.Math.Min(3, originalSourceCount - 1))) + 1;
                        else chosenDefenseDice = (chosenDefenseDice % System.Math.Max(1, System.Math.Min(2, originalTargetCount))) + 1;
                    }
                }
                else if (isResult)
                {
                    Fill(diceBox, V1Theme.InsetDark);
                    DrawRectOutline(diceBox, V1Theme.BrassEdge, 1f);
                    AtlasGraphics.Label(new Rect(diceBox.x + 4f, diceBox.y + 10f, diceBox.width - 8f, 36f), "Kayıp: −" + (isAttackerSide ? battle.lostAttack : battle.lostDefense), AtlasText(Mathf.Min(bodySize + 1, 26), true, TextAnchor.MiddleCenter));
                    string remaining = isAttackerSide ? "Kalan: " + battle.sourceAfter + " asker" : (battle.captured ? "Savunma: 0" : "Kalan: " + battle.targetAfter + " asker");
                    AtlasGraphics.Label(new Rect(diceBox.x + 4f, diceBox.y + 48f, diceBox.width - 8f, 36f), remaining, AtlasText(Mathf.Min(bodySize - 1, 24), false, TextAnchor.MiddleCenter));
                }
                else
                {
                    Fill(diceBox, V1Theme.InsetDark);
                    AtlasGraphics.Label(new Rect(diceBox.x + 4f, diceBox.y + 20f, diceBox.width - 8f, 54f), displayCount.ToString() + " zar", AtlasText(bodySize + 4, true, TextAnchor.MiddleCenter));
                }

                // Parametrik Slot (1-3 for attacker, 1-2 for defender)
                int count = liveDice != null ? liveDice.Length : (isAttackerSide ? (isOnline && localId != attacker ? Mathf.Clamp(prep.requestedAttackDice, 1, 3) : chosenAttackDice) : chosenDefenseDice);
                float diceS = 138f;
                float diceGap = 18f;
                // For three dice the row is 3 × 138 + 2 × 18 = 450 wide, so in a 558 column it
                // starts 54 pixels in.
                float totalDiceWidth = count * diceS + (count - 1) * diceGap;
                float startDx = panel.x + (column - totalDiceWidth) / 2f;
                DiceComparison[] rows = isResult ? BattleComparison.Rows(battle) : null;

                bool reducedMotion = preferences != null && preferences.reducedMotion;

                for (int j = 0; j < count; j++)
                {
                    Rect die = new Rect(startDx + j * (diceS + diceGap), 238f, diceS, diceS);
                    // Before any battle record, each slot is a placeholder showing whether that
                    // side has committed.
                    if (!isRolling && !isResult)
                    {
                        Fill(die, V1Theme.InsetDark);
                        DrawRectOutline(die, isAttackerSide ? new Color(0.780f, 0.380f, 0.250f, 0.500f) : new Color(0.250f, 0.550f, 0.720f, 0.500f), 1.5f);
                        // Offline, the attacker reads as ready once local rolling has ended, and
                        // the defender never shows as ready before the roll.
                        bool isCommitted = isAttackerSide ? (isOnline ? prep.attackerCommitted : !isLocalRolling) : (isOnline ? prep.defenderCommitted : false);
                        GUIStyle statusStyle = AtlasText(Mathf.Min(bodySize, 22), true, TextAnchor.MiddleCenter);
                        statusStyle.normal.textColor = isCommitted ? new Color(0.420f, 0.950f, 0.820f, 0.9f) : new Color(0.75f, 0.82f, 0.88f, 0.65f);
                        AtlasGraphics.Label(new Rect(die.x, die.y + 24f, die.width, 36f), isCommitted ? "Hazır" : "Bekliyor", statusStyle);
                        GUIStyle slotStyle = AtlasText(Mathf.Min(bodySize - 3, 18), false, TextAnchor.MiddleCenter);
                        slotStyle.normal.textColor = V1Theme.TextSecondary;
                        AtlasGraphics.Label(new Rect(die.x, die.y + 64f, die.width, 32f), (j + 1) + ". zar", slotStyle);
                    }
                    else
                    {
                        // A 6 is shown only when the battle record has no dice array for this
                        // side.
                        int value = liveDice != null ? liveDice[j] : 6;
                        
                        // The return value tells whether a 3D die was drawn; false falls through
                        // to the flat texture.
                        bool has3D = DrawAtlas3DDie(die, value, isAttackerSide, isRolling, j);
                        
                        // Safety Net: Draw standard 2D texture if the 3D die could not be drawn
                        if (!has3D)
                        {
                            GUI.DrawTexture(die, AtlasGraphics.Die(value, isAttackerSide), ScaleMode.ScaleToFit, true);
                        }
                    }

                    // Bonus rozeti sadece o bonusu kazanan zarın üzerinde gösterilir.
                    bool isSkillWinner = isResult && ((isAttackerSide && battle.attackSkillApplied) || (!isAttackerSide && battle.defenseSkillApplied)) && j == (isAttackerSide ? battle.attackSkillBonusIndex : battle.defenseSkillBonusIndex);
                    if (isSkillWinner)
                    {
                        // The pulse swings up to 2 pixels either way and is zero under reduced
                        // motion, which also fixes the alpha at 0.95 instead of oscillating
                        // between 0.5 and 1.
                        float pulse = reducedMotion ? 0f : Mathf.Sin(PresentationTime * 6f) * 2f;
                        Color gold = (Color)BattleLayout.SkillBonusGold;
                        Color goldStrong = new Color(gold.r, gold.g, gold.b, reducedMotion ? 0.95f : 0.75f + Mathf.Sin(PresentationTime * 6f) * 0.25f);
                        // The outline grows by the pulse on every edge and is 4 pixels thick while
                        // the pulse is positive, 3 otherwise.
                        DrawRectOutline(new Rect(die.x - 4f - pulse, die.y - 4f - pulse, die.width + 8f + pulse * 2f, die.height + 8f + pulse * 2f), goldStrong, 3 + Mathf.RoundToInt(pulse > 0f ? 1 : 0));
                        float badgeW = 120f;
                        Rect badge = new Rect(die.xMax - badgeW + 12f, die.y - 18f, badgeW, 40f);
                        Fill(badge, goldStrong);
                        GUIStyle badgeStyle = AtlasText(Mathf.Min(bodySize - 1, 18), true, TextAnchor.MiddleCenter);
                        badgeStyle.normal.textColor = V1Theme.InsetDark;
                        AtlasGraphics.Label(badge, "+" + (isAttackerSide ? battle.attackBonusApplied : battle.defenseBonusApplied) + " BONUS", badgeStyle);
                    }

                    if (isResult && rows != null)
                    {
                        // Dice beyond the number of comparison rows were not compared and get a
                        // neutral label instead of a win or loss.
                        if (j < rows.Length)
                        {
                            DiceComparison row = rows[j];
                            bool win = isAttackerSide ? row.AttackerWins : row.DefenderWins;
                            Rect symbol = new Rect(die.x - 6f, die.yMax + 8f, die.width + 12f, 34f);
                            // Each die's outline alpha pulse is phase-shifted by its index so
                            // neighbouring labels do not flash in step.
                            float pulse = reducedMotion ? 0f : Mathf.Sin((PresentationTime + j * 0.4f) * 5f) * 0.15f;
                            Color bg = win ? new Color(0.12f, 0.28f, 0.16f, 0.95f) : new Color(0.35f, 0.12f, 0.12f, 0.95f);
                            Color outline = win ? new Color(0.350f, 0.750f, 0.450f, 0.850f + pulse) : new Color(0.850f, 0.350f, 0.350f, 0.850f + pulse);
                            Fill(symbol, bg);
                            DrawRectOutline(symbol, outline, 1.2f);
                            string resultText = win ? "KAZANDI" : "−1 ASKER";
                            // A tie replaces the label text, losing for the attacker and winning
                            // for the defender, regardless of the win flag's colouring.
                            if (row.attack == row.defense)
                            {
                                resultText = isAttackerSide ? "−1 (Eşitlik)" : "KAZANDI (Eşitlik)";
                            }
                            GUIStyle symbolStyle = AtlasText(bodySize - 2, true, TextAnchor.MiddleCenter);
                            symbolStyle.normal.textColor = win ? new Color(0.75f, 1f, 0.8f) : new Color(1f, 0.82f, 0.82f);
                            AtlasGraphics.Label(symbol, resultText, symbolStyle);
                        }
                        else
                        {
                            Rect symbol = new Rect(die.x - 6f, die.yMax + 8f, die.width + 12f, 34f);
                            Fill(symbol, V1Theme.InsetDark);
                            GUIStyle symbolStyle = AtlasText(bodySize - 3, false, TextAnchor.MiddleCenter);
                            symbolStyle.normal.textColor = V1Theme.TextSecondary;
                            AtlasGraphics.Label(symbol, "Eşleşmedi", symbolStyle);
                        }
                    }
                }

                if (isResult)
                {
                    GUIStyle skillStyle = AtlasText(bodySize, true, TextAnchor.MiddleCenter);
                    skillStyle.normal.textColor = ((isAttackerSide && battle.attackSkillApplied) || (!isAttackerSide && battle.defenseSkillApplied)) ? (Color)BattleLayout.SkillBonusGold : V1Theme.TextSecondary;
                    // The skill line turns gold only for a side that actually received its bonus.
                    AtlasGraphics.Label(new Rect(panel.x, 424f, column, 36f), BattleBonusDescription(battle, isAttackerSide), skillStyle);
                }
                else
                {
                    string diceHint = isRolling ? "Atış sürüyor" : (showDiceControls ? "Zar sayısını yukarıdan değiştirebilirsin" : "Sonuç atıştan sonra belli olur");
                    AtlasGraphics.Label(new Rect(panel.x, 424f, column, 36f), diceHint, AtlasText(bodySize, false, TextAnchor.MiddleCenter));
                }
            }

            Rect commandPanel = new Rect(gap, 466f, cw - 2f * gap, 130f);
            Fill(commandPanel, V1Theme.InsetDark);
            DrawRectOutline(commandPanel, V1Theme.BrassEdge, 1.2f);
            if (isLocalRolling)
            {
                // Shows the bonus the current needle position would earn, using the same zone
                // multiplier that sizes the coloured bands.
                int localBonus = CombatSkillConfig.EvaluateBonus(timingMeterValue, displayZoneMultiplier);
                AtlasGraphics.Label(new Rect(commandPanel.x + 20f, commandPanel.y + 6f, commandPanel.width - 240f, 36f), "İbreyi merkezde durdur · En düşük zarına bonus (+1, +2, +3)", AtlasText(bodySize, true, TextAnchor.MiddleLeft));
                AtlasGraphics.Label(new Rect(commandPanel.xMax - 200f, commandPanel.y + 6f, 180f, 36f), serverDefenseRemainingSeconds.ToString() + " sn", AtlasText(bodySize + 2, true, TextAnchor.MiddleRight));
                Rect metDrawRect = new Rect(commandPanel.x + 24f, commandPanel.y + 48f, commandPanel.width - 48f, 36f);
                Fill(metDrawRect, V1Theme.BrassEdge);
                float fComb, fGood, fPerf;
                // Half widths are fractions of the meter width around its centre; a half width of
                // 0.1 on an 800 pixel meter gives a 160 pixel band.
                CombatSkillConfig.GetHalfWidths(displayZoneMultiplier, out fComb, out fGood, out fPerf);
                // The three bands are filled in this order, so where they overlap the later fill
                // paints over the earlier one.
                Fill(new Rect(metDrawRect.center.x - fPerf * metDrawRect.width, metDrawRect.y, fPerf * 2f * metDrawRect.width, metDrawRect.height), new Color32(104, 170, 110, 255));
                Fill(new Rect(metDrawRect.center.x - fGood * metDrawRect.width, metDrawRect.y, fGood * 2f * metDrawRect.width, metDrawRect.height), new Color32(208, 194, 35, 255));
                Fill(new Rect(metDrawRect.center.x - fComb * metDrawRect.width, metDrawRect.y, fComb * 2f * metDrawRect.width, metDrawRect.height), V1Theme.TextPrimary);
                // The needle sits at the meter's left edge plus value times width; a value of 0.5
                // places it at the centre.
                float pcX = metDrawRect.x + timingMeterValue * metDrawRect.width;
                Fill(new Rect(pcX - 5f, metDrawRect.y - 7f, 10f, metDrawRect.height + 14f), V1Theme.InsetDark);
                Fill(new Rect(pcX - 2f, metDrawRect.y - 6f, 4f, metDrawRect.height + 12f), Color.white);
                AtlasGraphics.Label(new Rect(commandPanel.x + 20f, commandPanel.y + 92f, commandPanel.width - 40f, 32f), "Atış için düğmeye dokun, Space veya Enter tuşuna bas. Şu anki ibre bonusu: +" + localBonus, routeStyle);
            }
            else if (isResult)
            {
                DiceComparison[] rows = BattleComparison.Rows(battle);
                // Max keeps the divisor at least 1, so an empty row list cannot divide by zero.
                float cellW = (commandPanel.width - 40f) / Mathf.Max(1, rows.Length);
                for (int row = 0; row < rows.Length; row++)
                {
                    DiceComparison comparison = rows[row];
                    string rowText = (row + 1) + ". Çift: [" + comparison.attack + "] " + comparison.Symbol + " [" + comparison.defense + "]   ·   " + (comparison.DefenderWins ? "Savunan Kazandı (Saldıran −1 asker)" : "Saldıran Kazandı (Savunan −1 asker)");
                    // Ties get an extra note that the defender takes them.
                    if (comparison.attack == comparison.defense)
                    {
                        rowText += " [Eşitlik: Savunan Kazandı]";
                    }
                    AtlasGraphics.Label(new Rect(commandPanel.x + 20f + row * cellW, commandPanel.y + 12f, cellW - 10f, 42f), rowText, AtlasText(bodySize, true, TextAnchor.MiddleLeft));
                }
                GUIStyle effectStyle = new GUIStyle(AtlasText(bodySize, false, TextAnchor.MiddleLeft)) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                AtlasGraphics.Label(new Rect(commandPanel.x + 20f, commandPanel.y + 68f, commandPanel.width - 40f, 50f), BattleBonusEffect(battle), effectStyle);
            }
            else if (isRolling)
            {
                AtlasGraphics.Label(new Rect(commandPanel.x + 20f, commandPanel.y + 36f, commandPanel.width - 40f, 50f), "Zarlar yuvarlanıyor... Yetkili sonuç bekleniyor.", AtlasText(bodySize + 2, true, TextAnchor.MiddleCenter));
            }
            else
            {
                string waitText = (isOnline ? (isSpectator ? "Canlı karşılaşma izleniyor. İki tarafın zarları bekleniyor." : "Rakibin hamlesi bekleniyor. Sonuç herkese birlikte gösterilecek.") : "Zarlar yuvarlanıyor. Birazdan karşılaştırılacak.");
                AtlasGraphics.Label(new Rect(commandPanel.x + 20f, commandPanel.y + 36f, commandPanel.width - 40f, 50f), waitText, AtlasText(bodySize + 2, true, TextAnchor.MiddleCenter));
            }

            Rect strategyPanel = new Rect(gap, 604f, cw - 2f * gap, 136f);
            Fill(strategyPanel, V1Theme.CardBg);
            DrawRectOutline(strategyPanel, V1Theme.BrassEdge, 1.2f);
            if (isResult)
            {
                AtlasGraphics.Label(new Rect(strategyPanel.x + 24f, strategyPanel.y + 10f, column - 36f, 32f), "TUR KAYIPLARI", AtlasText(bodySize + 1, true, TextAnchor.MiddleLeft));
                AtlasGraphics.Label(new Rect(strategyPanel.x + 24f, strategyPanel.y + 44f, column - 36f, 34f), "Saldıran: −" + battle.lostAttack + " asker   ·   Savunan: −" + battle.lostDefense + " asker", AtlasText(bodySize + 2, true, TextAnchor.MiddleLeft));
                if (battle.captured)
                {
                    GUIStyle capStyle = AtlasText(bodySize, true, TextAnchor.MiddleLeft);
                    capStyle.normal.textColor = (Color)BattleLayout.SkillBonusGold;
                    AtlasGraphics.Label(new Rect(strategyPanel.x + 24f, strategyPanel.y + 80f, column - 36f, 36f), "★ FETİH: " + model.PlayerName(attacker) + ", " + model.Region(tgt).name + " bölgesini fethetti (" + battle.moved + " asker geçti)", capStyle);
                }
                else
                {
                    AtlasGraphics.Label(new Rect(strategyPanel.x + 24f, strategyPanel.y + 80f, column - 36f, 34f), "Bölge savunuldu · Fetihe kadar saldırı sürdürülebilir.", routeStyle);
                }
                AtlasGraphics.Label(new Rect(strategyPanel.x + column + gap, strategyPanel.y + 10f, column - 36f, 32f), "BÖLGE ASKER DURUMU", AtlasText(bodySize + 1, true, TextAnchor.MiddleLeft));
                AtlasGraphics.Label(new Rect(strategyPanel.x + column + gap, strategyPanel.y + 44f, column - 36f, 34f), model.Region(src).name + " (Kaynak): " + battle.sourceBefore + " → " + battle.sourceAfter + " asker", AtlasText(bodySize, false, TextAnchor.MiddleLeft));
                AtlasGraphics.Label(new Rect(strategyPanel.x + column + gap, strategyPanel.y + 80f, column - 36f, 34f), model.Region(tgt).name + " (Hedef): " + battle.targetBefore + " → " + battle.targetAfter + " asker", AtlasText(bodySize, false, TextAnchor.MiddleLeft));
            }
            else if (isLocalRolling && model.State.isCombatCardPrototypeMatch)
            {
                int rollingPlayer = isDefendingTurn ? defender : attacker;
                int focusCount = GetPlayerFocusStock(rollingPlayer);
                int precisionCount = GetPlayerPrecisionStock(rollingPlayer);
                // A card button stays enabled while stock remains or while it is the active card,
                // so an active card can always be switched off.
                if (AtlasAction(new Rect(strategyPanel.x + 20f, strategyPanel.y + 24f, column - 40f, 84f), "Odak · ibreyi yavaşlat (" + focusCount + ")", activeCombatCard == CombatCardType.Focus, focusCount > 0 || activeCombatCard == CombatCardType.Focus, bodySize))
                {
                    // Clicking the active card selects None; clicking the other card switches to
                    // it.
                    SelectCombatCard(activeCombatCard == CombatCardType.Focus ? CombatCardType.None : CombatCardType.Focus, rollingPlayer);
                }
                if (AtlasAction(new Rect(strategyPanel.x + column + gap, strategyPanel.y + 24f, column - 40f, 84f), "İsabet · alanı genişlet (" + precisionCount + ")", activeCombatCard == CombatCardType.Precision, precisionCount > 0 || activeCombatCard == CombatCardType.Precision, bodySize))
                {
                    SelectCombatCard(activeCombatCard == CombatCardType.Precision ? CombatCardType.None : CombatCardType.Precision, rollingPlayer);
                }
            }
            else
            {
                // Forecast uses the chosen dice with zero bonuses and is shown only offline before
                // rolling; online and rolling states show a waiting line instead.
                AttackForecast forecast = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, 0, 0);
                string forecastText = (isRolling || isOnline) ? (isSpectator ? "Canlı karşılaşma izleniyor. İki tarafın hamleleri yetkili olarak işlenecek." : "Zar atışları bekleniyor. Yetkili sonuç sunucudan alınacaktır.") : "Bu atışta saldıranın üstün gelme olasılığı: %" + (forecast.AttackerWinRate * 100d).ToString("0.0");
                AtlasGraphics.Label(new Rect(strategyPanel.x + 20f, strategyPanel.y + 44f, strategyPanel.width - 40f, 48f), forecastText, AtlasText(bodySize, false, TextAnchor.MiddleCenter));
            }

            // The footer sits 112 above the bottom with 88 height, leaving a 24 pixel margin.
            Rect footer = new Rect(gap, ch - 112f, cw - 2f * gap, 88f);
            if (isLocalRolling)
            {
                // The roll and automatic buttons split the width 58/42 with an 8 pixel inset on
                // each, keeping a 16 pixel gap between them.
                float actionWidth = footer.width * 0.58f - 8f;
                if (AtlasAction(new Rect(footer.x, footer.y, actionWidth, footer.height), isDefendingTurn ? "Savunma zarını at" : "Saldırı zarını at", true, true, bodySize + 8))
                {
                    // The main button stops the meter so its current position counts, unlike the
                    // automatic button below, which leaves it running.
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    return;
                }
                if (AtlasAction(new Rect(footer.x + footer.width * 0.58f + 8f, footer.y, footer.width * 0.42f - 8f, footer.height), "Otomatik · bonus yok", false, true, bodySize))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                    return;
                }
            }
            else if (isResult)
            {
                // Countdown shown on the return button, floored at zero.
                float remaining2 = Mathf.Max(0f, battleResultUntil - now);
                // After a capture, the player who owns the advance step gets the troop arrangement
                // button instead of the return button.
                if (battle.captured && OwnsCaptureAdvance)
                {
                    if (AtlasAction(new Rect(footer.x, footer.y, column, footer.height), "Askerleri düzenle", true, true, bodySize + 2))
                    {
                        OpenCaptureAdvance();
                        return;
                    }
                    AtlasGraphics.Label(new Rect(footer.x + column + gap, footer.y, column, footer.height), "Birazdan aktarım seçimine geçilecek.\nDağılım sen onaylamadan tamamlanmaz (zaman aşımı yoktur).", new GUIStyle(AtlasText(bodySize, false, TextAnchor.MiddleLeft)) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
                }
                else if (AtlasAction(footer, "Haritaya dön · " + remaining2.ToString("0.0") + " sn", true, true, bodySize + 6))
                {
                    CloseModal();
                    return;
                }
            }
            else if (AtlasAction(footer, isOnline ? "Haritayı izle" : "Sonucu göster", false, true, bodySize + 4))
            {
                // Online the local result cannot be forced, so the button just closes the modal to
                // watch the map.
                if (isOnline)
                {
                    CloseModal();
                    return;
                }
                // Offline, reveal is immediate and the result stays up for 3.5 seconds from now.
                battleRevealAt = now;
                battleResultUntil = now + 3.5f;
                battleFlow = BattleFlowState.Result;
            }
        }
    }
}
