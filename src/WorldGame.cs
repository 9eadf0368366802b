/*
 * Runs the online side of the game, from creating or joining a room through the lobby and into
 * sending moves and reconnecting. The form and lobby methods check guard flags, change screen or
 * modal state, and call the shared OnlineManager instance, which does all the networking. A move
 * marks itself in flight with a fresh command id and the expected revision. UpdateOnlineGameplay
 * turns an unanswered move into a pending one and counts down the disconnect window, and
 * HasPendingOnlineMove stops any new move while either is set. Leaving clears local flags and
 * stored credentials before shutting down. Reconnecting merges stored session data with the
 * manager's values and starts a watcher coroutine tagged with an attempt id.
 */
using UnityEngine;
using System;
using System.Linq;
using BraleMex.TacticalBattle;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        // ——— Online match state ———
        public bool isOnlineMatch;
        /// <summary>
        /// Outside an online match every turn counts as local. Online, it needs a loaded state, a
        /// non-negative LocalOnlinePlayer, and that index equal to State.player. For example,
        /// LocalOnlinePlayer 1 with State.player 1 gives true, while -1 always gives false.
        /// </summary>
        public bool IsOnlineMyTurn()
        {
            if (!isOnlineMatch) return true;
            return model?.State != null && LocalOnlinePlayer >= 0 && LocalOnlinePlayer == model.State.player;
        }

        /// <summary>
        /// When true, joining takes a room code of any non-empty length. Reconnect sets it to the
        /// opposite of the session's relay flag.
        /// </summary>
        private bool useLocalNetworkMode = false;

        private bool showLeaveConfirmModal = false;
        private bool showAdvancedOptionsModal = false;
        private float nextToggleReadyAllowedUntil = 0f;
        private bool isStartingMatch;
        /// <summary>
        /// Set when a ready toggle is sent, and makes later toggles return early. Only
        /// ConfirmLeaveRoom clears it here.
        /// </summary>
        private bool isToggleReadyInFlight;
        /// <summary>
        /// Makes the timeout notice show once per request. Each new toggle resets it.
        /// </summary>
        private bool toggleReadyTimedOut;
        /// <summary>
        /// Holds the ready state the current toggle is meant to reach, the opposite of the slot's
        /// state when the toggle was sent.
        /// </summary>
        private bool expectedReadyState;
        /// <summary>
        /// Deadline on the Time.realtimeSinceStartup clock, so timeScale does not affect it. Set 5
        /// seconds after a toggle is sent.
        /// </summary>
        private float toggleReadyTimeout;

        // Public for testing
        public string OnlinePlayerName { get => onlinePlayerName; set => onlinePlayerName = value; }
        public string OnlineRoomCodeInput { get => onlineRoomCodeInput; set => onlineRoomCodeInput = value; }
        public bool UseLocalNetworkMode { get => useLocalNetworkMode; set => useLocalNetworkMode = value; }

        public bool ShowLeaveConfirmModal => showLeaveConfirmModal;
        public bool IsStartingMatch => isStartingMatch;
        public bool IsToggleReadyInFlight => isToggleReadyInFlight;
        public bool IsToggleReadyTimedOut => toggleReadyTimedOut;
        public bool IsCreateRoomTabActive => onlineSubState != OnlineConnectSubState.JoinRoom;
        /// <summary>
        /// Any one of these blocks both room forms. Since the check is modal != "", a null modal
        /// also counts as open.
        /// </summary>
        public bool IsOnlineModalOpen => isOnlineConnecting || showLeaveConfirmModal || showAdvancedOptionsModal || !string.IsNullOrEmpty(onlineErrorMessage) || modal != "";

        public void TriggerCreateRoomFlow()
        {
            StartCreateRoomFlow();
        }

        public void TriggerJoinRoomFlow()
        {
            StartJoinRoomFlow();
        }

        public void TriggerLeaveConfirmation()
        {
            showLeaveConfirmModal = true;
        }

        /// <summary>
        /// Resets every online and lobby flag and returns to the main menu before any network call,
        /// so the UI leaves the lobby even if no manager or connection exists.
        /// </summary>
        public void ConfirmLeaveRoom()
        {
            showLeaveConfirmModal = false;
            isOnlineMatch = false;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            lastProcessedBattleId = "";
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            pendingCommandId = null;
            toggleReadyTimedOut = false;
            screenState = ScreenState.MainMenu;
            showPlayOptions = false;
            onlineErrorMessage = "";
            
            // Clear stored session before network shutdown
            BraleMex.Online.OnlineSessionStorage.ClearSession();
            if (BraleMex.Online.OnlineManager.Instance != null)
            {
                BraleMex.Online.OnlineManager.Instance.ClearSessionCredentials();
            }
            
            // Shutdown only runs while connected. The host ends the session for everyone, with a
            // reason message, and a client only disconnects itself.
            if (BraleMex.Online.OnlineManager.Instance != null && BraleMex.Online.OnlineManager.Instance.IsConnected)
            {
                if (BraleMex.Online.OnlineManager.Instance.IsHost)
                {
                    BraleMex.Online.OnlineManager.Instance.HostEndSession("Oda kurucusu oturumu kapattı.");
                }
                else
                {
                    BraleMex.Online.OnlineManager.Instance.Disconnect();
                }
            }
            
            // Sets the connect screen back to the Create tab so the next visit does not open on
            // Join.
            onlineSubState = OnlineConnectSubState.CreateRoom;
            Notify("Odadan ayrıldınız.");
        }

        public void CancelLeaveRoom()
        {
            showLeaveConfirmModal = false;
        }

        /// <summary>
        /// Each check can reject on its own. Without local network mode a room code must be exactly
        /// 6 characters, so "ABC12" fails, while in local mode any non-empty code passes. A name
        /// made only of whitespace fails.
        /// </summary>
        public bool CanJoinRoomFromForm()
        {
            if (IsOnlineModalOpen || !GUI.enabled) return false;
            if (onlineSubState != OnlineConnectSubState.JoinRoom) return false;
            if (string.IsNullOrWhiteSpace(onlinePlayerName)) return false;
            if (string.IsNullOrEmpty(onlineRoomCodeInput)) return false;
            if (!useLocalNetworkMode && onlineRoomCodeInput.Length != 6) return false;
            if (isOnlineConnecting) return false;
            return true;
        }

        public void TryTriggerJoinRoomFromForm()
        {
            // Checks CanJoinRoomFromForm again here, so a click cannot start a join while a modal
            // is open or a connection is already under way.
            if (!CanJoinRoomFromForm()) return;
            PlayCue(BraleMex.GameCue.Select);
            StartJoinRoomFlow();
        }

        public bool CanCreateRoomFromForm()
        {
            if (IsOnlineModalOpen || !GUI.enabled) return false;
            if (!IsCreateRoomTabActive) return false;
            if (string.IsNullOrWhiteSpace(onlinePlayerName)) return false;
            if (isOnlineConnecting) return false;
            return true;
        }

        /// <summary>
        /// Opens match setup in online mode and does not connect yet. A default 2v2 config with the
        /// player's name is made only when none exists, so an earlier setupConfig is kept.
        /// </summary>
        public void TryTriggerCreateRoomFromForm()
        {
            if (!CanCreateRoomFromForm()) return;
            PlayCue(BraleMex.GameCue.Select);
            isOnlineSetup = true;
            if (setupConfig == null) setupConfig = MatchConfig.CreateDefault("2v2", onlinePlayerName);
            screenState = ScreenState.Setup;
        }

        public void SetOnlineErrorMessageForTest(string msg)
        {
            onlineErrorMessage = msg;
        }

        public void SetAdvancedOptionsModalForTest(bool open)
        {
            showAdvancedOptionsModal = open;
        }

        public void SetOnlineSubStateJoinForTest()
        {
            onlineSubState = OnlineConnectSubState.JoinRoom;
        }

        public void SetOnlineSubStateCreateForTest()
        {
            onlineSubState = OnlineConnectSubState.CreateRoom;
        }

        /// <summary>
        /// Counts 1 to 6 get a Turkish number word. Any other value, including 0 or a negative,
        /// shows its digits instead, so 7 gives "7 oyuncu ...".
        /// </summary>
        public static string GetLobbyHelperLine2Text(int humanCount)
        {
            string oyuncuWord;
            switch (humanCount)
            {
                case 1: oyuncuWord = "Bir"; break;
                case 2: oyuncuWord = "İki"; break;
                case 3: oyuncuWord = "Üç"; break;
                case 4: oyuncuWord = "Dört"; break;
                case 5: oyuncuWord = "Beş"; break;
                case 6: oyuncuWord = "Altı"; break;
                default: oyuncuWord = humanCount.ToString(); break;
            }
            return oyuncuWord + " oyuncu bağlanıp hazır olduğunda açılır.";
        }

        /// <summary>
        /// Only a host whose manager reports HostCanStartMatch may start, and isStartingMatch stops
        /// a second start while one is running.
        /// </summary>
        public void TriggerHostStartMatch()
        {
            var om = BraleMex.Online.OnlineManager.Instance;
            if (om != null && om.IsHost && om.HostCanStartMatch() && !isStartingMatch)
            {
                PlayCue(BraleMex.GameCue.Select);
                isStartingMatch = true;
                om.HostStartMatch();
                // If HostStartMatch returns and the match has still not started, the flag is
                // cleared so the host can try again.
                if (!om.MatchStarted)
                {
                    isStartingMatch = false;
                }
            }
        }

        /// <summary>
        /// Only shows a notice, once per request. isToggleReadyInFlight stays set, so
        /// TriggerToggleReadyClient keeps returning early after a timeout.
        /// </summary>
        public void CheckToggleReadyTimeout()
        {
            if (isToggleReadyInFlight && Time.realtimeSinceStartup > toggleReadyTimeout && !toggleReadyTimedOut)
            {
                toggleReadyTimedOut = true;
                Notify("Hazır durumu henüz doğrulanamadı. Sunucu yanıtı bekleniyor…");
            }
        }

        /// <summary>
        /// Sets the deadline and checks it right away. For example, passing 0 while a toggle is in
        /// flight trips the timeout at once.
        /// </summary>
        public void SetToggleReadyTimeoutForTest(float timeout)
        {
            toggleReadyTimeout = timeout;
            CheckToggleReadyTimeout();
        }

        /// <summary>
        /// Needs a connected manager. The check runs before the in-flight guard, so a stale request
        /// can raise its notice when the player clicks again.
        /// </summary>
        public void TriggerToggleReadyClient()
        {
            var om = BraleMex.Online.OnlineManager.Instance;
            if (om == null || !om.IsConnected) return;

            CheckToggleReadyTimeout();
            if (isToggleReadyInFlight) return;

            var lobby = om.CurrentLobby;
            // Finds the local slot by matching slotIndex to MySlotIndex and skips null entries. A
            // missing lobby, missing slot list, or no match counts as not ready, so the expected
            // state becomes true.
            var mySlot = lobby?.humanSlots?.FirstOrDefault(s => s != null && s.slotIndex == om.MySlotIndex);
            bool currentReady = mySlot != null && mySlot.isReady;

            PlayCue(BraleMex.GameCue.Select);
            isToggleReadyInFlight = true;
            toggleReadyTimedOut = false;
            expectedReadyState = !currentReady;
            // Example: sent at realtime 40.0, the notice can show from just after 45.0.
            toggleReadyTimeout = Time.realtimeSinceStartup + 5f;
            om.ToggleReady();
        }

        /// <summary>
        /// True while a move awaits its reply inside the 2.5-second window, and also after that
        /// window has passed and the command has moved to pending. Both cases block new moves.
        /// </summary>
        public bool HasPendingOnlineMove => isOnlineMoveInFlight || !string.IsNullOrEmpty(pendingCommandId);

        public bool isOnlineMoveInFlight;
        /// <summary>
        /// Deadline on the Time.unscaledTime clock. UpdateOnlineGameplay compares it against the
        /// current time.
        /// </summary>
        public float onlineMoveInFlightTimeout = 0f;
        /// <summary>
        /// Id of the command now in flight. It is copied into pendingCommandId when the reply
        /// window runs out.
        /// </summary>
        public string lastInFlightCommandId = null;
        /// <summary>
        /// Id of a command whose reply window ran out. While it is set, SendOnlineMove and
        /// SendOnlineAttackMove refuse to send.
        /// </summary>
        public string pendingCommandId = null;
        public float myTurnBannerUntil = 0f;
        public bool isOnlineDisconnected = false;
        public bool isReconnecting = false;
        /// <summary>
        /// Positive values count down in UpdateOnlineGameplay, and a negative value ends the
        /// session there.
        /// </summary>
        public float clientDisconnectCountdown = 0f;
        private Coroutine reconnectRoutine = null;
        /// <summary>
        /// Goes up by one on each reconnect attempt and is passed into that attempt's watcher
        /// coroutine.
        /// </summary>
        public int currentReconnectAttemptId = 0;

        public void SetOnlineMoveTimeoutForTest(float timeout)
        {
            onlineMoveInFlightTimeout = timeout;
        }

        /// <summary>
        /// Only one move can be outstanding at a time, and a second call returns silently.
        /// Attack-only arguments are sent as zero or false. With no OnlineManager instance the
        /// connection check is skipped and the expected revision defaults to 0.
        /// </summary>
        public void SendOnlineMove(
            BraleMex.Online.CommandType type,
            int src = -1, int tgt = -1, int amount = 0, int[] cards = null)
        {
            if (isOnlineMoveInFlight || !string.IsNullOrEmpty(pendingCommandId))
            {
                return;
            }

            // A winner index of 0 or higher means the match is decided, so moves are dropped
            // without a notice.
            if (model != null && model.State != null && model.State.winner >= 0)
            {
                return;
            }

            // Disconnected, reconnecting, or any manager status other than Connected blocks the
            // move and shows a notice instead.
            if (isOnlineDisconnected || isReconnecting || (BraleMex.Online.OnlineManager.Instance != null && BraleMex.Online.OnlineManager.Instance.ConnectionStatus != BraleMex.Online.OnlineConnectionStatus.Connected))
            {
                Notify("Bağlantı aktif değilken hamle gönderilemez.");
                return;
            }

            // Format "N" gives 32 hex digits with no hyphens, so each command gets its own id.
            string newCmdId = System.Guid.NewGuid().ToString("N");
            int expRev = BraleMex.Online.OnlineManager.Instance != null
                ? BraleMex.Online.OnlineManager.Instance.CurrentRevision
                : 0;

            lastInFlightCommandId = newCmdId;
            // Records the manager revision at send time. It carries over to the pending slot if no
            // reply comes in time.
            lastInFlightExpectedRevision = expRev;
            isOnlineMoveInFlight = true;
            // Example: sent at unscaled time 10.0, the move is treated as unanswered once the time
            // passes 12.5.
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;

            if (BraleMex.Online.OnlineManager.Instance != null)
            {
                BraleMex.Online.OnlineManager.Instance.SendMoveCommand(
                    type, src, tgt, amount, cards, newCmdId, 0, 0f, false, 0f);
            }
        }

        /// <summary>
        /// Uses the same guards and in-flight bookkeeping as SendOnlineMove. The command type is
        /// always Attack, with amount 0 and no cards, and it adds the dice count and timing values.
        /// </summary>
        public void SendOnlineAttackMove(int src, int tgt, int attackDice, float timingValue, bool hasTiming, float elapsedSeconds = 0f)
        {
            if (isOnlineMoveInFlight || !string.IsNullOrEmpty(pendingCommandId))
            {
                return;
            }

            if (model != null && model.State != null && model.State.winner >= 0)
            {
                return;
            }

            if (isOnlineDisconnected || isReconnecting || (BraleMex.Online.OnlineManager.Instance != null && BraleMex.Online.OnlineManager.Instance.ConnectionStatus != BraleMex.Online.OnlineConnectionStatus.Connected))
            {
                Notify("Bağlantı aktif değilken hamle gönderilemez.");
                return;
            }

            string newCmdId = System.Guid.NewGuid().ToString("N");
            int expRev = BraleMex.Online.OnlineManager.Instance != null
                ? BraleMex.Online.OnlineManager.Instance.CurrentRevision
                : 0;

            lastInFlightCommandId = newCmdId;
            lastInFlightExpectedRevision = expRev;
            isOnlineMoveInFlight = true;
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;

            if (BraleMex.Online.OnlineManager.Instance != null)
            {
                BraleMex.Online.OnlineManager.Instance.SendMoveCommand(
                    BraleMex.Online.CommandType.Attack, src, tgt, 0, null, newCmdId, attackDice, timingValue, hasTiming, elapsedSeconds);
            }
        }

        /// <summary>
        /// Handles two separate timers, the move reply window and the disconnect countdown. Both
        /// use the unscaled clock, so pausing through timeScale does not stop them.
        /// </summary>
        public void UpdateOnlineGameplay()
        {
            if (isOnlineMoveInFlight && Time.unscaledTime > onlineMoveInFlightTimeout)
            {
                isOnlineMoveInFlight = false;
                // An unanswered command moves to pending instead of being dropped, so
                // HasPendingOnlineMove stays true and new moves stay blocked. The in-flight
                // revision is then set to -1.
                pendingCommandId = lastInFlightCommandId;
                pendingCommandExpectedRevision = lastInFlightExpectedRevision;
                lastInFlightCommandId = null;
                lastInFlightExpectedRevision = -1;
            }

            if (isOnlineDisconnected && clientDisconnectCountdown > 0f)
            {
                clientDisconnectCountdown -= Time.unscaledDeltaTime;
                // The countdown is clamped at 0 once it runs out. At exactly 0 neither branch
                // fires, so only a countdown that is already negative when this runs reaches the
                // teardown.
                if (clientDisconnectCountdown < 0f)
                {
                    clientDisconnectCountdown = 0f;
                }
            }
            else if (isOnlineDisconnected && clientDisconnectCountdown < 0f)
            {
                // A negative countdown ends the reconnect window: tear the session down.
                isOnlineMatch = false;
                // isOnlineMatch is cleared just before this call, while the disconnect reason is
                // passed through.
                HandleOnlineSessionEnded(onlineDisconnectReason, false);
            }
        }

        /// <summary>
        /// Does nothing while a reconnect is already running or when no OnlineManager exists. It
        /// gathers room, token, relay flag, and host address from the manager, then lets stored
        /// session data override them.
        /// </summary>
        public void ReconnectOnlineMatch()
        {
            if (isReconnecting) return;
            if (BraleMex.Online.OnlineManager.Instance == null) return;

            // Load session payload from storage
            var payload = BraleMex.Online.OnlineSessionStorage.LoadSession();

            string token = BraleMex.Online.OnlineManager.Instance.ReconnectToken;
            string room = BraleMex.Online.OnlineManager.Instance.RoomCode;
            bool isRelay = BraleMex.Online.OnlineManager.Instance.IsRelaySession;
            string ip = BraleMex.Online.OnlineManager.Instance.HostIp;
            ushort port = BraleMex.Online.OnlineManager.Instance.HostPort;

            if (payload != null)
            {
                // Stored token, room, and name are used only when the manager lacks either token
                // or room. For example, a manager with a room but an empty token takes all three
                // from storage.
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(room))
                {
                    token = payload.reconnectToken;
                    room = payload.roomCode;
                    onlinePlayerName = payload.playerName;
                }

                // The relay flag always comes from storage when a payload exists. The IP and port
                // are taken from storage only when non-empty or positive, and otherwise the
                // manager's values stay.
                isRelay = payload.isRelay;
                if (!string.IsNullOrEmpty(payload.hostIp)) ip = payload.hostIp;
                if (payload.hostPort > 0) port = payload.hostPort;

                useLocalNetworkMode = !payload.isRelay;
                onlineHostIp = ip;
                onlineHostPort = port;

                // Writes the merged values back into the manager, so the watcher and the manager
                // use the same session details.
                BraleMex.Online.OnlineManager.Instance.SetSessionType(isRelay, ip, port);
                BraleMex.Online.OnlineManager.Instance.SetReconnectCredentials(room, token, onlinePlayerName, payload.slotIndex, payload.playerIndex);
            }
            else
            {
                // With no stored payload the UI fields copy the manager's session. A port of 0
                // leaves the current onlineHostPort unchanged.
                useLocalNetworkMode = !BraleMex.Online.OnlineManager.Instance.IsRelaySession;
                onlineHostIp = BraleMex.Online.OnlineManager.Instance.HostIp;
                if (BraleMex.Online.OnlineManager.Instance.HostPort > 0) onlineHostPort = BraleMex.Online.OnlineManager.Instance.HostPort;
            }

            // Without both a token and a room code, reconnecting cannot work. The stored session
            // and credentials are wiped, and the player goes back to the main menu.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(room))
            {
                isOnlineDisconnected = false;
                isReconnecting = false;
                isOnlineMatch = false;
                screenState = ScreenState.MainMenu;
                BraleMex.Online.OnlineSessionStorage.ClearSession();
                if (BraleMex.Online.OnlineManager.Instance != null)
                {
                    BraleMex.Online.OnlineManager.Instance.ClearSessionCredentials();
                }
                Notify("Yeniden bağlanma anahtarı bulunamadı.");
                return;
            }

            isReconnecting = true;
            reconnectErrorMessage = "";
            Notify("Odaya yeniden bağlanılıyor...");

            // Sets the status to Reconnecting, which also makes the send methods refuse moves
            // until it changes.
            BraleMex.Online.OnlineManager.Instance.SetConnectionStatus(BraleMex.Online.OnlineConnectionStatus.Reconnecting);

            // Stops any earlier watcher so only one runs, and the new attempt id sets the fresh
            // watcher apart from earlier ones.
            if (reconnectRoutine != null)
            {
                StopCoroutine(reconnectRoutine);
                reconnectRoutine = null;
            }
            currentReconnectAttemptId++;
            reconnectRoutine = StartCoroutine(ReconnectWatcherRoutine(room, token, isRelay, ip, port, currentReconnectAttemptId));
        }

        // ——— Online Connection UI Styles & Flow ———
        private GUIStyle odaBrand, odaTitle, odaSubtitle, odaBackBtn, odaFormPanel, odaFieldLabel, odaInputName, odaTabActive, odaTabInactive, odaInfoTitle, odaInfoDesc, odaCodeLabel, odaInputCode, odaPasteBtn, odaTipText, odaBtnActionCoral, odaBtnActionDisabled, odaFooterNote, odaFormError, odaExpPanel, odaExpTitle, odaStepCircle, odaStepTitle, odaStepDesc, odaAdvLink, odaBottomSlogan, odaLobbyBrand, odaLobbyTitle, odaLeaveBtn, odaCodePanel, odaCodeBig, odaCodeDesc, odaCodeSubline, odaCopyBtn, odaHumanPanel, odaBotPanel, odaTeamHeaderLeft, odaTeamHeaderRight, odaCountText, odaSlotRow, odaSlotName, odaSlotRole, odaBadgeReady, odaBadgeNotReady, odaBadgeEmpty, odaBadgeReconnecting, odaBadgeBot, odaStatusText, odaHelperLine1, odaHelperLine2, odaModalPanel, odaModalTitle, odaModalMsg;
        private bool odaStylesReady;

        // ——— Tactical radikal revizyon durumu (UI/model) ———
        private TacticalBattleSubState tacticalSubState = TacticalBattleSubState.Setup;
        private TacticalRoster tacticalAttackerRoster;
        private TacticalRoster tacticalDefenderRoster;
        private TacticalBattleState tacticalBattleState;
        private TacticalBattleState tacticalPreviewState;
        /// <summary>
        /// The clash visuals start hidden, before any tactical presentation has begun.
        /// </summary>
        private TacticalClashVisualPhase tacticalVisualPhase = TacticalClashVisualPhase.Hidden;
        private TacticalClashVisualSnapshot tacticalCurrentSnapshot;
        private float tacticalVisualStartTime;
        private float tacticalVisualElapsedTime;
        private int tacticalPresentationGeneration;
        private bool tacticalAutoPlay;
        private bool tacticalAutoStepTriggered;
        private bool tacticalShowDetailsModal;
        private string tacticalErrorMessage = "";
        private Vector2 tacticalAttackerScroll;
        private Vector2 tacticalDefenderScroll;
        private Vector2 tacticalLogScroll;
        private Vector2 tacticalModalScroll;
        private int tacticalMobileTab;
        public bool tacticalBotPresentationPaused = false;
        private float tacticalResultTimer = 0f;
        public float tacticalInitialWaitElapsed = 0f;
        private Coroutine tacticalPresentationCoroutine;
        public TacticalUnitType chosenDeployType = TacticalUnitType.Taarruz;
        public TacticalMapEngagement tacticalMapEngagement;

        private int advanceAmount;
        private AtlasDiceStage atlasDiceStage = null;
        private bool atlasDiceFailed;
        private bool atlasQaNoScreens = false;
        private GameAudio gameAudio;
        private int helpPage;
        private Vector2 helpScroll;
        private int newMatchLevel;
        private Vector2 routeScroll;
        private GamePreferences pendingPreferences;
        private string preferencesPath;
        private bool pendingGuide;
        private bool saveRecovered;
        private SaveSession saveSession;
        private string currentSaveSessionLockPath;
        private bool saveBusy;
        private float ignoreBoardMouseUntil = 0f;

        public ScreenState screenState = ScreenState.MainMenu;
        public bool showPlayOptions;
        public bool isOnlineSetup;
        public MatchConfig setupConfig;
        public int setupMode;
        private int setupBotLevel = 2;

        // ——— Launch Experience V1 Modern Mobile UI Styles & Resources ———
        private GUIStyle v1Title, v1Subtitle, v1Italic, v1Heading, v1Body, v1Small;
        private GUIStyle v1BtnCoral, v1BtnDark, v1BtnGold, v1BtnDisabled;
        private GUIStyle v1Panel, v1PanelRed, v1PanelBlue;
        private GUIStyle v1InputBox, v1Counter;

        // ——— UX Polish Primary Menu & Choice Styles ———
        private GUIStyle v1MenuTopTitle;
        private GUIStyle v1MenuMainTitle;
        private GUIStyle v1MenuSubtitle;
        private GUIStyle v1MenuSlogan;
        private GUIStyle v1MenuBottomSlogan;
        private GUIStyle v1MenuVersionInfo;
        private GUIStyle v1MenuBtnOyna;
        private GUIStyle v1MenuCardDark;
        private GUIStyle v1MenuCardDisabled;
        private GUIStyle v1MenuBtnSmall;
        private GUIStyle v1MenuChoicePanel;
        private GUIStyle v1MenuOptionOnline;
        private GUIStyle v1MenuOptionDevice;
        private GUIStyle v1MenuExitLink;
        private GUIStyle v1MenuBackLink;
        
        private GUIStyle v1MenuSubLink;
        private GUIStyle v1MenuPanelTitle;
        private GUIStyle v1MenuPanelSubtitle;
        private GUIStyle v1MenuNotificationBox;
        private GUIStyle v1MenuNotificationText;

        private Font v1Font;
        private bool v1StylesReady;

        /// <summary>
        /// The mandatory update check starts in the Checking state.
        /// </summary>
        public MandatoryUpdateState mandatoryUpdateState = MandatoryUpdateState.Checking;
        public UpdateCheckResult activeUpdateCheckResult;
        public Coroutine updateCheckCoroutine;

        public bool autoUpdateCheckInProgress = false;
        public bool autoUpdatePendingShow = false;
        public UpdateCheckResult pendingAutoUpdateResult;
        public InAppUpdateState inAppUpdateState = InAppUpdateState.None;
        public float inAppUpdateProgress = 0f;
        public long inAppUpdateDownloadedBytes = 0;
        public long inAppUpdateTotalBytes = -1;
        public Coroutine inAppUpdateCoroutine;
        public int currentUpdateQuerySequence = 0;
        public Action pendingGuardedEntryAction;
        public bool skipFreshCheckForTest;

        // ——— Connect-first Online Session Flow ———
        private bool isOnlineConnecting;
        private bool onlineErrorCanRetry;
        private Action onlineLastRetryAction;
        private int onlineUiOperationId;
        private float copyFeedbackUntil;
        private DisconnectNoticeData currentDisconnectNotice;

        // ——— Host Lobby Assembly & Bot Configuration ———
        public OnlineBattlePrepareData activePrepareBattle;
        public bool isAwaitingDefense = false;
        public bool defenseHasCommitted = false;
        public float defenseTimeoutUntil = 0f;

        /// <summary>
        /// Read by IsOnlineMyTurn and the move senders, which use State.player and State.winner.
        /// </summary>
        private WorldModel model;
        private WorldMap map;
        private Texture2D[] textures;
        private Texture2D[] outlines;
        private Texture2D hit;
        private Texture2D circle;
        private Texture2D pixel;
        private Texture2D buttonNormal;
        private Texture2D buttonHover;
        private Texture2D buttonActive;
        private Texture2D seaLinks;
        private GUIStyle title;
        private GUIStyle label;
        private GUIStyle small;
        private GUIStyle button;
        private GUIStyle heading;
        private GUIStyle counter;
        private Texture2D[] cardImages;
        private Texture2D[] diceImages;
        private int cardViewer;
        private int incomeViewer;
        private float battleRevealAt=-1f, battleResultUntil;
        private Vector2 pan;
        private Vector2 dragStart;
        private Vector2 panStart;
        private Vector2 scroll;
        private float ignoreUiClickUntil;
        private bool dragging;
        private bool moved;
        private bool unresolvedSave;
        private bool historyCurrentTurn;
        private Vector2 historyScroll;
        private float messageUntil;
        private Battle battle = null;
        public bool isTimingCharging;
        public bool timingMeterStopped;
        public bool attackerSkillSuccess;
        public bool defenderSkillSuccess;
        public float timingInitialPhase;
        public int combatCardFocusStock = 0;
        public int combatCardPrecisionStock = 0;
        public CombatCardType activeCombatCard = CombatCardType.None;
        public int attackerBonusEarnedLast = 0;
        public int defenderBonusEarnedLast = 0;
        private MapFeedback lastFeedback;
        private Rect board;
        private Vector2 pointerStart;
        private string savePath;
        private float nextAiTime;
        private int aiAttacks;
        private int conquestBannerMoved;
        private float conquestBannerUntil;
        private bool pendingConquestBanner;
        public bool forceMobileCardLayout = false;
        public BattleFlowState battleFlow = BattleFlowState.SelectTarget;
        public float timingStartTime;
        public float battleTimeoutAt;
        public AttackTrail lastAttackTrail;
        public bool cachedSaveExists;
        public bool cachedClassicExists;
        public bool cachedTacticalExists;
    }
}
