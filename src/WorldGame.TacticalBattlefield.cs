/*
 * Draws the immediate-mode GUI for the tactical unit battle: the mobile setup and preview tabs
 * with their bottom bars, a row of preset roster buttons, the desktop roster columns, and the
 * battlefield header. Each draw method runs Validate on both rosters during drawing, and the start
 * button uses the result, so it is enabled only when both calls return null. Every roster change
 * (a preset, an added, moved or removed unit) updates the shared roster fields and then calls
 * UpdateTacticalPreview. Buttons move between screens by setting tacticalMobileTab or
 * tacticalSubState, and the new screen is drawn on the next GUI pass.
 */
using System;
using UnityEngine;
using BraleMex.TacticalBattle;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Splits the bar into two equal buttons with a gap on each side. For a 360-wide bar with a
        /// gap of 6, w = (360 - 18) / 2 = 171, so the left button covers x+6 to x+177 and the start
        /// button covers x+183 to x+354.
        /// </summary>
        private void DrawMobileSetupBottomActions(Rect barRect, int nextTab, string nextTabLabel, int prevTab, string prevTabLabel)
        {
            float gap = 6f;
            float btnH = barRect.height - gap * 2f;
            float btnY = barRect.y + gap;

            string attackerError = tacticalAttackerRoster?.Validate();
            string defenderError = tacticalDefenderRoster?.Validate();
            // Both rosters must report no validation error before a battle can start.
            bool canStart = (attackerError == null && defenderError == null);

            // A negative prevTab or an empty label means there is no previous tab, so the left
            // slot moves forward to nextTab instead of back. nextTabLabel is not checked here.
            if (prevTab >= 0 && !string.IsNullOrEmpty(prevTabLabel))
            {
                float w = (barRect.width - gap * 3f) / 2f;
                Rect prevRect = new Rect(barRect.x + gap, btnY, w, btnH);
                if (TacticalBattle35Visuals.DrawSecondaryButton(prevRect, prevTabLabel, true, 14))
                {
                    tacticalMobileTab = prevTab;
                }

                Rect startRect = new Rect(prevRect.xMax + gap, btnY, w, btnH);
                // canStart is passed where the other buttons pass true, so this button follows
                // roster validity while the back button stays active.
                if (TacticalBattle35Visuals.DrawPrimaryButton(startRect, "Çarpışmaya Geç ⚔", canStart, 15))
                {
                    StartTacticalBattle();
                }
            }
            else
            {
                float w = (barRect.width - gap * 3f) / 2f;
                Rect tabRect = new Rect(barRect.x + gap, btnY, w, btnH);
                if (TacticalBattle35Visuals.DrawSecondaryButton(tabRect, nextTabLabel, true, 14))
                {
                    tacticalMobileTab = nextTab;
                }

                Rect startRect = new Rect(tabRect.xMax + gap, btnY, w, btnH);
                if (TacticalBattle35Visuals.DrawPrimaryButton(startRect, "Çarpışmaya Geç ⚔", canStart, 15))
                {
                    StartTacticalBattle();
                }
            }
        }

        /// <summary>
        /// Shows the preview outcome and the first-clash prediction inside a scroll view of fixed
        /// height. Taking 16 off the width leaves room for the vertical scrollbar.
        /// </summary>
        private void DrawMobilePreviewScrollView(Rect viewportRect, TacticalBattleLayout.Metrics m)
        {
            TacticalBattle35Visuals.DrawPanel(viewportRect, false);
            TacticalBattle35Visuals.DrawSolidRect(new Rect(viewportRect.x, viewportRect.y, viewportRect.width, 2f), AtlasAccent);

            string attackerError = tacticalAttackerRoster?.Validate();
            string defenderError = tacticalDefenderRoster?.Validate();
            bool canStart = (attackerError == null && defenderError == null);

            // The content height is fixed at 340, so the view scrolls only when the viewport is
            // shorter than that.
            float reportHeight = 340f;
            float contentWidth = viewportRect.width - 16f;
            Rect contentRect = new Rect(0, 0, contentWidth, reportHeight);
            // Inside the scroll view, coordinates are relative to contentRect, which is why the
            // labels start at (8, 8). This call must be paired with the EndScrollView below.
            tacticalLogScroll = GUI.BeginScrollView(viewportRect, tacticalLogScroll, contentRect);

            GUIStyle reportH = AtlasText(16, true, TextAnchor.MiddleLeft);
            reportH.normal.textColor = AtlasAccent;
            AtlasGraphics.Label(new Rect(8f, 8f, contentWidth - 16f, 22f), "📊 Savaş Önizleme Raporu", reportH);

            // The report needs both rosters to be valid and a preview state to exist. If the
            // rosters are valid but there is no preview, the else branch runs with both errors
            // null, and the label shows only its prefix.
            if (canStart && tacticalPreviewState != null)
            {
                // Any outcome other than the two victories, including a draw, is shown with the
                // draw text.
                string outcomeStr = tacticalPreviewState.Outcome == TacticalBattleOutcome.AttackerVictory ? "Saldıran Zaferi" :
                                   (tacticalPreviewState.Outcome == TacticalBattleOutcome.DefenderVictory ? "Savunan Zaferi" : "Beraberlik");
                
                Rect outcomeRect = new Rect(8f, 36f, contentWidth - 16f, 54f);
                TacticalBattle35Visuals.DrawPanel(outcomeRect, true);
                GUIStyle big = AtlasText(16, true, TextAnchor.MiddleCenter);
                // Attacker color is used only for an attacker victory. Every other outcome, a draw
                // included, uses the defender color.
                big.normal.textColor = tacticalPreviewState.Outcome == TacticalBattleOutcome.AttackerVictory ? TacticalBattle35Visuals.ColorAttacker : TacticalBattle35Visuals.ColorDefender;
                AtlasGraphics.Label(outcomeRect, $"🏆 Sonuç: {outcomeStr} ({tacticalPreviewState.RoundCount} Tur)", big);

                TacticalUnitInstance atk1 = tacticalAttackerRoster.FrontUnit;
                TacticalUnitInstance def1 = tacticalDefenderRoster.FrontUnit;
                // Chooses the rules version in order of priority: the running battle's version
                // first, then the match's configured version when the model state marks a tactical
                // unit match, and otherwise the V1 deterministic rules.
                int rulesVersion = tacticalBattleState != null ? tacticalBattleState.CombatRulesVersion : 
                                  (model != null && model.State != null && model.State.isTacticalBirlikMatch ? model.State.tacticalCombatRulesVersion : TacticalBattleEngine.RulesVersion_V1_Deterministic);
                string pred = TacticalBattleLayout.GetClashPrediction(atk1, def1, rulesVersion);

                // The panels stack downward: the outcome panel spans y 36 to 90, and the
                // prediction panel spans 96 to 170, with its title at 100 and its wrapped text at
                // 122.
                Rect predRect = new Rect(8f, 96f, contentWidth - 16f, 74f);
                TacticalBattle35Visuals.DrawPanel(predRect, false);
                GUIStyle p1 = AtlasText(13, true, TextAnchor.MiddleLeft);
                p1.normal.textColor = TacticalBattle35Visuals.ColorGold;
                AtlasGraphics.Label(new Rect(14f, 100f, contentWidth - 28f, 20f), "⚔ İlk Çarpışma:", p1);

                GUIStyle p2 = AtlasText(12, false, TextAnchor.MiddleLeft);
                p2.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
                p2.wordWrap = true;
                AtlasGraphics.Label(new Rect(14f, 122f, contentWidth - 28f, 44f), pred, p2);
            }
            else
            {
                GUIStyle errStyle = AtlasText(14, true, TextAnchor.MiddleLeft);
                errStyle.normal.textColor = TacticalBattle35Visuals.ColorDamageRed;
                AtlasGraphics.Label(new Rect(8f, 40f, contentWidth - 16f, 30f), "⚠️ Geçersiz Kadro: " + (attackerError ?? defenderError), errStyle);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Uses the same two-button split as the setup bar. The back button always returns to tab
        /// 0.
        /// </summary>
        private void DrawMobilePreviewBottomActions(Rect barRect)
        {
            float gap = 6f;
            float btnH = barRect.height - gap * 2f;
            float btnY = barRect.y + gap;
            string attackerError = tacticalAttackerRoster?.Validate();
            string defenderError = tacticalDefenderRoster?.Validate();
            bool canStart = (attackerError == null && defenderError == null);

            float w = (barRect.width - gap * 3f) / 2f;
            Rect backRect = new Rect(barRect.x + gap, btnY, w, btnH);
            if (TacticalBattle35Visuals.DrawSecondaryButton(backRect, "⬅ Kadroya Dön", true, 14))
            {
                tacticalMobileTab = 0;
            }

            Rect startRect = new Rect(backRect.xMax + gap, btnY, w, btnH);
            if (TacticalBattle35Visuals.DrawPrimaryButton(startRect, "Çarpışmaya Geç ⚔", canStart, 15))
            {
                StartTacticalBattle();
            }
        }

        /// <summary>
        /// The label takes the left 86 or 110 pixels. The buttons then start 12 pixels after it and
        /// are centered vertically in the row.
        /// </summary>
        private void DrawPresetsButtonsRow(Rect presetsRect, bool isMobile)
        {
            GUIStyle label = AtlasText(isMobile ? 11 : 13, true, TextAnchor.MiddleLeft);
            label.normal.textColor = TacticalBattle35Visuals.ColorGold;
            label.clipping = TextClipping.Overflow;
            float labelW = isMobile ? 86f : 110f;
            AtlasGraphics.Label(new Rect(presetsRect.x + 8f, presetsRect.y + (presetsRect.height - 20f) / 2f, labelW, 20f), "Hazır Kadrolar:", label);

            // Each entry pairs a caption with a factory. The factory runs only when its button is
            // clicked, so a new pair of rosters is built on each click.
            var presets = new[]
            {
                ("Avantajı Gör", (Func<(TacticalRoster, TacticalRoster)>)(() => TacticalBattleEngine.Presets.TopcuVsMuhafiz())),
                ("Taarruz➔Muhafız", (Func<(TacticalRoster, TacticalRoster)>)(() => TacticalBattleEngine.Presets.TaarruzVsMuhafiz())),
                ("Muhafız➔Taarruz", (Func<(TacticalRoster, TacticalRoster)>)(() => TacticalBattleEngine.Presets.MuhafizVsTaarruz())),
                ("Taarruz➔Topçu", (Func<(TacticalRoster, TacticalRoster)>)(() => TacticalBattleEngine.Presets.TaarruzVsTopcu())),
                ("6v6 Tek Tür", (Func<(TacticalRoster, TacticalRoster)>)(() => TacticalBattleEngine.Presets.PureTaarruzVsPureMuhafiz())),
                ("Karma (2-2-2)", (Func<(TacticalRoster, TacticalRoster)>)(() => TacticalBattleEngine.Presets.BalancedMixed()))
            };

            float startX = presetsRect.x + labelW + 12f;
            float gap = isMobile ? 4f : 6f;
            float w = isMobile ? 112f : 124f;
            float h = isMobile ? 38f : 40f;
            float y = presetsRect.y + (presetsRect.height - h) / 2f;

            for (int i = 0; i < presets.Length; i++)
            {
                // Each slot is w + gap wide. On desktop with presetsRect.x = 0, startX is 122 and
                // slots are 130 apart. In an 800-wide row, the fifth button ends at 766 and the
                // sixth would end at 896, so only five are drawn.
                Rect r = new Rect(startX + i * (w + gap), y, w, h);
                // The loop breaks rather than skipping, because every later button lies further
                // right and would not fit either.
                if (r.xMax > presetsRect.xMax) break;

                // The first preset is drawn as the primary button and the rest as secondary
                // buttons.
                bool clicked = (i == 0)
                    ? TacticalBattle35Visuals.DrawPrimaryButton(r, presets[i].Item1, true, isMobile ? 11 : 13)
                    : TacticalBattle35Visuals.DrawSecondaryButton(r, presets[i].Item1, true, isMobile ? 11 : 13);

                if (clicked)
                {
                    // The preset replaces both roster fields as a pair. The animation state is
                    // then reset, and after that the preview is rebuilt from the new rosters.
                    var pair = presets[i].Item2();
                    tacticalAttackerRoster = pair.Item1;
                    tacticalDefenderRoster = pair.Item2;
                    ResetVisualAnimationState(true);
                    UpdateTacticalPreview();
                }
            }
        }

        /// <summary>
        /// scrollPos is passed by ref, so the scroll position is stored in the caller's field
        /// between GUI passes.
        /// </summary>
        private void DrawPCRosterColumn(Rect rect, bool isAttacker, TacticalRoster roster, ref Vector2 scrollPos, TacticalBattleLayout.Metrics m)
        {
            TacticalBattle35Visuals.DrawPanel(rect, false);
            Color teamColor = isAttacker ? TacticalBattle35Visuals.ColorAttacker : TacticalBattle35Visuals.ColorDefender;
            TacticalBattle35Visuals.DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 3f), teamColor);

            float p = 12f;
            Rect labelRect = new Rect(rect.x + p, rect.y + 6f, rect.width - p * 2f, 26f);
            GUIStyle teamTitleStyle = AtlasText(22, true, TextAnchor.MiddleLeft);
            teamTitleStyle.normal.textColor = teamColor;
            teamTitleStyle.clipping = TextClipping.Overflow;
            AtlasGraphics.Label(labelRect, isAttacker ? "⚔ SALDIRAN KADRO" : "🛡 SAVUNAN KADRO", teamTitleStyle);

            // The unit limit of 6 and the budget of 18 are written into this text. With a total
            // cost of 14, it reads 14/18 (Kalan: 4).
            string costInfo = $"Birlikler: {roster.UnitCount}/6   |   Bütçe: {roster.TotalCost}/18 (Kalan: {18 - roster.TotalCost})";
            GUIStyle bStyle = AtlasText(16, false, TextAnchor.MiddleLeft);
            bStyle.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
            bStyle.clipping = TextClipping.Overflow;
            AtlasGraphics.Label(new Rect(rect.x + p, rect.y + 32f, rect.width - p * 2f, 20f), costInfo, bStyle);

            // canAdd is read once before the loop, so all three add buttons use the same enabled
            // state for this pass, even after one of them adds a unit.
            bool canAdd = roster.CanAddUnit();
            TacticalUnitType[] types = { TacticalUnitType.Taarruz, TacticalUnitType.Muhafiz, TacticalUnitType.Topcu };
            float addY = rect.y + 58f;
            float addH = 48f;
            float gapBtn = 6f;
            // Three buttons share the width left after two paddings and two gaps. For a width of
            // 420, bw = (420 - 24 - 12) / 3 = 128.
            float bw = (rect.width - p * 2f - gapBtn * 2f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                Rect addRect = new Rect(rect.x + p + i * (bw + gapBtn), addY, bw, addH);
                var def = TacticalBattleEngine.GetDefinition(types[i]);
                // Each add button shows the unit type's name and its attack, defense and HP from
                // the engine's definition.
                string label = $"+ {def.Name}\nSal: {def.Attack}  Sav: {def.Defense}  Can: {def.MaxHp}";
                if (TacticalBattle35Visuals.DrawSecondaryButton(addRect, label, canAdd, 13))
                {
                    roster.AddUnit(types[i]);
                    UpdateTacticalPreview();
                }
            }

            // The unit list starts 10 pixels below the add buttons and fills the column down to a
            // bottom padding of 12.
            float listY = addY + addH + 10f;
            float listH = rect.height - (listY - rect.y) - 12f;
            Rect listViewport = new Rect(rect.x + p, listY, rect.width - p * 2f, listH);
            TacticalBattle35Visuals.DrawPanel(listViewport, false);

            float cardH = 64f;
            // The content is never shorter than the viewport. Each card takes 64 pixels plus 4 of
            // spacing, so five units need 340.
            float contentH = Math.Max(listH, roster.UnitCount * (cardH + 4f));
            Rect contentRect = new Rect(0, 0, listViewport.width - 16f, contentH);
            scrollPos = GUI.BeginScrollView(listViewport, scrollPos, contentRect);

            for (int i = 0; i < roster.Units.Count; i++)
            {
                TacticalUnitInstance inst = roster.Units[i];
                var def = inst.Definition;
                Rect cardRect = new Rect(0, i * (cardH + 4f), contentRect.width, cardH);
                // The card at index 0 is highlighted and gets the first-to-fight badge. Every
                // other card is marked as next in line.
                bool isFront = (i == 0);
                TacticalBattle35Visuals.DrawPanel(cardRect, isFront, isFront);

                float portrait = 52f;
                Rect imgRect = new Rect(cardRect.x + 6f, cardRect.y + (cardRect.height - portrait) / 2f, portrait, portrait);
                TacticalBattle35Visuals.DrawUnitPortrait(imgRect, inst.Type, false, isAttacker);

                float textX = cardRect.x + portrait + 12f;
                Rect badgeRect = new Rect(textX, cardRect.y + 8f, 96f, 22f);
                TacticalBattle35Visuals.DrawSolidRect(badgeRect, isFront ? teamColor : new Color(0.2f, 0.25f, 0.3f, 0.8f));
                GUIStyle badgeStyle = AtlasText(12, true, TextAnchor.MiddleCenter);
                badgeStyle.normal.textColor = isFront ? Color.black : TacticalBattle35Visuals.ColorTextPrimary;
                AtlasGraphics.Label(badgeRect, isFront ? "İLK SAVAŞACAK" : "SIRADAKİ", badgeStyle);

                GUIStyle nameStyle = AtlasText(19, true, TextAnchor.MiddleLeft);
                nameStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
                nameStyle.clipping = TextClipping.Overflow;
                AtlasGraphics.Label(new Rect(textX + 104f, cardRect.y + 6f, 150f, 24f), $"{i + 1}. {def.Name}", nameStyle);

                string st = $"Saldırı: {def.Attack}   Savunma: {def.Defense}   Can: {def.MaxHp}   Maliyet: {def.Cost}";
                GUIStyle dStyle = AtlasText(14, false, TextAnchor.MiddleLeft);
                dStyle.normal.textColor = isFront ? TacticalBattle35Visuals.ColorGold : TacticalBattle35Visuals.ColorTextSecondary;
                dStyle.clipping = TextClipping.Overflow;
                AtlasGraphics.Label(new Rect(textX, cardRect.y + 34f, cardRect.width - textX - 150f, 24f), st, dStyle);

                Rect upRect = TacticalBattleLayout.GetUnitCardMoveUpRect(cardRect);
                Rect downRect = TacticalBattleLayout.GetUnitCardMoveDownRect(cardRect);
                Rect delRect = TacticalBattleLayout.GetUnitCardDeleteRect(cardRect);

                // Up is disabled for the first card and down for the last, so MoveUnit is only
                // called with a target index inside the list.
                if (TacticalBattle35Visuals.DrawSecondaryButton(upRect, "▲", i > 0, 16))
                {
                    roster.MoveUnit(i, i - 1);
                    UpdateTacticalPreview();
                    // After the roster changes, the loop stops so no card is drawn with indexes
                    // from before the change. After a removal, continuing would skip a card or
                    // read past the end. The remaining cards are drawn on the next pass.
                    break;
                }
                if (TacticalBattle35Visuals.DrawSecondaryButton(downRect, "▼", i < roster.UnitCount - 1, 16))
                {
                    roster.MoveUnit(i, i + 1);
                    UpdateTacticalPreview();
                    break;
                }
                if (TacticalBattle35Visuals.DrawSecondaryButton(delRect, "✕", true, 16))
                {
                    roster.RemoveUnitAt(i);
                    UpdateTacticalPreview();
                    break;
                }
            }

            // Reached after the loop ends normally or through a break, so the scroll view is
            // always closed.
            GUI.EndScrollView();
        }

        /// <summary>
        /// One set of coordinates, worked out from the metrics, is shared by every part of the
        /// battlefield. The details modal is drawn last so it appears above everything else.
        /// </summary>
        private void DrawTacticalBattlefield(TacticalBattleLayout.Metrics m)
        {
            bool isMobile = m.IsMobile;
            TacticalBattleLayout.BattlefieldVisualCoords coords = TacticalBattleLayout.GetBattlefieldVisualCoords(m);

            DrawBattlefieldHeader(coords.ArenaRect, isMobile);
            DrawBattlefieldArenaVisuals(coords, isMobile);
            DrawBattlefieldRostersAndSummary(coords, isMobile);
            DrawBattlefieldActionButtons(coords.ControlsBarRect, isMobile);

            if (tacticalShowDetailsModal)
            {
                DrawDetailsModal(m);
            }
        }

        private void DrawBattlefieldHeader(Rect arenaRect, bool isMobile)
        {
            float headerH = isMobile ? 44f : 60f;
            // The header sits above the arena, its height plus a 4-pixel gap higher than
            // arenaRect.y. The layout has to leave that space free above the arena.
            Rect headerRect = new Rect(arenaRect.x, arenaRect.y - headerH - 4f, arenaRect.width, headerH);
            TacticalBattle35Visuals.DrawPanel(headerRect, false);
            TacticalBattle35Visuals.DrawSolidRect(new Rect(headerRect.x, headerRect.y, headerRect.width, 3f), AtlasAccent);

            float iconSize = isMobile ? 28f : 38f;
            AtlasIcon(new Rect(headerRect.x + 10f, headerRect.y + (headerRect.height - iconSize) / 2f, iconSize, iconSize), "swords", AtlasAccent);

            GUIStyle h1 = AtlasText(isMobile ? 17 : 24, true, TextAnchor.MiddleLeft);
            h1.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
            h1.clipping = TextClipping.Overflow;
            float textX1 = headerRect.x + iconSize + 14f;
            
            // The title is Birlik Savaşı unless there is a map engagement. In that case it reads
            // source region (attacker) ➔ target region (defender).
            string roundsStr = "Birlik Savaşı";
            if (tacticalMapEngagement != null && model != null && model.Map != null)
            {
                roundsStr = model.Region(tacticalMapEngagement.sourceRegion).name + " (" + model.PlayerName(tacticalMapEngagement.attackerPlayer) + ") ➔ " +
                            model.Region(tacticalMapEngagement.targetRegion).name + " (" + model.PlayerName(tacticalMapEngagement.defenderPlayer) + ")";
            }
            // Taking 160 off the width keeps the title clear of the change-roster button on the
            // right.
            AtlasGraphics.Label(new Rect(textX1, headerRect.y + 3f, headerRect.xMax - textX1 - 160f, 22f), roundsStr, h1);

            string sub;
            Color subCol;
            // The subtitle depends on the phase. During an animation phase that has a snapshot, it
            // shows the snapshot's round. While holding a result, it shows either the finished
            // message or the next pairing. Otherwise it shows the upcoming round.
            if (tacticalVisualPhase != TacticalClashVisualPhase.Idle &&
                tacticalVisualPhase != TacticalClashVisualPhase.HoldingResult &&
                tacticalCurrentSnapshot != null)
            {
                sub = $"{tacticalCurrentSnapshot.RoundNumber}. Çarpışma  ·  İki birlik aynı anda vurur.";
                subCol = AtlasAccent;
            }
            else if (tacticalVisualPhase == TacticalClashVisualPhase.HoldingResult)
            {
                if (tacticalBattleState != null && tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing)
                {
                    sub = "Savaş Tamamlandı";
                    subCol = TacticalBattle35Visuals.ColorGold;
                }
                else
                {
                    // The null-conditional operator covers a missing battle state. If either front
                    // unit is null, the waiting text is shown instead of a pairing.
                    var a = tacticalBattleState?.Attacker.FrontUnit;
                    var b = tacticalBattleState?.Defender.FrontUnit;
                    sub = (a != null && b != null) ? $"Sıradaki: {a.Definition.Name} vs {b.Definition.Name}" : "Sonraki Çarpışmaya Hazırlanılıyor";
                    subCol = AtlasAccent;
                }
            }
            else
            {
                // Without a battle state this is round 1. Otherwise it is the next round, so a
                // RoundCount of 3 gives 4. Çarpışma.
                int rn = tacticalBattleState != null ? tacticalBattleState.RoundCount + 1 : 1;
                sub = $"{rn}. Çarpışma  ·  İki birlik aynı anda vurur.";
                subCol = AtlasAccent;
            }

            GUIStyle h2 = AtlasText(isMobile ? 12 : 16, false, TextAnchor.MiddleLeft);
            h2.normal.textColor = subCol;
            h2.clipping = TextClipping.Overflow;
            AtlasGraphics.Label(new Rect(textX1, headerRect.y + 24f, headerRect.xMax - textX1 - 160f, 18f), sub, h2);

            // Editing the roster is offered only for a standalone battle, not one that comes from
            // a map engagement. The click goes back to Setup, stops auto-play, resets the
            // animation state and then refreshes the preview.
            if (tacticalMapEngagement == null)
            {
                if (TacticalBattle35Visuals.DrawSecondaryButton(TacticalBattleLayout.GetBattlefieldChangeRosterButtonRect(headerRect, isMobile), "Kadroyu Düzenle", true, isMobile ? 13 : 17))
                {
                    tacticalSubState = TacticalBattleSubState.Setup;
                    tacticalAutoPlay = false;
                    ResetVisualAnimationState(true);
                    UpdateTacticalPreview();
                }
            }
        }
    }
}
