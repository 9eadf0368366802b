/*
 * Draws the tactical battle's control bar, its scrollable round log and its result screen with
 * immediate-mode GUI, where each button acts in the same call that draws it. It also deploys
 * tactical units onto map regions and starts map-triggered tactical engagements.
 * StartTacticalMapAttack checks the source and target armies, then takes one of two paths. If the
 * target is empty, it moves units straight across and conquers without a battle. Otherwise it
 * clones attacking and defending waves into rosters, seeds a new battle state and switches to the
 * battle screen. From there the control bar's primary button calls ExecuteClashStep until the
 * outcome is no longer Ongoing, then moves tacticalSubState to Result. All of these methods share
 * tacticalBattleState, tacticalMapEngagement, tacticalSubState, tacticalAutoPlay and
 * tacticalShowDetailsModal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BraleMex.TacticalBattle;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Lays out one primary button followed by secondary buttons of equal width that split the
        /// rest of the bar: two for a map-triggered battle, three for a standalone one. For
        /// example, a 1000-wide desktop standalone bar gives innerW = 1000 - 28 = 972, primaryW =
        /// 200, and secondaryW = (972 - 200 - 36) / 3 ≈ 245.3.
        /// </summary>
        private void DrawBattlefieldActionButtons(Rect ctrlRect, bool isMobile)
        {
            TacticalBattle35Visuals.DrawPanel(ctrlRect, false, false);

            // ongoing is false when there is no battle state. clashing is true in every animation
            // phase except Idle and HoldingResult.
            bool ongoing = tacticalBattleState != null && tacticalBattleState.Outcome == TacticalBattleOutcome.Ongoing;
            bool clashing = tacticalVisualPhase != TacticalClashVisualPhase.Idle && tacticalVisualPhase != TacticalClashVisualPhase.HoldingResult;

            float pad = isMobile ? 6f : 14f;
            float gap = isMobile ? 6f : 12f;
            float innerW = ctrlRect.width - pad * 2;
            float btnH = isMobile ? 44f : 50f;
            float btnY = ctrlRect.y + (ctrlRect.height - btnH) / 2f;

            // A non-null tacticalMapEngagement marks a battle started from the map. If that
            // engagement's attacker is a bot, the player only watches and cannot drive the
            // clashes.
            bool isTrigger = tacticalMapEngagement != null;
            bool isTriggerBot = isTrigger && model != null && model.IsBot(tacticalMapEngagement.attackerPlayer);
            float primaryW = isMobile ? (isTrigger ? 150f : 140f) : (isTrigger ? 240f : 200f);
            float secondaryW = isTrigger ? (innerW - primaryW - gap * 2f) / 2f : (innerW - primaryW - gap * 3f) / 3f;

            string actionLabel;
            bool enablePrimary;
            // In bot battles the primary button is disabled in every branch, and its label only
            // reports the presentation state. In player battles it is disabled only while a clash
            // animation runs.
            if (isTriggerBot)
            {
                if (tacticalBotPresentationPaused)
                {
                    actionLabel = "Bot Duraklatıldı ⏸";
                    enablePrimary = false;
                }
                else if (clashing)
                {
                    actionLabel = "Bot Vuruyor...";
                    enablePrimary = false;
                }
                else if (tacticalVisualPhase == TacticalClashVisualPhase.HoldingResult)
                {
                    actionLabel = (tacticalBattleState != null && tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing) ? "Sonuç İnceleniyor..." : "Sonraki Adım...";
                    enablePrimary = false;
                }
                else
                {
                    actionLabel = "Bot Savaşı İzleniyor ⚔";
                    enablePrimary = false;
                }
            }
            else if (clashing)
            {
                actionLabel = "Çarpışıyor...";
                enablePrimary = false;
            }
            else if (tacticalVisualPhase == TacticalClashVisualPhase.HoldingResult)
            {
                if (tacticalBattleState != null && tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing)
                {
                    actionLabel = "Sonucu Gör ➔";
                    enablePrimary = true;
                }
                else
                {
                    actionLabel = "Sonraki Çarpışma ➔";
                    enablePrimary = true;
                }
            }
            else
            {
                actionLabel = "Çarpışmayı Başlat ⚔";
                enablePrimary = true;
            }

            Rect primaryRect = new Rect(ctrlRect.x + pad, btnY, primaryW, btnH);
            // Clicking advances one clash while the battle is ongoing. Once the battle has ended,
            // the same click, labelled "see result" in HoldingResult, switches the sub-state to
            // Result instead.
            if (TacticalBattle35Visuals.DrawPrimaryButton(primaryRect, actionLabel, enablePrimary, isMobile ? 14 : 18))
            {
                if (ongoing)
                    ExecuteClashStep();
                else
                    tacticalSubState = TacticalBattleSubState.Result;
            }

            // The second button has two roles. In bot battles it pauses or resumes the bot
            // presentation; otherwise it toggles autoplay.
            string autoLabel;
            if (isTriggerBot)
            {
                autoLabel = tacticalBotPresentationPaused ? "▶ Devam Et" : "⏸ Duraklat";
            }
            else
            {
                autoLabel = tacticalAutoPlay ? "Durdur ⏸" : "Otomatik İzle ▶";
            }

            Rect autoRect = new Rect(primaryRect.xMax + gap, btnY, secondaryW, btnH);
            // This button stays enabled throughout a bot battle, but in a player battle only while
            // the outcome is still Ongoing.
            if (TacticalBattle35Visuals.DrawSecondaryButton(autoRect, autoLabel, isTriggerBot || ongoing, isMobile ? 13 : 16))
            {
                if (isTriggerBot)
                {
                    ToggleTacticalBotPause();
                }
                else
                {
                    tacticalAutoPlay = !tacticalAutoPlay;
                    // Turning autoplay on while Idle starts the first clash at once. If an
                    // animation is already playing, no extra step is started here.
                    if (tacticalAutoPlay && tacticalVisualPhase == TacticalClashVisualPhase.Idle)
                        ExecuteClashStep();
                }
            }

            // Only standalone battles get a restart button, and the details button takes its slot
            // in map battles. Restart rebuilds the battle from the stored rosters through the
            // two-argument InitializeBattle, stops autoplay and resets the animation state.
            if (!isTrigger)
            {
                Rect restartRect = new Rect(autoRect.xMax + gap, btnY, secondaryW, btnH);
                if (TacticalBattle35Visuals.DrawSecondaryButton(restartRect, "Yeniden Başlat", true, isMobile ? 13 : 16))
                {
                    tacticalBattleState = TacticalBattleEngine.InitializeBattle(tacticalAttackerRoster, tacticalDefenderRoster);
                    tacticalAutoPlay = false;
                    ResetVisualAnimationState(resumeBotPresentation: true);
                }

                Rect detailsRect = new Rect(restartRect.xMax + gap, btnY, secondaryW, btnH);
                if (TacticalBattle35Visuals.DrawSecondaryButton(detailsRect, "Ayrıntılar 📜", true, isMobile ? 13 : 16))
                {
                    tacticalShowDetailsModal = !tacticalShowDetailsModal;
                }
            }
            else
            {
                Rect detailsRect = new Rect(autoRect.xMax + gap, btnY, secondaryW, btnH);
                if (TacticalBattle35Visuals.DrawSecondaryButton(detailsRect, "Ayrıntılar 📜", true, isMobile ? 13 : 16))
                {
                    tacticalShowDetailsModal = !tacticalShowDetailsModal;
                }
            }
        }

        /// <summary>
        /// Dims the whole container, then draws a centred panel with a close button and a
        /// scrollable list of each round's explanation. The panel is a fixed 900x620 on desktop and
        /// fills the container less a 24-pixel margin on mobile.
        /// </summary>
        private void DrawDetailsModal(TacticalBattleLayout.Metrics m)
        {
            TacticalBattle35Visuals.DrawSolidRect(new Rect(0, 0, m.ContainerWidth, m.ContainerHeight), new Color(0f, 0f, 0f, 0.65f));

            float mw = m.IsMobile ? (m.ContainerWidth - 24f) : 900f;
            float mh = m.IsMobile ? (m.ContainerHeight - 24f) : 620f;
            // Centring example: a 1280x720 desktop container places the 900x620 modal at (190,
            // 50).
            float mx = (m.ContainerWidth - mw) / 2f;
            float my = (m.ContainerHeight - mh) / 2f;

            Rect modalRect = new Rect(mx, my, mw, mh);
            TacticalBattle35Visuals.DrawPanel(modalRect, true, false);
            TacticalBattle35Visuals.DrawSolidRect(new Rect(modalRect.x, modalRect.y, modalRect.width, 3), AtlasAccent);

            float pad = m.IsMobile ? 8f : 16f;

            Rect title = new Rect(modalRect.x + pad, modalRect.y + 10, modalRect.width - pad * 2 - 60f, 26f);
            GUIStyle titleStyle = AtlasText(m.IsMobile ? 17 : 22, true, TextAnchor.MiddleLeft);
            titleStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
            AtlasGraphics.Label(title, "📜 Taktik Savaş Detay Dökümü", titleStyle);

            if (TacticalBattle35Visuals.DrawSecondaryButton(new Rect(modalRect.xMax - (m.IsMobile ? 48f : 54f), modalRect.y + 6f, m.IsMobile ? 40f : 44f, m.IsMobile ? 40f : 44f), "✕", true, 16))
            {
                tacticalShowDetailsModal = false;
            }

            float areaY = modalRect.y + (m.IsMobile ? 46f : 56f);
            // The log area fills what is left below the header, less the bottom padding. On
            // desktop that is 620 - 56 - 16 = 548.
            float areaH = modalRect.height - (areaY - modalRect.y) - pad;
            Rect logsArea = new Rect(modalRect.x + pad, areaY, modalRect.width - pad * 2, areaH);

            TacticalBattle35Visuals.DrawPanel(logsArea, false, false);

            // History is read from the current battle state. An empty list shows a placeholder and
            // returns before BeginScrollView, so no scroll view is left unclosed.
            List<TacticalRoundLog> history = tacticalBattleState.History;
            if (history.Count == 0)
            {
                GUIStyle emptyStyle = AtlasText(14, false, TextAnchor.MiddleLeft);
                emptyStyle.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
                emptyStyle.alignment = TextAnchor.MiddleCenter;
                AtlasGraphics.Label(logsArea, "Henüz tamamlanmış bir çarpışma turu yok.", emptyStyle);
                return;
            }

            float innerW = logsArea.width - 20f;
            GUIStyle itemStyle = AtlasText(m.IsMobile ? 12 : 14, false, TextAnchor.MiddleLeft);
            itemStyle.wordWrap = true;
            itemStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;

            // The total content height is measured with the same style, width and 4-pixel spacing
            // used to place the items. The view rect is at least as tall as the visible area, plus
            // 16 pixels of slack, so the scrollbar range matches what is drawn.
            float totalH = TacticalBattleLayout.CalculateTotalLogHeight(history.Select(l => l.Explanation), innerW, itemStyle, m.IsMobile, 4f);
            Rect viewRect = new Rect(0, 0, innerW, Mathf.Max(areaH, totalH + 16f));

            // The scroll offset is kept in a field so that it persists from one GUI pass to the
            // next.
            tacticalModalScroll = GUI.BeginScrollView(logsArea, tacticalModalScroll, viewRect);
            float cy = 4f;
            for (int i = 0; i < history.Count; i++)
            {
                var log = history[i];
                // Each item's height comes from the same helper used for the total. Items start at
                // y = 4, and cy advances by the item height plus 4.
                float logH = TacticalBattleLayout.CalculateLogItemHeight(log.Explanation, innerW, itemStyle, m.IsMobile);
                Rect itemRect = new Rect(4f, cy, innerW - 8f, logH);

                // Only the last entry, the most recent round, is drawn with the highlighted panel
                // style.
                bool isNew = (i == history.Count - 1);
                TacticalBattle35Visuals.DrawPanel(itemRect, isNew, false);
                AtlasGraphics.Label(new Rect(itemRect.x + 8f, itemRect.y + 4f, itemRect.width - 16f, itemRect.height - 8f), log.Explanation, itemStyle);

                cy += logH + 4f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Builds the end-of-battle modal from top to bottom. It shows an outcome-coloured accent
        /// and banner, then both roster strips, a stats panel and the action buttons. The action
        /// buttons differ between map-triggered and standalone battles.
        /// </summary>
        private void DrawTacticalResultScreen(TacticalBattleLayout.Metrics m)
        {
            bool isMobile = m.IsMobile;
            Rect modalRect = TacticalBattleLayout.GetResultModalRect(m);
            TacticalBattle35Visuals.DrawPanel(modalRect, true, false);

            Color resultColor;
            string resultTitle;
            string resultSubtitle;

            // Attacker and defender victories get their own colour and text. Any other outcome
            // value falls to the gold draw styling.
            if (tacticalBattleState.Outcome == TacticalBattleOutcome.AttackerVictory)
            {
                resultColor = TacticalBattle35Visuals.ColorAttacker;
                resultTitle = "⚔ SALDIRAN KAZANDI!";
                resultSubtitle = "Saldıran birliklerinin stratejik dizilimi ve tür üstünlüğü savunma hattını düşürdü.";
            }
            else if (tacticalBattleState.Outcome == TacticalBattleOutcome.DefenderVictory)
            {
                resultColor = TacticalBattle35Visuals.ColorDefender;
                resultTitle = "🛡 SAVUNAN KAZANDI!";
                resultSubtitle = "Savunan birlikleri mevzilerini koruyarak saldırıyı tamamen bertaraf etti.";
            }
            else
            {
                resultColor = TacticalBattle35Visuals.ColorGold;
                resultTitle = "⚖ BERABERLİK!";
                resultSubtitle = "Son karşılaşmada iki ön birlik de eşzamanlı vuruşlarla birbirini düşürdü.";
            }

            TacticalBattle35Visuals.DrawSolidRect(new Rect(modalRect.x, modalRect.y, modalRect.width, 4f), resultColor);

            float pad = isMobile ? 10f : 24f;
            float bannerH = isMobile ? 58f : 74f;
            Rect bannerRect = new Rect(modalRect.x + pad, modalRect.y + 10, modalRect.width - pad * 2, bannerH);
            TacticalBattle35Visuals.DrawPanel(bannerRect, false, false);

            GUIStyle titleStyle = AtlasText(isMobile ? 22 : 32, true, TextAnchor.MiddleCenter);
            titleStyle.normal.textColor = resultColor;
            AtlasGraphics.Label(new Rect(bannerRect.x, bannerRect.y + 4, bannerRect.width, 28), resultTitle, titleStyle);

            GUIStyle subStyle = AtlasText(isMobile ? 12 : 16, false, TextAnchor.MiddleCenter);
            subStyle.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
            AtlasGraphics.Label(new Rect(bannerRect.x, bannerRect.y + 32, bannerRect.width, 20), resultSubtitle, subStyle);

            float stripY = bannerRect.yMax + 8f;
            float stripH = isMobile ? 96f : 140f;
            Rect rosterStrips = new Rect(modalRect.x + pad, stripY, modalRect.width - pad * 2, stripH);
            
            // The two strips share the width with a 12-pixel gap between them. For example, an
            // 852-wide area gives each column (852 - 12) / 2 = 420.
            float colW = (rosterStrips.width - 12f) / 2f;
            Rect attStripRect = new Rect(rosterStrips.x, rosterStrips.y, colW, stripH);
            Rect defStripRect = new Rect(rosterStrips.x + colW + 12f, rosterStrips.y, colW, stripH);

            DrawResultRosterStrip(attStripRect, tacticalBattleState.Attacker, true, isMobile);
            DrawResultRosterStrip(defStripRect, tacticalBattleState.Defender, false, isMobile);

            float statsY = rosterStrips.yMax + 8f;
            float statsH = isMobile ? 64f : 96f;
            Rect statsRect = new Rect(modalRect.x + pad, statsY, modalRect.width - pad * 2, statsH);
            TacticalBattle35Visuals.DrawPanel(statsRect, false, false);

            // Remaining HP totals CurrentHp over living units only, so fallen units never add to
            // the total.
            int attAlive = tacticalBattleState.Attacker.LivingCount;
            int defAlive = tacticalBattleState.Defender.LivingCount;
            int attHp = tacticalBattleState.Attacker.Units.Where(u => u.IsAlive).Sum(u => u.CurrentHp);
            int defHp = tacticalBattleState.Defender.Units.Where(u => u.IsAlive).Sum(u => u.CurrentHp);

            string statsTxt = $"Toplam Çarpışma: {tacticalBattleState.RoundCount} Tur   |   Saldıran Kalan: {attAlive} ({attHp} Can)   |   Savunan Kalan: {defAlive} ({defHp} Can)";
            GUIStyle statStyle = AtlasText(isMobile ? 11 : 15, true, TextAnchor.MiddleCenter);
            statStyle.normal.textColor = TacticalBattle35Visuals.ColorGold;
            AtlasGraphics.Label(new Rect(statsRect.x + 8f, statsRect.y + (isMobile ? 6f : 14f), statsRect.width - 16f, 22), statsTxt, statStyle);

            string detailTxt = "Tüm turların detaylı atış ve hasar dökümü için 'Ayrıntılar 📜' butonuna tıklayabilirsiniz.";
            GUIStyle desStyle = AtlasText(isMobile ? 10 : 13, false, TextAnchor.MiddleCenter);
            desStyle.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
            AtlasGraphics.Label(new Rect(statsRect.x + 8f, statsRect.y + (isMobile ? 32f : 48f), statsRect.width - 16f, 20), detailTxt, desStyle);

            // A map engagement offers two buttons: return to the map, which confirms the
            // engagement, and details. A standalone battle offers four buttons laid out in the
            // same row helper.
            if (tacticalMapEngagement != null)
            {
                Rect btnMapRect = TacticalBattleLayout.GetResultActionButtonRect(modalRect, 0, 2, isMobile);
                Rect spDetailsRect = TacticalBattleLayout.GetResultActionButtonRect(modalRect, 1, 2, isMobile);

                if (TacticalBattle35Visuals.DrawPrimaryButton(btnMapRect, "Haritaya Dön 🗺", true, isMobile ? 14 : 18))
                {
                    ConfirmTacticalMapEngagementAndReturnToMap();
                }

                if (TacticalBattle35Visuals.DrawSecondaryButton(spDetailsRect, "Ayrıntılar 📜", true, isMobile ? 14 : 18))
                {
                    tacticalShowDetailsModal = !tacticalShowDetailsModal;
                }
            }
            else
            {
                Rect btnRetryRect = TacticalBattleLayout.GetResultActionButtonRect(modalRect, 0, 4, isMobile);
                Rect btnEditRect = TacticalBattleLayout.GetResultActionButtonRect(modalRect, 1, 4, isMobile);
                Rect btnSpDetailsRect = TacticalBattleLayout.GetResultActionButtonRect(modalRect, 2, 4, isMobile);
                Rect btnMenuRect = TacticalBattleLayout.GetResultActionButtonRect(modalRect, 3, 4, isMobile);

                if (TacticalBattle35Visuals.DrawPrimaryButton(btnRetryRect, "Tekrar Dene", true, isMobile ? 14 : 18))
                {
                    // Retry rebuilds a fresh battle from the stored rosters and goes back to the
                    // Battle sub-state, so the result screen is left behind.
                    tacticalBattleState = TacticalBattleEngine.InitializeBattle(tacticalAttackerRoster, tacticalDefenderRoster);
                    tacticalSubState = TacticalBattleSubState.Battle;
                    tacticalAutoPlay = false;
                    ResetVisualAnimationState(resumeBotPresentation: true);
                }

                if (TacticalBattle35Visuals.DrawSecondaryButton(btnEditRect, "Kadroyu Düzenle", true, isMobile ? 14 : 18))
                {
                    // Edit returns to Setup and refreshes the preview so that the setup screen
                    // reflects the current rosters.
                    tacticalSubState = TacticalBattleSubState.Setup;
                    tacticalAutoPlay = false;
                    ResetVisualAnimationState(resumeBotPresentation: true);
                    UpdateTacticalPreview();
                }

                if (TacticalBattle35Visuals.DrawSecondaryButton(btnSpDetailsRect, "Ayrıntılar 📜", true, isMobile ? 14 : 18))
                {
                    tacticalShowDetailsModal = !tacticalShowDetailsModal;
                }

                if (TacticalBattle35Visuals.DrawSecondaryButton(btnMenuRect, "Ana Menü", true, isMobile ? 14 : 18))
                {
                    ExitTacticalBattleToMenu();
                }
            }

            // The details modal is drawn after every other element so that it paints over the
            // result screen.
            if (tacticalShowDetailsModal)
            {
                DrawDetailsModal(m);
            }
        }

        /// <summary>
        /// Draws one side's title and then a card per unit, marked as survived or fallen. Cards
        /// split the strip evenly: cardW = (width - 8 - 4·(n-1)) / n, so 6 units in 420 pixels get
        /// (420 - 8 - 20) / 6 ≈ 65.3 each.
        /// </summary>
        private void DrawResultRosterStrip(Rect rect, TacticalRoster combatant, bool isAttacker, bool isMobile)
        {
            TacticalBattle35Visuals.DrawPanel(rect, false, false);
            Color accent = isAttacker ? TacticalBattle35Visuals.ColorAttacker : TacticalBattle35Visuals.ColorDefender;
            TacticalBattle35Visuals.DrawSolidRect(new Rect(rect.x, rect.y, rect.width, 2f), accent);

            string sideTitle = isAttacker ? "Saldıran Kadro" : "Savunan Kadro";
            GUIStyle titleStyle = AtlasText(isMobile ? 13 : 16, true, TextAnchor.MiddleLeft);
            titleStyle.normal.textColor = accent;
            AtlasGraphics.Label(new Rect(rect.x + 8f, rect.y + 4f, rect.width - 16f, 20), sideTitle, titleStyle);

            int unitCount = combatant.Units.Count;
            // Returning early on zero units avoids dividing by zero in the card-width formula
            // below.
            if (unitCount == 0) return;

            float cardMargin = 4f;
            float contentY = rect.y + 26f;
            float contentH = rect.height - 30f;

            float cardW = (rect.width - cardMargin * 2 - cardMargin * (unitCount - 1)) / unitCount;
            for (int i = 0; i < unitCount; i++)
            {
                var unit = combatant.Units[i];
                Rect cardRect = new Rect(rect.x + cardMargin + i * (cardW + cardMargin), contentY, cardW, contentH);
                var stat = unit.IsAlive ? TacticalBattle35Visuals.UnitRosterStatus.Survived : TacticalBattle35Visuals.UnitRosterStatus.Fallen;

                TacticalBattle35Visuals.DrawRosterStripCard(cardRect, unit.Type, i + 1, unit.CurrentHp, unit.Definition.MaxHp, stat, isAttacker, isMobile);
            }
        }

        /// <summary>
        /// The tactical save file sits in the same folder as savePath when one is set, and in
        /// Application.persistentDataPath otherwise. Its file name is fixed.
        /// </summary>
        public string TacticalSavePath
        {
            get {
                string dir = !string.IsNullOrEmpty(savePath) ? System.IO.Path.GetDirectoryName(savePath) : Application.persistentDataPath;
                return System.IO.Path.Combine(dir, "world-match-tactical.json");
            }
        }

        /// <summary>
        /// Places count units of one type from the current player's reserve. This requires a
        /// tactical match in the Deploy phase, a region index from 1 up to owners.Length - 1 that
        /// the player owns, a count between 1 and the reserve, and a region total that stays within
        /// EffectiveArmyCap. Any failed check returns false before anything is changed.
        /// </summary>
        public bool DeployTacticalUnits(int regionId, TacticalUnitType type, int count)
        {
            MatchState state = model?.State;
            if (state == null || !state.isTacticalBirlikMatch || state.phase != Phase.Deploy || state.reserve <= 0) return false;
            if (regionId <= 0 || regionId >= state.owners.Length || state.owners[regionId] != state.player) return false;
            if (count < 1 || count > state.reserve) return false;

            if (state.troops[regionId] + count > model.EffectiveArmyCap) return false;

            // The per-region army array is expected to have 43 entries. When it is null or has any
            // other length, a fresh empty array replaces it, and each region's army object is then
            // created on first deploy.
            if (state.tacticalArmies == null || state.tacticalArmies.Length != 43)
            {
                state.tacticalArmies = new TacticalTerritoryArmy[43];
            }
            if (state.tacticalArmies[regionId] == null)
            {
                state.tacticalArmies[regionId] = new TacticalTerritoryArmy(regionId);
            }

            var armyData = state.tacticalArmies[regionId];
            for (int i = 0; i < count; i++)
            {
                armyData.units.Add(new TacticalMapUnit(type));
            }
            // troops is set from the unit list count rather than incremented. This keeps
            // troops[regionId] equal to units.Count, which StartTacticalMapAttack checks. For
            // example, 3 units plus 2 gives troops = 5, and reserve drops by 2.
            state.troops[regionId] = armyData.units.Count;
            state.reserve -= count;

            // After the state change, the deploy is written to the match log, shown as
            // reinforcement feedback on the region, given a select cue and saved.
            model.Record($"{model.PlayerName(state.player)}, {model.Region(regionId).name} bölgesine {count} {type} yerleştirdi.");
            ShowFeedback(regionId, regionId, count, state.player, state.player, FeedbackKind.Reinforcement);
            PlayCue(GameCue.Select);
            Save();
            return true;
        }

        public bool DeployTacticalUnit(int regionId, TacticalUnitType type)
        {
            // Single-unit deploy with the same checks, delegated with count 1.
            return DeployTacticalUnits(regionId, type, 1);
        }

        /// <summary>
        /// An attack can be triggered only when no modal is open, or only the forecast one, in a
        /// tactical match that is in the Attack phase with no winner yet. AttackError must also
        /// report no problem for the a→b pair.
        /// </summary>
        public bool CanTriggerTacticalAttack(int a, int b)
        {
            if (modal != "" && modal != "forecast") return false;
            var state = model?.State;
            if (state == null || !state.isTacticalBirlikMatch || state.phase != Phase.Attack || state.winner >= 0) return false;
            return model.AttackError(a, b) == null;
        }

        /// <summary>
        /// Any unconfirmed engagement with an id is resumed first, from the UI field or else from
        /// the match state. In that case a and b are ignored, so a new attack cannot start while
        /// one is still pending.
        /// </summary>
        public void StartTacticalMapAttack(int a, int b)
        {
            var state = model?.State;
            if (state == null || !state.isTacticalBirlikMatch) return;

            var activeEng = tacticalMapEngagement ?? state.activeEngagement;
            if (activeEng != null && !string.IsNullOrEmpty(activeEng.engagementId) && !activeEng.isConfirmed)
            {
                // When the live battle state already belongs to this engagement, the method only
                // switches the screen back, to Result if the engagement is resolved and to Battle
                // otherwise. In any other case the engagement is rebuilt through
                // RehydrateTacticalEngagement.
                if (tacticalBattleState != null && tacticalMapEngagement == activeEng)
                {
                    screenState = ScreenState.TacticalBattle;
                    tacticalSubState = activeEng.isResolved ? TacticalBattleSubState.Result : TacticalBattleSubState.Battle;
                    Notify("Devam eden çatışma ekranına dönüldü.");
                }
                else
                {
                    RehydrateTacticalEngagement(activeEng);
                    _ = screenState;
                }
                return;
            }

            // The rule check comes first and its message is shown as is. The structural checks
            // below refuse the attack before any list or count is modified.
            string error = model.AttackError(a, b);
            if (error != null)
            {
                Notify(error);
                return;
            }

            if (state.tacticalArmies == null || a >= state.tacticalArmies.Length || b >= state.tacticalArmies.Length)
            {
                Notify("Bölge taktik ordu verisi bulunamadı.");
                return;
            }

            var srcArmy = state.tacticalArmies[a];
            var tgtArmy = state.tacticalArmies[b];

            if (srcArmy == null || srcArmy.units == null || tgtArmy == null || tgtArmy.units == null)
            {
                Notify("Bölge birlik listesi başlatılmamış.");
                return;
            }

            // A unit list that disagrees with its region's troops count stops the attack with a
            // warning log and a message. The counts that follow are derived from the lists, so
            // they depend on this match.
            if (srcArmy.units.Count != state.troops[a])
            {
                Debug.LogWarning($"TACTICAL_ATTACK_DISCREPANCY: Kaynak bölge {a} troops={state.troops[a]} != units.Count={srcArmy.units.Count}");
                Notify("Kaynak bölge asker sayısı ile taktik birlik listesi uyuşmuyor. Çatışma başlatılmadı.");
                return;
            }

            if (tgtArmy.units.Count != state.troops[b])
            {
                Debug.LogWarning($"TACTICAL_ATTACK_DISCREPANCY: Hedef bölge {b} troops={state.troops[b]} != units.Count={tgtArmy.units.Count}");
                Notify("Hedef bölge asker sayısı ile taktik birlik listesi uyuşmuyor. Çatışma başlatılmadı.");
                return;
            }

            // An empty target is conquered without a battle. Up to 6 units are moved from the end
            // of the source list, and at least one always stays behind. For example, 4 source
            // units move 3 and keep 1, while a single source unit is refused. The moved units are
            // the original objects, not clones.
            if (state.troops[b] == 0)
            {
                int conquestUnits = Mathf.Min(6, srcArmy.units.Count - 1);
                if (conquestUnits < 1)
                {
                    Notify("İşgal için kaynakta en az 2 birlik olmalı.");
                    return;
                }

                var moved = srcArmy.units.Skip(srcArmy.units.Count - conquestUnits).Take(conquestUnits).ToList();
                foreach (var u in moved)
                {
                    srcArmy.units.Remove(u);
                    tgtArmy.units.Add(u);
                }

                state.troops[a] = srcArmy.units.Count;
                state.troops[b] = tgtArmy.units.Count;

                ExecuteTacticalConquest(a, b);
                PlayCue(GameCue.Turn);
                Save();
                return;
            }

            // Waves are capped at 6 on each side, and the attacker always leaves one unit at home.
            // For example, a source of 10 against a target of 3 gives 6 attackers and 3 defenders.
            // A source of 1 gives atkCount 0 and is refused.
            int atkCount = Mathf.Min(6, srcArmy.units.Count - 1);
            int defCount = Mathf.Min(6, tgtArmy.units.Count);

            if (atkCount < 1 || defCount < 1)
            {
                Notify("Saldırı için kaynakta en az 2, hedefte en az 1 birlik olmalıdır.");
                return;
            }

            if (srcArmy.units.Count - atkCount < 1)
            {
                Notify("Kaynakta garnizon için en az 1 birlik kalmalıdır.");
                return;
            }

            try
            {
                List<TacticalMapUnit> attackingWave = null;
                List<TacticalMapUnit> defendingWave = null;
                TacticalRoster atkRoster = null;
                TacticalRoster defRoster = null;
                TacticalBattleState battleState = null;

                // Attackers are taken from the end of the source list and defenders from the front
                // of the target list. Both are cloned, so the battle works on copies and the map
                // armies are not changed here.
                attackingWave = srcArmy.units.Skip(srcArmy.units.Count - atkCount).Take(atkCount)
                                             .Select(u => u.Clone()).ToList();
                defendingWave = tgtArmy.units.Take(defCount).Select(u => u.Clone()).ToList();

                if (attackingWave.Count != atkCount || defendingWave.Count != defCount ||
                    attackingWave.Count == 0 || defendingWave.Count == 0)
                {
                    Notify("Dalga birlikleri eksik veya geçersiz.");
                    return;
                }

                atkRoster = TacticalMapEngagement.BuildRosterFromWave(attackingWave);
                defRoster = TacticalMapEngagement.BuildRosterFromWave(defendingWave);

                if (atkRoster == null || atkRoster.Units.Count == 0 ||
                    defRoster == null || defRoster.Units.Count == 0)
                {
                    Notify("Savaş kadrosu oluşturulamadı.");
                    return;
                }

                // A rules version of 0 or below in the state falls back to version 2.
                int initVersion = state.tacticalCombatRulesVersion > 0 ? state.tacticalCombatRulesVersion : 2;
                // The seed XORs together the low 31 bits of the current UTC tick count, the turn
                // shifted left 32 bits, the source region shifted left 16, the target region and
                // the match's randomState. A result of zero is replaced by a fixed nonzero
                // constant, so the seed is never zero.
                ulong initSeed = ((ulong)(DateTime.UtcNow.Ticks & 0x7FFFFFFFL)) ^ ((ulong)state.turn << 32) ^ ((ulong)a << 16) ^ ((ulong)b) ^ state.randomState;
                if (initSeed == 0UL) initSeed = 9600629759793949339UL;

                battleState = TacticalBattleEngine.InitializeBattle(atkRoster, defRoster, initVersion, initSeed);
                if (battleState == null || battleState.Attacker == null || battleState.Defender == null)
                {
                    Notify("Savaş motoru başlatılamadı.");
                    return;
                }

                // The engagement records the seed, rules version, zero step counter and generator
                // label alongside both waves. It also keeps a second independent clone of each
                // wave as its live units, starts Ongoing at round 0, and takes an 8-character id
                // from the first characters of a GUID.
                var engagement = new TacticalMapEngagement
                {
                    engagementId = Guid.NewGuid().ToString("N").Substring(0, 8),
                    combatRulesVersion = initVersion,
                    rngSeed = initSeed,
                    rngStepCount = 0,
                    rngAlgorithm = "LCG64_v1",
                    sourceRegion = a,
                    targetRegion = b,
                    attackerPlayer = state.owners[a],
                    defenderPlayer = state.owners[b],
                    attackingWave = attackingWave,
                    defendingWave = defendingWave,
                    isConfirmed = false,
                    isResolved = false,
                    outcome = TacticalBattleOutcome.Ongoing,
                    currentRound = 0,
                    liveAttackerUnits = attackingWave.Select(u => u.Clone()).ToList(),
                    liveDefenderUnits = defendingWave.Select(u => u.Clone()).ToList(),
                    historySummaries = new List<string>()
                };

                // The engagement is stored both in the UI field and in the match state. The
                // match-state copy is what the resume check at the top of this method reads.
                tacticalMapEngagement = engagement;
                state.activeEngagement = engagement;
                tacticalAttackerRoster = atkRoster;
                tacticalDefenderRoster = defRoster;
                tacticalBattleState = battleState;

                tacticalSubState = TacticalBattleSubState.Battle;
                // Presentation starts unpaused with a reset animation state and a cleared initial
                // wait. Autoplay is on only when the attacking region's owner is a bot.
                bool isBotTrigger = model != null && model.IsBot(state.owners[a]);
                tacticalBotPresentationPaused = false;
                ResetVisualAnimationState(resumeBotPresentation: false);
                tacticalAutoPlay = isBotTrigger;
                tacticalInitialWaitElapsed = 0f;
                EnsureTacticalPresentationCoroutine();

                screenState = ScreenState.TacticalBattle;
                PlayCue(GameCue.Dice);
                Save();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("TACTICAL_ATTACK_INIT_EXCEPTION: " + ex.Message);
                Notify("Çatışma başlatılırken hata oluştu: " + ex.Message);
            }
        }
    }
}
