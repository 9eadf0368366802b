/*
 * Runs the online-match connection side of the game controller: it creates or joins rooms over the
 * local network or a relay, resumes a saved match, adjusts the disconnect countdown across app
 * pause and focus changes, and reacts to events raised by OnlineManager. Each reconnect runs as a
 * coroutine tagged with an attempt id. Any failure goes through HandleReconnectAttemptFailed,
 * which either keeps the player in gameplay with a countdown or, for session or token errors,
 * clears the stored session and returns to the main menu. The lobby flows tag their async results
 * with onlineUiOperationId so that a cancel or a newer request voids late results.
 * InitOnlineManager makes sure the OnlineManager singleton exists and binds every handler before
 * the flows use it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex {
public partial class WorldGame : MonoBehaviour {
    /// <summary>
    /// Runs one reconnect attempt. After every resume it compares attemptId with
    /// currentReconnectAttemptId, so a newer attempt or anything that bumps the counter makes this
    /// one exit quietly. Local mode starts joining synchronously, while relay mode polls a Task.
    /// Both then wait for the handshake to finish. All waits use real time, so a zero timeScale
    /// can't stall the timeouts.
    /// </summary>
    private IEnumerator ReconnectWatcherRoutine(string room, string token, bool isRelay, string hostIp, ushort hostPort, int attemptId) {
        // Both limits are in real seconds. Each loop pass adds 0.1 after a 0.1s wait, so about 60
        // passes; the real duration can run a little longer because each wait lasts at least 0.1s.
        float relayJoinTimeout = 6f;
        float handshakeTimeout = 6f;
        if (!isRelay) {
            // A false return means the local socket couldn't start. The failure is reported only
            // if this attempt is still the current one.
            if (!OnlineManager.Instance.StartJoining(room, onlinePlayerName, token, hostIp, hostPort)) {
                if (attemptId == currentReconnectAttemptId) HandleReconnectAttemptFailed("Yerel ağ soketi başlatılamadı.", attemptId);
                yield break;
            }
        } else {
            System.Threading.Tasks.Task<bool> joinTask;
            // StartJoiningRelayAsync may throw before it returns a task, so that case is caught
            // here. The polling loop sits outside any try, since C# forbids yield return inside a
            // try block that has a catch clause.
            try {
                joinTask = OnlineManager.Instance.StartJoiningRelayAsync(room, onlinePlayerName, token);
            } catch (Exception ex) {
                if (attemptId == currentReconnectAttemptId) HandleReconnectAttemptFailed($"Relay bağlantısı başlatılamadı: {ex.Message}", attemptId);
                yield break;
            }

            float relayTimer = 0f;
            // A coroutine can't await, so the task is polled instead. A null task skips the loop
            // and is handled as a timeout below.
            while (joinTask != null && !joinTask.IsCompleted && relayTimer < relayJoinTimeout) {
                if (attemptId != currentReconnectAttemptId) yield break;
                yield return new WaitForSecondsRealtime(0.1f);
                relayTimer += 0.1f;
            }

            // Checked again because the last wait may have covered a cancel or a newer attempt.
            if (attemptId != currentReconnectAttemptId) yield break;

            // Timeout path: it cancels OnlineManager's pending operation, reports the failure and
            // bumps the counter, so anything that later completes for this attempt counts as
            // stale.
            if (joinTask == null || !joinTask.IsCompleted) {
                if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                if (attemptId == currentReconnectAttemptId) {
                    HandleReconnectAttemptFailed("Oyun sunucusundan yanıt alınamadı (Zaman aşımı).", attemptId);
                    currentReconnectAttemptId++;
                }
                yield break;
            }

            bool success = false;
            try {
                if (joinTask.IsFaulted) {
                    // Task faults wrap exceptions in an AggregateException. The inner message is
                    // the service's own text, which HandleReconnectAttemptFailed later scans for
                    // session and token phrases.
                    string errMsg = joinTask.Exception?.InnerException?.Message ?? "Relay servisi hatası.";
                    if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                    if (attemptId == currentReconnectAttemptId) {
                        HandleReconnectAttemptFailed(errMsg, attemptId);
                        currentReconnectAttemptId++;
                    }
                    yield break;
                }
                if (joinTask.IsCanceled) {
                    if (attemptId == currentReconnectAttemptId) {
                        HandleReconnectAttemptFailed("Relay bağlantısı iptal edildi.", attemptId);
                        currentReconnectAttemptId++;
                    }
                    yield break;
                }
                // Result doesn't block here because the task is completed and the faulted and
                // cancelled cases have already returned.
                success = joinTask.Result;
            } catch (Exception ex) {
                if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                if (attemptId == currentReconnectAttemptId) {
                    HandleReconnectAttemptFailed($"Relay bağlantısı başarısız: {ex.Message}", attemptId);
                    currentReconnectAttemptId++;
                }
                yield break;
            }

            if (!success) {
                if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                if (attemptId == currentReconnectAttemptId) {
                    // A false result carries no exception, so OnlineManager.ServicesStatus
                    // supplies the reason text.
                    string errorMsg = (OnlineManager.Instance != null) ? OnlineManager.Instance.ServicesStatus : "Relay servisine bağlanılamadı.";
                    HandleReconnectAttemptFailed(errorMsg, attemptId);
                }
                currentReconnectAttemptId++;
                yield break;
            }
        }

        // The handshake phase is shared by both transports. The loop also ends early if
        // isReconnecting is cleared elsewhere, for example by HandleReconnectAttemptFailed through
        // OnReconnectFailed.
        float handshakeTimer = 0f;
        while (handshakeTimer < handshakeTimeout && isReconnecting) {
            if (attemptId != currentReconnectAttemptId) yield break;
            // Success requires isOnlineDisconnected to be cleared as well as IsConnected, so a
            // transport connection alone doesn't end the attempt.
            if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected && !isOnlineDisconnected) {
                isReconnecting = false;
                reconnectErrorMessage = "";
                reconnectRoutine = null;
                Notify("Yeniden bağlanma başarılı!");
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.1f);
            handshakeTimer += 0.1f;
        }

        if (attemptId != currentReconnectAttemptId) yield break;

        // isReconnecting still being true here means the handshake timed out. If it is false,
        // another path has already ended the attempt and nothing more is done.
        if (isReconnecting) {
            if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
            if (attemptId == currentReconnectAttemptId) {
                HandleReconnectAttemptFailed("Oyun sunucusundan yanıt alınamadı (Zaman aşımı).", attemptId);
            }
            currentReconnectAttemptId++;
        }
    }

    /// <summary>
    /// Used as the OnReconnectFailed event handler. Passing -1 skips the staleness check, so every
    /// event is handled.
    /// </summary>
    public void HandleReconnectAttemptFailed(string reason) {
        HandleReconnectAttemptFailed(reason, -1);
    }

    /// <summary>
    /// Stale ids are dropped. Otherwise the reconnect flags are always cleared, but messages and
    /// state changes happen only during gameplay in an online match.
    /// </summary>
    public void HandleReconnectAttemptFailed(string reason, int attemptId) {
        if (attemptId != -1 && attemptId != currentReconnectAttemptId) return;
        isReconnecting = false;
        reconnectRoutine = null;
        if (!isOnlineMatch || screenState != ScreenState.Gameplay) return;

        // A null reason gets default text, so the substring checks below never run on null.
        reconnectErrorMessage = reason ?? "Bağlantı kurulamadı.";
        if (OnlineManager.Instance != null) 
            OnlineManager.Instance.SetConnectionStatus(OnlineConnectionStatus.Disconnected);

        // Failures are sorted by case-insensitive substrings: phrases meaning the session or room
        // is gone versus phrases meaning the token expired or is invalid. For example, a relay
        // message containing "SessionNotFound" sets isSessionInvalid and leads to the main menu.
        bool isSessionInvalid = reconnectErrorMessage.IndexOf("Oda bulunamadı", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reconnectErrorMessage.IndexOf("SessionNotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reconnectErrorMessage.IndexOf("Room not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reconnectErrorMessage.IndexOf("kapatmış", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reconnectErrorMessage.IndexOf("kapatıldı", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isTokenInvalid = reconnectErrorMessage.IndexOf("süresi doldu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              reconnectErrorMessage.IndexOf("süresi dolmuş", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              reconnectErrorMessage.IndexOf("geçersiz", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              reconnectErrorMessage.IndexOf("başkasına verilmiş", StringComparison.OrdinalIgnoreCase) >= 0;

        // Neither case can be recovered. The persisted session, the credentials and the network
        // are all torn down and the player goes to the main menu. When both flags match, the token
        // message is shown.
        if (isSessionInvalid || isTokenInvalid)
        {
            isOnlineDisconnected = false;
            isOnlineMatch = false;
            screenState = ScreenState.MainMenu;
            OnlineSessionStorage.ClearSession();
            if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
            if (OnlineManager.Instance != null) {
                OnlineManager.Instance.ShutdownNetwork();
                OnlineManager.Instance.ClearSessionCredentials();
            }
            onlineErrorMessage = isTokenInvalid ? "Oturum anahtarı geçersiz olduğu veya maç tamamlandığı için odaya geri dönülemedi." 
                                                : "Oyun sunucusuna ulaşılamıyor. Oda sahibi oyunu kapatmış veya oturum sonlandırılmış. Bu maç için sunucu taşınması veya maç kurtarma bulunmadığından ana menüye dönüldü.";
            Notify(onlineErrorMessage);
        } else {
            // Recoverable case: CeilToInt rounds the remaining reservation up, so 12.3s shows as
            // 13s. A countdown at or below zero switches to the bot-control wording instead.
            int sec = Mathf.Max(0, Mathf.CeilToInt(clientDisconnectCountdown));
            string msg = sec > 0 
                ? $"Sunucuya ulaşılamadı ({reconnectErrorMessage}). Kalan süreniz ({sec}s) içinde tekrar deneyebilirsiniz."
                : "Sunucuya ulaşılamadı (" + reconnectErrorMessage + "). Maç bot kontrolünde devam ediyor; tekrar bağlanmayı deneyebilirsiniz.";
            Notify(msg);
        }
    }

    public void ResumeSavedOnlineSession(OnlineSavedSession session) {
        if (session == null) return;
        // The actual work is deferred into a lambda that RequestGuardedEntry receives.
        RequestGuardedEntry(() => PerformResumeSavedOnlineSession(session), true);
    }

    /// <summary>
    /// Restores names, room and transport from the saved session and places the UI straight into
    /// gameplay in the disconnected state. It then pushes the credentials to OnlineManager and
    /// starts a reconnect.
    /// </summary>
    public void PerformResumeSavedOnlineSession(OnlineSavedSession session) {
        if (session == null) return;
        InitOnlineManager();
        onlinePlayerName = session.playerName;
        onlineRoomCodeInput = session.roomCode;
        useLocalNetworkMode = !session.isRelay;
        // A missing host IP or a zero port falls back to loopback and port 7777.
        onlineHostIp = !string.IsNullOrEmpty(session.hostIp) ? session.hostIp : "127.0.0.1";
        onlineHostPort = session.hostPort > 0 ? session.hostPort : (ushort)7777;
        
        isOnlineMatch = true;
        isOnlineDisconnected = true;
        long currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The disconnect time is the anchor; when none was stored, the last activity time is used
        // instead.
        long timeAnchor = session.disconnectUnixTime > 0 ? session.disconnectUnixTime : session.lastActiveUnixTime;
        long elapsed = currentTime - timeAnchor;
        // The reservation is 60 seconds minus the time since the anchor, floored at 5s so the
        // resumed attempt always gets a countdown. For example, 50s elapsed leaves 10s, while 120s
        // elapsed gives -60, which becomes 5s.
        int remaining = 60 - (int)elapsed;
        clientDisconnectCountdown = Mathf.Max(5f, remaining);
        screenState = ScreenState.Gameplay;
        
        if (OnlineManager.Instance != null) {
            OnlineManager.Instance.SetSessionType(session.isRelay, onlineHostIp, onlineHostPort);
            OnlineManager.Instance.SetReconnectCredentials(session.roomCode, session.reconnectToken, session.playerName, session.slotIndex, session.playerIndex);
        }
        
        ReconnectOnlineMatch();
    }

    /// <summary>
    /// On pause it stamps the time and, for a non-host client in a match, calls
    /// UpdateDisconnectTime(0). On resume it charges the time spent in the background against the
    /// disconnect countdown.
    /// </summary>
    public void HandleOnlineApplicationPause(bool paused) {
        if (paused) {
            lastOnlinePauseUtc = DateTime.UtcNow;
            if (isOnlineMatch && OnlineManager.Instance != null && !OnlineManager.Instance.IsHost) {
                OnlineSessionStorage.UpdateDisconnectTime(0);
            }
        } else {
            // Resume
            if (lastOnlinePauseUtc != DateTime.MinValue) {
                // Measured in UTC, so a time-zone change while in the background doesn't skew the
                // elapsed time.
                float elapsed = (float)(DateTime.UtcNow - lastOnlinePauseUtc).TotalSeconds;
                // Resetting to MinValue means a second resume without a pause in between subtracts
                // nothing.
                lastOnlinePauseUtc = DateTime.MinValue;
                
                // Applies only to a non-host client that has lost its connection; hosts and
                // still-connected clients are unaffected.
                if (isOnlineMatch && OnlineManager.Instance != null && !OnlineManager.Instance.IsHost && !OnlineManager.Instance.IsConnected) {
                    // An existing disconnect keeps counting down. Otherwise the time in the
                    // background opens a fresh 60s reservation, so 45s in the background leaves
                    // 15s.
                    if (isOnlineDisconnected) {
                        clientDisconnectCountdown = Mathf.Max(0, clientDisconnectCountdown - elapsed);
                    } else {
                        isOnlineDisconnected = true;
                        clientDisconnectCountdown = Mathf.Max(0, 60f - elapsed);
                        onlineDisconnectReason = "Uygulama arka plandayken ağ bağlantısı kesildi.";
                        OnlineSessionStorage.UpdateDisconnectTime(0);
                    }
                    
                    // An expired reservation gets its own notice and returns before the
                    // remaining-time message.
                    if (clientDisconnectCountdown <= 0) {
                        Notify("Arka plandan dönüldü. Rezervasyon süresi doldu; kontrol bota devredildi. 'Yeniden Bağlan' ile maça dönebilirsin.");
                        return;
                    }
                    Notify($"Arka plandan dönüldü. Bağlantı koptu, kalan süre: {Mathf.CeilToInt(clientDisconnectCountdown)}s");
                }
            }
        }
    }

    public void HandleOnlineApplicationFocus(bool focused) {
        // Losing focus is treated exactly like pausing, and regaining it like resuming.
        if (focused) HandleOnlineApplicationPause(false);
        else HandleOnlineApplicationPause(true);
    }

    /// <summary>
    /// The singleton object is created only when none exists, and DontDestroyOnLoad is called only
    /// in play mode. Each handler is removed before it is added, so it stays attached once however
    /// often this runs.
    /// </summary>
    public void InitOnlineManager() {
        if (OnlineManager.Instance == null) {
            GameObject go = new GameObject("OnlineManager");
            if (Application.isPlaying) DontDestroyOnLoad(go);
            go.AddComponent<OnlineManager>();
        }
        OnlineManager.Instance.BindController(this);
        OnlineManager.Instance.OnLobbyUpdated -= HandleOnlineLobbyUpdated;
        OnlineManager.Instance.OnLobbyUpdated += HandleOnlineLobbyUpdated;
        OnlineManager.Instance.OnMatchStarted -= HandleOnlineMatchStarted;
        OnlineManager.Instance.OnMatchStarted += HandleOnlineMatchStarted;
        OnlineManager.Instance.OnStateUpdated -= HandleOnlineStateUpdated;
        OnlineManager.Instance.OnStateUpdated += HandleOnlineStateUpdated;
        OnlineManager.Instance.OnBattleReceived -= HandleOnlineBattleReceived;
        OnlineManager.Instance.OnBattleReceived += HandleOnlineBattleReceived;
        OnlineManager.Instance.OnBattlePrepared -= HandleOnlineBattlePrepared;
        OnlineManager.Instance.OnBattlePrepared += HandleOnlineBattlePrepared;
        OnlineManager.Instance.OnCombatCardSelected -= HandleOnlineCombatCardSelected;
        OnlineManager.Instance.OnCombatCardSelected += HandleOnlineCombatCardSelected;
        OnlineManager.Instance.OnDisconnectNotice -= HandleOnlineDisconnectNotice;
        OnlineManager.Instance.OnDisconnectNotice += HandleOnlineDisconnectNotice;
        OnlineManager.Instance.OnSessionEnded -= HandleOnlineSessionEnded;
        OnlineManager.Instance.OnSessionEnded += HandleOnlineSessionEnded;
        OnlineManager.Instance.OnErrorNotification -= HandleOnlineError;
        OnlineManager.Instance.OnErrorNotification += HandleOnlineError;
        OnlineManager.Instance.OnReconnectFailed -= HandleReconnectAttemptFailed;
        OnlineManager.Instance.OnReconnectFailed += HandleReconnectAttemptFailed;
    }

    private void StartCreateRoomFlow() {
        RequestGuardedEntry(PerformStartCreateRoomFlow, true);
    }

    /// <summary>
    /// isOnlineConnecting blocks a second start while one is running. The retry action points at
    /// the guarded wrapper, so a retry passes through the guard again.
    /// </summary>
    private void PerformStartCreateRoomFlow() {
        if (isOnlineConnecting) return;
        onlineErrorMessage = "";
        onlineLastRetryAction = StartCreateRoomFlow;
        isOnlineConnecting = true;
        onlineConnectingMessage = "Oda oluşturuluyor…";
        screenState = ScreenState.OnlineLobby;
        // Each flow gets a fresh id. CancelOnlineConnecting also bumps the counter, so a result
        // that arrives after a cancel or a newer flow is ignored.
        int opId = ++onlineUiOperationId;
        InitOnlineManager();
        // With no setup chosen, a default "2v2" config under the player's name is used.
        if (setupConfig == null) setupConfig = MatchConfig.CreateDefault("2v2", onlinePlayerName);
        if (useLocalNetworkMode) {
            bool ok = OnlineManager.Instance.StartHosting(onlinePlayerName, setupConfig.botDifficulty, onlineHostPort, null, setupConfig);
            // The local hosting result is applied only while this operation is still the current
            // one.
            if (opId != onlineUiOperationId) return;
            isOnlineConnecting = false;
            if (!ok) {
                onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
                onlineErrorCanRetry = true;
            }
        } else {
            StartCreateRoomInternetAsync(opId);
        }
    }

    /// <summary>
    /// async void, so the caller continues without waiting. The outcome is applied only if
    /// onlineUiOperationId is unchanged once the await returns.
    /// </summary>
    private async void StartCreateRoomInternetAsync(int uiOpId) {
        if (setupConfig == null) setupConfig = MatchConfig.CreateDefault("2v2", onlinePlayerName);
        bool ok = await OnlineManager.Instance.StartHostingRelayAsync(onlinePlayerName, setupConfig.botDifficulty, setupConfig);
        if (uiOpId != onlineUiOperationId) return;
        isOnlineConnecting = false;
        if (!ok) {
            onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
            onlineErrorCanRetry = true;
        }
    }

    private void StartJoinRoomFlow() {
        RequestGuardedEntry(PerformStartJoinRoomFlow, true);
    }

    private async void StartJoinRoomInternetAsync(int uiOpId, string code) {
        // A fresh join passes a null token, unlike the reconnect path, which passes its saved
        // token.
        bool ok = await OnlineManager.Instance.StartJoiningRelayAsync(code, onlinePlayerName, null);
        if (uiOpId != onlineUiOperationId) return;
        isOnlineConnecting = false;
        if (!ok) {
            onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
            onlineErrorCanRetry = true;
        }
    }

    /// <summary>
    /// Bumping the id voids any pending async flow. The in-flight and ready flags are cleared and
    /// OnlineManager is asked to cancel its pending work.
    /// </summary>
    private void CancelOnlineConnecting()
    {
        onlineUiOperationId++;
        isOnlineConnecting = false;
        isStartingMatch = false;
        isToggleReadyInFlight = false;
        toggleReadyTimedOut = false;
        onlineErrorMessage = "";
        if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
    }

    private void HandleOnlineDisconnectNotice(DisconnectNoticeData notice)
    {
        // The latest notice is stored even when it is null. A message appears only when a bot
        // takes over a player.
        currentDisconnectNotice = notice;
        if (notice != null && notice.isBotTakeover) {
            Notify(notice.playerName + "'in kontrolünü bot devraldı.");
        }
    }

    /// <summary>
    /// Any lobby update ends the connecting state. A pending ready toggle is confirmed only when
    /// this client's slot, matched by MySlotIndex, reports the expected ready value; otherwise it
    /// stays in flight.
    /// </summary>
    public void HandleOnlineLobbyUpdated(OnlineLobbyState lobby)
    {
        isOnlineConnecting = false;
        onlineErrorMessage = "";

        if (isToggleReadyInFlight && lobby != null && lobby.humanSlots != null)
        {
            if (OnlineManager.Instance != null)
            {
                var mySlot = lobby.humanSlots.FirstOrDefault(s => s != null && s.slotIndex == OnlineManager.Instance.MySlotIndex);
                if (mySlot != null && mySlot.isReady == expectedReadyState)
                {
                    isToggleReadyInFlight = false;
                    toggleReadyTimedOut = false;
                }
            }
        }
    }

    private void HandleOnlineMatchStarted()
    {
        // Clears every per-match UI and combat flag so that nothing from a previous match or lobby
        // carries into the new one.
        isStartingMatch = false;
        isToggleReadyInFlight = false;
        toggleReadyTimedOut = false;
        isOnlineMatch = true;
        screenState = ScreenState.Gameplay;
        modal = "";
        previousModal = "";
        activePrepareBattle = null;
        isAwaitingDefense = false;
        isOnlineMoveInFlight = false;
        lastInFlightCommandId = null;
        defenseHasCommitted = false;
        defenseTimeoutUntil = 0;
        battle = null;
        lastChangedRegion = -1;
        ClearAttackTrail();
        PlayCue(GameCue.Turn);
    }

    public void HandleReturnToLobbyReceived(OnlineLobbyState lobby)
    {
        // Clear online match flags so we don't send messages or loop into disconnected state
        isOnlineMatch = false;
        isOnlineDisconnected = false;
        isOnlineMoveInFlight = false;
        isStartingMatch = false;
        isToggleReadyInFlight = false;
        toggleReadyTimedOut = false;
        lastInFlightCommandId = null;
        pendingCommandId = null;

        modal = "";
        battle = null;
        // Clears the selection, card picks and last processed battle id so the lobby starts with
        // no leftover match input.
        selected = target = -1;
        lastChangedRegion = -1;
        cardSelection.Clear();
        lastProcessedBattleId = "";
        activePrepareBattle = null;
        isAwaitingDefense = false;
        isOnlineMoveInFlight = false;
        lastInFlightCommandId = null;
        ClearAttackTrail();

        screenState = ScreenState.OnlineLobby;
        Notify("Odaya dönüldü. Yeni maça başlamak için hazır olun.");
    }

    public void InitializeOnlineMatch(StartMatchData startData)
    {
        // Ignored once the player is back in the main menu, so a late start message can't pull
        // them into gameplay.
        if (screenState == ScreenState.MainMenu) return;

        isStartingMatch = false;
        isToggleReadyInFlight = false;
        if (startData != null && startData.initialSnapshot != null && OnlineManager.Instance != null)
        {
            // Takes the revision from the initial snapshot, so the snapshot applied below and
            // later updates line up with it.
            OnlineManager.Instance.CurrentRevision = startData.initialSnapshot.revision;
        }

        isOnlineMatch = true;
        screenState = ScreenState.Gameplay;
        modal = "";
        previousModal = "";
        activePrepareBattle = null;
        isAwaitingDefense = false;
        isOnlineMoveInFlight = false;
        lastInFlightCommandId = null;
        defenseHasCommitted = false;
        defenseTimeoutUntil = 0;
        battle = null;
        lastChangedRegion = -1;
        ClearAttackTrail();
        
        // With no model yet, a 3v3 placeholder match is built first so that its state object can
        // be overwritten from startData.
        if (model == null || model.State == null) {
            model = new WorldModel(map, null);
            model.NewTeamMatch(MatchConfig.Create3v3(0, 0, "Player"));
        }

        MatchState st = model.State;
        // The player count comes from playerNames, then from the snapshot's playerCount, then
        // defaults to 6. For example, null names with a snapshot count of 4 give n = 4 and
        // gameMode "team".
        int n = (startData != null && startData.playerNames != null && startData.playerNames.Length > 0)
            ? startData.playerNames.Length
            : (startData != null && startData.initialSnapshot != null && startData.initialSnapshot.playerCount > 0 ? startData.initialSnapshot.playerCount : 6);
            
        // Without a positive saveVersion, 7 is used.
        st.version = startData != null && startData.saveVersion > 0 ? startData.saveVersion : 7;
        st.gameMode = (n == 6) ? "team3v3" : "team";
        st.playerCount = n;
        st.isTeamMode = true;
        // The match counts as having a computer opponent if any player is a bot, or when the bot
        // list is missing.
        st.computerOpponent = startData != null && startData.playerIsBot != null ? startData.playerIsBot.Any(b => b) : true;
        st.guideEnabled = preferences != null ? preferences.guideEnabled : true;
        
        if (startData != null) {
            st.allowDistantFortify = startData.allowDistantFortify;
            st.allowDraftAid = startData.allowDraftAid;
            st.allowSkillDice = startData.allowSkillDice;
            st.isCombatCardPrototypeMatch = startData.isCombatCardPrototype || (startData.initialSnapshot != null && startData.initialSnapshot.isCombatCardPrototypeMatch);
            // Arrays are copied only when their length equals n; otherwise the model keeps its
            // current arrays. Clone stops later changes to startData from reaching the state.
            if (startData.playerBotLevels != null && startData.playerBotLevels.Length == n) {
                st.playerBotLevels = (int[])startData.playerBotLevels.Clone();
            }
        }
        
        if (startData != null && startData.playerNames != null && startData.playerNames.Length == n)
        {
            st.playerNames = (string[])startData.playerNames.Clone();
            st.player1Name = st.playerNames[0];
            // With a single name, player2Name repeats player1Name.
            st.player2Name = (st.playerNames.Length > 1) ? st.playerNames[1] : st.playerNames[0];
        }
        if (startData != null && startData.playerTeams != null && startData.playerTeams.Length == n) {
            st.playerTeams = (int[])startData.playerTeams.Clone();
        }
        if (startData != null && startData.playerIsBot != null && startData.playerIsBot.Length == n) {
            st.playerIsBot = (bool[])startData.playerIsBot.Clone();
        }
        if (OnlineManager.Instance != null && startData != null && startData.playerIsBotTakeover != null)
        {
            OnlineManager.Instance.UpdateClientBotTakeoverState(startData.playerIsBotTakeover);
        }
        
        // Elimination flags and card hands are rebuilt for n players, so stale entries from the
        // placeholder match are dropped.
        st.eliminated = new bool[n];
        st.hands = Enumerable.Range(0, n).Select(_ => new CardHand()).ToArray();
        isOnlineMoveInFlight = false;
        lastInFlightCommandId = null;
        pendingCommandId = null;

        // The snapshot is applied through the same handler as live state updates, but only when it
        // carries a player count or names.
        if (startData != null && startData.initialSnapshot != null && (startData.initialSnapshot.playerCount > 0 || (startData.initialSnapshot.playerNames != null && startData.initialSnapshot.playerNames.Length > 0)))
        {
            HandleOnlineStateUpdated(startData.initialSnapshot);
        }

        PlayCue(GameCue.Turn);
    }
}
}
