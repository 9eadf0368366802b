/*
 * Runs the tactical battle mode of the main game component. StartTacticalBattle builds a live
 * battle state from the two rosters. ExecuteClashStep plays one round and stores it as a visual
 * snapshot, and a per-frame coroutine moves that snapshot through timed windup, strike, impact,
 * resolve and hold phases. The tick methods also decide auto-play, timing for a bot attacker, and
 * the switch to the result sub-state, using delays from preferences or fixed fallbacks. The IMGUI
 * draw methods scale a reference-size container into the safe area, dispatch on the sub-state, and
 * let the setup views edit rosters and refresh a seeded preview after each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BraleMex.TacticalBattle;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Builds a new battle from the current rosters with a fixed seed of 1, the same seed that
        /// UpdateTacticalPreview passes to SimulateAll. It then clears every presentation field and
        /// makes sure the coroutine that animates rounds is running.
        /// </summary>
        public void StartTacticalBattle()
        {
            // The rosters are created on first use, so starting a battle before the setup screen
            // was ever drawn still has something to fight with.
            if (tacticalAttackerRoster == null || tacticalDefenderRoster == null)
            {
                InitializeTacticalBattleForUi();
            }

            tacticalBattleState = TacticalBattleEngine.InitializeBattle(tacticalAttackerRoster, tacticalDefenderRoster, seed: 1);
            tacticalSubState = TacticalBattleSubState.Battle;
            tacticalAutoPlay = false;
            
            // This clears any snapshot and sets the phase back to None, so the first tick after
            // starting counts down the auto-play delay instead of animating a stale round.
            ResetVisualAnimationState(resetAutoPlay: true);

            EnsureTacticalPresentationCoroutine();
        }

        /// <summary>
        /// Puts the presentation back to idle with no snapshot and no executed round.
        /// tacticalPresentationGeneration goes up on every reset and on every step, so two
        /// presentation runs never share a value.
        /// </summary>
        public void ResetVisualAnimationState(bool resetAutoPlay = true, bool resumeBotPresentation = false)
        {
            // Only a resume call clears the pause flags, both the component's own flag and the map
            // engagement's when one exists. A plain reset leaves a paused bot presentation paused.
            if (resumeBotPresentation)
            {
                tacticalBotPresentationPaused = false;
                if (tacticalMapEngagement != null) tacticalMapEngagement.isPaused = false;
            }
            tacticalPresentationGeneration++;
            tacticalVisualPhase = TacticalClashVisualPhase.None;
            tacticalCurrentSnapshot = null;
            tacticalVisualStartTime = 0;
            tacticalVisualElapsedTime = 0;
            tacticalShowDetailsModal = false;
            // -1 means no round has run yet; real values come from log.RoundNumber in
            // ExecuteClashStep.
            tacticalLastExecutedRound = -1;
            // Passing false keeps auto-play running, so visuals can be reset in the middle of a
            // battle without stopping automatic stepping.
            if (resetAutoPlay)
            {
                tacticalAutoPlay = false;
            }
            // Clearing the trigger and the idle wait makes the next automatic step wait the full
            // delay again rather than firing at once.
            tacticalAutoStepTriggered = false;
            tacticalInitialWaitElapsed = 0;
        }

        /// <summary>
        /// Returns the first slot whose unit is the same object as target or has the same Id, so a
        /// separate copy with a matching Id still resolves. Returns -1 when either argument is null
        /// or nothing matches. Example: for units [A(Id 3), B(Id 7)] and a different object with Id
        /// 7, the loop returns 1.
        /// </summary>
        public static int GetUnitRosterIndex(IReadOnlyList<TacticalUnitInstance> units, TacticalUnitInstance target)
        {
            if (units == null || target == null) return -1;
            for (int i = 0; i < units.Count; i++)
            {
                if (ReferenceEquals(units[i], target) || units[i].Id == target.Id) return i;
            }
            return -1;
        }

        /// <summary>
        /// Plays exactly one battle round and starts its animation, and returns true only when a
        /// round was logged and a snapshot built. It refuses to run when there is no battle, when
        /// the battle is already decided, or while an animation is mid-flight. A new step can
        /// therefore only start from idle or after the previous round has reached HoldingResult.
        /// </summary>
        public bool ExecuteClashStep()
        {
            if (tacticalBattleState == null || tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing)
            {
                return false;
            }

            if (tacticalVisualPhase != TacticalClashVisualPhase.None && tacticalVisualPhase != TacticalClashVisualPhase.HoldingResult)
            {
                return false;
            }

            // The front pair is read before the round runs, so the snapshot's roster indices point
            // at the units that actually fought this round.
            TacticalUnitInstance attackerUnit = tacticalBattleState.Attacker.FrontUnit;
            TacticalUnitInstance defenderUnit = tacticalBattleState.Defender.FrontUnit;
            if (attackerUnit == null || defenderUnit == null)
            {
                return false;
            }

            int attackerIdx = GetUnitRosterIndex(tacticalBattleState.Attacker.Units, attackerUnit);
            int defenderIdx = GetUnitRosterIndex(tacticalBattleState.Defender.Units, defenderUnit);

            // HP for the whole roster is taken before and after the round, so the snapshot can
            // show every unit's change, not just the front pair's values from the log.
            int[] attackerHpBefore = tacticalBattleState.Attacker.Units.Select(u => u.CurrentHp).ToArray();
            int[] defenderHpBefore = tacticalBattleState.Defender.Units.Select(u => u.CurrentHp).ToArray();

            TacticalRoundLog log;
            TacticalBattleEngine.StepRound(tacticalBattleState, out log);

            if (log != null)
            {
                // When the battle belongs to a map engagement, progress is synced and saved after
                // every logged round, so the saved state keeps pace with the battle round by
                // round.
                if (tacticalMapEngagement != null)
                {
                    SyncTacticalEngagementProgress();
                    Save();
                }
            }

            if (log == null)
            {
                return false;
            }

            int[] attackerHpAfter = tacticalBattleState.Attacker.Units.Select(u => u.CurrentHp).ToArray();
            int[] defenderHpAfter = tacticalBattleState.Defender.Units.Select(u => u.CurrentHp).ToArray();
            // Worked out from the state after the round, so the round that decides the battle
            // carries IsFinalRound and the final outcome.
            bool isFinal = tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing;

            tacticalCurrentSnapshot = new TacticalClashVisualSnapshot
            {
                RoundNumber = log.RoundNumber,
                AttackerType = log.AttackerType,
                DefenderType = log.DefenderType,
                AttackerRosterIndex = attackerIdx,
                DefenderRosterIndex = defenderIdx,
                AttackerHpBefore = log.AttackerHpBefore,
                AttackerHpAfter = log.AttackerHpAfter,
                DefenderHpBefore = log.DefenderHpBefore,
                DefenderHpAfter = log.DefenderHpAfter,
                AttackerRosterHpBefore = attackerHpBefore,
                AttackerRosterHpAfter = attackerHpAfter,
                DefenderRosterHpBefore = defenderHpBefore,
                DefenderRosterHpAfter = defenderHpAfter,
                AttackerDamageDealt = log.AttackerDamageDealt,
                DefenderDamageDealt = log.DefenderDamageDealt,
                AttackerHasAdvantage = log.AttackerHasAdvantage,
                DefenderHasAdvantage = log.DefenderHasAdvantage,
                AttackerRoll = log.AttackerRoll,
                AttackerLuckAdjustment = log.AttackerLuckAdjustment,
                DefenderRoll = log.DefenderRoll,
                DefenderLuckAdjustment = log.DefenderLuckAdjustment,
                Explanation = log.Explanation,
                IsFinalRound = isFinal,
                FinalOutcome = tacticalBattleState.Outcome
            };

            tacticalLastExecutedRound = log.RoundNumber;
            // Restarting the clock here with phase Windup starts the phase timeline in
            // TickTacticalBattlePresentation at 0 for this round.
            tacticalPresentationGeneration++;
            tacticalVisualElapsedTime = 0;
            tacticalVisualStartTime = Time.realtimeSinceStartup;
            tacticalVisualPhase = TacticalClashVisualPhase.Windup;
            // Cleared so that during this round's hold, auto-play may trigger exactly one more
            // step.
            tacticalAutoStepTriggered = false;
            // float.MaxValue pushes the details modal scroll to the end of its content once the
            // GUI clamps the scroll position.
            tacticalModalScroll.y = float.MaxValue;

            EnsureTacticalPresentationCoroutine();

            return true;
        }

        /// <summary>
        /// Advances the clash animation by deltaTime and drives auto-play. With no snapshot (phase
        /// None), it only counts the auto-play delay and then fires a step, or moves to Result if
        /// the battle is already over. With a snapshot, it maps the elapsed time onto fixed phase
        /// boundaries, and once the result is held it decides whether to step again or end.
        /// </summary>
        public void TickTacticalBattlePresentation(float deltaTime)
        {
            if (!CanAdvanceTacticalPresentation)
            {
                return;
            }
            // Caps a single frame at 0.25 s, so one long hitch cannot skip whole phases. For
            // example, a 2 s frame only advances the timeline by 0.25 s.
            deltaTime = Mathf.Min(deltaTime, 0.25f);

            if (tacticalVisualPhase == TacticalClashVisualPhase.None || tacticalCurrentSnapshot == null)
            {
                if (tacticalAutoPlay)
                {
                    if (tacticalBattleState != null && tacticalBattleState.Outcome == TacticalBattleOutcome.Ongoing)
                    {
                        tacticalInitialWaitElapsed += deltaTime;
                        // The delay comes from preferences and depends on reduced motion; 1.2 s is
                        // used when there are no preferences.
                        float delay = preferences != null ? preferences.TacticalMoveDelay(preferences.reducedMotion) : 1.2f;
                        if (tacticalInitialWaitElapsed >= delay)
                        {
                            tacticalInitialWaitElapsed = 0f;
                            ExecuteClashStep();
                        }
                    }
                    else if (tacticalBattleState != null && tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing)
                    {
                        // The battle ended while idle, so auto-play stops and the screen goes
                        // straight to Result with a fresh result timer.
                        tacticalAutoPlay = false;
                        tacticalSubState = TacticalBattleSubState.Result;
                        tacticalResultTimer = 0f;
                    }
                }
                return;
            }

            tacticalVisualElapsedTime += deltaTime;
            float elapsed = tacticalVisualElapsedTime;

            // Phase timeline in seconds: Windup up to 0.15, Strike up to 0.40, Impact up to 0.55,
            // Resolve up to 1.15, then HoldingResult with no upper limit. For example, elapsed 0.5
            // falls in Impact and elapsed 1.3 in HoldingResult.
            if (elapsed < 0.15f)
            {
                tacticalVisualPhase = TacticalClashVisualPhase.Windup;
            }
            else if (elapsed < 0.40f)
            {
                tacticalVisualPhase = TacticalClashVisualPhase.Strike;
            }
            else if (elapsed < 0.55f)
            {
                tacticalVisualPhase = TacticalClashVisualPhase.Impact;
            }
            else if (elapsed < 1.15f)
            {
                tacticalVisualPhase = TacticalClashVisualPhase.Resolve;
            }
            else
            {
                tacticalVisualPhase = TacticalClashVisualPhase.HoldingResult;

                // The tick keeps running every frame during the hold; the trigger flag limits it
                // to one automatic step per hold, and ExecuteClashStep clears the flag again for
                // the next round.
                if (tacticalAutoPlay && !tacticalAutoStepTriggered)
                {
                    if (tacticalBattleState != null && tacticalBattleState.Outcome == TacticalBattleOutcome.Ongoing)
                    {
                        float movePause = preferences != null ? preferences.TacticalMoveDelay(preferences.reducedMotion) : 1.2f;
                        // The next round starts once the hold has lasted the move delay. With the
                        // 1.2 s fallback, that is at elapsed 2.35 s.
                        if (elapsed >= 1.15f + movePause)
                        {
                            tacticalAutoStepTriggered = true;
                            ExecuteClashStep();
                        }
                    }
                    else
                    {
                        // The battle is over. Only a bot attacker's hold times out into the Result
                        // sub-state, after 1.15 s plus the result delay (1.8 s fallback, so 2.95
                        // s). For any other attacker, auto-play is simply switched off and the
                        // final round stays on screen.
                        if (tacticalMapEngagement != null && (model != null && model.IsBot(tacticalMapEngagement.attackerPlayer)))
                        {
                            float resultPause = preferences != null ? preferences.TacticalResultDelay(preferences.reducedMotion) : 1.8f;
                            if (elapsed >= 1.15f + resultPause)
                            {
                                tacticalAutoPlay = false;
                                tacticalSubState = TacticalBattleSubState.Result;
                                tacticalResultTimer = 0f;
                            }
                        }
                        else
                        {
                            tacticalAutoPlay = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the presentation loop at most once, because the stored handle blocks later
        /// starts. StartCoroutine needs an active and enabled behaviour; when it is not, nothing
        /// starts and a later call tries again.
        /// </summary>
        public void EnsureTacticalPresentationCoroutine()
        {
            if (tacticalPresentationCoroutine == null && isActiveAndEnabled)
            {
                tacticalPresentationCoroutine = StartCoroutine(TacticalPresentationCoroutineLoop());
            }
        }

        /// <summary>
        /// Yields before each tick, so the first tick happens on the frame after the start.
        /// Unscaled delta time keeps the animation moving even when Time.timeScale is zero. The
        /// loop only does work on the tactical battle screen, and only in the Battle or Result
        /// sub-state; Setup gets no ticks.
        /// </summary>
        private IEnumerator TacticalPresentationCoroutineLoop()
        {
            while (true)
            {
                yield return null;

                if (screenState == ScreenState.TacticalBattle)
                {
                    if (tacticalSubState == TacticalBattleSubState.Battle)
                    {
                        TickTacticalBattlePresentation(Time.unscaledDeltaTime);
                    }
                    else if (tacticalSubState == TacticalBattleSubState.Result)
                    {
                        TickTacticalResultAutoAdvance(Time.unscaledDeltaTime);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a finished battle back to the map automatically, but only when the engagement's
        /// attacker is a bot. Time builds up in tacticalResultTimer, and once it reaches the result
        /// delay (1.8 s fallback) the timer is zeroed and the engagement is confirmed. For a human
        /// attacker the method does nothing and waits for input elsewhere.
        /// </summary>
        public void TickTacticalResultAutoAdvance(float deltaTime)
        {
            if (!CanAdvanceTacticalPresentation)
            {
                return;
            }

            // Leaving the screen or the Result sub-state zeroes the timer, so the next result
            // starts counting from 0.
            if (screenState != ScreenState.TacticalBattle || tacticalSubState != TacticalBattleSubState.Result)
            {
                tacticalResultTimer = 0f;
                return;
            }
            deltaTime = Mathf.Min(deltaTime, 0.25f);

            if (tacticalMapEngagement != null && model != null && model.IsBot(tacticalMapEngagement.attackerPlayer))
            {
                tacticalResultTimer += deltaTime;
                float resultPause = preferences != null ? preferences.TacticalResultDelay(preferences.reducedMotion) : 1.8f;
                if (tacticalResultTimer >= resultPause)
                {
                    tacticalResultTimer = 0f;
                    ConfirmTacticalMapEngagementAndReturnToMap();
                }
            }
        }

        /// <summary>
        /// Simulates a whole battle on the setup rosters, capped at 100 rounds with seed 1, and
        /// keeps the final state for the preview labels. A non-null Validate result counts as an
        /// error, and the attacker's message wins when both rosters fail. Any exception from
        /// validation or simulation becomes the error message instead of reaching the GUI code that
        /// called this method.
        /// </summary>
        private void UpdateTacticalPreview()
        {
            try
            {
                string attackerError = tacticalAttackerRoster?.Validate();
                string defenderError = tacticalDefenderRoster?.Validate();

                if (attackerError == null && defenderError == null)
                {
                    tacticalPreviewState = TacticalBattleEngine.SimulateAll(
                        tacticalAttackerRoster,
                        tacticalDefenderRoster,
                        maxRounds: 100,
                        seed: 1
                    );
                    tacticalErrorMessage = null;
                }
                else
                {
                    tacticalPreviewState = null;
                    tacticalErrorMessage = attackerError ?? defenderError;
                }
            }
            catch (Exception ex)
            {
                tacticalPreviewState = null;
                tacticalErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Draws the whole tactical screen for the current sub-state. It does nothing outside a GUI
        /// event, because Event.current is null there.
        /// </summary>
        public void DrawTacticalBattleScreen(float w, float h)
        {
            if (tacticalAttackerRoster == null || tacticalDefenderRoster == null)
            {
                InitializeTacticalBattleForUi();
            }

            if (Event.current == null)
            {
                return;
            }

            // Test overrides win. Otherwise the real screen size is used, and the passed w and h
            // serve only when Screen reports zero.
            float viewW = s_TacticalViewportOverrideForTest.HasValue ? s_TacticalViewportOverrideForTest.Value.x : (Screen.width > 0 ? Screen.width : w);
            float viewH = s_TacticalViewportOverrideForTest.HasValue ? s_TacticalViewportOverrideForTest.Value.y : (Screen.height > 0 ? Screen.height : h);
            Rect safe = s_TacticalSafeAreaOverrideForTest ?? Screen.safeArea;

            // A safe area smaller than one pixel on either side is treated as missing and replaced
            // by the whole viewport.
            if (safe.width < 1f || safe.height < 1f)
            {
                safe = new Rect(0, 0, viewW, viewH); 
            }

            // Scale that fits the desktop reference size into the safe area along the tighter
            // axis. For example, a safe area half the reference width and full reference height
            // gives 0.5. Values below 0.001 fall back to 1.
            float pixelScale = Mathf.Min(safe.width / TacticalBattleLayout.DesktopReferenceWidth, safe.height / TacticalBattleLayout.DesktopReferenceHeight);
            if (pixelScale < 0.001f) pixelScale = 1f;

            bool isMobile = IsMobilePlatform;
            TacticalBattleLayout.Metrics metrics = TacticalBattleLayout.CalculateMetrics(viewW, viewH, safe, pixelScale, isMobile, s_ForceAndroidLayoutForTest);

            // The GUI matrix and color are saved here and restored in the finally block, so the
            // scaled matrix never leaks into other screens, even when drawing throws.
            Matrix4x4 prevMatrix = GUI.matrix;
            Color prevColor = GUI.color;

            try
            {
                // From here on, all rects are in container units: the matrix moves them by
                // PhysicalOffset and scales them uniformly by metrics.Scale.
                GUI.matrix = Matrix4x4.TRS(new Vector3(metrics.PhysicalOffset.x, metrics.PhysicalOffset.y, 0), Quaternion.identity, new Vector3(metrics.Scale, metrics.Scale, 1f));

                Texture2D bg = TacticalBattle35Visuals.TexBattlefield;
                if (bg != null)
                {
                    GUI.DrawTexture(new Rect(0, 0, metrics.ContainerWidth, metrics.ContainerHeight), bg, ScaleMode.ScaleAndCrop);
                }
                else
                {
                    TacticalBattle35Visuals.DrawSolidRect(new Rect(0, 0, metrics.ContainerWidth, metrics.ContainerHeight), new Color(0.06f, 0.08f, 0.11f, 1f));
                }

                // A sub-state outside these three draws only the background.
                switch (tacticalSubState)
                {
                    case TacticalBattleSubState.Setup:
                        DrawTacticalSetupScreen(metrics);
                        break;
                    case TacticalBattleSubState.Battle:
                        DrawTacticalBattlefield(metrics);
                        break;
                    case TacticalBattleSubState.Result:
                        DrawTacticalResultScreen(metrics);
                        break;
                }
            }
            finally
            {
                GUI.matrix = prevMatrix;
                GUI.color = prevColor;
            }
        }

        /// <summary>
        /// Draws the setup header: accent strip, icon, title, subtitle and back button, then hands
        /// off to the mobile or desktop layout. The title and subtitle widths stop 180 units short
        /// of the header's right edge, leaving room for the back button there.
        /// </summary>
        private void DrawTacticalSetupScreen(TacticalBattleLayout.Metrics m)
        {
            Rect headerRect = TacticalBattleLayout.GetSetupHeaderRect(m);
            TacticalBattle35Visuals.DrawPanel(headerRect, selected: false);
            TacticalBattle35Visuals.DrawSolidRect(new Rect(headerRect.x, headerRect.y, headerRect.width, 3f), AtlasAccent);

            float iconSize = m.IsMobile ? 28f : 36f;
            AtlasIcon(new Rect(headerRect.x + 12f, headerRect.y + (headerRect.height - iconSize) / 2f, iconSize, iconSize), "swords", AtlasAccent);

            GUIStyle titleStyle = AtlasText(m.IsMobile ? 18 : 24, true, TextAnchor.MiddleLeft);
            titleStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
            titleStyle.clipping = TextClipping.Overflow;
            float textX = headerRect.x + iconSize + 16f;
            AtlasGraphics.Label(new Rect(textX, headerRect.y + 4f, headerRect.xMax - textX - 180f, 24f), "Birliklerini Sırala", titleStyle);

            GUIStyle subTitleStyle = AtlasText(m.IsMobile ? 12 : 15, false, TextAnchor.MiddleLeft);
            subTitleStyle.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
            subTitleStyle.clipping = TextClipping.Overflow;
            AtlasGraphics.Label(new Rect(textX, headerRect.y + 28f, headerRect.xMax - textX - 180f, 20f), "Öndeki birlik ilk savaşır. Tür ve sıra sonucu değiştirir.", subTitleStyle);

            if (TacticalBattle35Visuals.DrawSecondaryButton(TacticalBattleLayout.GetSetupBackButtonRect(headerRect, m.IsMobile), "Ana Menü", true, m.IsMobile ? 14 : 16))
            {
                ExitTacticalBattleToMenu();
            }

            if (m.IsMobile)
            {
                DrawMobileSetupContent(headerRect, m);
            }
            else
            {
                DrawPCSetupContent(headerRect, m);
            }
        }

        /// <summary>
        /// Desktop setup layout. The presets row takes 58% of the bar's width, and the superiority
        /// guide fills the rest after an 8-unit gap. The bottom bar shows either the preview
        /// summary or the first roster error, plus the preview and start buttons. The two roster
        /// columns are laid out between the presets bar and the bottom bar.
        /// </summary>
        private void DrawPCSetupContent(Rect headerRect, TacticalBattleLayout.Metrics m)
        {
            Rect presetsRect = TacticalBattleLayout.GetPresetsBarRect(headerRect, m);
            float presetsWidth = presetsRect.width * 0.58f;
            Rect presetRowBg = new Rect(presetsRect.x, presetsRect.y, presetsWidth, presetsRect.height);
            TacticalBattle35Visuals.DrawPanel(presetRowBg, selected: false);
            DrawPresetsButtonsRow(presetRowBg, isMobile: false);
            TacticalBattle35Visuals.DrawSuperiorityGuideBar(new Rect(presetRowBg.xMax + 8f, presetsRect.y, presetsRect.width - presetsWidth - 8f, presetsRect.height), isMobile: false);

            Rect bottomBarRect = TacticalBattleLayout.GetSetupBottomBarRect(m);
            TacticalBattle35Visuals.DrawPanel(bottomBarRect, selected: false);
            
            // Validation runs again on every GUI event, so the buttons' enabled state always
            // follows the rosters as they are now.
            string attackerError = tacticalAttackerRoster?.Validate();
            string defenderError = tacticalDefenderRoster?.Validate();
            bool isRosterValid = attackerError == null && defenderError == null;

            float labelX = bottomBarRect.x + 16f;
            float labelWidth = bottomBarRect.width - 360f;
            if (isRosterValid)
            {
                GUIStyle outcomeLabel = AtlasText(16, true, TextAnchor.MiddleLeft);
                outcomeLabel.normal.textColor = AtlasAccent;
                AtlasGraphics.Label(new Rect(labelX, bottomBarRect.y + 12f, labelWidth, 22f), "Beklenen Sonuç Önizlemesi (Girdiyi tüketmeden deterministik hesap):", outcomeLabel);

                // This placeholder stays until something calls UpdateTacticalPreview, such as the
                // preview button or a roster edit.
                string previewText = "Hesaplanıyor...";
                if (tacticalPreviewState != null)
                {
                    // Any outcome other than either side's victory falls through to the third
                    // label.
                    string oCap = tacticalPreviewState.Outcome == TacticalBattleOutcome.AttackerVictory ? "Saldıran Zaferi" :
                                  tacticalPreviewState.Outcome == TacticalBattleOutcome.DefenderVictory ? "Savunan Zaferi" : "Beraberlik";
                    int aLeft = tacticalPreviewState.Attacker.LivingCount;
                    int dLeft = tacticalPreviewState.Defender.LivingCount;
                    // The remaining-unit denominators are fixed at 6 in the text, as are the
                    // mobile tab counts.
                    previewText = $"{oCap}  ·  Tur: {tacticalPreviewState.RoundCount}  ·  Saldıran Kalan: {aLeft}/6  ·  Savunan Kalan: {dLeft}/6";
                }

                GUIStyle metricsStyle = AtlasText(15, false, TextAnchor.MiddleLeft);
                metricsStyle.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
                AtlasGraphics.Label(new Rect(labelX, bottomBarRect.y + 36f, labelWidth, 22f), previewText, metricsStyle);
            }
            else
            {
                GUIStyle errorStyle = AtlasText(15, true, TextAnchor.MiddleLeft);
                errorStyle.normal.textColor = TacticalBattle35Visuals.ColorDamageRed;
                AtlasGraphics.Label(new Rect(labelX, bottomBarRect.y + 24f, labelWidth, 26f), $"⚠\uFE0F {(attackerError ?? defenderError)}", errorStyle);
            }

            float btnH = 50f;
            // The buttons are centred vertically in the bar and right-aligned. The preview button
            // spans xMax-340 to xMax-210, there is a 10-unit gap, and the start button spans
            // xMax-200 to xMax-10.
            float btnY = bottomBarRect.y + (bottomBarRect.height - btnH) / 2f;

            if (TacticalBattle35Visuals.DrawSecondaryButton(new Rect(bottomBarRect.xMax - 340f, btnY, 130f, btnH), "Önizle", isRosterValid, 16))
            {
                UpdateTacticalPreview();
            }
            if (TacticalBattle35Visuals.DrawPrimaryButton(new Rect(bottomBarRect.xMax - 200f, btnY, 190f, btnH), "Çarpışmaya Geç ⚔", isRosterValid, 18))
            {
                StartTacticalBattle();
            }

            Rect leftRect = TacticalBattleLayout.GetPCLeftColumnRect(m, presetsRect, bottomBarRect);
            Rect rightRect = TacticalBattleLayout.GetPCRightColumnRect(m, presetsRect, bottomBarRect);

            DrawPCRosterColumn(leftRect, isAttacker: true, tacticalAttackerRoster, ref tacticalAttackerScroll, m);
            DrawPCRosterColumn(rightRect, isAttacker: false, tacticalDefenderRoster, ref tacticalDefenderScroll, m);
        }

        /// <summary>
        /// Mobile setup splits setup into three tabs chosen by tacticalMobileTab: 0 for the
        /// attacker roster, 1 for the defender roster and 2 for the preview. Each tab draws its own
        /// content area and its own bottom-bar actions.
        /// </summary>
        private void DrawMobileSetupContent(Rect headerRect, TacticalBattleLayout.Metrics m)
        {
            Rect tabsBarRect = TacticalBattleLayout.GetTabsBarRect(headerRect, m);
            TacticalBattle35Visuals.DrawPanel(tabsBarRect, selected: false);

            int attackerCount = tacticalAttackerRoster != null ? tacticalAttackerRoster.UnitCount : 0;
            int defenderCount = tacticalDefenderRoster != null ? tacticalDefenderRoster.UnitCount : 0;
            string[] tabLabels = new string[]
            {
                $"⚔ Saldıran ({attackerCount}/6)",
                $"🛡 Savunan ({defenderCount}/6)",
                "👁 Sonuç Önizleme"
            };

            for (int i = 0; i < 3; i++)
            {
                Rect tabRect = TacticalBattleLayout.GetTabButtonRect(tabsBarRect, i);
                bool isSelected = tacticalMobileTab == i;
                Color accentColor = i == 0 ? TacticalBattle35Visuals.ColorAttacker : (i == 1 ? TacticalBattle35Visuals.ColorDefender : AtlasAccent);

                TacticalBattle35Visuals.DrawPanel(tabRect, selected: isSelected, raised: isSelected);
                if (isSelected)
                {
                    TacticalBattle35Visuals.DrawSolidRect(new Rect(tabRect.x, tabRect.yMax - 3f, tabRect.width, 3f), accentColor);
                }

                GUIStyle lbl = new GUIStyle(GUI.skin.label);
                lbl.font = AtlasGraphics.HeadingFont;
                lbl.fontSize = 13;
                lbl.fontStyle = isSelected ? FontStyle.Bold : FontStyle.Normal;
                lbl.alignment = TextAnchor.MiddleCenter;
                lbl.normal.textColor = isSelected ? TacticalBattle35Visuals.ColorTextPrimary : TacticalBattle35Visuals.ColorTextSecondary;

                // An invisible button over the whole tab takes the click, and the label is drawn
                // afterwards on top of it.
                if (GUI.Button(tabRect, GUIContent.none, GUIStyle.none))
                {
                    tacticalMobileTab = i;
                }
                AtlasGraphics.Label(tabRect, tabLabels[i], lbl);
            }

            Rect bottomBarRect = TacticalBattleLayout.GetSetupBottomBarRect(m);
            TacticalBattle35Visuals.DrawPanel(bottomBarRect, selected: false);

            Rect contentRect = TacticalBattleLayout.GetMobileSetupContentRect(m, tabsBarRect, bottomBarRect);

            // A tab index outside 0 to 2 draws the tab bar and the empty bottom bar but no
            // content.
            switch (tacticalMobileTab)
            {
                case 0:
                    DrawMobileRosterScrollView(contentRect, isAttacker: true, tacticalAttackerRoster, ref tacticalAttackerScroll, m);
                    DrawMobileSetupBottomActions(bottomBarRect, 1, "Savunana Geç ➔", -1, null);
                    break;
                case 1:
                    DrawMobileRosterScrollView(contentRect, isAttacker: false, tacticalDefenderRoster, ref tacticalDefenderScroll, m);
                    DrawMobileSetupBottomActions(bottomBarRect, 2, "Önizlemeye Geç ➔", 0, "⬅ Saldırana Dön");
                    break;
                case 2:
                    DrawMobilePreviewScrollView(contentRect, m);
                    DrawMobilePreviewBottomActions(bottomBarRect);
                    break;
            }
        }

        /// <summary>
        /// Draws one roster as a single scroll view. In order it shows the presets row, the guide
        /// bar, the section title and budget line, a row of three add buttons, and one card per
        /// unit. The content height comes from the layout helper plus 40 units, and the content is
        /// 16 units narrower than the viewport.
        /// </summary>
        private void DrawMobileRosterScrollView(Rect viewportRect, bool isAttacker, TacticalRoster roster, ref Vector2 scrollPos, TacticalBattleLayout.Metrics m)
        {
            TacticalBattle35Visuals.DrawPanel(viewportRect, selected: false);
            Color tintColor = isAttacker ? TacticalBattle35Visuals.ColorAttacker : TacticalBattle35Visuals.ColorDefender;
            TacticalBattle35Visuals.DrawSolidRect(new Rect(viewportRect.x, viewportRect.y, viewportRect.width, 2f), tintColor);

            float totalContentHeight = TacticalBattleLayout.GetMobileRosterContentTotalHeight(roster.UnitCount) + 40f;
            float viewWidth = viewportRect.width - 16f;
            Rect scrollContentRect = new Rect(0, 0, viewWidth, totalContentHeight);

            scrollPos = GUI.BeginScrollView(viewportRect, scrollPos, scrollContentRect);

            Rect presetRowBg = new Rect(0f, 0f, viewWidth, 46f);
            TacticalBattle35Visuals.DrawPanel(presetRowBg, false, false);
            DrawPresetsButtonsRow(presetRowBg, isMobile: true);

            Rect guideBarRect = new Rect(0f, presetRowBg.yMax + 4f, viewWidth, 34f);
            TacticalBattle35Visuals.DrawSuperiorityGuideBar(guideBarRect, isMobile: true);

            float yPos = guideBarRect.yMax + 4f;

            GUIStyle sectionLabel = AtlasText(16, true, TextAnchor.MiddleLeft);
            sectionLabel.normal.textColor = tintColor;
            sectionLabel.clipping = TextClipping.Overflow;
            AtlasGraphics.Label(new Rect(4f, yPos, viewWidth - 8f, 22f), isAttacker ? "⚔ SALDIRAN KADRO" : "🛡 SAVUNAN KADRO", sectionLabel);

            // Budget line: for example, a TotalCost of 12 shows 12/18 with 6 remaining.
            string costInfo = $"Birlikler: {roster.UnitCount}/6   |   Bütçe: {roster.TotalCost}/18 (Kalan: {18 - roster.TotalCost})";
            GUIStyle budgetInfo = AtlasText(13, false, TextAnchor.MiddleLeft);
            budgetInfo.normal.textColor = TacticalBattle35Visuals.ColorTextSecondary;
            budgetInfo.clipping = TextClipping.Overflow;
            AtlasGraphics.Label(new Rect(4f, yPos + 20f, viewWidth - 8f, 18f), costInfo, budgetInfo);

            float addBtnRowY = yPos + 42f;
            // Read once before the row is drawn, so all three add buttons share one enabled state
            // even if a click in this frame fills the roster.
            bool canAdd = roster.CanAddUnit();
            float subBtnGap = 6f;
            float subBtnW = (viewWidth - subBtnGap * 2f) / 3f;
            TacticalUnitType[] types = { TacticalUnitType.Taarruz, TacticalUnitType.Muhafiz, TacticalUnitType.Topcu };
            for (int t = 0; t < 3; t++)
            {
                Rect btnRect = new Rect(t * (subBtnW + subBtnGap), addBtnRowY, subBtnW, 48f);
                TacticalUnitDefinition def = TacticalBattleEngine.GetDefinition(types[t]);
                string btnLabel = $"+ {def.Name}\nSal:{def.Attack} Sav:{def.Defense} Can:{def.MaxHp}";
                
                if (TacticalBattle35Visuals.DrawSecondaryButton(btnRect, btnLabel, canAdd, 11))
                {
                    // Every change to a roster is followed by a new preview, so the preview and
                    // error text never describe an older roster.
                    roster.AddUnit(types[t]);
                    UpdateTacticalPreview();
                }
            }

            // Cards are 68 units tall with a 4-unit gap, so card i starts at listStartY + i * 72.
            // For example, the third card (i = 2) starts 144 units below the first.
            float listStartY = addBtnRowY + 54f;
            float cardHeight = 68f;
            for (int i = 0; i < roster.Units.Count; i++)
            {
                TacticalUnitInstance unit = roster.Units[i];
                TacticalUnitDefinition def = unit.Definition;
                Rect cardRect = new Rect(0f, listStartY + i * (cardHeight + 4f), viewWidth, cardHeight);
                // Slot 0 is the front unit, which fights first, and it gets the highlighted panel
                // and badge.
                bool isFront = i == 0;

                TacticalBattle35Visuals.DrawPanel(cardRect, selected: isFront, raised: isFront);

                float portraitSize = 48f;
                Rect iconRect = new Rect(cardRect.x + 4f, cardRect.y + (cardHeight - portraitSize) / 2f, portraitSize, portraitSize);
                TacticalBattle35Visuals.DrawUnitPortrait(iconRect, unit.Type, isFallen: false, isFacingRight: isAttacker);

                float infoX = cardRect.x + portraitSize + 8f;
                Rect frontBadgeRect = new Rect(infoX, cardRect.y + 8f, 80f, 22f);
                TacticalBattle35Visuals.DrawSolidRect(frontBadgeRect, isFront ? tintColor : new Color(0.2f, 0.25f, 0.3f, 0.8f));
                GUIStyle badgeStyle = AtlasText(11, true, TextAnchor.MiddleCenter);
                badgeStyle.normal.textColor = isFront ? Color.black : TacticalBattle35Visuals.ColorTextPrimary;
                AtlasGraphics.Label(frontBadgeRect, isFront ? "İLK SAVAŞACAK" : "SIRADAKİ", badgeStyle);

                GUIStyle nameLabel = AtlasText(15, true, TextAnchor.MiddleLeft);
                nameLabel.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
                nameLabel.clipping = TextClipping.Overflow;
                AtlasGraphics.Label(new Rect(infoX + 86f, cardRect.y + 6f, 110f, 24f), $"{i + 1}. {def.Name}", nameLabel);

                string statsStr = $"Sal: {def.Attack}  Sav: {def.Defense}  Can: {def.MaxHp}  (3 Mal.)";
                GUIStyle statsLabel = AtlasText(12, false, TextAnchor.MiddleLeft);
                statsLabel.normal.textColor = isFront ? TacticalBattle35Visuals.ColorGold : TacticalBattle35Visuals.ColorTextSecondary;
                statsLabel.clipping = TextClipping.Overflow;
                AtlasGraphics.Label(new Rect(infoX, cardRect.y + 36f, cardRect.width - infoX - 144f, 22f), statsStr, statsLabel);

                Rect upRect = TacticalBattleLayout.GetUnitCardMoveUpRect(cardRect);
                Rect downRect = TacticalBattleLayout.GetUnitCardMoveDownRect(cardRect);
                Rect delRect = TacticalBattleLayout.GetUnitCardDeleteRect(cardRect);

                // After a move or a removal, the loop stops because slot indices have shifted;
                // carrying on would draw with stale positions and could run past the new end of
                // the list. The next GUI event redraws the list in full.
                if (TacticalBattle35Visuals.DrawSecondaryButton(upRect, "▲", i > 0, 16)) { roster.MoveUnit(i, i - 1); UpdateTacticalPreview(); break; }
                if (TacticalBattle35Visuals.DrawSecondaryButton(downRect, "▼", i < roster.UnitCount - 1, 16)) { roster.MoveUnit(i, i + 1); UpdateTacticalPreview(); break; }
                if (TacticalBattle35Visuals.DrawSecondaryButton(delRect, "✕", true, 16)) { roster.RemoveUnitAt(i); UpdateTacticalPreview(); break; }
            }

            // A break only leaves the card loop, so this call always pairs with the
            // BeginScrollView above.
            GUI.EndScrollView();
        }
    }
}
