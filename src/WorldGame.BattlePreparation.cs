/*
 * Draws the non-atlas battle preparation screen for an online fight and turns the local player's
 * clicks and Space key presses into dice, combat-card and roll choices. DrawBattlePreparation runs
 * as immediate-mode GUI, so it runs again for each GUI event. On each run it recomputes every
 * label, clamp and meter value from the prepare data and from WorldGame fields shared with other
 * parts of the class, such as battleFlow, defenseHasCommitted, chosenAttackDice,
 * chosenDefenseDice, activeCombatCard and the timing fields. The local role (attacker, defender or
 * onlooker) decides which controls appear. SelectCombatCard changes the active card: it either
 * sends the choice online or shifts the timing meter's phase locally.
 */
using System;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Draws from top to bottom: route and status headings, the two party cards, the dice rows
        /// with their selectors, the timing meters, the summary box with action buttons, then the
        /// footer. Because it runs for each GUI event, any state it writes, such as clamped dice
        /// counts or the meter value, carries into the next call.
        /// </summary>
        private void DrawBattlePreparation(OnlineBattlePrepareData prep)
        {
            // With no prepare data or model there is nothing to draw, so the modal name is cleared
            // and the screen ends without touching null references.
            if (prep == null || model == null)
            {
                modal = string.Empty;
                return;
            }

            // When atlas graphics are available the whole screen is handed to the atlas
            // presentation and nothing below runs.
            if (AtlasGraphics.Available)
            {
                DrawAtlasBattlePresentation(prep.source, prep.target, prep.attacker, prep.defender, prep);
                return;
            }

            // An override index of zero or more wins over the online manager; with neither, -1 is
            // used and then compared against the attacker and defender indices below.
            int localPlayerIndex = OnlinePlayerIndexOverride >= 0
                ? OnlinePlayerIndexOverride
                : (OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1);
            // A player matching neither index sees the screen as an onlooker: no dice selectors,
            // no card buttons, no timing meter and only the map button.
            bool isAttacker = localPlayerIndex == prep.attacker;
            bool isDefender = localPlayerIndex == prep.defender;

            // 1. ROTA BAŞLIĞI
            GUIStyle routeStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            routeStyle.normal.textColor = new Color(245/255f, 238/255f, 219/255f, 1f); // Porselen Beyazı
            string routeText = model.Region(prep.source).name + " → " + model.Region(prep.target).name;
            // Only the defender gets the turn notice; the attacker and onlookers see the online
            // match suffix.
            routeText += isDefender ? " · Savunma Sırası Sende!" : " · Çevrimiçi Karşılaşma";
            
            Rect rTitle = BattleLayout.GetOceanRouteRect();
            AtlasGraphics.Label(rTitle, routeText, routeStyle);

            // SAVAŞ Başlığı
            GUIStyle warHeader = new GUIStyle(v1Heading ?? heading) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            warHeader.normal.textColor = BattleLayout.GoldText;
            // The heading's measured width places the badge: if the text measures 100, the heading
            // box is 108 wide from x 32, so the badge starts at 32 + 108 + 12 = 152.
            Vector2 warHeaderSize = warHeader.CalcSize(new GUIContent("SAVAŞ"));
            Rect rWarHeader = new Rect(32f, 20f, warHeaderSize.x + 8f, 48f);
            AtlasGraphics.Label(rWarHeader, "SAVAŞ", warHeader);

            // Akışkan ve Çakışmasız Durum Rozeti
            string rosettaPrepText = isDefender ? "· SAVUNMA HAZIRLIĞI" : (isAttacker && battleFlow == BattleFlowState.Aiming ? "· SALDIRI HAZIRLIĞI" : "");
            // The defender always gets the defense badge and the attacker gets its badge only
            // while still aiming; in every other case the text is empty and no badge is drawn.
            if (!string.IsNullOrEmpty(rosettaPrepText))
            {
                GUIStyle rosettaStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                rosettaStyle.normal.textColor = new Color(245/255f, 238/255f, 219/255f, 1f);
                Rect rosettaRect = new Rect(rWarHeader.x + rWarHeader.width + 12f, 20f, 600f, 48f);
                AtlasGraphics.Label(rosettaRect, rosettaPrepText, rosettaStyle);
            }

            // Zar Modu Metni (Sağa Yaslı)
            GUIStyle modeStyle = new GUIStyle(v1Body ?? label) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            modeStyle.normal.textColor = new Color(142/255f, 167/255f, 174/255f, 1f);
            // The mode text comes from the match state's allowSkillDice flag.
            string modeText = model.State.allowSkillDice ? "BECERİLİ ZAR · EN DÜŞÜK ZARA +1/+2/+3 BONUS" : "KLASİK ZAR MODU";
            Rect modeRect = BattleLayout.GetOceanTitleRect();
            AtlasGraphics.Label(modeRect, modeText, modeStyle);

            // ==============================================================
            // SALDIRGAN VE SAVUNAN KART METİNLERİ
            // ==============================================================
            string attackerCombatStatus = isAttacker && battleFlow == BattleFlowState.Rolling 
                ? "Saldırı zarı iletildi!" 
                : (isAttacker && battleFlow == BattleFlowState.Aiming ? "Saldırı zarı ve zamanlama seçimi yapılıyor..." : $"Saldırı zarları hazır ({prep.requestedAttackDice} zar)");
            // The attacker status changes only on the attacker's own client, with Rolling checked
            // before Aiming; everyone else sees the requested dice count from the prepare data.
            DrawBattlePartyCard(BattleLayout.GetOceanAttackerCardRect(), true, prep.attacker, model.PlayerName(prep.attacker), model.TeamName(model.Team(prep.attacker)), model.Region(prep.source).name, prep.sourceTroops, attackerCombatStatus);

            // Unlike the attacker text, the committed state is checked first for every viewer, so
            // once defenseHasCommitted is set even the defender sees the sent message.
            string defenderCombatStatus = defenseHasCommitted ? "Savunma zarı iletildi!" : (isDefender ? "Savunma zarı ve zamanlama seçimi yapılıyor..." : "Savunma zarı bekleniyor...");
            DrawBattlePartyCard(BattleLayout.GetOceanDefenderCardRect(), false, prep.defender, model.PlayerName(prep.defender), model.TeamName(model.Team(prep.defender)), model.Region(prep.target).name, prep.targetTroops, defenderCombatStatus);

            // ==============================================================
            // 3. ZAR DİZİLERİ VE SEÇİM HOTKEY DÜĞMELERİ
            // ==============================================================
            int maxAtk = Math.Min(3, prep.sourceTroops - 1);
            // The attacker must leave one troop behind and may roll at most three dice: 5 troops
            // give 3, 3 give 2, 2 give 1. With 1 troop maxAtk is 0, and Max(1, ...) keeps
            // Math.Clamp's upper bound from falling below its lower bound, which would throw. The
            // choice then stays at 1 and no selector buttons are drawn.
            chosenAttackDice = Math.Clamp(chosenAttackDice, 1, Math.Max(1, maxAtk));
            // The aiming attacker previews its own choice. Other viewers see the requested count
            // from the prepare data, or maxAtk when that count is 0 or less, clamped to 1..3.
            int visualAtkCount = (isAttacker && battleFlow == BattleFlowState.Aiming) ? chosenAttackDice : Mathf.Clamp(prep.requestedAttackDice > 0 ? prep.requestedAttackDice : maxAtk, 1, 3);
            Rect rAtkDiceArea = BattleLayout.GetOceanAttackerDiceRect();
            // Dice are 80 wide with 24-pixel gaps and are centered: three dice need 3*80 + 2*24 =
            // 288, so in a 600-wide area the first die starts (600 - 288) / 2 = 156 in.
            float atotalw = (visualAtkCount * 80f) + ((visualAtkCount - 1) * 24f);
            float astartX = rAtkDiceArea.x + (rAtkDiceArea.width - atotalw) * 0.5f;
            for (int i = 0; i < visualAtkCount; i++)
            {
                Rect aDieRect = new Rect(astartX + (i * (80f + 24f)), rAtkDiceArea.y + 12f, 80f, 80f);
                DrawLargeDie(aDieRect, 6, true, false, false, 6, 0);
            }

            if (isAttacker && battleFlow == BattleFlowState.Aiming)
            {
                for (int i = 1; i <= maxAtk; i++)
                {
                    // Selector i sits 86 to the right of selector i-1 (78 wide plus an 8 gap),
                    // starting 20 in; button 3 starts at x + 192.
                    Rect hKey = new Rect(rAtkDiceArea.x + 20f + (i - 1) * (78f + 8f), rAtkDiceArea.y + 104f, 78f, 30f);
                    // The chosen count uses the coral style and the rest use the dark style, so
                    // the highlight follows chosenAttackDice on the next draw after a click.
                    var btnStyleH = new GUIStyle(chosenAttackDice == i ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 13, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    if (V1Button(hKey, i + " ZAR", btnStyleH)) chosenAttackDice = i;
                }

                // Combat cards are offered only in matches flagged as combat card prototypes; the
                // attacker's stocks are read on each draw so the labels show current counts.
                if (model != null && model.State != null && model.State.isCombatCardPrototypeMatch)
                {
                    int focusStock = GetPlayerFocusStock(prep.attacker);
                    int precisionStock = GetPlayerPrecisionStock(prep.attacker);

                    Rect focusKey = new Rect(rAtkDiceArea.x + 285f, rAtkDiceArea.y + 104f, 145f, 30f);
                    var focusStyle = new GUIStyle(activeCombatCard == CombatCardType.Focus ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    string focusLabel = (activeCombatCard == CombatCardType.Focus) ? "[ODAK AKTİF] (" + focusStock + ")" : "[ODAK: 0.75x] (" + focusStock + ")";
                    if (V1Button(focusKey, focusLabel, focusStyle))
                    {
                        // Clicking the active card clears it. Clicking an inactive card switches
                        // to it only if its stock is above zero; otherwise target equals the
                        // current card and nothing happens.
                        CombatCardType target = (activeCombatCard == CombatCardType.Focus) ? CombatCardType.None : ((focusStock > 0) ? CombatCardType.Focus : activeCombatCard);
                        // SelectCombatCard is called only for a real change, so a click with no
                        // stock sends no message and does not change the phase.
                        if (target != activeCombatCard)
                        {
                            SelectCombatCard(target, prep.attacker);
                        }
                    }

                    Rect precKey = new Rect(rAtkDiceArea.x + 440f, rAtkDiceArea.y + 104f, 155f, 30f);
                    var precStyle = new GUIStyle(activeCombatCard == CombatCardType.Precision ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    string precLabel = (activeCombatCard == CombatCardType.Precision) ? "[İSABET AKTİF] (" + precisionStock + ")" : "[İSABET: 1.25x] (" + precisionStock + ")";
                    if (V1Button(precKey, precLabel, precStyle))
                    {
                        // Same toggle rule for Precision: with 0 precision stock the click leaves
                        // activeCombatCard as it is.
                        CombatCardType target = (activeCombatCard == CombatCardType.Precision) ? CombatCardType.None : ((precisionStock > 0) ? CombatCardType.Precision : activeCombatCard);
                        if (target != activeCombatCard)
                        {
                            SelectCombatCard(target, prep.attacker);
                        }
                    }
                }
            }

            // The defender may roll up to two dice but no more than its troops: 1 troop gives 1, 2
            // or more give 2. A target with 0 troops also clamps the choice to 1.
            int maxDef = Math.Min(2, prep.targetTroops);
            chosenDefenseDice = Math.Clamp(chosenDefenseDice, 1, Math.Max(1, maxDef));
            // Every viewer sees the locally held chosenDefenseDice here rather than a count from
            // the prepare data, unlike the attacker row.
            int visualDefCount = chosenDefenseDice;
            Rect rDefDiceArea = BattleLayout.GetOceanDefenderDiceRect();
            float dtotalw = (visualDefCount * 80f) + ((visualDefCount - 1) * 24f);
            float dstartX = rDefDiceArea.x + (rDefDiceArea.width - dtotalw) * 0.5f;
            for (int i = 0; i < visualDefCount; i++)
            {
                Rect dDieRect = new Rect(dstartX + (i * (80f + 24f)), rDefDiceArea.y + 12f, 80f, 80f);
                DrawLargeDie(dDieRect, 6, false, !defenseHasCommitted, false, 6, 0);
            }

            // Defense selectors and card buttons appear only until the defense is committed; after
            // that the row stays fixed.
            if (isDefender && !defenseHasCommitted)
            {
                for (int i = 1; i <= maxDef; i++)
                {
                    Rect hKey = new Rect(rDefDiceArea.x + 20f + (i - 1) * (78f + 8f), rDefDiceArea.y + 104f, 78f, 30f);
                    var btnStyleH = new GUIStyle(chosenDefenseDice == i ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 13, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    if (V1Button(hKey, i + " ZAR", btnStyleH)) chosenDefenseDice = i;
                }

                if (model != null && model.State != null && model.State.isCombatCardPrototypeMatch)
                {
                    int focusStock = GetPlayerFocusStock(prep.defender);
                    int precisionStock = GetPlayerPrecisionStock(prep.defender);

                    Rect focusKey = new Rect(rDefDiceArea.x + 285f, rDefDiceArea.y + 104f, 145f, 30f);
                    var focusStyle = new GUIStyle(activeCombatCard == CombatCardType.Focus ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    string focusLabel = (activeCombatCard == CombatCardType.Focus) ? "[ODAK AKTİF] (" + focusStock + ")" : "[ODAK: 0.75x] (" + focusStock + ")";
                    if (V1Button(focusKey, focusLabel, focusStyle))
                    {
                        CombatCardType target = (activeCombatCard == CombatCardType.Focus) ? CombatCardType.None : ((focusStock > 0) ? CombatCardType.Focus : activeCombatCard);
                        if (target != activeCombatCard)
                        {
                            // The defender's index is passed so that, offline, SelectCombatCard
                            // checks that player's stock again before switching.
                            SelectCombatCard(target, prep.defender);
                        }
                    }

                    Rect precKey = new Rect(rDefDiceArea.x + 440f, rDefDiceArea.y + 104f, 155f, 30f);
                    var precStyle = new GUIStyle(activeCombatCard == CombatCardType.Precision ? (v1BtnCoral ?? button) : (v1BtnDark ?? button)) { fontSize = 12, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 2, 2) };
                    string precLabel = (activeCombatCard == CombatCardType.Precision) ? "[İSABET AKTİF] (" + precisionStock + ")" : "[İSABET: 1.25x] (" + precisionStock + ")";
                    if (V1Button(precKey, precLabel, precStyle))
                    {
                        CombatCardType target = (activeCombatCard == CombatCardType.Precision) ? CombatCardType.None : ((precisionStock > 0) ? CombatCardType.Precision : activeCombatCard);
                        if (target != activeCombatCard)
                        {
                            SelectCombatCard(target, prep.defender);
                        }
                    }
                }
            }

            // ==============================================================
            // 4. ZAMANLAMA MOTORU
            // ==============================================================
            Rect timingAtkRect = BattleLayout.GetOceanAttackerSkillRect();
            Rect timingDefRect = BattleLayout.GetOceanDefenderSkillRect();

            // Both sides share the defense deadline: 4.2 seconds left rounds up to 5, and any past
            // deadline gives 0, which triggers the automatic roll below.
            int defTimeLeft = Mathf.Max(0, Mathf.CeilToInt(defenseTimeoutUntil - Time.unscaledTime));
            // The local attacker's meter speed and zone size come from its own active card; other
            // viewers use the card and mobile flag carried in the prepare data.
            float localCombatFreq = CombatSkillConfig.GetPlatformFrequency(isAttacker ? activeCombatCard : prep.attackerCard, prep.attackerIsMobile);
            float localCombatMult = CombatSkillConfig.GetPlatformZoneMultiplier(isAttacker ? activeCombatCard : prep.attackerCard, prep.attackerIsMobile);
            int currentAtkBonus = 0;

            if (isAttacker && battleFlow == BattleFlowState.Aiming)
            {
                // At timeout the roll is made with timingMeterStopped false, the same flag value
                // the automatic button sets, and that button's label promises 0 bonus.
                if (defTimeLeft <= 0)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                else if (!timingMeterStopped)
                {
                    // While not stopped, the meter position is elapsed time times frequency plus
                    // the start phase, folded into 0..1 by PingPong. For example, frequency 0.5, 3
                    // s elapsed and phase 0.2 give 1.7, which is shown as 0.3. Once stopped, the
                    // last value stays frozen.
                    float nowTime = Time.unscaledTime;
                    float phaseVal = ((nowTime - timingStartTime) * localCombatFreq) + (isAttacker ? timingInitialPhase : prep.attackerInitialPhase);
                    timingMeterValue = Mathf.PingPong(phaseVal, 1f);
                }
                string atkTimeLabel = "SALDIRI ZAMANLAMA GÖSTERGESİ (+3 Merkez, +2 İç, +1 Dış)";
                if (activeCombatCard == CombatCardType.Focus) atkTimeLabel += " · [ODAK: 0.75x Hız]";
                else if (activeCombatCard == CombatCardType.Precision) atkTimeLabel += " · [İSABET: 1.25x Alan]";
                // DrawTimingMeter reports the bonus for the current meter value through
                // currentAtkBonus, and the roll button label below reads it in the same draw.
                DrawTimingMeter(timingAtkRect, atkTimeLabel, defTimeLeft, timingMeterValue, localCombatMult, out currentAtkBonus);
            }
            else
            {
                // Outside aiming, the attacker slot shows a waiting message instead of a meter.
                GUIStyle waitStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                waitStyle.normal.textColor = new Color(182/255f, 203/255f, 208/255f, 1f);
                string waitText = isAttacker && battleFlow == BattleFlowState.Rolling 
                    ? "Saldırı zarı iletildi. Savunma / çözüm bekleniyor..." 
                    : (model.PlayerName(prep.attacker) + " saldırı hazırlığını tamamladı.");
                AtlasGraphics.Label(new Rect(timingAtkRect.x, timingAtkRect.y + 12f, timingAtkRect.width, 32f), waitText, waitStyle);
            }

            // As for the attacker, the defender's own client uses activeCombatCard and other
            // viewers use the card from the prepare data.
            float defLocalCombatFreq = CombatSkillConfig.GetPlatformFrequency(isDefender ? activeCombatCard : prep.defenderCard, prep.defenderIsMobile);
            float defLocalCombatMult = CombatSkillConfig.GetPlatformZoneMultiplier(isDefender ? activeCombatCard : prep.defenderCard, prep.defenderIsMobile);
            int currentDefBonus = 0;

            // The defender's branch mirrors the attacker's: an automatic roll at timeout,
            // otherwise the running meter. Both sides write the same timingMeterValue and
            // timingMeterStopped fields.
            if (isDefender && !defenseHasCommitted)
            {
                if (defTimeLeft <= 0)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                else if (!timingMeterStopped)
                {
                    float nowTime = Time.unscaledTime;
                    float phaseVal = ((nowTime - timingStartTime) * defLocalCombatFreq) + (isDefender ? timingInitialPhase : prep.defenderInitialPhase);
                    timingMeterValue = Mathf.PingPong(phaseVal, 1f);
                }
                string defTimeLabel = "SAVUNMA ZAMANLAMA GÖSTERGESİ (+3 Merkez, +2 İç, +1 Dış)";
                if (activeCombatCard == CombatCardType.Focus) defTimeLabel += " · [ODAK: 0.75x Hız]";
                else if (activeCombatCard == CombatCardType.Precision) defTimeLabel += " · [İSABET: 1.25x Alan]";
                DrawTimingMeter(timingDefRect, defTimeLabel, defTimeLeft, timingMeterValue, defLocalCombatMult, out currentDefBonus);
            }
            else
            {
                GUIStyle waitStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                waitStyle.normal.textColor = new Color(182/255f, 203/255f, 208/255f, 1f);
                // The countdown appears only while the defense is still pending.
                string waitText = defenseHasCommitted 
                    ? "Savunma zarı iletildi. Sunucu çözümü bekleniyor..." 
                    : (model.PlayerName(prep.defender) + " savunma zarını atıyor... (" + defTimeLeft + " sn)");
                AtlasGraphics.Label(new Rect(timingDefRect.x, timingDefRect.y + 12f, timingDefRect.width, 32f), waitText, waitStyle);
            }

            // ==============================================================
            // 5. KUTUCUKLU RAPOR SATIRI
            // ==============================================================
            Rect rSummary = BattleLayout.GetOceanSummaryRect();
            Fill(rSummary, BattleLayout.OceanBoxBg);
            DrawRectOutline(rSummary, BattleLayout.OceanBoxBorder, 1.2f);

            // Geri Sayım Mesajı (Y: +40f, altın renkli, ortalanmış)
            GUIStyle sumStyleTop = new GUIStyle(v1Heading ?? heading) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
            sumStyleTop.normal.textColor = BattleLayout.GoldText;
            string timeMsg = (isAttacker && battleFlow == BattleFlowState.Aiming) 
                ? "Saldırı zarı atış sırası sende! (" + defTimeLeft + " sn)" 
                : (isDefender 
                    ? (defenseHasCommitted ? "Savunma zarı sunucuya iletildi. Sonuç çözümleniyor..." : "Savunma zarı atış sırası sende! (" + defTimeLeft + " sn)") 
                    : (isAttacker && battleFlow == BattleFlowState.Rolling 
                        ? "Saldırı zarı sunucuya iletildi. Savunma / çözüm bekleniyor... (" + defTimeLeft + " sn)" 
                        : model.PlayerName(prep.defender) + " savunma zarını atıyor... (" + defTimeLeft + " sn)"));
            // The message is picked by role in this order: aiming attacker, defender (pending or
            // sent), attacker after sending, then the onlooker wording. Each pending case shows
            // the shared countdown.
            AtlasGraphics.Label(new Rect(rSummary.x, rSummary.y + 40f, rSummary.width, 40f), timeMsg, sumStyleTop);

            // Üç Butonlu Aksiyon Paneli (Y: 626f)
            var btnStyleCoral = new GUIStyle(v1BtnCoral ?? button);
            var btnStyleDark = new GUIStyle(v1BtnDark ?? button);

            if (isAttacker && battleFlow == BattleFlowState.Aiming)
            {
                // Three buttons sit side by side at y 626 with 20-pixel gaps (412 to 432, 812 to
                // 832), and the rightmost is wider.
                Rect rLeft = new Rect(32f, 626f, 380f, 64f);
                Rect rMid = new Rect(432f, 626f, 380f, 64f);
                Rect rRight = new Rect(832f, 626f, 416f, 64f);

                // Bonuses 3, 2 and 1 map to the center, inner and outer zones; any other value
                // shows 0 BONUS.
                string atkBonusText = currentAtkBonus == 3 ? "(+3 BONUS · MERKEZ)" : (currentAtkBonus == 2 ? "(+2 BONUS · İÇ ALAN)" : (currentAtkBonus == 1 ? "(+1 BONUS · DIŞ ALAN)" : "(0 BONUS)"));
                string rollBtnText = "SALDIRI ZARINI AT\n" + atkBonusText;
                var rollStyle = new GUIStyle(btnStyleCoral) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 4, 4) };

                if (V1Button(rLeft, rollBtnText, rollStyle))
                {
                    // Setting timingMeterStopped before the roll freezes the meter at the value
                    // the player saw, unlike the automatic button below, which leaves it false.
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }
                if (V1Button(rMid, "OTOMATİK SALDIRI (0 BONUS)", btnStyleDark))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                if (V1Button(rRight, "HARİTAYI İZLE", btnStyleDark))
                {
                    // Watching the map closes the modal without rolling.
                    CloseModal();
                }

                // Space works as press-and-release: KeyDown arms isTimingCharging, and only a
                // KeyUp after that stops the meter and rolls. Use() consumes each event so other
                // GUI code does not also handle it.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
                {
                    isTimingCharging = true;
                    Event.current.Use();
                }
                if (Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                }
            }
            else if (isDefender && !defenseHasCommitted)
            {
                // The defender's panel uses the same layout and input rules as the attacker's,
                // with the label driven by currentDefBonus.
                Rect rLeft = new Rect(32f, 626f, 380f, 64f);
                Rect rMid = new Rect(432f, 626f, 380f, 64f);
                Rect rRight = new Rect(832f, 626f, 416f, 64f);

                string defBonusText = currentDefBonus == 3 ? "(+3 BONUS · MERKEZ)" : (currentDefBonus == 2 ? "(+2 BONUS · İÇ ALAN)" : (currentDefBonus == 1 ? "(+1 BONUS · DIŞ ALAN)" : "(0 BONUS)"));
                string defRollBtnText = "SAVUNMA ZARINI AT\n" + defBonusText;
                var defRollStyle = new GUIStyle(btnStyleCoral) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 4, 4) };

                if (V1Button(rLeft, defRollBtnText, defRollStyle))
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                }
                if (V1Button(rMid, "OTOMATİK SAVUNMA (0 BONUS)", btnStyleDark))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
                if (V1Button(rRight, "HARİTAYI İZLE", btnStyleDark))
                {
                    CloseModal();
                }

                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Space)
                {
                    isTimingCharging = true;
                    Event.current.Use();
                }
                if (Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Space && isTimingCharging)
                {
                    timingMeterStopped = true;
                    ExecuteBattleRoll();
                    Event.current.Use();
                }
            }
            else
            {
                // Onlookers, the attacker after sending and the defender after committing get only
                // the map button.
                Rect rSingle = BattleLayout.GetOceanSingleActionRect();
                if (V1Button(rSingle, "HARİTAYI İZLE", btnStyleDark))
                {
                    CloseModal();
                }
            }

            // Footer: Otomatik Atış Uyarısı
            GUIStyle footerStyle = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            footerStyle.normal.textColor = new Color(182/255f, 203/255f, 208/255f, 1f);
            // The footer text is fixed and shown to every viewer; it does not read the timeout or
            // the zone values used above.
            string footerText = "15 saniye içinde zar atılmazsa otomatik atılacaktır · +3 Merkez (%2), +2 İç (%6), +1 Dış (%14)";
            Rect rFooter = BattleLayout.GetOceanFooterRect();
            AtlasGraphics.Label(rFooter, footerText, footerStyle);
        }

        /// <summary>
        /// Offline, the choice is checked against the player's stock and applied locally. Online,
        /// it is only sent with the prepared battle's id and this method changes no local state, so
        /// playerIndex is not used on that path.
        /// </summary>
        public void SelectCombatCard(CombatCardType card, int playerIndex)
        {
            if (isOnlineMatch && OnlineManager.Instance != null && activePrepareBattle != null)
            {
                OnlineManager.Instance.SendSelectCombatCard(activePrepareBattle.battleId, card);
                return;
            }

            // None needs no stock, so clearing the card always succeeds offline; Focus or
            // Precision with 0 stock returns without any change.
            int stock = card == CombatCardType.Focus
                ? GetPlayerFocusStock(playerIndex)
                : (card == CombatCardType.Precision ? GetPlayerPrecisionStock(playerIndex) : 0);
            if (card != CombatCardType.None && stock <= 0)
            {
                return;
            }

            // Kart değişince gösterge fazı kesintisiz devam etsin
            float oldFreq = CombatSkillConfig.GetPlatformFrequency(activeCombatCard, Application.isMobilePlatform);
            // oldFreq, read just above, must come from activeCombatCard before that field is
            // overwritten at the end; reading it after the assignment would make both frequencies
            // equal. This path uses the device's own mobile flag rather than the one in the
            // prepare data.
            float newFreq = CombatSkillConfig.GetPlatformFrequency(card, Application.isMobilePlatform);
            float elapsed = Time.unscaledTime - timingStartTime;
            // The new start phase is derived from elapsed time, both frequencies and the old
            // phase, while timingStartTime is left as it is, so the draw formula keeps the same
            // start time with the new frequency.
            timingInitialPhase = CombatSkillConfig.CalculateSmoothPhaseOnFrequencyChange(elapsed, oldFreq, newFreq, timingInitialPhase);
            activeCombatCard = card;
        }
    }
}
