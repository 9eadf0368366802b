/*
 * Draws the battle modal with immediate-mode GUI calls and also advances its state machine on each
 * call. It first settles which regions and players are fighting. The source of that data is the
 * resolved `battle` record once a roll exists, and the pending selection before that. Next it
 * updates the phase in `battleFlow`: the timing meter runs before a roll, and the clock switches
 * between Rolling and Result after one. Buttons, Space and Enter feed into `ExecuteBattleRoll`,
 * `CloseModal`, `CompleteCaptureAdvance` or the repeat-attack helpers. When `AtlasGraphics` is
 * available, drawing is handed to `DrawAtlasBattlePresentation`. Otherwise this method draws the
 * title, party cards, dice, timing meters, forecast or result summary, action buttons and footer
 * itself.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Reads `Event.current` and calls `V1Button`, so it has to run inside an IMGUI pass. Each
        /// call re-derives timing, phase and dice limits from shared fields rather than caching
        /// them. Because of that, time checks and state changes take effect on whichever GUI event
        /// arrives first.
        /// </summary>
        private void DrawBattle()
        {
            // A pending defense preparation takes over the whole modal, and nothing below it is
            // drawn.
            if (isAwaitingDefense && activePrepareBattle != null)
            {
                DrawBattlePreparation(activePrepareBattle);
                return;
            }

            // Region choice order: the resolved battle's regions come first, then explicit
            // `battleSource`/`battleTarget` when positive, then the current `selected`/`target`.
            // Values of zero or below mean unset.
            int s = battle != null ? battle.source : (battleSource > 0 ? battleSource : selected);
            int t = battle != null ? battle.target : (battleTarget > 0 ? battleTarget : target);
            // If either region or the model is missing, the modal is cleared instead of drawing a
            // half-empty battle screen.
            if (s <= 0 || t <= 0 || model == null)
            {
                modal = "";
                return;
            }

            // Eğer çoklu saldırı (Otomatik Savaş/Hızlı At) başlatıldıysa özet rapor ekranı gösterilsin!
            if (battle != null && battle.requestedRounds > 1)
            {
                DrawSeriesResult();
                return;
            }

            // Once a roll exists, attacker and defender are taken from the battle record rather
            // than the live `owners` array. The parties shown therefore do not depend on ownership
            // changes made after the roll.
            int attacker = battle != null ? battle.attacker : model.State.owners[s];
            int defender = battle != null ? battle.defender : model.State.owners[t];
            // Before a roll, the deadline is checked first. Once `battleTimeoutAt` has passed, the
            // roll fires with `timingMeterStopped` false, which is the same path the
            // automatic-roll button takes.
            if ((battleFlow == BattleFlowState.Timing || battleFlow == BattleFlowState.DefenderPreRoll) && battle == null)
            {
                if (UnityEngine.Time.unscaledTime >= battleTimeoutAt)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                else if (!timingMeterStopped)
                {
                    // Meter position is unscaled seconds since `timingStartTime`, times the card
                    // and platform frequency, plus the initial phase; `PingPong` then folds this
                    // into 0..1. For example, frequency 0.5, 3 s elapsed and initial phase 0.2
                    // give a phase of 1.7, which displays as 0.3. The value freezes once the
                    // player has stopped the meter.
                    float activeFreq = CombatSkillConfig.GetPlatformFrequency(activeCombatCard, UnityEngine.Application.isMobilePlatform);
                    float currentPhase = (UnityEngine.Time.unscaledTime - timingStartTime) * activeFreq + timingInitialPhase;
                    timingMeterValue = Mathf.PingPong(currentPhase, 1f);
                }
            }
            else if (battle != null)
            {
                // After a roll, the phase is recomputed from the clock on every call: Rolling
                // before `battleRevealAt` and Result after it. Skipping the animation therefore
                // works by moving `battleRevealAt` to now, not just by setting `battleFlow`.
                if (UnityEngine.Time.unscaledTime < battleRevealAt)
                {
                    battleFlow = BattleFlowState.Rolling;
                }
                else
                {
                    battleFlow = BattleFlowState.Result;
                }
            }

            // Space works as press-then-release. KeyDown arms `isTimingCharging`, and only a KeyUp
            // that follows an armed press stops the meter and rolls. Both events are consumed so
            // other GUI code does not see them.
            if (battleFlow == BattleFlowState.Timing || (battleFlow == BattleFlowState.DefenderPreRoll && battle == null))
            {
                if (battle == null)
                {
                    if (UnityEngine.Event.current.type == EventType.KeyDown && UnityEngine.Event.current.keyCode == KeyCode.Space)
                    {
                        isTimingCharging = true;
                        UnityEngine.Event.current.Use();
                    }
                    if (UnityEngine.Event.current.type == EventType.KeyUp && UnityEngine.Event.current.keyCode == KeyCode.Space)
                    {
                        if (isTimingCharging)
                        {
                            timingMeterStopped = true;
                            ExecuteBattleRoll();
                            UnityEngine.Event.current.Use();
                        }
                    }
                }
            }

            // The atlas renderer replaces all the fallback drawing and button handling below, so
            // anything added further down only affects the non-atlas path.
            if (AtlasGraphics.Available)
            {
                DrawAtlasBattlePresentation(s, t, attacker, defender, null);
                return;
            }
            // The fallback path builds fresh `GUIStyle` objects on every call, falling back to the
            // basic styles when the `v1` ones are null. The title rectangle is sized to the
            // measured text, so the status label can sit right after it.
            var titleStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            titleStyle.normal.textColor = BattleLayout.GoldText;
            var titleSize = titleStyle.CalcSize(new GUIContent("SAVAŞ"));
            var titleRect = new Rect(32f, 20f, titleSize.x + 8f, 48f);
            AtlasGraphics.Label(titleRect, "SAVAŞ", titleStyle);

            // During the defender's pre-roll, a status naming the defender in upper case is placed
            // just right of the title.
            if (battleFlow == BattleFlowState.DefenderPreRoll)
            {
                var statusStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                statusStyle.normal.textColor = new Color32(245, 238, 219, 255);
                string statusStr = "· SAVUNMA SIRASI (" + model.PlayerName(defender).ToUpper() + ")";
                AtlasGraphics.Label(new Rect(titleRect.x + titleRect.width + 12f, 20f, 600f, 48f), statusStr, statusStyle);
            }

            var ruleStyle = new GUIStyle(v1Body ?? label) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            ruleStyle.normal.textColor = new Color32(142, 167, 174, 255);
            // The rule banner reflects `allowSkillDice`: either the skill-dice bonus rule or the
            // classic mode.
            string rule = model.State.allowSkillDice ? "BECERİLİ ZAR · EN DÜŞÜK ZARA +1/+2/+3 BONUS" : "KLASİK ZAR MODU";
            AtlasGraphics.Label(BattleLayout.GetOceanTitleRect(), rule, ruleStyle);

            var routeStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            routeStyle.normal.textColor = new Color32(245, 238, 219, 255);
            string route = model.Region(s).name + " → " + model.Region(t).name + " · Komşu Bölge Çatışması";
            AtlasGraphics.Label(BattleLayout.GetOceanRouteRect(), route, routeStyle);

            // Per-side status text follows the phase. In Result it reports that side's losses from
            // the battle record, showing 0 when there is no record.
            string attackerStatus = battleFlow == BattleFlowState.Timing ? "Zar sayısı seçimi ve zamanlama hazır" : battleFlow == BattleFlowState.DefenderPreRoll ? "Saldıran hazırlandı (Savunma bekleniyor)" : battleFlow == BattleFlowState.Rolling ? "Zarlar atılıyor…" : "Bu atışta kayıp: −" + (battle != null ? battle.lostAttack : 0) + " asker";
            string defenderStatus = battleFlow == BattleFlowState.Timing ? "Savunma garnizonu hazır" : battleFlow == BattleFlowState.DefenderPreRoll ? "Savunma zarı ve zamanlaması yapılıyor…" : battleFlow == BattleFlowState.Rolling ? "Zarlar atılıyor…" : "Bu atışta kayıp: −" + (battle != null ? battle.lostDefense : 0) + " asker";
            // Troop counts come from the battle snapshot taken before the roll when one exists;
            // otherwise they are read from the current state.
            int attackBefore = battle != null ? battle.sourceBefore : model.State.troops[s];
            int defenseBefore = battle != null ? battle.targetBefore : model.State.troops[t];
            DrawBattlePartyCard(BattleLayout.GetOceanAttackerCardRect(), true, attacker, model.PlayerName(attacker), model.TeamName(model.Team(attacker)), model.Region(s).name, attackBefore, attackerStatus);
            DrawBattlePartyCard(BattleLayout.GetOceanDefenderCardRect(), false, defender, model.PlayerName(defender), model.TeamName(model.Team(defender)), model.Region(t).name, defenseBefore, defenderStatus);

            // The attacker may roll up to 3 dice and must leave one troop behind, so the limit is
            // troops minus one. The defender may roll up to 2 dice, limited by its troop count.
            // For example, 3 attacking troops allow 2 dice, and 1 defending troop allows 1. A
            // one-troop attacker gets 0 options, which the clamp below handles.
            int attackDiceOptions = Math.Min(3, (battle != null ? battle.sourceBefore : model.State.troops[s]) - 1);
            int defenseDiceOptions = Math.Min(2, (battle != null ? battle.targetBefore : model.State.troops[t]));

            // The clamp runs on every call so the chosen counts follow troop changes. `Max(1,
            // ...)` keeps the upper bound at least 1, so the range stays valid and at least one
            // die is always chosen.
            chosenAttackDice = System.Math.Clamp(chosenAttackDice, 1, System.Math.Max(1, attackDiceOptions));
            chosenDefenseDice = System.Math.Clamp(chosenDefenseDice, 1, System.Math.Max(1, defenseDiceOptions));

            var attackRect = BattleLayout.GetOceanAttackerDiceRect();
            // After a roll, the actual number of rolled dice is shown. Before a roll, the chosen
            // count is shown with placeholder faces of 6.
            int displayAttackDiceCount = battle != null ? battle.attackDice.Length : chosenAttackDice;
            // Dice are centred in their rectangle: each is 80 px wide with a 24 px gap, so n dice
            // span n*80 + (n-1)*24. Three dice span 288 px, and each die starts 104 px after the
            // previous one.
            float attackStartX = attackRect.x + (attackRect.width - (displayAttackDiceCount * 80f + (displayAttackDiceCount - 1) * 24f)) * 0.5f;
            for (int i = 0; i < displayAttackDiceCount; i++)
            {
                var die = new Rect(attackStartX + i * 104f, attackRect.y + 12f, 80f, 80f);
                int val = battle != null && i < battle.attackDice.Length ? battle.attackDice[i] : 6;
                // Only the single die at the recorded bonus index is marked as skill-boosted.
                // `baseVal` falls back to the shown value when there is no base array, so such
                // dice show no change.
                bool skilled = battle != null && battle.attackSkillApplied && i == battle.attackSkillBonusIndex;
                int baseVal = battle != null && battle.baseAttackDice != null && i < battle.baseAttackDice.Length ? battle.baseAttackDice[i] : val;
                int bonus = battle != null ? battle.attackBonusApplied : 0;
                DrawLargeDie(die, val, true, battleFlow == BattleFlowState.Rolling, skilled, baseVal, bonus);
            }

            // Dice-count buttons for the attacker are drawn only in the Timing phase. The loop
            // bound repeats the attacker limit from above, so a one-troop attacker gets no
            // buttons.
            if (battleFlow == BattleFlowState.Timing)
            {
                float diceBtnW = 78f;
                float diceBtnH = 30f;
                for (int i = 1; i <= Math.Min(3, (battle != null ? battle.sourceBefore : model.State.troops[s]) - 1); i++)
                {
                    var btnRect = new Rect(attackRect.x + 20f + (i - 1) * (diceBtnW + 8f), attackRect.y + 102f, diceBtnW, diceBtnH);
                    GUIStyle btnStyle = new GUIStyle(chosenAttackDice == i ? (v1BtnCoral ?? button) : (v1BtnDark ?? button))
                    {
                        fontSize = 13,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter,
                        padding = new RectOffset(4, 4, 2, 2)
                    };
                    // A click only stores the count; the clamp on the next call keeps it within
                    // the current limit.
                    if (V1Button(btnRect, i.ToString() + " ZAR", btnStyle))
                    {
                        chosenAttackDice = i;
                    }
                }

                // Combat card toggles appear only in prototype-match mode. Stock is read for the
                // attacker, because in this phase the attacker is the one using the meter.
                if (model.State != null && model.State.isCombatCardPrototypeMatch)
                {
                    int ownerIdx = attacker;
                    int focus = GetPlayerFocusStock(ownerIdx);
                    int precision = GetPlayerPrecisionStock(ownerIdx);

                    Rect focusBtnRect = new Rect(attackRect.x + 280f, attackRect.y + 102f, 140f, 30f);
                    Rect precBtnRect = new Rect(attackRect.x + 430f, attackRect.y + 102f, 145f, 30f);

                    bool isFocus = activeCombatCard == CombatCardType.Focus;
                    string focusTxt = isFocus ? "✓ ODAK [0.75x]" : (focus > 0 ? "[ODAK: 0.75x]" : "ODAK (0)");
                    GUIStyle focusStyle = new GUIStyle(isFocus ? (v1BtnCoral ?? button) : (v1BtnDark ?? button))
                    {
                        fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2)
                    };
                    // The button is drawn whether or not stock is held, but a click changes the
                    // card only while the Focus stock is above zero. Focus and Precision share
                    // `activeCombatCard`, so picking one replaces the other.
                    if (V1Button(focusBtnRect, focusTxt, focusStyle) && focus > 0)
                    {
                        activeCombatCard = isFocus ? CombatCardType.None : CombatCardType.Focus;
                    }

                    bool isPrec = activeCombatCard == CombatCardType.Precision;
                    string precTxt = isPrec ? "✓ İSABET [1.25x]" : (precision > 0 ? "[İSABET: 1.25x]" : "İSABET (0)");
                    GUIStyle precStyle = new GUIStyle(isPrec ? (v1BtnCoral ?? button) : (v1BtnDark ?? button))
                    {
                        fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2)
                    };
                    if (V1Button(precBtnRect, precTxt, precStyle) && precision > 0)
                    {
                        activeCombatCard = isPrec ? CombatCardType.None : CombatCardType.Precision;
                    }
                }
            }

            // Defender dice use the same centring, spacing and placeholder rules as the
            // attacker's, reading the defense fields of the battle record instead.
            var defenseRect = BattleLayout.GetOceanDefenderDiceRect();
            int displayDefenseDiceCount = battle != null ? battle.defenseDice.Length : chosenDefenseDice;
            float defenseStartX = defenseRect.x + (defenseRect.width - (displayDefenseDiceCount * 80f + (displayDefenseDiceCount - 1) * 24f)) * 0.5f;
            for (int i = 0; i < displayDefenseDiceCount; i++)
            {
                var die = new Rect(defenseStartX + i * 104f, defenseRect.y + 12f, 80f, 80f);
                int val = battle != null && i < battle.defenseDice.Length ? battle.defenseDice[i] : 6;
                bool skilled = battle != null && battle.defenseSkillApplied && i == battle.defenseSkillBonusIndex;
                int baseVal = battle != null && battle.baseDefenseDice != null && i < battle.baseDefenseDice.Length ? battle.baseDefenseDice[i] : val;
                int bonus = battle != null ? battle.defenseBonusApplied : 0;
                DrawLargeDie(die, val, false, battleFlow == BattleFlowState.Rolling, skilled, baseVal, bonus);
            }

            // Defender dice-count buttons appear in the defender's own pre-roll phase. They also
            // appear during the attacker's Timing phase when the defender is a bot.
            if (battleFlow == BattleFlowState.DefenderPreRoll || (battleFlow == BattleFlowState.Timing && model.IsBot(defender)))
            {
                float diceBtnW = 78f;
                float diceBtnH = 30f;
                for (int i = 1; i <= Math.Min(2, (battle != null ? battle.targetBefore : model.State.troops[t])); i++)
                {
                    var btnRect = new Rect(defenseRect.x + 20f + (i - 1) * (diceBtnW + 8f), defenseRect.y + 102f, diceBtnW, diceBtnH);
                    GUIStyle btnStyle = new GUIStyle(chosenDefenseDice == i ? (v1BtnCoral ?? button) : (v1BtnDark ?? button))
                    {
                        fontSize = 13,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter,
                        padding = new RectOffset(4, 4, 2, 2)
                    };
                    if (V1Button(btnRect, i.ToString() + " ZAR", btnStyle))
                    {
                        chosenDefenseDice = i;
                    }
                }

                // Defender card toggles appear only in the defender's pre-roll. They write the
                // same `activeCombatCard` field as the attacker toggles, so whichever side is
                // currently timing owns it.
                if (battleFlow == BattleFlowState.DefenderPreRoll && model.State != null && model.State.isCombatCardPrototypeMatch)
                {
                    int ownerIdx = defender;
                    int focus = GetPlayerFocusStock(ownerIdx);
                    int precision = GetPlayerPrecisionStock(ownerIdx);

                    Rect focusBtnRect = new Rect(defenseRect.x + 280f, defenseRect.y + 102f, 140f, 30f);
                    Rect precBtnRect = new Rect(defenseRect.x + 430f, defenseRect.y + 102f, 145f, 30f);

                    bool isFocus = activeCombatCard == CombatCardType.Focus;
                    string focusTxt = isFocus ? "✓ ODAK [0.75x]" : (focus > 0 ? "[ODAK: 0.75x]" : "ODAK (0)");
                    GUIStyle focusStyle = new GUIStyle(isFocus ? (v1BtnCoral ?? button) : (v1BtnDark ?? button))
                    {
                        fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2)
                    };
                    if (V1Button(focusBtnRect, focusTxt, focusStyle) && focus > 0)
                    {
                        activeCombatCard = isFocus ? CombatCardType.None : CombatCardType.Focus;
                    }

                    bool isPrec = activeCombatCard == CombatCardType.Precision;
                    string precTxt = isPrec ? "✓ İSABET [1.25x]" : (precision > 0 ? "[İSABET: 1.25x]" : "İSABET (0)");
                    GUIStyle precStyle = new GUIStyle(isPrec ? (v1BtnCoral ?? button) : (v1BtnDark ?? button))
                    {
                        fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2)
                    };
                    if (V1Button(precBtnRect, precTxt, precStyle) && precision > 0)
                    {
                        activeCombatCard = isPrec ? CombatCardType.None : CombatCardType.Precision;
                    }
                }
            }

            var attackSkillRect = BattleLayout.GetOceanAttackerSkillRect();
            var defenseSkillRect = BattleLayout.GetOceanDefenderSkillRect();

            // `DrawTimingMeter` fills these through `out` during the matching phase. Otherwise
            // they stay 0, and the roll buttons then show the "0 BONUS" hint.
            int attackTimingStage = 0;
            int defenseTimingStage = 0;

            if (battleFlow == BattleFlowState.Timing)
            {
                // Whole seconds left, rounded up and never negative; for example, 2.3 s left shows
                // as 3.
                int remaining = Mathf.Max(0, Mathf.CeilToInt(battleTimeoutAt - UnityEngine.Time.unscaledTime));
                // The zone multiplier depends on the active card and on whether the platform is
                // mobile, and is passed to the meter drawing.
                var attackMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, UnityEngine.Application.isMobilePlatform);
                string attackTitle = "SALDIRI ZAMANLAMA GÖSTERGESİ (+3 Merkez, +2 İç, +1 Dış)";
                if (activeCombatCard == CombatCardType.Focus) attackTitle += " · [ODAK]";
                else if (activeCombatCard == CombatCardType.Precision) attackTitle += " · [İSABET]";
                DrawTimingMeter(attackSkillRect, attackTitle, remaining, timingMeterValue, attackMultiplier, out attackTimingStage);

                // The bot level and skill rate are read whatever the defender is, but only shown
                // when the defender is a bot. The rate is shown as a truncated percentage, so
                // 0.657 shows as 65.
                int level = model.BotLevel(defender);
                float skillRate = WorldModel.BotSkillRate((BotDifficulty)level);
                var skillInfoStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                skillInfoStyle.normal.textColor = new Color32(182, 203, 208, 255);
                string defenseSummary;
                if (!model.IsBot(defender))
                {
                    defenseSummary = "Savunma: " + model.PlayerName(defender) + " (Hazırlanıyor / Sırası Gelecek)";
                }
                else
                {
                    defenseSummary = "Savunma: " + model.PlayerName(defender) + " (" + ((BotDifficulty)level).ToString() + ") · Beceri Oranı: %" + ((int)(skillRate * 100f)).ToString();
                }
                AtlasGraphics.Label(new Rect(defenseSkillRect.x, defenseSkillRect.y + 12f, defenseSkillRect.width, 32f), defenseSummary, skillInfoStyle);
            }
            else if (battleFlow == BattleFlowState.DefenderPreRoll)
            {
                var skillInfoStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                // In the defender's pre-roll, the attacker side shows `attackerBonusEarnedLast` in
                // gold when it is above zero, so the defender sees the bonus already earned before
                // timing their own roll.
                skillInfoStyle.normal.textColor = (attackerBonusEarnedLast > 0) ? BattleLayout.SkillBonusGold : new Color32(182, 203, 208, 255);
                string rawSummary = attackerBonusEarnedLast > 0 ? "★ Saldıran zamanlamayı durdurdu: +" + attackerBonusEarnedLast.ToString() + " bonus hazır" : "Saldıran normal atış yaptı (+0 bonus)";
                AtlasGraphics.Label(new Rect(attackSkillRect.x, attackSkillRect.y + 12f, attackSkillRect.width, 32f), rawSummary, skillInfoStyle);

                int remaining = Mathf.Max(0, Mathf.CeilToInt(battleTimeoutAt - UnityEngine.Time.unscaledTime));
                var defenseMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, UnityEngine.Application.isMobilePlatform);
                string defenseTitle = "SAVUNMA ZAMANLAMA GÖSTERGESİ (+3 Merkez, +2 İç, +1 Dış)";
                if (activeCombatCard == CombatCardType.Focus) defenseTitle += " · [ODAK]";
                else if (activeCombatCard == CombatCardType.Precision) defenseTitle += " · [İSABET]";
                DrawTimingMeter(defenseSkillRect, defenseTitle, remaining, timingMeterValue, defenseMultiplier, out defenseTimingStage);
            }
            else
            {
                // In Rolling and Result, each side summarises its earned bonus with the boosted
                // die's raw and final values. The cap tag is appended when the applied bonus is
                // below the earned one. For example, a raw 5 with +3 earned ends at 6 with +1
                // applied.
                var skillInfoStyle = new GUIStyle(v1Body ?? label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                skillInfoStyle.normal.textColor = (battle != null && battle.attackSkillApplied) ? BattleLayout.SkillBonusGold : new Color32(182, 203, 208, 255);
                string attackSummary = battle != null && battle.attackBonusEarned > 0 ? "★ ZAMANLAMA: +" + battle.attackBonusEarned.ToString() + " Bonus! (" + battle.attackBoostedDieRaw.ToString() + "→" + battle.attackBoostedDieFinal.ToString() + ")" + (battle.attackBonusApplied < battle.attackBonusEarned ? " [6 Tavanı]" : "") : "Normal Atış · Beceri bonusu uygulanmadı (+0).";
                AtlasGraphics.Label(new Rect(attackSkillRect.x, attackSkillRect.y + 14f, attackSkillRect.width, 32f), attackSummary, skillInfoStyle);

                var skillInfoStyle2 = new GUIStyle(v1Body ?? label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                skillInfoStyle2.normal.textColor = (battle != null && battle.defenseSkillApplied) ? BattleLayout.SkillBonusGold : new Color32(182, 203, 208, 255);
                string defenseSummary = battle != null && battle.defenseBonusEarned > 0 ? "★ SAVUNMA BECERİSİ: +" + battle.defenseBonusEarned.ToString() + " Bonus! (" + battle.defenseBoostedDieRaw.ToString() + "→" + battle.defenseBoostedDieFinal.ToString() + ")" + (battle.defenseBonusApplied < battle.defenseBonusEarned ? " [6 Tavanı]" : "") : "Normal Savunma Atışı (+0).";
                AtlasGraphics.Label(new Rect(defenseSkillRect.x, defenseSkillRect.y + 14f, defenseSkillRect.width, 32f), defenseSummary, skillInfoStyle2);
            }

            // The summary box is filled and outlined in every phase; its contents depend on the
            // phase.
            var summaryRect = BattleLayout.GetOceanSummaryRect();
            Fill(summaryRect, BattleLayout.OceanBoxBg);
            DrawRectOutline(summaryRect, BattleLayout.OceanBoxBorder, 1.2f);

            if (battleFlow == BattleFlowState.Timing || battleFlow == BattleFlowState.DefenderPreRoll)
            {
                var col1 = new Rect(summaryRect.x + 16f, summaryRect.y + 10f, 580f, summaryRect.height - 20f);
                var forecastHeaderStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 15, fontStyle = FontStyle.Bold };
                forecastHeaderStyle.normal.textColor = BattleLayout.GoldText;
                AtlasGraphics.Label(new Rect(col1.x, col1.y, col1.width, 22f), "OLASILIK ANALİZİ (GERÇEK TÜM DAĞILIM)", forecastHeaderStyle);

                // Forecasts for the currently chosen dice are recomputed on every call with
                // attacker bonuses of 0, +1 and +3 and no defense bonus. They follow dice-button
                // changes immediately.
                var noBonus = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, 0, 0);
                var bonus1 = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, 1, 0);
                var bonus3 = AttackForecast.ForDice(chosenAttackDice, chosenDefenseDice, 3, 0);

                var detailsStyle = new GUIStyle(v1Body ?? label) { fontSize = 13, clipping = TextClipping.Overflow };
                detailsStyle.normal.textColor = new Color32(245, 238, 219, 255);

                string b1Line = "Normal Atış (+0): Kazanma %" + (noBonus.AttackerWinRate * 100d).ToString("0.0") + " | Beklenen: Saldıran " + noBonus.ExpectedAttackLoss.ToString("0.##") + " / Savunan " + noBonus.ExpectedDefenseLoss.ToString("0.##");
                string b2Line = "Becerili (+1): Kazanma %" + (bonus1.AttackerWinRate * 100d).ToString("0.0") + " | Beklenen: Saldıran " + bonus1.ExpectedAttackLoss.ToString("0.##") + " / Savunan " + bonus1.ExpectedDefenseLoss.ToString("0.##");
                string b4Line = "Merkez Hedef (+3): Kazanma %" + (bonus3.AttackerWinRate * 100d).ToString("0.0") + " | Beklenen: Saldıran " + bonus3.ExpectedAttackLoss.ToString("0.##") + " / Savunan " + bonus3.ExpectedDefenseLoss.ToString("0.##");

                AtlasGraphics.Label(new Rect(col1.x, col1.y + 26f, col1.width, 24f), b1Line, detailsStyle);
                detailsStyle.normal.textColor = BattleLayout.SkillBonusGold;
                AtlasGraphics.Label(new Rect(col1.x, col1.y + 52f, col1.width, 24f), b2Line, detailsStyle);
                detailsStyle.normal.textColor = new Color32(46, 204, 113, 255);
                AtlasGraphics.Label(new Rect(col1.x, col1.y + 78f, col1.width, 24f), b4Line, detailsStyle);

                var col2 = new Rect(summaryRect.x + 616f, summaryRect.y + 10f, 580f, summaryRect.height - 20f);
                AtlasGraphics.Label(new Rect(col2.x, col2.y, col2.width, 22f), "STRATEJİK DURUM VE ETKİLER", forecastHeaderStyle);

                // Continent progress is counted for `State.player`, using every map region whose
                // continent matches the target's.
                string contName = model.Region(t).continent;
                Region[] continentRegions = map.regions.Where(r => r.continent == contName).ToArray();
                int totalInCont = continentRegions.Length;
                int ownedByMe = continentRegions.Count(r => model.State.owners[r.id] == model.State.player);
                int continentBonuses = model.Bonus(contName);

                // The source garrison line subtracts the chosen dice from the current troops; for
                // example, 5 troops with 3 dice shows 2.
                string supplyLine = "Kaynak Garnizon: Saldırı sonrası kaynakta en az " + (model.State.troops[s] - chosenAttackDice).ToString() + " asker kalacak.";
                // The conquest hint appears only when the player owns all but one region of the
                // continent and the target is not theirs. For example, owning 3 of 4 regions and
                // attacking the fourth shows it; otherwise the owned/total count is shown.
                string intelLine = (ownedByMe == (totalInCont - 1) && model.State.owners[t] != model.State.player) ? ("★ Bu fetih " + contName + " kıtasını (+ " + continentBonuses.ToString() + " asker/tur geliri) kazandıracak!") : ("Kıta: " + contName + " (" + ownedByMe.ToString() + "/" + totalInCont.ToString() + " bölge senin · +" + continentBonuses.ToString() + " asker bonusu)");

                string journeyLine = "Lojistik: Takviye aşamasında uzak nakil ve müttefik yardımı imkânı hazır.";

                var col2StyleNormal = new GUIStyle(v1Body ?? label) { fontSize = 13, clipping = TextClipping.Overflow };
                col2StyleNormal.normal.textColor = new Color32(245, 238, 219, 255);
                AtlasGraphics.Label(new Rect(col2.x, col2.y + 26f, col2.width, 24f), supplyLine, col2StyleNormal);
                col2StyleNormal.normal.textColor = BattleLayout.GoldText;
                AtlasGraphics.Label(new Rect(col2.x, col2.y + 52f, col2.width, 24f), intelLine, col2StyleNormal);
                col2StyleNormal.normal.textColor = new Color32(182, 203, 208, 255);
                AtlasGraphics.Label(new Rect(col2.x, col2.y + 78f, col2.width, 24f), journeyLine, col2StyleNormal);
            }
            else if (battleFlow == BattleFlowState.Rolling)
            {
                var waitStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
                waitStyle.normal.textColor = BattleLayout.GoldText;
                AtlasGraphics.Label(new Rect(summaryRect.x, summaryRect.y + 45f, summaryRect.width, 40f), "Zarlar yuvarlanıyor… Karşılaşma ve kayıplar birazdan gösterilecek.", waitStyle);
            }
            else
            {
                var col1 = new Rect(summaryRect.x + 16f, summaryRect.y + 10f, 580f, summaryRect.height - 20f);

                var resultHeaderStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 15, fontStyle = FontStyle.Bold };
                resultHeaderStyle.normal.textColor = BattleLayout.GoldText;
                AtlasGraphics.Label(new Rect(col1.x, col1.y, col1.width, 22f), "ZAR EŞLEŞMELERİ VE KAYIP SONUCU", resultHeaderStyle);

                // One comparison row is drawn per matched die pair. Rows the defender wins are
                // tinted red; when both dice are equal, the text states that the defense won the
                // tie.
                var comparisons = BattleComparison.Rows(battle);
                int genericFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);

                var rowStyle = new GUIStyle(v1Body ?? label) { fontSize = genericFontSize, clipping = TextClipping.Overflow, wordWrap = false };

                // Row height is at least 26 px and grows with the style's line height, so larger
                // physical font sizes do not overlap.
                float rowH = Mathf.Max(26f, rowStyle.lineHeight + 6f);
                for (int i = 0; i < comparisons.Length; i++)
                {
                    var comp = comparisons[i];
                    string outcome = comp.DefenderWins ? ((comp.attack == comp.defense) ? "Eşitlikte savunma kazandı (saldıran −1 asker)" : "Savunma kazandı (saldıran −1 asker)") : "Saldıran kazandı (savunan −1 asker)";
                    rowStyle.normal.textColor = comp.DefenderWins ? new Color32(228, 160, 139, 255) : BattleLayout.GoldText;
                    string line = (i + 1).ToString() + ". Eşleşme:   " + comp.attack.ToString() + " " + comp.Symbol + " " + comp.defense.ToString() + "   →   " + outcome;
                    // Below 0.75 scale, each row switches to a compact form that shows only the
                    // dice, the symbol and which side lost a troop.
                    if (GameplayLayout.CurrentScale < 0.75f)
                    {
                        line = comp.attack.ToString() + " " + comp.Symbol + " " + comp.defense.ToString() + " · " + (comp.DefenderWins ? "Saldıran" : "Savunan") + " −1 asker";
                    }
                    AtlasGraphics.Label(new Rect(col1.x, col1.y + 26f + i * rowH, col1.width, rowH), line, rowStyle);
                }

                // The bonus note sits directly under the last comparison row. It says either that
                // the boosted die was never compared, or whether the bonus changed the loss
                // outcome.
                if (battle.attackSkillApplied)
                {
                    string skillLine = "★ Saldırı Bonusu: +" + battle.attackBonusEarned.ToString() + " (Uygulanan: +" + battle.attackBonusApplied.ToString() + ")";
                    if (battle.attackBonusUncompared) skillLine += " · Bonuslu 3. zar eşleşmeye girmedi, kayıpları etkilemedi.";
                    else skillLine += (battle.attackBonusAlteredOutcome ? " · Sonucu saldıran lehine değiştirdi!" : " · Kayıp sonucunu değiştirmedi.");

                    var skillLabelStyle = new GUIStyle(v1Small ?? small) { fontSize = 12, clipping = TextClipping.Overflow };
                    skillLabelStyle.normal.textColor = BattleLayout.SkillBonusGold;
                    AtlasGraphics.Label(new Rect(col1.x, col1.y + 26f + comparisons.Length * rowH, col1.width, 24f), skillLine, skillLabelStyle);
                }

                var col2 = new Rect(summaryRect.x + 616f, summaryRect.y + 10f, 580f, summaryRect.height - 20f);
                AtlasGraphics.Label(new Rect(col2.x, col2.y, col2.width, 22f), "GARNİZON DEĞİŞİMİ", resultHeaderStyle);

                var row2Style = new GUIStyle(v1Body ?? label) { fontSize = 14, clipping = TextClipping.Overflow };
                row2Style.normal.textColor = new Color32(245, 238, 219, 255);

                // The garrison changes show each region's troops before and after, with the losses
                // taken from the battle record.
                string sourceChange = model.Region(battle.source).name + ": " + battle.sourceBefore.ToString() + " → " + battle.sourceAfter.ToString() + " asker (Kayıp: −" + battle.lostAttack.ToString() + ")";
                string targetChange = model.Region(battle.target).name + ": " + battle.targetBefore.ToString() + " → " + battle.targetAfter.ToString() + " asker (Kayıp: −" + battle.lostDefense.ToString() + ")";
                AtlasGraphics.Label(new Rect(col2.x, col2.y + 26f, col2.width, 24f), sourceChange, row2Style);
                AtlasGraphics.Label(new Rect(col2.x, col2.y + 52f, col2.width, 24f), targetChange, row2Style);

                // On capture, an extra line reports how many troops moved into the taken region.
                if (battle.captured)
                {
                    row2Style.normal.textColor = BattleLayout.GoldText;
                    AtlasGraphics.Label(new Rect(col2.x, col2.y + 78f, col2.width, 24f), "★ BÖLGE FETHEDİLDİ! " + battle.moved.ToString() + " asker yeni bölgeye geçti.", row2Style);
                }
            }

            var primaryStyle = v1BtnCoral ?? button;
            var secondaryStyle = v1BtnDark ?? button;
            var blockedStyle = v1BtnDisabled ?? button;

            // In Timing, the left button rolls with the meter stopped, so the current stage's
            // bonus is what the hint shows. The middle button rolls with the meter not stopped,
            // and the right button closes the modal without rolling.
            if (battleFlow == BattleFlowState.Timing)
            {
                var leftActionRect = new Rect(32f, 626f, 380f, 64f);
                var rightActionRect = new Rect(432f, 626f, 380f, 64f);
                var withdrawActionRect = new Rect(832f, 626f, 416f, 64f);

                // The hint uses the stage `DrawTimingMeter` reported earlier in this same call, so
                // it matches the meter drawn in this call.
                string autoHintStage1 = (attackTimingStage == 3) ? "(+3 BONUS · MERKEZ)" :
                                        (attackTimingStage == 2) ? "(+2 BONUS · İÇ ALAN)" :
                                        (attackTimingStage == 1) ? "(+1 BONUS · DIŞ ALAN)" :
                                        "(0 BONUS)";
                string stopBtnTextStage1 = "SALDIRI ZARINI AT\n" + autoHintStage1;
                GUIStyle stopBtnStyleStage1 = new GUIStyle(primaryStyle)
                {
                    fontSize = 15,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(6, 6, 4, 4)
                };
                if (V1Button(leftActionRect, stopBtnTextStage1, stopBtnStyleStage1))
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }

                if (V1Button(rightActionRect, "OTOMATİK ZAR AT (0 BONUS)", secondaryStyle))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }

                if (V1Button(withdrawActionRect, "VAZGEÇ / HARİTAYA DÖN", secondaryStyle))
                {
                    CloseModal();
                }
            }
            else if (battleFlow == BattleFlowState.DefenderPreRoll)
            {
                var leftActionRect = new Rect(32f, 626f, 380f, 64f);
                var rightActionRect = new Rect(432f, 626f, 380f, 64f);
                var withdrawActionRect = new Rect(832f, 626f, 416f, 64f);

                string autoHintStage2 = (defenseTimingStage == 3) ? "(+3 BONUS · MERKEZ)" :
                                        (defenseTimingStage == 2) ? "(+2 BONUS · İÇ ALAN)" :
                                        (defenseTimingStage == 1) ? "(+1 BONUS · DIŞ ALAN)" :
                                        "(0 BONUS)";
                string stopBtnTextStage2 = "SAVUNMA ZARINI AT\n" + autoHintStage2;
                GUIStyle stopBtnStyleStage2 = new GUIStyle(primaryStyle)
                {
                    fontSize = 15,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(6, 6, 4, 4)
                };
                if (V1Button(leftActionRect, stopBtnTextStage2, stopBtnStyleStage2))
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }

                if (V1Button(rightActionRect, "OTOMATİK SAVUNMA (0 BONUS)", secondaryStyle))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }

                // When a bot attacks a human defender, the third button rolls with the meter not
                // stopped instead of closing the modal.
                bool isAttackerBotVsHumanDefense = model != null && model.IsBot(attacker) && !model.IsBot(defender);
                string exitTextStage2 = isAttackerBotVsHumanDefense ? "OTOMATİK ÇÖZ (0 BONUS)" : "VAZGEÇ / HARİTAYA DÖN";
                if (V1Button(withdrawActionRect, exitTextStage2, secondaryStyle))
                {
                    if (isAttackerBotVsHumanDefense)
                    {
                        timingMeterStopped = false;
                        ExecuteBattleRoll();
                    }
                    else
                    {
                        CloseModal();
                    }
                }
            }
            else if (battleFlow == BattleFlowState.Rolling)
            {
                // Skipping the animation moves the reveal to now and opens a 1.2 s result window.
                // The clock check at the top of the method keeps the phase at Result on later
                // calls.
                var leftActionRect = BattleLayout.GetOceanSingleActionRect();
                if (V1Button(leftActionRect, "SONUCU GÖSTER", secondaryStyle))
                {
                    battleRevealAt = UnityEngine.Time.unscaledTime;
                    battleResultUntil = battleRevealAt + 1.2f;
                    battleFlow = BattleFlowState.Result;
                }
            }
            else
            {
                // Once the result window has run out, the modal advances by itself. A declared
                // winner is checked first and opens the victory screen. Otherwise a capture with a
                // pending advance completes it with argument 0, and every other case closes the
                // modal.
                float resultRemaining = Mathf.Max(0f, battleResultUntil - UnityEngine.Time.unscaledTime);
                if (resultRemaining <= 0f)
                {
                    if (model.State.winner >= 0)
                    {
                        if (lastFeedback != null) lastFeedback.started = UnityEngine.Time.unscaledTime;
                        PlayCue(GameCue.Victory);
                        modal = "victory";
                        return;
                    }
                    if (battle.captured)
                    {
                        if (model.State.advanceSource > 0)
                        {
                            CompleteCaptureAdvance(0);
                        }
                        else
                        {
                            CloseModal();
                        }
                        return;
                    }

                    CloseModal();
                    return;
                }

                // While the countdown runs, the buttons offer the same exits as the automatic
                // advance, with the seconds left in the label. The winner check again comes before
                // the capture check.
                if (model.State.winner >= 0)
                {
                    var leftActionRect = BattleLayout.GetOceanSingleActionRect();
                    string victoryLabel = "ZAFERİ GÖR (" + resultRemaining.ToString("0.0") + "s)";
                    if (V1Button(leftActionRect, victoryLabel, v1BtnGold ?? button))
                    {
                        if (lastFeedback != null) lastFeedback.started = UnityEngine.Time.unscaledTime;
                        PlayCue(GameCue.Victory);
                        modal = "victory";
                    }
                }
                else if (battle.captured)
                {
                    // A positive `advanceSource` means a post-capture troop move is pending. The
                    // player can open the arrangement screen, or accept with
                    // `CompleteCaptureAdvance(0)`.
                    if (model.State.advanceSource > 0)
                    {
                        var leftActionRect = BattleLayout.GetOceanLeftActionRect();
                        if (V1Button(leftActionRect, "ASKERLERİ DÜZENLE", primaryStyle))
                        {
                            OpenCaptureAdvance();
                        }
                        var rightActionRect = BattleLayout.GetOceanRightActionRect();
                        string actionText = "BU DAĞILIMLA DEVAM (" + resultRemaining.ToString("0.0") + "s)";
                        if (V1Button(rightActionRect, actionText, secondaryStyle))
                        {
                            CompleteCaptureAdvance(0);
                        }
                    }
                    else
                    {
                        var leftActionRect = BattleLayout.GetOceanSingleActionRect();
                        string actionText = "HARİTAYA DÖN (" + resultRemaining.ToString("0.0") + "s)";
                        if (V1Button(leftActionRect, actionText, secondaryStyle))
                        {
                            CloseModal();
                        }
                    }
                }
                else
                {
                    // Repeat attack is enabled only when `CanTriggerRepeatAttack` allows it. The
                    // flag selects both the disabled style and the button's enabled state.
                    bool repeatEnabled = CanTriggerRepeatAttack();
                    var leftActionRect = BattleLayout.GetOceanLeftActionRect();
                    string repeatText = (resultRemaining > 0f) ? ("BEKLEYİN (" + resultRemaining.ToString("0.0") + "s)") : "TEKRAR ZAR AT";
                    if (V1Button(leftActionRect, repeatText, repeatEnabled ? primaryStyle : blockedStyle, repeatEnabled))
                    {
                        TryTriggerRepeatAttack();
                    }

                    var rightActionRect = BattleLayout.GetOceanRightActionRect();
                    string closeText = "HARİTAYA DÖN (" + resultRemaining.ToString("0.0") + "s)";
                    if (V1Button(rightActionRect, closeText, secondaryStyle))
                    {
                        CloseModal();
                    }
                }
            }


            // The footer text is the same in every phase of the fallback layout.
            var footerStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            footerStyle.normal.textColor = new Color32(182, 203, 208, 255);
            AtlasGraphics.Label(BattleLayout.GetOceanFooterRect(), "İyi zamanlama: en düşük zarına +1/+2/+3 bonus (en fazla 6) · Eşitlik savunana aittir · 15s zaman aşımı", footerStyle);

            // Enter is consumed first and then performs the primary action for the current phase.
            // Before a roll it rolls with the meter stopped. During the animation it jumps to the
            // result. In Result it takes the capture-advance path or closes the modal.
            if (UnityEngine.Event.current.type == EventType.KeyDown && (UnityEngine.Event.current.keyCode == KeyCode.Return || UnityEngine.Event.current.keyCode == KeyCode.KeypadEnter))
            {
                UnityEngine.Event.current.Use();
                if (battleFlow == BattleFlowState.Timing || battleFlow == BattleFlowState.DefenderPreRoll)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }
                else if (battleFlow == BattleFlowState.Rolling)
                {
                    battleRevealAt = UnityEngine.Time.unscaledTime;
                    battleResultUntil = battleRevealAt + 1.2f;
                    battleFlow = BattleFlowState.Result;
                }
                else
                {
                    if (battle != null && battle.captured)
                    {
                        if (model.State.advanceSource > 0)
                        {
                            CompleteCaptureAdvance(0);
                        }
                        else
                        {
                            CloseModal();
                        }
                    }
                    else
                    {
                        CloseModal();
                    }
                }
            }
        }
    }
}
