/*
 * Draws the pause menu, the gameplay bottom strip and the dialogs around a version check that
 * gates entry into play, and runs that check. StartUpdateCheckInternal bumps a sequence counter,
 * starts a check coroutine and passes its result to a callback that drops stale results. Manual
 * checks set the state in that callback, while automatic ones go through
 * HandleMandatoryUpdateResult. Actions passed to RequestGuardedEntry wait in
 * pendingGuardedEntryAction until a result reports up to date. Results that arrive during play
 * with nothing waiting are held until TryShowPendingAutoUpdate runs on the main menu. The modal
 * string picks which dialog is drawn, and some draw methods change it themselves.
 */
using BraleMex.Online;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Unity.Services.Multiplayer;
using Unity.Services.Authentication;
using Unity.Collections;
using Unity.Netcode;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Stacks five buttons on an 800-wide canvas. Each is 420 wide, so x = (800 - 420) / 2 =
        /// 190. The first gap is 66 and the later gaps are 62.
        /// </summary>
        private void DrawPauseMenu()
        {
            float w = 420f;
            float h = 54f;
            float x = (800f - w) / 2f;
            float y = 100f;

            if (V1Button(new Rect(x, y, w, h), "Maça dön", v1BtnCoral ?? button)) CloseModal();
            y += 66f;
            if (V1Button(new Rect(x, y, w, h), "Ayarlar", v1BtnDark ?? button))
            {
                PlayCue(GameCue.Select);
                // Records "pause" in previousModal before switching, so the screen that opens has
                // a record of where it was opened from.
                previousModal = "pause";
                OpenSettings();
            }
            y += 62f;
            if (V1Button(new Rect(x, y, w, h), "Nasıl oynanır", v1BtnDark ?? button))
            {
                PlayCue(GameCue.Select);
                previousModal = "pause";
                OpenHelp();
            }
            y += 62f;
            if (V1Button(new Rect(x, y, w, h), "Maç özeti", v1BtnDark ?? button))
            {
                PlayCue(GameCue.Select);
                previousModal = "pause";
                modal = "overview";
            }
            y += 62f;
            // Leaving an online match disconnects without saving, while an offline match is saved
            // first. Both paths then reset the flags and modals and refresh the save cache for the
            // main menu.
            if (V1Button(new Rect(x, y, w, h), isOnlineMatch ? "Çevrimiçi maçtan ayrıl" : "Ana menüye dön", v1BtnDark ?? button))
            {
                PlayCue(GameCue.Select);
                if (isOnlineMatch)
                {
                    OnlineManager.Instance?.Disconnect();
                    isOnlineMatch = false;
                }
                else
                {
                    Save();
                }
                showPlayOptions = false;
                screenState = ScreenState.MainMenu;
                modal = "";
                previousModal = "";
                RefreshSaveCache();
            }
            y += 62f;
            if (V1Button(new Rect(x, y, w, h), "Oyundan çık", v1BtnDark ?? button))
            {
                PlayCue(GameCue.Select);
                RequestExit();
            }
        }

        /// <summary>
        /// Draws the bottom bar: the cards button, the history button, the last-move text and the
        /// income button. Fresh GUIStyle copies keep the font and colour changes off the shared
        /// styles.
        /// </summary>
        private void DrawV1BottomStrip(float w, float h)
        {
            Rect strip = GameplayLayout.GetBottomStripRect(w, h);
            Fill(strip, GameplayLayout.PanelDark);
            DrawRectOutline(strip, GameplayLayout.BoardBorder, 1.2f);

            MatchState st = model.State;
            int perspective = ActivePerspectivePlayer;
            // Reads the hand only when the perspective is a valid player index. Otherwise an empty
            // list is used, so the label shows zero cards.
            List<int> hand = perspective >= 0 && perspective < st.playerCount ? model.Hand(perspective) : new List<int>();
            // For the player whose turn it is, the model decides. For anyone else, five or more
            // cards counts as must-trade. Example: perspective 2, current player 0, 5 cards gives
            // true. A negative perspective is always false.
            bool mustTrade = perspective >= 0 && (perspective == st.player ? model.MustTrade : hand.Count >= 5);

            // 1. Left button: Kartlar / Takas
            Rect cardsBtn = GameplayLayout.GetCardsButtonRect(h);
            string cardsLabel = mustTrade ? $"Kartlar ({hand.Count}) · Takas" : $"Kartlar ({hand.Count})";
            GUIStyle cardsStyle = new GUIStyle(mustTrade ? v1BtnCoral : v1BtnDark);
            cardsStyle.fontSize = mustTrade ? 14 : 16;
            if (V1Button(cardsBtn, cardsLabel, cardsStyle))
            {
                PlayCue(GameCue.Select);
                previousModal = "";
                OpenCards();
            }

            // 2. Right button: Geçmiş
            Rect histBtn = GameplayLayout.GetHistoryButtonRect(h);
            GUIStyle histStyle = new GUIStyle(v1BtnDark);
            histStyle.fontSize = 16;
            if (V1Button(histBtn, "Geçmiş", histStyle))
            {
                PlayCue(GameCue.Select);
                previousModal = "";
                OpenHistory();
            }

            // 3. Last move labels
            Rect lastHeader = GameplayLayout.GetLastMoveHeaderRect(h);
            Rect lastText = GameplayLayout.GetLastMoveTextRect(w, h);

            GUIStyle lastHeaderStyle = new GUIStyle(v1Small);
            lastHeaderStyle.fontSize = 11;
            lastHeaderStyle.font = V1Theme.SerifFont ?? v1Small.font;
            lastHeaderStyle.normal.textColor = GameplayLayout.TextMuted;
            AtlasGraphics.Label(lastHeader, "SON HAMLE", lastHeaderStyle);

            // Prefers the latest online action text, then the first history entry, and falls back
            // to a fixed start message when history is null or empty.
            string lastCue = !string.IsNullOrEmpty(lastOnlineActionText) ? lastOnlineActionText : (st.history != null && st.history.Count > 0 ? st.history[0] : "Oyun başladı.");
            GUIStyle lastTextStyle = new GUIStyle(v1Small);
            lastTextStyle.fontSize = 14;
            lastTextStyle.alignment = TextAnchor.MiddleLeft;
            lastTextStyle.clipping = TextClipping.Clip;
            lastTextStyle.normal.textColor = GameplayLayout.TextSecondary;
            AtlasGraphics.Label(lastText, lastCue, lastTextStyle);

            // 4. Income button
            Rect incomeBtn = GameplayLayout.GetIncomeButtonRect(w, h);
            GUIStyle incomeStyle = new GUIStyle(v1BtnDark);
            incomeStyle.fontSize = 15;
            if (V1Button(incomeBtn, "Kıtalar ve gelir", incomeStyle))
            {
                PlayCue(GameCue.Select);
                previousModal = "";
                OpenIncome();
            }
        }

        /// <summary>
        /// Draws four bands of thickness width inside r: top, bottom, left and right. Corners are
        /// painted twice. Example: r = (0, 0, 100, 50) with width 1.2 puts the bottom band at y =
        /// 48.8.
        /// </summary>
        private void DrawRectOutline(Rect r, Color c, float width)
        {
            Fill(new Rect(r.x, r.y, r.width, width), c);
            Fill(new Rect(r.x, r.yMax - width, r.width, width), c);
            Fill(new Rect(r.x, r.y, width, r.height), c);
            Fill(new Rect(r.xMax - width, r.y, width, r.height), c);
        }

        /// <summary>
        /// Only UpToDate clears the gate. Checking, CheckFailed and UpdateRequired all keep it
        /// closed.
        /// </summary>
        public bool IsMandatoryUpdateCleared() => mandatoryUpdateState == MandatoryUpdateState.UpToDate;

        /// <summary>
        /// Shows the startup dialog only when the gate is not cleared. It stays quiet in gameplay
        /// unless an entry action is waiting, and it never replaces the manual check dialog. It
        /// only opens the dialog and never closes it.
        /// </summary>
        public void EnsureMandatoryUpdateDialog()
        {
            if (screenState == ScreenState.Gameplay && pendingGuardedEntryAction == null) return;
            if (modal == "updateCheck") return;

            if (!IsMandatoryUpdateCleared())
            {
                modal = "startupUpdateDialog";
            }
        }

        public void EnsureMandatoryUpdateGate() => EnsureMandatoryUpdateDialog();

        /// <summary>
        /// Bumping the sequence first makes the callback of any check already running see a
        /// mismatch and return, even if that coroutine is not stopped. It also clears the running
        /// flag so a new request is not treated as joining this check.
        /// </summary>
        public void CancelActiveUpdateCheck()
        {
            currentUpdateQuerySequence++;
            if (updateCheckCoroutine != null)
            {
                StopCoroutine(updateCheckCoroutine);
                updateCheckCoroutine = null;
            }
            autoUpdateCheckInProgress = false;
        }

        /// <summary>
        /// Runs a single version check at a time. Any earlier check is cancelled, and the result is
        /// routed by isManual.
        /// </summary>
        public void StartUpdateCheckInternal(string customManifestUrl, bool isManual, int timeoutSeconds = 5)
        {
            CancelActiveUpdateCheck();
            // Captured after the cancel, so this check owns the new sequence value.
            int querySeq = currentUpdateQuerySequence;
            autoUpdateCheckInProgress = true;
            mandatoryUpdateState = MandatoryUpdateState.Checking;
            // Sets a placeholder with status Checking, so both dialogs draw their waiting view
            // until the real result lands.
            activeUpdateCheckResult = new UpdateCheckResult { status = UpdateCheckStatus.Checking, localVersion = "0.11.9", localBuildCode = 32 };

            // A manual check shows its own dialog. An automatic one shows the startup dialog,
            // except during gameplay with no entry waiting, where it runs without a dialog.
            if (isManual)
            {
                modal = "updateCheck";
            }
            else if (screenState != ScreenState.Gameplay || pendingGuardedEntryAction != null)
            {
                modal = "startupUpdateDialog";
            }

            string url = !string.IsNullOrEmpty(customManifestUrl) ? customManifestUrl : AppVersionConfig.ManifestUrl;
            Action<UpdateCheckResult> callback = (res) =>
            {
                // Drops results from checks that were replaced. Example: check A takes sequence 3,
                // then check B raises it to 4. A's callback compares 3 to 4 and returns without
                // touching state.
                if (querySeq != currentUpdateQuerySequence) return;

                autoUpdateCheckInProgress = false;
                updateCheckCoroutine = null;

                // The manual path maps status to state here, and a null result counts as a
                // failure. A waiting entry action runs only on UpToDate and is otherwise left
                // waiting.
                if (isManual)
                {
                    activeUpdateCheckResult = res;
                    if (res == null || res.status == UpdateCheckStatus.Error)
                    {
                        mandatoryUpdateState = MandatoryUpdateState.CheckFailed;
                    }
                    else if (res.status == UpdateCheckStatus.UpdateAvailable)
                    {
                        mandatoryUpdateState = MandatoryUpdateState.UpdateRequired;
                    }
                    else if (res.status == UpdateCheckStatus.UpToDate)
                    {
                        mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                        if (pendingGuardedEntryAction != null)
                        {
                            Action act = pendingGuardedEntryAction;
                            pendingGuardedEntryAction = null;
                            act();
                        }
                    }
                }
                else
                {
                    HandleMandatoryUpdateResult(res);
                }
            };

            // When the static delegate is set, it supplies the coroutine in place of
            // VersionCheckService, with the same URL, platform flag, callback and timeout.
            IEnumerator coroutine = s_CustomCheckForUpdatesCoroutine != null ?
                s_CustomCheckForUpdatesCoroutine(url, Application.isMobilePlatform, callback, timeoutSeconds) :
                VersionCheckService.CheckForUpdatesCoroutine(url, Application.isMobilePlatform, callback, timeoutSeconds);

            // The handle is kept so CancelActiveUpdateCheck can stop this coroutine.
            updateCheckCoroutine = StartCoroutine(coroutine);
        }

        /// <summary>
        /// A player-started check: plays the select cue and uses the manual path with a 5 second
        /// timeout.
        /// </summary>
        public void TriggerVersionCheck(string customManifestUrl = null)
        {
            PlayCue(GameCue.Select);
            StartUpdateCheckInternal(customManifestUrl, true, 5);
        }

        /// <summary>
        /// Starts the automatic path. RetryMandatoryUpdateCheck and StartSilentAutoUpdateCheck take
        /// the same path, and each call cancels any check in flight.
        /// </summary>
        public void StartMandatoryUpdateCheck(string customManifestUrl = null)
        {
            StartUpdateCheckInternal(customManifestUrl, false, 5);
        }

        public void RetryMandatoryUpdateCheck(string customManifestUrl = null)
        {
            StartUpdateCheckInternal(customManifestUrl, false, 5);
        }

        public void StartSilentAutoUpdateCheck(string customManifestUrl = null)
        {
            StartMandatoryUpdateCheck(customManifestUrl);
        }

        /// <summary>
        /// Returns true only when the action ran at once, which happens only when
        /// skipFreshCheckForTest is set and the state is already UpToDate. Otherwise the action
        /// waits and runs later from a result handler once the check reports up to date.
        /// </summary>
        public bool RequestGuardedEntry(Action entryAction, bool launchFromModal = false)
        {
            if (entryAction == null) return false;

            if (skipFreshCheckForTest)
            {
                if (mandatoryUpdateState == MandatoryUpdateState.UpToDate)
                {
                    entryAction();
                    return true;
                }
                EnsureMandatoryUpdateDialog();
                return false;
            }

            // A new request replaces any earlier waiting action, so only the latest one can run.
            pendingGuardedEntryAction = entryAction;

            // Joins a check already running instead of restarting it. The waiting action is then
            // served by that check's result.
            if (autoUpdateCheckInProgress && mandatoryUpdateState == MandatoryUpdateState.Checking)
            {
                EnsureMandatoryUpdateDialog();
                return false;
            }

            // Forces a fresh check even when the state is already UpToDate. Because an action is
            // now waiting, the check opens the startup dialog even during gameplay.
            StartMandatoryUpdateCheck();
            EnsureMandatoryUpdateDialog();
            return false;
        }

        /// <summary>
        /// Applies an automatic result: it updates the state, picks the dialog and runs or drops
        /// the waiting entry action.
        /// </summary>
        public void HandleMandatoryUpdateResult(UpdateCheckResult res)
        {
            // A null result becomes an Error result, so the status checks below always have a
            // value to read.
            if (res == null)
            {
                res = new UpdateCheckResult { status = UpdateCheckStatus.Error, errorMessage = "Güncelleme yanıtı boş veya geçersiz.", localVersion = "0.11.9", localBuildCode = 32 };
            }

            activeUpdateCheckResult = res;
            autoUpdateCheckInProgress = false;

            // In gameplay with nothing waiting, only the state is updated. The result is held for
            // TryShowPendingAutoUpdate, and any status other than UpdateAvailable or UpToDate
            // counts as CheckFailed.
            if (screenState == ScreenState.Gameplay && pendingGuardedEntryAction == null)
            {
                pendingAutoUpdateResult = res;
                autoUpdatePendingShow = true;

                if (res.status == UpdateCheckStatus.UpdateAvailable)
                    mandatoryUpdateState = MandatoryUpdateState.UpdateRequired;
                else if (res.status == UpdateCheckStatus.UpToDate)
                    mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                else
                    mandatoryUpdateState = MandatoryUpdateState.CheckFailed;
                return;
            }

            if (res.status == UpdateCheckStatus.UpToDate)
            {
                mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                // Only the startup dialog is closed, so a modal the player opened elsewhere stays
                // open. The save dialogs it covered at start come back.
                if (modal == "startupUpdateDialog")
                {
                    // An unresolved save takes precedence over a busy save. With neither, the
                    // modal is cleared.
                    modal = unresolvedSave ? "saveError" : saveBusy ? "saveBusy" : "";
                }
                // Runs after the modal is reset, so any modal or screen the action sets is not
                // overwritten. The field is cleared before the call, so the action can request
                // guarded entry again.
                if (pendingGuardedEntryAction != null)
                {
                    Action act = pendingGuardedEntryAction;
                    pendingGuardedEntryAction = null;
                    act();
                }
            }
            else if (res.status == UpdateCheckStatus.UpdateAvailable)
            {
                // A required update drops the waiting action, so it never runs on an outdated
                // build.
                mandatoryUpdateState = MandatoryUpdateState.UpdateRequired;
                pendingGuardedEntryAction = null;
                modal = "startupUpdateDialog";
            }
            else
            {
                // Any other status, including Checking, counts as a failed check. The waiting
                // action is dropped and the startup dialog shown.
                mandatoryUpdateState = MandatoryUpdateState.CheckFailed;
                pendingGuardedEntryAction = null;
                modal = "startupUpdateDialog";
            }
        }

        public void HandleSilentAutoUpdateResult(UpdateCheckResult res)
        {
            HandleMandatoryUpdateResult(res);
        }

        /// <summary>
        /// Acts only on the main menu. The flags are cleared before the result is handled, and
        /// since the screen is no longer gameplay, the result goes to the dialog path instead of
        /// being held again.
        /// </summary>
        public void TryShowPendingAutoUpdate()
        {
            if (autoUpdatePendingShow && pendingAutoUpdateResult != null && screenState == ScreenState.MainMenu)
            {
                UpdateCheckResult res = pendingAutoUpdateResult;
                pendingAutoUpdateResult = null;
                autoUpdatePendingShow = false;

                HandleMandatoryUpdateResult(res);
            }
        }

        public void TryShowInitialNotificationPermissionPrompt()
        {
            // Prompts only on the main menu with no modal open and the gate cleared, so it never
            // covers the update or save dialogs.
            if (screenState == ScreenState.MainMenu && string.IsNullOrEmpty(modal) && IsMandatoryUpdateCleared())
            {
                if (UpdateNotificationService.Instance != null && UpdateNotificationService.Instance.ShouldPromptInitialPermission())
                {
                    modal = "notificationPermissionInfo";
                }
            }
        }

        /// <summary>
        /// Draws the startup gate by status: waiting, error, update available or up to date. An
        /// in-app update in progress takes over the whole dialog.
        /// </summary>
        public void DrawStartupUpdateModal()
        {
            GUIStyle vHeading = v1Heading ?? heading;
            GUIStyle vBody = v1Body ?? label;
            GUIStyle vSmall = v1Small ?? small;

            if (inAppUpdateState != InAppUpdateState.None)
            {
                DrawInAppUpdateModalContent(vHeading, vBody, vSmall);
                return;
            }

            // A null result is drawn the same as Checking. The only way out of this view is
            // quitting.
            if (activeUpdateCheckResult == null || activeUpdateCheckResult.status == UpdateCheckStatus.Checking)
            {
                AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Sürüm Denetleniyor", vHeading);

                Rect boxRectCon = new Rect(28f, 140f, 744f, 320f);
                Fill(boxRectCon, V1Theme.InsetDark);
                DrawRectOutline(boxRectCon, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

                GUIStyle waitStyle = new GUIStyle(vBody);
                waitStyle.alignment = TextAnchor.MiddleCenter;
                waitStyle.wordWrap = true;
                AtlasGraphics.Label(boxRectCon, "Dunya Klasik güncellemeleri denetleniyor...\nLütfen bekleyin...", waitStyle);

                if (V1Button(new Rect(28f, 480f, 744f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.Error)
            {
                AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Güncelleme Kontrol Edilemedi", vHeading);

                Rect boxRectErr = new Rect(28f, 140f, 744f, 320f);
                Fill(boxRectErr, V1Theme.InsetDark);
                DrawRectOutline(boxRectErr, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

                GUIStyle errStyle = new GUIStyle(vHeading);
                errStyle.alignment = TextAnchor.UpperCenter;
                errStyle.normal.textColor = V1Theme.RedTeam;
                AtlasGraphics.Label(new Rect(boxRectErr.x + 16f, boxRectErr.y + 36f, boxRectErr.width - 32f, 34f), "Güncelleme Kontrol Edilemedi", errStyle);

                GUIStyle msgStyle = new GUIStyle(vBody);
                msgStyle.alignment = TextAnchor.MiddleCenter;
                msgStyle.wordWrap = true;
                string errDetail = !string.IsNullOrEmpty(activeUpdateCheckResult.errorMessage) ? activeUpdateCheckResult.errorMessage : "Sunucuya ulaşılamadı.";
                AtlasGraphics.Label(new Rect(boxRectErr.x + 32f, boxRectErr.y + 80f, boxRectErr.width - 64f, 120f), "İnternet bağlantısı kurulamadı veya güncelleme sunucusuna erişilemedi.\n(" + errDetail + ")\n\nOyuna devam edebilmek için lütfen internet bağlantınızı kontrol edip tekrar deneyin.", msgStyle);

                // Retries on the automatic path, so the result comes back through
                // HandleMandatoryUpdateResult.
                if (V1Button(new Rect(28f, 480f, 480f, 54f), "Tekrar Dene", v1BtnGold ?? button))
                {
                    RetryMandatoryUpdateCheck();
                }
                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpdateAvailable)
            {
                AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Yeni Bir Sürüm Hazır!", vHeading);

                Rect infoCard = new Rect(28f, 136f, 744f, 64f);
                Fill(infoCard, V1Theme.InsetDark);
                DrawRectOutline(infoCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);

                GUIStyle platLabel = new GUIStyle(vSmall);
                platLabel.normal.textColor = new Color32(255, 204, 0, 255);
                // The new version uses the body style, and the gold platLabel style is used on the
                // line below.
                AtlasGraphics.Label(new Rect(infoCard.x + 16f, infoCard.y + 10f, 712f, 24f), $"Yeni Sürüm: Dunya Klasik v{activeUpdateCheckResult.remoteVersion} (Derleme {activeUpdateCheckResult.remoteBuildCode})", vBody);
                AtlasGraphics.Label(new Rect(infoCard.x + 16f, infoCard.y + 34f, 712f, 22f), $"Mevcut Sürümünüz: v{activeUpdateCheckResult.localVersion} (Derleme {activeUpdateCheckResult.localBuildCode}) · Platform: {(IsMobilePlatform ? "Android" : "Windows")}", platLabel);

                Rect notesBox = new Rect(28f, 214f, 744f, 250f);
                Fill(notesBox, V1Theme.InsetDark);
                DrawRectOutline(notesBox, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

                AtlasGraphics.Label(new Rect(notesBox.x + 16f, notesBox.y + 12f, notesBox.width - 32f, 24f), "Yenilikler ve Değişiklikler:", vSmall);

                string notes = !string.IsNullOrEmpty(activeUpdateCheckResult.notes) ? activeUpdateCheckResult.notes : "Hata düzeltmeleri, oynanış geliştirmeleri ve kararlılık iyileştirmeleri.";
                GUIStyle notesStyle = new GUIStyle(vBody);
                notesStyle.wordWrap = true;
                notesStyle.clipping = TextClipping.Overflow;

                Rect scrollViewRect = new Rect(notesBox.x + 16f, notesBox.y + 40f, notesBox.width - 32f, notesBox.height - 52f);
                // Measures the notes 24 narrower than the view, leaving room for the scrollbar,
                // and never goes below the view height. Example: the view is 712 by 198, so the
                // text is measured at 688.
                float contentHeight = Mathf.Max(notesStyle.CalcHeight(new GUIContent(notes), scrollViewRect.width - 24f), scrollViewRect.height);
                Rect scrollContentRect = new Rect(0, 0, scrollViewRect.width - 20f, contentHeight + 10f);

                // The scroll offset is kept in a field so it persists between GUI frames.
                startupUpdateNotesScroll = GUI.BeginScrollView(scrollViewRect, startupUpdateNotesScroll, scrollContentRect);
                AtlasGraphics.Label(new Rect(0, 0, scrollContentRect.width, contentHeight), notes, notesStyle);
                GUI.EndScrollView();

                string updateBtnLabel = IsMobilePlatform ? "Güncelle (App Tester)" : "Windows Güncellemesini İndir ve Kur";
                if (V1Button(new Rect(28f, 480f, 480f, 54f), updateBtnLabel, v1BtnGold ?? button))
                {
                    if (IsMobilePlatform)
                    {
                        // On mobile, the target URL opens only when it is non-empty and passes the
                        // HTTPS check. Otherwise the player gets a notice and the dialog stays.
                        if (!string.IsNullOrEmpty(activeUpdateCheckResult.targetUrl) && VersionCheckService.IsValidHttpsUri(activeUpdateCheckResult.targetUrl))
                            Application.OpenURL(activeUpdateCheckResult.targetUrl);
                        else
                            Notify("Geçerli bir güncelleme indirme bağlantısı bulunamadı.");
                    }
                    else
                    {
                        StartWindowsInAppUpdate(activeUpdateCheckResult);
                    }
                }

                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpToDate)
            {
                // An UpToDate result closes this dialog from inside the draw call. The save
                // dialogs are not restored here, unlike HandleMandatoryUpdateResult.
                mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                modal = "";
            }
        }

        /// <summary>
        /// Draws the manual check dialog. It shows the installed build and then a status panel
        /// chosen from activeUpdateCheckResult.
        /// </summary>
        public void DrawUpdateCheckModal()
        {
            GUIStyle vHeading = v1Heading ?? heading;
            GUIStyle vBody = v1Body ?? label;
            GUIStyle vSmall = v1Small ?? small;

            if (inAppUpdateState != InAppUpdateState.None)
            {
                DrawInAppUpdateModalContent(vHeading, vBody, vSmall);
                return;
            }

            AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Sürüm ve Dağıtım Kontrolü", vHeading);

            Rect infoCard = new Rect(28f, 136f, 744f, 64f);
            Fill(infoCard, V1Theme.InsetDark);
            DrawRectOutline(infoCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);

            AtlasGraphics.Label(new Rect(infoCard.x + 16f, infoCard.y + 10f, 712f, 24f), "Yüklü Sürüm: Dunya Klasik " + AppVersionConfig.FullVersionString, vBody);
            AtlasGraphics.Label(new Rect(infoCard.x + 16f, infoCard.y + 34f, 712f, 22f), $"Ağ Protokolü: v{5} · Platform: {(IsMobilePlatform ? "Android (ARM64)" : "Windows (64-bit)")}", vSmall);

            Rect statusBox = new Rect(28f, 214f, 744f, 250f);
            Fill(statusBox, V1Theme.InsetDark);
            DrawRectOutline(statusBox, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.3f), 1f);

            // A null result is drawn as Checking. The return after Quit stops drawing the rest of
            // this frame.
            if (activeUpdateCheckResult == null || activeUpdateCheckResult.status == UpdateCheckStatus.Checking)
            {
                GUIStyle checkStyle = new GUIStyle(vBody);
                checkStyle.alignment = TextAnchor.MiddleCenter;
                AtlasGraphics.Label(statusBox, "Firebase güncelleme sunucusu denetleniyor...\nLütfen bekleyin...", checkStyle);

                if (V1Button(new Rect(28f, 480f, 744f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                    return;
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpToDate)
            {
                GUIStyle uptodateStyle = new GUIStyle(vHeading);
                uptodateStyle.alignment = TextAnchor.UpperCenter;
                uptodateStyle.normal.textColor = new Color32(76, 217, 100, 255);
                AtlasGraphics.Label(new Rect(statusBox.x + 16f, statusBox.y + 36f, statusBox.width - 32f, 34f), "Oyununuz En Güncel Sürümde!", uptodateStyle);

                GUIStyle detailStyle = new GUIStyle(vBody);
                detailStyle.alignment = TextAnchor.MiddleCenter;
                detailStyle.wordWrap = true;
                AtlasGraphics.Label(new Rect(statusBox.x + 32f, statusBox.y + 80f, statusBox.width - 64f, 80f), $"Mevcut sürümünüz (v{activeUpdateCheckResult.localVersion}, Derleme {activeUpdateCheckResult.localBuildCode}) günceldir.\nHerhangi bir yeni güncelleme bulunmuyor.", detailStyle);

                // Confirming the up-to-date result clears the gate and closes the dialog.
                if (V1Button(new Rect(28f, 480f, 744f, 54f), "Tamam", v1BtnGold ?? button))
                {
                    PlayCue(GameCue.Select);
                    mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                    modal = "";
                    return;
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpdateAvailable)
            {
                GUIStyle availStyle = new GUIStyle(vHeading);
                availStyle.alignment = TextAnchor.UpperLeft;
                availStyle.normal.textColor = new Color32(255, 204, 0, 255);
                AtlasGraphics.Label(new Rect(statusBox.x + 16f, statusBox.y + 14f, statusBox.width - 32f, 32f), "★ Yeni Bir Sürüm Yayınlandı!", availStyle);

                AtlasGraphics.Label(new Rect(statusBox.x + 16f, statusBox.y + 50f, statusBox.width - 32f, 24f), $"Yeni Sürüm: v{activeUpdateCheckResult.remoteVersion} (Derleme {activeUpdateCheckResult.remoteBuildCode})", vBody);

                string notes = !string.IsNullOrEmpty(activeUpdateCheckResult.notes) ? activeUpdateCheckResult.notes : "Hata düzeltmeleri ve kararlılık iyileştirmeleri.";
                AtlasGraphics.Label(new Rect(statusBox.x + 16f, statusBox.y + 78f, statusBox.width - 32f, 22f), "Yenilikler:", vSmall);
                AtlasGraphics.Label(new Rect(statusBox.x + 16f, statusBox.y + 104f, statusBox.width - 32f, 130f), notes, vBody);

                string updateBtnLabel = IsMobilePlatform ? "Güncelle (App Tester)" : "Windows Güncellemesini İndir ve Kur";
                if (V1Button(new Rect(28f, 480f, 480f, 54f), updateBtnLabel, v1BtnGold ?? button))
                {
                    if (IsMobilePlatform)
                    {
                        if (!string.IsNullOrEmpty(activeUpdateCheckResult.targetUrl) && VersionCheckService.IsValidHttpsUri(activeUpdateCheckResult.targetUrl))
                            Application.OpenURL(activeUpdateCheckResult.targetUrl);
                        else
                            Notify("İndirme bağlantısı bulunamadı.");
                    }
                    else
                    {
                        StartWindowsInAppUpdate(activeUpdateCheckResult);
                    }
                }

                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                    return;
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.Error)
            {
                GUIStyle errStyle = new GUIStyle(vHeading);
                errStyle.alignment = TextAnchor.UpperCenter;
                errStyle.normal.textColor = V1Theme.RedTeam;
                AtlasGraphics.Label(new Rect(statusBox.x + 16f, statusBox.y + 36f, statusBox.width - 32f, 34f), "Güncelleme Kontrol Edilemedi", errStyle);

                GUIStyle msgStyle = new GUIStyle(vBody);
                msgStyle.alignment = TextAnchor.MiddleCenter;
                msgStyle.wordWrap = true;
                string errDetail = !string.IsNullOrEmpty(activeUpdateCheckResult.errorMessage) ? activeUpdateCheckResult.errorMessage : "Sunucuya ulaşılamadı.";
                AtlasGraphics.Label(new Rect(statusBox.x + 32f, statusBox.y + 80f, statusBox.width - 64f, 80f), "İnternet bağlantısı kurulamadı veya güncelleme sunucusuna erişilemedi.\n(" + errDetail + ")\n\nOyuna devam edebilmek için lütfen internet bağlantınızı kontrol edip tekrar deneyin.", msgStyle);

                if (V1Button(new Rect(28f, 480f, 480f, 54f), "Tekrar Dene", v1BtnGold ?? button))
                {
                    // Retries on the manual path, so this dialog stays open, unlike the startup
                    // dialog's retry.
                    TriggerVersionCheck();
                }
                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                    return;
                }
            }
        }

        /// <summary>
        /// Asks whether to enable update notifications. Enabling requests the system permission,
        /// and declining marks the prompt as shown.
        /// </summary>
        public void DrawNotificationPermissionInfoModal()
        {
            GUIStyle vHeading = v1Heading ?? heading;
            GUIStyle vBody = v1Body ?? label;

            AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Güncelleme Bildirimleri", vHeading);

            Rect boxRect = new Rect(28f, 140f, 744f, 320f);
            Fill(boxRect, V1Theme.InsetDark);
            DrawRectOutline(boxRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

            GUIStyle msgStyle = new GUIStyle(vBody);
            msgStyle.wordWrap = true;
            msgStyle.clipping = TextClipping.Overflow;

            Rect innerRect = new Rect(boxRect.x + 24f, boxRect.y + 24f, boxRect.width - 48f, boxRect.height - 48f);
            AtlasGraphics.Label(innerRect, "Dunya Klasik için yeni sürümler yayınlandığında telefonunuza güncelleme bildirimi almak ister misiniz?\n\n★ Yalnızca doğrulanmış yeni sürüm duyuruları iletilir.\n★ Reklam, spam veya istenmeyen tanıtım bildirimleri kesinlikle gönderilmez.\n★ Dilediğiniz zaman Oyun Ayarları bölümünden bildirimleri kapatabilirsiniz.", msgStyle);

            if (V1Button(new Rect(28f, 480f, 480f, 54f), "Bildirimleri Aç", v1BtnGold ?? button))
            {
                if (UpdateNotificationService.Instance != null)
                {
                    // The callback saves the preference only when permission is granted. It also
                    // copies the value into pendingPreferences when present, so an open settings
                    // edit carries it too.
                    UpdateNotificationService.Instance.RequestNotificationPermission((granted) =>
                    {
                        if (granted)
                        {
                            preferences.updateNotificationsEnabled = true;
                            if (pendingPreferences != null) pendingPreferences.updateNotificationsEnabled = true;
                            PreferencesFile.Write(preferencesPath, preferences);
                        }
                    });
                }
                // Closes at once without waiting for the permission callback.
                CloseModal();
            }

            if (V1Button(new Rect(524f, 480f, 248f, 54f), "Şimdi Değil", v1BtnDark ?? button))
            {
                // Only this path sets the prompted flag here, and it is saved at once.
                PlayerPrefs.SetInt("HasPromptedNotificationPermission", 1);
                PlayerPrefs.Save();
                CloseModal();
            }
        }

        /// <summary>
        /// Explains how to turn notifications back on in the device settings. The button only
        /// closes the dialog.
        /// </summary>
        public void DrawNotificationDeniedHelpModal()
        {
            GUIStyle vHeading = v1Heading ?? heading;
            GUIStyle vBody = v1Body ?? label;

            AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Bildirim İzni Gerekli", vHeading);

            Rect boxRect = new Rect(28f, 140f, 744f, 320f);
            Fill(boxRect, V1Theme.InsetDark);
            DrawRectOutline(boxRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

            GUIStyle msgStyle = new GUIStyle(vBody);
            msgStyle.wordWrap = true;
            msgStyle.clipping = TextClipping.Overflow;

            Rect innerRect = new Rect(boxRect.x + 24f, boxRect.y + 24f, boxRect.width - 48f, boxRect.height - 48f);
            AtlasGraphics.Label(innerRect, "Cihazınızda Dunya Klasik bildirimleri daha önce devre dışı bırakılmış.\n\nGüncelleme bildirimlerini etkinleştirebilmek için lütfen:\n\n1. Telefonunuzun Ayarlar uygulamasını açın.\n2. Uygulamalar > Dunya Klasik bölümüne gidin.\n3. Bildirimler seçeneğini 'İzin Verildi' olarak ayarlayın.\n\nArdından bu menüden bildirimleri açabilirsiniz.", msgStyle);

            if (V1Button(new Rect(28f, 480f, 744f, 54f), "Anladım", v1BtnGold ?? button))
            {
                CloseModal();
            }
        }
    }
}
