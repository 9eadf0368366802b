/*
 * Runs an online match room over Netcode named messages, either on a direct LAN endpoint or
 * through a Relay session of the multiplayer services. The hosting and joining methods first tear
 * down any earlier network and bump CurrentOperationId, and the async ones drop their result when
 * that id has moved on. On the host, incoming messages reach the HostHandle methods, which edit
 * CurrentLobby or HostModel, raise CurrentRevision and push per-seat snapshots, while Update
 * drives reservation countdowns, the battle race timeout and bot steps. On a client, the
 * ClientHandle methods copy what arrives into the public properties and raise the matching events.
 * The host's own actions go through SendToServer, which calls the host handler directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;

namespace BraleMex.Online
{
    /// <summary>
    /// The online room. The host holds the only authoritative model: it seats the players, takes
    /// their ready flags and moves, checks each move against the match id, the revision, the turn
    /// and its command id, plays the bots and the battle race, and sends every seat its own
    /// snapshot. A client mirrors what the host sends. Messages are JSON strings in named messages.
    /// All work runs on the main thread.
    /// </summary>
    public class OnlineManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance in Awake; any later copy destroys its own GameObject.
        /// </summary>
        public static OnlineManager Instance { get; private set; }

        public event Action<OnlineLobbyState> OnLobbyUpdated;
        public event Action OnMatchStarted;
        public event Action<OnlineStateSnapshot> OnStateUpdated;
        public event Action<OnlineBattlePrepareData> OnBattlePrepared;
        public event Action<OnlineSelectCombatCardResponseData> OnCombatCardSelected;
        public event Action<OnlineBattleEventData> OnBattleReceived;
        public event Action<DisconnectNoticeData> OnDisconnectNotice;
        /// <summary>
        /// The bool is true when the host ended the session by message and false when an accepted
        /// client lost its transport.
        /// </summary>
        public event Action<string, bool> OnSessionEnded;
        public event Action<string> OnErrorNotification;
        /// <summary>
        /// Raised when a token-based attempt is refused by the host or its connection drops before
        /// it was accepted.
        /// </summary>
        public event Action<string> OnReconnectFailed;

        // Test hooks: they replace the service sign-in of a relay host, and the whole relay join.
        public Func<int, Task> CustomServicesInitializer;
        /// <summary>
        /// When set, StartJoiningRelayAsync returns this handler's result (code, name, token)
        /// without starting a transport or registering handlers.
        /// </summary>
        public Func<string, string, string, Task<bool>> CustomJoinRelayAsyncHandler;

        public bool IsHost { get; private set; }
        public bool IsConnected { get; private set; }
        public OnlineConnectionStatus ConnectionStatus { get; private set; }
        public bool MatchStarted { get; private set; }
        public string MatchId { get; private set; } = "";
        /// <summary>
        /// A client copies it from every snapshot it receives; SendMoveCommand stamps it as
        /// expectedRevision, and the host refuses any command whose value differs from its own.
        /// </summary>
        public int CurrentRevision { get; set; }
        public OnlineLobbyState CurrentLobby { get; private set; }
        /// <summary>
        /// Exists only on the host, from HostStartMatch until ShutdownNetwork.
        /// </summary>
        public WorldModel HostModel { get; private set; }
        /// <summary>
        /// -1 means no seat, which is the value after ShutdownNetwork.
        /// </summary>
        public int MySlotIndex { get; private set; } = -1;
        public int MyPlayerIndex { get; private set; } = -1;
        public string MyPlayerName { get; private set; } = "";
        public string RoomCode { get; private set; } = "";
        public string ReconnectToken { get; private set; } = "";
        public bool IsRelaySession { get; private set; }
        public string HostIp { get; private set; } = "";
        public ushort HostPort { get; private set; }
        public string ServicesStatus { get; private set; } = "";
        public DisconnectNoticeData ActiveDisconnect { get; private set; }
        /// <summary>
        /// Incremented by every start, cancel and ShutdownNetwork; the async start methods capture
        /// it and compare after each await to detect that a newer operation took over.
        /// </summary>
        public int CurrentOperationId { get; private set; }

        /// <summary>
        /// Before any NetworkManager has been found or created this reports ServerClientId.
        /// </summary>
        public ulong LocalClientId => network != null ? network.LocalClientId : NetworkManager.ServerClientId;

        public bool IsBotRunning
        {
            get
            {
                // The host decides from its own model and takeover flags.
                if (IsHost)
                {
                    return MatchStarted && HostModel != null && HostModel.State.winner < 0 && IsBotSeat(HostModel.State.player);
                }
                // A client only knows the latest snapshot; the seat to move counts as a bot when
                // it is a bot or has been taken over.
                OnlineStateSnapshot s = latestSnapshot;
                return MatchStarted && s != null && s.winner < 0 && (Flag(s.playerIsBot, s.player) || Flag(s.playerIsBotTakeover, s.player));
            }
        }

        /// <summary>
        /// How long a battle race stays open before ResolveRace rolls with whatever inputs arrived.
        /// </summary>
        private const float BattleTimeoutSeconds = 15f;
        /// <summary>
        /// Delay between bot moves on the host, and also the delay before the first bot step after
        /// a match starts.
        /// </summary>
        private const float BotStepSeconds = 0.3f;
        /// <summary>
        /// How long a dropped player's seat is held before a bot takes it over.
        /// </summary>
        private const int ReservationSeconds = 60;
        private const string ReturnLobbyMessage = "Risk_ReturnLobby";

        private WorldGame controller;
        private NetworkManager network;
        private ISession session;
        private bool transportUp;
        /// <summary>
        /// True once the host has accepted this client (or at once for a host). It decides whether
        /// a lost transport is reported as a session end or as a failed connection, and whether
        /// CancelPendingOperation stops the transport.
        /// </summary>
        private bool accepted;
        /// <summary>
        /// Token sent when the transport connects; empty means a fresh join request instead of a
        /// reconnect.
        /// </summary>
        private string pendingToken = "";
        /// <summary>
        /// Names to unregister in StopTransport; the Add in RegisterHandlers also keeps a name from
        /// being registered twice.
        /// </summary>
        private readonly HashSet<string> registeredHandlers = new HashSet<string>();

        // Host state.
        private readonly Dictionary<ulong, int> clientSlots = new Dictionary<ulong, int>();
        /// <summary>
        /// Reconnect token per slot; a slot without an entry cannot be reclaimed.
        /// </summary>
        private readonly Dictionary<int, string> slotTokens = new Dictionary<int, string>();
        /// <summary>
        /// Per-slot mobile flag reported at join, read by SeatMobile when a race opens.
        /// </summary>
        private readonly Dictionary<int, bool> slotMobile = new Dictionary<int, bool>();
        /// <summary>
        /// Realtime value at which a dropped seat is handed to a bot; read by TickReservations.
        /// </summary>
        private readonly Dictionary<int, float> reservationDeadlines = new Dictionary<int, float>();
        /// <summary>
        /// Command ids already applied in this match, so a repeated command is acknowledged instead
        /// of applied twice.
        /// </summary>
        private readonly HashSet<string> executedCommandIds = new HashSet<string>();
        /// <summary>
        /// Per player index: true when a bot plays a human seat. Sized to the player count at match
        /// start and emptied again outside a match.
        /// </summary>
        private bool[] takeover = new bool[0];
        /// <summary>
        /// The open battle waiting for both sides' inputs; while it is set, moves are refused and
        /// bot steps wait.
        /// </summary>
        private OnlineBattlePrepareData race;
        private float raceStartTime;
        private BattleInputData attackInput, defenseInput;
        private float nextBotTime;
        /// <summary>
        /// Battle rounds the bot has fought in the current turn, reset whenever botTurnKey changes.
        /// </summary>
        private int botAttacks;
        /// <summary>
        /// turn * 16 + player of the last bot step; -1 forces a reset on the first step of a match.
        /// </summary>
        private int botTurnKey = -1;

        // Client state.
        private OnlineStateSnapshot latestSnapshot;
        /// <summary>
        /// Copy of the takeover flags a client was last given through UpdateClientBotTakeoverState.
        /// </summary>
        private bool[] clientTakeover;

        private void Awake()
        {
            // A second manager removes itself so Instance keeps pointing at the first.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void BindController(WorldGame controller)
        {
            this.controller = controller;
        }

        private void Update()
        {
            // Only a reservation notice counts down here, by unscaled time and never below 0; it
            // is for display, as the host itself works from reservationDeadlines.
            if (ActiveDisconnect != null && !ActiveDisconnect.isBotTakeover && ActiveDisconnect.timeoutSeconds > 0f)
            {
                ActiveDisconnect.timeoutSeconds = Mathf.Max(0f, ActiveDisconnect.timeoutSeconds - Time.unscaledDeltaTime);
            }
            // Everything below is host work during a running match.
            if (!IsHost || !MatchStarted || HostModel == null) return;
            TickReservations();
            if (race != null)
            {
                // Once the race has been open for its timeout in realtime it is resolved with
                // whatever inputs arrived; the return keeps bots from moving while a race is open.
                if (Time.realtimeSinceStartup - raceStartTime >= race.timeoutSeconds) ResolveRace();
                return;
            }
            if (IsBotRunning && Time.realtimeSinceStartup >= nextBotTime) BotStep();
        }

        // ---------------------------------------------------------------- text helpers

        public static string CleanInvisibleCharacters(string raw)
        {
            // Drops every character that is whitespace, a control or in the Unicode Format
            // category and keeps the rest in order; null gives "". Example: " ab c" followed by a
            // newline becomes "abc".
            if (raw == null) return "";
            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drops invisible characters and whitespace and upper-cases; it never pads or cuts, so the
        /// caller can still see a wrong length or character.
        /// </summary>
        public static string SanitizeRelayRoomCode(string raw)
        {
            // Example: " ab-c1 " becomes "AB-C1".
            return CleanInvisibleCharacters(raw).ToUpperInvariant();
        }

        public static string CategorizeError(Exception ex, string fallback)
        {
            // Type name, message and inner message are joined so each keyword check searches all
            // three at once.
            string text = ex == null ? "" : ex.GetType().Name + " " + ex.Message + " " + (ex.InnerException != null ? ex.InnerException.Message : "");
            bool Has(string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
            // The checks run in this order and the first hit wins: a TimeoutException whose
            // message also contains "not found" gets the not-found text.
            if (Has("join code not found") || Has("404") || Has("not found") || Has("SessionNotFound"))
                return "Oda bulunamadı. Oda kodunu kontrol et.";
            if (ex is TimeoutException || Has("timeout") || Has("timed out"))
                return "Zaman aşımı: sunucu yanıt vermedi.";
            if (ex is SocketException || Has("network") || Has("socket") || Has("connection"))
                return "Ağ bağlantısı kurulamadı.";
            // The fallback is used only when no keyword matched; an empty fallback gives the
            // generic text followed by the exception message.
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            return "Bağlantı hatası: " + (ex != null ? ex.Message : "");
        }

        // ---------------------------------------------------------------- session setters

        public void SetSessionType(bool isRelay, string hostIp, ushort hostPort)
        {
            // Only stores the values; nothing connects here.
            IsRelaySession = isRelay;
            HostIp = hostIp ?? "";
            HostPort = hostPort;
        }

        public void SetReconnectCredentials(string roomCode, string reconnectToken, string playerName, int slotIndex, int playerIndex)
        {
            // Null arguments are stored as "".
            RoomCode = roomCode ?? "";
            ReconnectToken = reconnectToken ?? "";
            MyPlayerName = playerName ?? "";
            MySlotIndex = slotIndex;
            MyPlayerIndex = playerIndex;
        }

        public void SetConnectionStatus(OnlineConnectionStatus status)
        {
            ConnectionStatus = status;
        }

        /// <summary>
        /// Drops the token, so nothing rejoins on its own; the room code, seat and name stay for
        /// the next match in the same room.
        /// </summary>
        public void ClearSessionCredentials()
        {
            ReconnectToken = "";
        }

        // ---------------------------------------------------------------- hosting

        public bool StartHosting(string playerName, int botDifficulty, ushort port, string roomCode = null, MatchConfig config = null)
        {
            // Always shuts down first, so any earlier host or client session is gone before the
            // port is bound.
            ShutdownNetwork();
            CurrentOperationId++;
            try
            {
                NetworkManager nm = Network();
                string address = LanAddress();
                nm.GetComponent<UnityTransport>().SetConnectionData(address, port, "0.0.0.0");
                // StartHost returned false, so transportUp is still false and StopTransport will
                // not call Shutdown on a host that never ran.
                if (!nm.StartHost())
                {
                    ServicesStatus = "Oda kurulamadı: " + port + " numaralı port kullanılamıyor.";
                    StopTransport();
                    return false;
                }
                transportUp = true;
                // Without an explicit code the room code is "address:port", for example the LAN
                // address followed by ":7777", which StartJoining parses back into an endpoint.
                BeginHostSession(playerName, botDifficulty, config, roomCode ?? address + ":" + port, false, address, port);
                return true;
            }
            catch (Exception ex)
            {
                ServicesStatus = "Oda kurulamadı: " + ex.Message;
                StopTransport();
                return false;
            }
        }

        public async Task<bool> StartHostingRelayAsync(string playerName, int botDifficulty, MatchConfig config)
        {
            ShutdownNetwork();
            // The captured id is compared after each await below; a mismatch means a newer start,
            // cancel or shutdown happened and this result is dropped.
            int op = ++CurrentOperationId;
            try
            {
                ServicesStatus = "Çevrimiçi servislere bağlanılıyor…";
                // The test initializer replaces the service sign-in and is passed 0.
                if (CustomServicesInitializer != null) await CustomServicesInitializer(0);
                else await SignInAsync();
                if (op != CurrentOperationId) return false;
                Network();
                // Set before the session is created, so StopTransport on a later failure or
                // shutdown calls Shutdown on the network manager.
                transportUp = true;
                // Six players, one per match slot.
                IHostSession created = await MultiplayerService.Instance.CreateSessionAsync(new SessionOptions { MaxPlayers = 6 }.WithRelayNetwork());
                if (op != CurrentOperationId) return false;
                session = created;
                BeginHostSession(playerName, botDifficulty, config, created.Code, true, "", 0);
                return true;
            }
            catch (Exception ex)
            {
                // A failure that arrives after a newer operation started is ignored, so it cannot
                // overwrite that operation's status text.
                if (op != CurrentOperationId) return false;
                ServicesStatus = CategorizeError(ex, "Oda oluşturulamadı.");
                StopTransport();
                return false;
            }
        }

        private void BeginHostSession(string playerName, int botDifficulty, MatchConfig config, string roomCode, bool isRelay, string hostIp, ushort hostPort)
        {
            // Host handlers are registered before the host is marked connected and the lobby is
            // announced.
            RegisterHandlers(true);
            IsHost = true;
            IsConnected = true;
            accepted = true;
            ConnectionStatus = OnlineConnectionStatus.Connected;
            IsRelaySession = isRelay;
            HostIp = hostIp;
            HostPort = hostPort;
            RoomCode = roomCode;
            // A fresh match id already exists in the lobby; HostStartMatch replaces it when the
            // match begins.
            MatchId = NewId();
            MatchStarted = false;
            CurrentRevision = 0;
            MyPlayerName = playerName ?? "";
            ServicesStatus = "Oda kuruldu.";

            // Without a config a 3v3 setup is created from the bot difficulty and the host's name.
            MatchConfig cfg = config ?? MatchConfig.Create3v3(botDifficulty, 0, playerName);
            var lobby = new OnlineLobbyState { config = cfg };
            // Human slots are listed in slotId order with their player index taken from the
            // config.
            foreach (MatchSlot slot in cfg.ActiveSlots.Where(s => s.IsHuman).OrderBy(s => s.slotId))
            {
                lobby.humanSlots.Add(new OnlineLobbySlot { slotIndex = slot.slotId, teamId = slot.teamId, playerIndex = cfg.GetPlayerIndexForSlot(slot.slotId) });
            }
            lobby.botNames = cfg.ActiveSlots.Where(s => s.IsBot).OrderBy(s => s.slotId).Select(s => s.name).ToList();
            // The host takes the lowest human slot; a config with no human slot throws here, and
            // both start methods catch that and report it as a failed room.
            OnlineLobbySlot own = lobby.humanSlots[0];
            own.playerName = MyPlayerName;
            // The host is always connected and ready, which is why GetStartMatchGuardReason only
            // checks non-host slots for readiness.
            own.isHost = own.isConnected = own.isReady = true;
            slotMobile[own.slotIndex] = Application.isMobilePlatform;
            MySlotIndex = own.slotIndex;
            MyPlayerIndex = own.playerIndex;
            CurrentLobby = lobby;
            OnLobbyUpdated?.Invoke(lobby);
        }

        // ---------------------------------------------------------------- joining

        public bool StartJoining(string roomCode, string playerName, string reconnectToken, string hostIp, ushort hostPort)
        {
            // The network is torn down only when something is running, so an idle join starts
            // without a redundant shutdown.
            if (transportUp || IsHost) ShutdownNetwork();
            CurrentOperationId++;
            // A LAN room code is "host:port"; it names the endpoint when it parses.
            int colon = roomCode == null ? -1 : roomCode.LastIndexOf(':');
            // Example: "host:7777" sets hostIp to "host" and the port to 7777. A code without a
            // colon, with the colon first, or with a port outside 0 to 65535 keeps the passed
            // endpoint.
            if (colon > 0 && ushort.TryParse(roomCode.Substring(colon + 1), out ushort codePort))
            {
                hostIp = roomCode.Substring(0, colon);
                hostPort = codePort;
            }
            RoomCode = roomCode ?? "";
            HostIp = hostIp ?? "";
            HostPort = hostPort;
            IsRelaySession = false;
            MyPlayerName = playerName ?? "";
            pendingToken = reconnectToken ?? "";
            // A non-empty token also replaces ReconnectToken; a fresh join leaves the stored token
            // alone.
            if (pendingToken != "") ReconnectToken = pendingToken;
            try
            {
                NetworkManager nm = Network();
                nm.GetComponent<UnityTransport>().SetConnectionData(HostIp, HostPort);
                if (!nm.StartClient())
                {
                    ServicesStatus = "Yerel ağ bağlantısı başlatılamadı.";
                    StopTransport();
                    return false;
                }
                transportUp = true;
                // Handlers are registered once the client has started; HandleClientConnected
                // registers them again, which the registeredHandlers set turns into a no-op.
                RegisterHandlers(false);
                ServicesStatus = "Odaya bağlanılıyor…";
                return true;
            }
            catch (Exception ex)
            {
                ServicesStatus = CategorizeError(ex, "Yerel ağ bağlantısı başlatılamadı.");
                StopTransport();
                return false;
            }
        }

        public async Task<bool> StartJoiningRelayAsync(string roomCode, string playerName, string reconnectToken)
        {
            // Sanitized once here, and the same cleaned code is stored and used for the join.
            string code = SanitizeRelayRoomCode(roomCode);
            if (transportUp || IsHost) ShutdownNetwork();
            int op = ++CurrentOperationId;
            RoomCode = code;
            IsRelaySession = true;
            MyPlayerName = playerName ?? "";
            pendingToken = reconnectToken ?? "";
            if (pendingToken != "") ReconnectToken = pendingToken;
            try
            {
                if (CustomJoinRelayAsyncHandler != null)
                {
                    bool ok = await CustomJoinRelayAsyncHandler(code, playerName, reconnectToken);
                    // The test result counts only if no newer operation started while it ran.
                    return ok && op == CurrentOperationId;
                }
                ServicesStatus = "Çevrimiçi servislere bağlanılıyor…";
                await SignInAsync();
                if (op != CurrentOperationId) return false;
                Network();
                transportUp = true;
                ISession joined = await MultiplayerService.Instance.JoinSessionByCodeAsync(code);
                if (op != CurrentOperationId) return false;
                session = joined;
                RegisterHandlers(false);
                // A relay session has no direct endpoint, so the stored endpoint is cleared.
                HostIp = "";
                HostPort = 0;
                ServicesStatus = "Odaya bağlanılıyor…";
                return true;
            }
            catch (Exception ex)
            {
                if (op != CurrentOperationId) return false;
                ServicesStatus = CategorizeError(ex, "Relay bağlantısı kurulamadı.");
                StopTransport();
                return false;
            }
        }

        private static async Task SignInAsync()
        {
            await UnityServices.InitializeAsync();
            // Services are initialized on every call, but anonymous sign-in happens only when no
            // player is signed in yet.
            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        /// <summary>
        /// Abandons the pending operation: its late results are ignored, and a join that the host
        /// has not yet accepted is stopped. Credentials and the stored session stay.
        /// </summary>
        public void CancelPendingOperation()
        {
            // Host sessions and already accepted clients keep their connection; only the id moves
            // on.
            CurrentOperationId++;
            if (!IsHost && transportUp && !accepted) StopTransport();
        }

        // ---------------------------------------------------------------- ending

        /// <summary>
        /// Local stop, quiet and safe when idle. The room code, token, name and endpoint stay.
        /// </summary>
        public void ShutdownNetwork()
        {
            // Bumping the id first makes every in-flight async start drop its result. No event is
            // raised, so callers announce the shutdown themselves.
            CurrentOperationId++;
            StopTransport();
            IsConnected = IsHost = MatchStarted = false;
            CurrentRevision = 0;
            MatchId = "";
            CurrentLobby = null;
            HostModel = null;
            race = null;
            clientSlots.Clear();
            slotTokens.Clear();
            slotMobile.Clear();
            reservationDeadlines.Clear();
            executedCommandIds.Clear();
            takeover = new bool[0];
            latestSnapshot = null;
            clientTakeover = null;
            MySlotIndex = MyPlayerIndex = -1;
            ConnectionStatus = OnlineConnectionStatus.Disconnected;
            ActiveDisconnect = null;
        }

        public void HostEndSession(string reason)
        {
            if (!IsHost) return;
            // With everyone set, clients that are connected but not seated also learn that the
            // room closed; it must be sent before ShutdownNetwork stops the transport.
            SendToAll("Risk_SessionEnded", new SessionEndedData { reason = reason }, true);
            ShutdownNetwork();
        }

        public void Disconnect()
        {
            if (IsHost)
            {
                HostEndSession("Oda sahibi oturumu kapattı.");
                return;
            }
            // The host only has a slot to free after it accepted this client.
            if (accepted) SendToServer("Risk_Leave", new EmptyMessageData());
            ShutdownNetwork();
        }

        // ---------------------------------------------------------------- transport

        private NetworkManager Network()
        {
            // Reuses the scene's NetworkManager if one exists, otherwise builds one with a
            // UnityTransport that survives scene loads in play mode.
            if (network == null) network = NetworkManager.Singleton;
            if (network == null)
            {
                var go = new GameObject("NetworkManager");
                if (Application.isPlaying) DontDestroyOnLoad(go);
                UnityTransport transport = go.AddComponent<UnityTransport>();
                network = go.AddComponent<NetworkManager>();
                network.NetworkConfig.NetworkTransport = transport;
            }
            // Removing before adding keeps exactly one subscription however often Network is
            // called.
            network.OnClientConnectedCallback -= HandleClientConnected;
            network.OnClientConnectedCallback += HandleClientConnected;
            network.OnClientDisconnectCallback -= HandleClientDisconnected;
            network.OnClientDisconnectCallback += HandleClientDisconnected;
            return network;
        }

        private void StopTransport()
        {
            if (network != null)
            {
                // Handlers are unregistered before the shutdown so no message reaches them
                // afterwards.
                if (network.CustomMessagingManager != null)
                {
                    foreach (string name in registeredHandlers) network.CustomMessagingManager.UnregisterNamedMessageHandler(name);
                }
                // Shutdown runs only when this manager started the transport.
                if (transportUp) network.Shutdown();
            }
            registeredHandlers.Clear();
            if (session != null)
            {
                // Leaving the session is fire-and-forget; LeaveSession logs a failure instead of
                // throwing.
                _ = LeaveSession(session);
                session = null;
            }
            // accepted is reset too, so the next connection starts unaccepted.
            transportUp = false;
            accepted = false;
        }

        private static async Task LeaveSession(ISession leaving)
        {
            try
            {
                await leaving.LeaveAsync();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Online] Leaving the session failed: " + ex.Message);
            }
        }

        private static string LanAddress()
        {
            try
            {
                IPAddress lan = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                if (lan != null) return lan.ToString();
            }
            catch (SocketException)
            {
            }
            return "127.0.0.1";
        }

        private void RegisterHandlers(bool host)
        {
            // Without a messaging manager nothing is registered and no error is raised.
            if (network == null || network.CustomMessagingManager == null) return;
            var handlers = host
                ? HostHandlers()
                : new Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate>
                {
                    { "Risk_JoinAccept", ClientHandleJoinAccept },
                    { "Risk_Refused", ClientHandleRefused },
                    { "Risk_Lobby", ClientHandleLobby },
                    { "Risk_StartMatch", ClientHandleStartMatch },
                    { "Risk_State", ClientHandleState },
                    { "Risk_BattlePrepare", ClientHandleBattlePrepare },
                    { "Risk_CardSelected", ClientHandleCardSelected },
                    { "Risk_Battle", ClientHandleBattle },
                    { "Risk_DisconnectNotice", ClientHandleDisconnectNotice },
                    { "Risk_ReturnedToLobby", ClientHandleReturnedToLobby },
                    { "Risk_SessionEnded", ClientHandleSessionEnded },
                };
            foreach (var pair in handlers)
            {
                // A name already in registeredHandlers is skipped, so calling this again with the
                // same set has no effect.
                if (registeredHandlers.Add(pair.Key)) network.CustomMessagingManager.RegisterNamedMessageHandler(pair.Key, pair.Value);
            }
        }

        private Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate> HostHandlers()
        {
            return new Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate>
            {
                { "Risk_Join", HostHandleJoinRequest },
                { "Risk_Reconnect", HostHandleReconnectRequest },
                { "Risk_Ready", HostHandleReady },
                { "Risk_SlotColor", HostHandleSlotColor },
                { "Risk_SwitchSlot", HostHandleSwitchSlot },
                { "Risk_Move", HostHandleMoveCommand },
                { "Risk_BattleInput", HostHandleBattleInput },
                { "Risk_SelectCard", HostHandleSelectCard },
                { "Risk_Leave", HostHandleLeave },
                { ReturnLobbyMessage, HostHandleReturnToLobby },
            };
        }

        private static T Read<T>(FastBufferReader reader) where T : class
        {
            try
            {
                // Each payload is one JSON string; any read or parse exception is logged and
                // turned into null, which every handler checks before use.
                reader.ReadValueSafe(out string json);
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Online] Unreadable " + typeof(T).Name + ": " + ex.Message);
                return null;
            }
        }

        private static FastBufferWriter Write(object payload)
        {
            // The buffer starts at 1024 bytes and may grow to 1 << 20 = 1048576 bytes; a payload
            // past that limit makes the write fail.
            var writer = new FastBufferWriter(1024, Allocator.Temp, 1 << 20);
            writer.WriteValueSafe(JsonUtility.ToJson(payload));
            return writer;
        }

        private bool IsTransportClient(ulong clientId)
        {
            // True only for a remote client that is currently connected to a running transport;
            // the local id never qualifies.
            return transportUp && network != null && clientId != network.LocalClientId && network.ConnectedClientsIds.Contains(clientId);
        }

        private void Send(string messageName, ulong clientId, object payload)
        {
            if (network == null || network.CustomMessagingManager == null) return;
            // A host sends only to connected remote clients and a client only to the server id
            // while its transport is up; anything else is dropped without error.
            if (IsHost ? !IsTransportClient(clientId) : !transportUp || clientId != NetworkManager.ServerClientId) return;
            using (FastBufferWriter writer = Write(payload))
            {
                // Fragmented delivery lets a large snapshot be split, and sequencing keeps
                // messages in order.
                network.CustomMessagingManager.SendNamedMessage(messageName, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// Host: to every seated client, or with everyone set to every connected client.
        /// </summary>
        private void SendToAll(string messageName, object payload, bool everyone = false)
        {
            // The id list is copied first, so the collection can change while the messages go out.
            IEnumerable<ulong> ids = everyone && network != null ? network.ConnectedClientsIds.ToList() : clientSlots.Keys.ToList();
            foreach (ulong id in ids) Send(messageName, id, payload);
        }

        /// <summary>
        /// A client sends to the host; the host hands the message to its own handler at once.
        /// </summary>
        public void SendToServer(string messageName, object payload)
        {
            if (!IsHost)
            {
                Send(messageName, NetworkManager.ServerClientId, payload);
                return;
            }
            // Only host message names have a handler here; any other name is dropped.
            if (!HostHandlers().TryGetValue(messageName, out CustomMessagingManager.HandleNamedMessageDelegate handler)) return;
            using (FastBufferWriter writer = Write(payload))
            using (var reader = new FastBufferReader(writer, Allocator.Temp))
            {
                // The payload goes through the same JSON write and read as a remote message, so
                // the host's own requests pass the same checks with its local client id as sender.
                handler(LocalClientId, reader);
            }
        }

        private void HandleClientConnected(ulong clientId)
        {
            // Only a client's own connection matters; the host and the server side ignore this
            // callback.
            if (IsHost || network.IsServer || clientId != network.LocalClientId) return;
            RegisterHandlers(false);
            if (pendingToken == "")
            {
                Send("Risk_Join", NetworkManager.ServerClientId, new JoinRequestData { playerName = MyPlayerName, reconnectToken = "", isMobile = Application.isMobilePlatform });
                return;
            }
            // The reconnect carries the match id in memory, or the saved one; an empty id makes
            // the host skip its match check.
            string matchId = MatchId;
            if (string.IsNullOrEmpty(matchId))
            {
                OnlineSavedSession saved = OnlineSessionStorage.LoadSession();
                matchId = saved != null ? saved.matchId : "";
            }
            Send("Risk_Reconnect", NetworkManager.ServerClientId, new ReconnectRequestData { matchId = matchId, reconnectToken = pendingToken, playerName = MyPlayerName, isMobile = Application.isMobilePlatform });
        }

        private void HandleClientDisconnected(ulong clientId)
        {
            if (IsHost)
            {
                // A remote client that drops is treated as gone without leaving, which reserves
                // its seat during a match.
                if (clientId != network.LocalClientId) HostClientGone(clientId, false);
                return;
            }
            // Once the transport is stopped, for example after a refusal, a late disconnect
            // callback is ignored.
            if (!transportUp) return;
            // Both values are read before StopTransport clears accepted.
            bool wasAccepted = accepted;
            bool wasReconnect = pendingToken != "";
            StopTransport();
            IsConnected = false;
            ConnectionStatus = OnlineConnectionStatus.Disconnected;
            if (wasAccepted)
            {
                OnlineSessionStorage.UpdateDisconnectTime(0);
                OnSessionEnded?.Invoke("Oyun sunucusu ile bağlantı kesildi.", false);
                return;
            }
            ServicesStatus = "Oyun sunucusuna bağlanılamadı.";
            // A token attempt reports through OnReconnectFailed, a fresh join through
            // OnErrorNotification.
            if (wasReconnect) OnReconnectFailed?.Invoke(ServicesStatus);
            else OnErrorNotification?.Invoke(ServicesStatus);
        }

        // ---------------------------------------------------------------- lobby (host)

        public void HostHandleJoinRequest(ulong senderClientId, FastBufferReader reader)
        {
            JoinRequestData req = Read<JoinRequestData>(reader);
            if (req == null || !IsHost || CurrentLobby == null) return;
            // A join request that carries a token takes the reconnect path with no match id to
            // check.
            if (!string.IsNullOrEmpty(req.reconnectToken))
            {
                HostReconnect(senderClientId, "", req.reconnectToken, req.isMobile);
                return;
            }
            if (MatchStarted)
            {
                Send("Risk_Refused", senderClientId, new RequestRefusedData { reason = "Maç başladı; odaya katılınamaz." });
                return;
            }
            // The lowest slot that is neither connected nor held for a dropped player is given
            // out.
            OnlineLobbySlot slot = CurrentLobby.humanSlots.Where(s => !s.isConnected && !s.hasReservation).OrderBy(s => s.slotIndex).FirstOrDefault();
            if (slot == null)
            {
                Send("Risk_Refused", senderClientId, new RequestRefusedData { reason = "Oda dolu." });
                return;
            }
            slot.isConnected = true;
            slot.isReady = false;
            slot.playerName = req.playerName ?? "";
            clientSlots[senderClientId] = slot.slotIndex;
            // A fresh token for every new occupant, so the token of anyone who sat there before no
            // longer matches.
            slotTokens[slot.slotIndex] = NewId();
            slotMobile[slot.slotIndex] = req.isMobile;
            SendAccept(senderClientId, slot);
            BroadcastLobby();
        }

        public void HostHandleReconnectRequest(ulong senderClientId, FastBufferReader reader)
        {
            ReconnectRequestData req = Read<ReconnectRequestData>(reader);
            if (req != null && IsHost && CurrentLobby != null) HostReconnect(senderClientId, req.matchId, req.reconnectToken, req.isMobile);
        }

        /// <summary>
        /// The seat is found by its token alone; a matching name is never enough.
        /// </summary>
        private void HostReconnect(ulong sender, string matchId, string token, bool isMobile)
        {
            // Finds the slot whose token equals the given one, or -1, for which SlotByIndex
            // returns null.
            int slotIndex = slotTokens.Where(t => t.Value == token).Select(t => t.Key).DefaultIfEmpty(-1).First();
            OnlineLobbySlot slot = SlotByIndex(slotIndex);
            string refusal = null;
            if (string.IsNullOrEmpty(token) || slot == null) refusal = "Oturum anahtarı geçersiz.";
            else if (!string.IsNullOrEmpty(matchId) && matchId != MatchId) refusal = "Maç tamamlandı; oturum anahtarı geçersiz.";
            else if (slot.isConnected && clientSlots.Any(c => c.Value == slotIndex && c.Key != sender && IsTransportClient(c.Key))) refusal = "Bu yer başkasına verilmiş.";
            if (refusal != null)
            {
                Send("Risk_Refused", sender, new RequestRefusedData { reason = refusal, isReconnect = true });
                return;
            }
            // Every old client id mapped to this slot is removed before the new one is added, so a
            // slot has one owner.
            foreach (ulong old in clientSlots.Where(c => c.Value == slotIndex).Select(c => c.Key).ToList()) clientSlots.Remove(old);
            clientSlots[sender] = slotIndex;
            slot.isConnected = true;
            slot.hasReservation = false;
            slot.remainingReservationSeconds = 0;
            reservationDeadlines.Remove(slotIndex);
            slotMobile[slotIndex] = isMobile;
            // A seat a bot took over after the 60-second timeout still has its token, so its
            // player gets the seat back here; a seat given up by leaving has no token and cannot
            // be reclaimed.
            if (slot.playerIndex >= 0 && slot.playerIndex < takeover.Length) takeover[slot.playerIndex] = false;
            SendAccept(sender, slot);
            // During a match the rejoiner gets its start data right after the accept, and below a
            // fresh snapshot.
            if (MatchStarted && HostModel != null) Send("Risk_StartMatch", sender, BuildStartData(slot));
            BroadcastLobby();
            var notice = new DisconnectNoticeData { playerName = slot.playerName, slotIndex = slot.slotIndex, playerIndex = slot.playerIndex, reconnected = true };
            // The active notice is cleared only when it is about this seat.
            if (ActiveDisconnect != null && ActiveDisconnect.slotIndex == slotIndex) ActiveDisconnect = null;
            SendToAll("Risk_DisconnectNotice", notice);
            OnDisconnectNotice?.Invoke(notice);
            if (MatchStarted && HostModel != null) BroadcastFullSnapshot(null, null);
        }

        private void SendAccept(ulong clientId, OnlineLobbySlot slot)
        {
            Send("Risk_JoinAccept", clientId, new JoinAcceptData
            {
                slotIndex = slot.slotIndex,
                playerIndex = slot.playerIndex,
                reconnectToken = slotTokens.TryGetValue(slot.slotIndex, out string token) ? token : "",
                matchId = MatchId,
                roomCode = RoomCode
            });
        }

        private void BroadcastLobby()
        {
            if (CurrentLobby == null) return;
            SendToAll("Risk_Lobby", CurrentLobby);
            OnLobbyUpdated?.Invoke(CurrentLobby);
        }

        /// <summary>
        /// A client's slot empties on a leave or a dropped transport. In a running match the seat
        /// is kept for 60 seconds (a drop) or handed to a bot at once (a leave).
        /// </summary>
        private void HostClientGone(ulong clientId, bool left)
        {
            // Unknown clients, such as refused or already removed ones, are ignored, and the
            // host's seat is never emptied here.
            if (!clientSlots.TryGetValue(clientId, out int slotIndex)) return;
            clientSlots.Remove(clientId);
            OnlineLobbySlot slot = SlotByIndex(slotIndex);
            if (slot == null || slot.isHost) return;
            // Running means the match started, has no winner and is not in the finished phase.
            bool running = MatchStarted && HostModel != null && HostModel.State.winner < 0 && HostModel.State.phase != Phase.Finished;
            slot.isConnected = false;
            slot.isReady = false;
            // Outside a running match the seat is freed outright: name, reservation and token all
            // go.
            if (!running)
            {
                slot.playerName = "";
                slot.hasReservation = false;
                slot.remainingReservationSeconds = 0;
                slotTokens.Remove(slotIndex);
                BroadcastLobby();
                return;
            }
            DisconnectNoticeData notice;
            if (left)
            {
                slotTokens.Remove(slotIndex);
                notice = TakeOver(slot);
            }
            else
            {
                // A drop keeps the seat: dropping at realtime 100 sets the deadline to 160.
                slot.hasReservation = true;
                slot.remainingReservationSeconds = ReservationSeconds;
                reservationDeadlines[slotIndex] = Time.realtimeSinceStartup + ReservationSeconds;
                notice = new DisconnectNoticeData { playerName = slot.playerName, timeoutSeconds = ReservationSeconds, slotIndex = slotIndex, playerIndex = slot.playerIndex };
            }
            ActiveDisconnect = notice;
            SendToAll("Risk_DisconnectNotice", notice);
            OnDisconnectNotice?.Invoke(notice);
            // A side that leaves during an open race counts as committed; when both sides are
            // committed the race resolves now instead of at its timeout.
            if (race != null)
            {
                if (slot.playerIndex == race.attacker) race.attackerCommitted = true;
                if (slot.playerIndex == race.defender) race.defenderCommitted = true;
                if (race.attackerCommitted && race.defenderCommitted) ResolveRace();
            }
            BroadcastLobby();
            // Only a leave changes the takeover flags at once, so only then does everyone get a
            // new snapshot.
            if (left) BroadcastFullSnapshot(null, null);
        }

        private DisconnectNoticeData TakeOver(OnlineLobbySlot slot)
        {
            // Also used when a reservation runs out, so the reservation state is cleared in both
            // cases.
            slot.hasReservation = false;
            slot.remainingReservationSeconds = 0;
            reservationDeadlines.Remove(slot.slotIndex);
            // An index outside the takeover array, as outside a match where it is empty, is
            // ignored.
            if (slot.playerIndex >= 0 && slot.playerIndex < takeover.Length) takeover[slot.playerIndex] = true;
            return new DisconnectNoticeData { playerName = slot.playerName, isBotTakeover = true, slotIndex = slot.slotIndex, playerIndex = slot.playerIndex };
        }

        private void TickReservations()
        {
            bool changed = false;
            foreach (OnlineLobbySlot slot in CurrentLobby.humanSlots)
            {
                // Only reserved slots with a deadline are checked.
                if (!slot.hasReservation || !reservationDeadlines.TryGetValue(slot.slotIndex, out float deadline)) continue;
                float left = deadline - Time.realtimeSinceStartup;
                // The whole-second countdown is rounded up: deadline 160 at time 158.3 leaves 1.7,
                // shown as 2.
                int seconds = Mathf.Max(0, Mathf.CeilToInt(left));
                // The lobby is rebroadcast only when the shown second changes, about once per
                // second per reserved slot.
                if (seconds != slot.remainingReservationSeconds)
                {
                    slot.remainingReservationSeconds = seconds;
                    changed = true;
                }
                if (left > 0f) continue;
                // At or past the deadline a bot takes the seat; TakeOver clears hasReservation, so
                // later ticks skip this slot.
                DisconnectNoticeData notice = TakeOver(slot);
                ActiveDisconnect = notice;
                SendToAll("Risk_DisconnectNotice", notice);
                OnDisconnectNotice?.Invoke(notice);
                BroadcastFullSnapshot(null, null);
                changed = true;
            }
            if (changed) BroadcastLobby();
        }

        private void HostHandleLeave(ulong senderClientId, FastBufferReader reader)
        {
            HostClientGone(senderClientId, true);
        }

        public void ToggleReady()
        {
            // Only a connected client toggles through the host; the host's own seat is always
            // ready.
            if (!IsHost && IsConnected) SendToServer("Risk_Ready", new EmptyMessageData());
        }

        private void HostHandleReady(ulong senderClientId, FastBufferReader reader)
        {
            if (clientSlots.TryGetValue(senderClientId, out int slotIndex)) HostToggleSlotReady(slotIndex);
        }

        public void HostToggleSlotReady(int slotIndex)
        {
            OnlineLobbySlot slot = SlotByIndex(slotIndex);
            // Only a connected non-host seat before the match starts can toggle.
            if (!IsHost || MatchStarted || slot == null || slot.isHost || !slot.isConnected) return;
            slot.isReady = !slot.isReady;
            BroadcastLobby();
        }

        public void HostSetCombatCardPrototype(bool enabled)
        {
            if (!IsHost || MatchStarted || CurrentLobby == null) return;
            CurrentLobby.config.isCombatCardPrototype = enabled;
            // Turning the prototype on also turns on skill dice; turning it off leaves
            // allowSkillDice as it was.
            if (enabled) CurrentLobby.config.allowSkillDice = true;
            BroadcastLobby();
        }

        public void SendUpdateSlotColorRequest(int slotId, int colorIndex)
        {
            SendToServer("Risk_SlotColor", new SlotColorRequestData { slotId = slotId, colorIndex = colorIndex });
        }

        private void HostHandleSlotColor(ulong senderClientId, FastBufferReader reader)
        {
            SlotColorRequestData req = Read<SlotColorRequestData>(reader);
            if (req == null || !IsHost || MatchStarted || CurrentLobby == null) return;
            // A client may only recolour its own slot.
            if (senderClientId != LocalClientId && (!clientSlots.TryGetValue(senderClientId, out int own) || own != req.slotId)) return;
            MatchConfig cfg = CurrentLobby.config;
            MatchSlot slot = cfg.slots.FirstOrDefault(s => s.slotId == req.slotId);
            // Negative colours and colours already effective for another active slot are refused.
            // Example: slot 4 with colorIndex -1 uses 4 % 6 = 4, so asking for 4 on another slot
            // is refused.
            if (slot == null || req.colorIndex < 0 || cfg.ActiveSlots.Any(s => s.slotId != req.slotId && cfg.GetEffectiveColorIndex(s.slotId) == req.colorIndex)) return;
            slot.colorIndex = req.colorIndex;
            BroadcastLobby();
        }

        public void SendSwapSlotColorsRequest(int slotIdA, int slotIdB)
        {
            // Runs only on the host and changes the config directly; no message is sent.
            if (!IsHost || MatchStarted || CurrentLobby == null) return;
            MatchConfig cfg = CurrentLobby.config;
            MatchSlot a = cfg.slots.FirstOrDefault(s => s.slotId == slotIdA);
            MatchSlot b = cfg.slots.FirstOrDefault(s => s.slotId == slotIdB);
            if (a == null || b == null || a == b) return;
            // Effective colours are swapped, so an unset slot hands over a concrete index.
            // Example: slot 1 unset (colour 1) and slot 3 with 5 end as 5 and 1.
            int colorA = cfg.GetEffectiveColorIndex(slotIdA);
            a.colorIndex = cfg.GetEffectiveColorIndex(slotIdB);
            b.colorIndex = colorA;
            BroadcastLobby();
        }

        public void SendSwitchSlotRequest(int targetSlotId)
        {
            SendToServer("Risk_SwitchSlot", new SwitchSlotRequestData { targetSlotId = targetSlotId });
        }

        private void HostHandleSwitchSlot(ulong senderClientId, FastBufferReader reader)
        {
            SwitchSlotRequestData req = Read<SwitchSlotRequestData>(reader);
            if (req == null || !IsHost || MatchStarted || CurrentLobby == null) return;
            bool self = senderClientId == LocalClientId;
            // The host moves its own seat through MySlotIndex; an unseated client gets -1 and is
            // ignored below.
            int from = self ? MySlotIndex : (clientSlots.TryGetValue(senderClientId, out int own) ? own : -1);
            OnlineLobbySlot mover = SlotByIndex(from);
            OnlineLobbySlot free = SlotByIndex(req.targetSlotId);
            MatchConfig cfg = CurrentLobby.config;
            bool humanTarget = cfg.ActiveSlots.Any(s => s.slotId == req.targetSlotId && s.IsHuman);
            // The target must be an active human slot in the config, not connected and not
            // reserved.
            if (mover == null || free == null || mover == free || !humanTarget || free.isConnected || free.hasReservation) return;
            // The two entries trade places: the mover takes the target's slot, team and seat.
            int slotIndex = free.slotIndex, teamId = free.teamId, playerIndex = free.playerIndex;
            // The two entries swap slot, team and player index, so the empty entry takes the
            // mover's old place. Example: mover in slot 0 and free slot 1 end as 1 and 0.
            free.slotIndex = mover.slotIndex; free.teamId = mover.teamId; free.playerIndex = mover.playerIndex;
            mover.slotIndex = slotIndex; mover.teamId = teamId; mover.playerIndex = playerIndex;
            // Moving unreadies a client; the host stays ready.
            mover.isReady = mover.isHost;
            // Kept in slot order, as BeginHostSession built it.
            CurrentLobby.humanSlots = CurrentLobby.humanSlots.OrderBy(s => s.slotIndex).ToList();
            // The token and mobile flag move with the player to the new slot index.
            if (slotTokens.TryGetValue(from, out string token))
            {
                slotTokens.Remove(from);
                slotTokens[slotIndex] = token;
            }
            if (slotMobile.TryGetValue(from, out bool mobile))
            {
                slotMobile.Remove(from);
                slotMobile[slotIndex] = mobile;
            }
            if (self)
            {
                MySlotIndex = slotIndex;
                MyPlayerIndex = playerIndex;
            }
            else
            {
                clientSlots[senderClientId] = slotIndex;
                // The moved client gets a new accept carrying its new slot and player index.
                SendAccept(senderClientId, mover);
            }
            BroadcastLobby();
        }

        // ---------------------------------------------------------------- match start

        public string GetStartMatchGuardReason()
        {
            // An empty result means the match may start; the checks run in this order: room, not
            // started, everyone connected, every non-host ready.
            if (CurrentLobby == null || CurrentLobby.humanSlots.Count == 0) return "Oda bulunamadı.";
            if (MatchStarted) return "Maç zaten başladı.";
            int connected = CurrentLobby.humanSlots.Count(s => s.isConnected);
            // Example: two of three seats connected gives "(2/3 ...)".
            if (connected < CurrentLobby.humanSlots.Count) return "Oyuncular bekleniyor (" + connected + "/" + CurrentLobby.humanSlots.Count + " bağlı).";
            OnlineLobbySlot waiting = CurrentLobby.humanSlots.FirstOrDefault(s => !s.isHost && !s.isReady);
            if (waiting != null) return waiting.playerName + " henüz hazır değil.";
            return "";
        }

        public bool HostCanStartMatch()
        {
            return GetStartMatchGuardReason() == "";
        }

        public void HostStartMatch()
        {
            if (!IsHost || !HostCanStartMatch()) return;
            MatchConfig cfg = CurrentLobby.config;
            foreach (OnlineLobbySlot human in CurrentLobby.humanSlots)
            {
                MatchSlot slot = cfg.slots.FirstOrDefault(s => s.slotId == human.slotIndex);
                // Lobby names replace the config slot names; an empty lobby name keeps the config
                // name.
                if (slot != null && !string.IsNullOrEmpty(human.playerName)) slot.name = human.playerName;
            }
            WorldModel model;
            try
            {
                WorldMap map = controller != null ? controller.CurrentMap : null;
                // The controller's current map is used, otherwise the map JSON is loaded from the
                // "World/Map" resource.
                if (map == null) map = JsonUtility.FromJson<WorldMap>(Resources.Load<TextAsset>("World/Map").text);
                model = new WorldModel(map);
                model.NewTeamMatch(cfg);
            }
            catch (Exception ex)
            {
                // On failure the lobby stays as it was and nothing is sent.
                ServicesStatus = "Maç başlatılamadı: " + ex.Message;
                OnErrorNotification?.Invoke(ServicesStatus);
                return;
            }
            HostModel = model;
            // A new match id at start, so requests and reconnects carrying the lobby's id are
            // refused; revisions of the match start at 1.
            MatchId = NewId();
            CurrentRevision = 1;
            MatchStarted = true;
            executedCommandIds.Clear();
            takeover = new bool[model.State.playerCount];
            race = null;
            botAttacks = 0;
            botTurnKey = -1;
            // The first bot step comes one step delay after the start.
            nextBotTime = Time.realtimeSinceStartup + BotStepSeconds;
            ActiveDisconnect = null;
            // Each seated client gets start data built for its own seat, including its own hand
            // and token.
            foreach (var client in clientSlots.ToList())
            {
                OnlineLobbySlot slot = SlotByIndex(client.Value);
                if (slot != null) Send("Risk_StartMatch", client.Key, BuildStartData(slot));
            }
            StartMatchData own = BuildStartData(SlotByIndex(MySlotIndex));
            // The host raises OnMatchStarted before initializing the controller, the same order a
            // client uses.
            OnMatchStarted?.Invoke();
            if (controller != null) controller.InitializeOnlineMatch(own);
        }

        private StartMatchData BuildStartData(OnlineLobbySlot slot)
        {
            MatchState s = HostModel.State;
            // Names, teams and bot flags come from the snapshot, so they already include takeover
            // flags.
            OnlineStateSnapshot snap = CreateSnapshotForPlayer(slot.playerIndex);
            return new StartMatchData
            {
                matchId = MatchId,
                botDifficulty = CurrentLobby.config.botDifficulty,
                playerNames = snap.playerNames,
                playerTeams = snap.playerTeams,
                playerIsBot = snap.playerIsBot,
                playerIsBotTakeover = snap.playerIsBotTakeover,
                playerBotLevels = snap.playerBotLevels,
                saveVersion = s.version,
                allowDistantFortify = s.allowDistantFortify,
                allowDraftAid = s.allowDraftAid,
                allowSkillDice = s.allowSkillDice,
                isCombatCardPrototype = s.isCombatCardPrototypeMatch,
                initialSnapshot = snap,
                slotIndex = slot.slotIndex,
                playerIndex = slot.playerIndex,
                reconnectToken = slotTokens.TryGetValue(slot.slotIndex, out string token) ? token : ""
            };
        }

        // ---------------------------------------------------------------- snapshots

        public OnlineStateSnapshot CreateSnapshotForPlayer(int playerIndex)
        {
            // Null without a model; a player index outside the seats (such as -1) gets an empty
            // hand but the rest of the state.
            if (HostModel == null) return null;
            MatchState s = HostModel.State;
            int n = s.playerCount;
            bool inRange = playerIndex >= 0 && playerIndex < n;
            return new OnlineStateSnapshot
            {
                matchId = MatchId,
                revision = CurrentRevision,
                turn = s.turn,
                player = s.player,
                phase = (int)s.phase,
                winner = s.winner,
                reserve = s.reserve,
                fortified = s.fortified,
                advanceSource = s.advanceSource,
                advanceTarget = s.advanceTarget,
                playerCount = n,
                isTeamMode = s.isTeamMode,
                saveVersion = s.version,
                playerNames = Copy(s.playerNames),
                playerTeams = Copy(s.playerTeams),
                playerIsBot = Enumerable.Range(0, n).Select(i => Flag(s.playerIsBot, i) || Flag(takeover, i)).ToArray(),
                playerIsBotTakeover = Enumerable.Range(0, n).Select(i => Flag(takeover, i)).ToArray(),
                playerBotLevels = Copy(s.playerBotLevels),
                teamAName = s.teamAName,
                teamBName = s.teamBName,
                playerColors = Copy(s.playerColors),
                maxConquestsPerTurn = s.maxConquestsPerTurn,
                maxArmyPerTerritory = s.maxArmyPerTerritory,
                conquestCountThisTurn = Copy(s.conquestCountThisTurn),
                allowDistantFortify = s.allowDistantFortify,
                allowDraftAid = s.allowDraftAid,
                allowSkillDice = s.allowSkillDice,
                draftTotalGranted = s.draftTotalGranted,
                draftAidUsed = s.draftAidUsed,
                owners = Copy(s.owners),
                troops = Copy(s.troops),
                myCards = inRange ? HostModel.Hand(playerIndex).ToArray() : new int[0],
                cardCounts = Enumerable.Range(0, n).Select(i => HostModel.Hand(i).Count).ToArray(),
                eliminated = Copy(s.eliminated),
                history = s.history.ToArray(),
                latestHistory = s.history.Count > 0 ? s.history[0] : "",
                combatCardFocusStocks = Copy(s.combatCardFocusStocks),
                combatCardPrecisionStocks = Copy(s.combatCardPrecisionStocks),
                isCombatCardPrototypeMatch = s.isCombatCardPrototypeMatch,
                activeBattlePrepare = CurrentRace()
            };
        }

        /// <summary>
        /// Sends each seated client the snapshot of its own seat and gives the host's seat to the
        /// local controller. The revision is left as it is. Reached by reflection from the QA runs.
        /// </summary>
        private void BroadcastFullSnapshot(string lastCommandId, OnlineBattleEventData battleEvent)
        {
            if (!IsHost || HostModel == null) return;
            foreach (var client in clientSlots.ToList())
            {
                OnlineLobbySlot slot = SlotByIndex(client.Value);
                // Seated clients whose transport is gone are skipped.
                if (slot == null || !IsTransportClient(client.Key)) continue;
                OnlineStateSnapshot snap = CreateSnapshotForPlayer(slot.playerIndex);
                snap.lastCommandId = lastCommandId;
                snap.battleEvent = battleEvent;
                Send("Risk_State", client.Key, snap);
            }
            // The host's own snapshot is raised as an event instead of being sent.
            OnlineStateSnapshot own = CreateSnapshotForPlayer(MyPlayerIndex);
            own.lastCommandId = lastCommandId;
            own.battleEvent = battleEvent;
            OnStateUpdated?.Invoke(own);
        }

        /// <summary>
        /// Answers one sender alone: a refusal, or the acknowledgement of a duplicate command.
        /// </summary>
        private void ReplySnapshot(ulong sender, string lastCommandId, string rejectedCommandId)
        {
            // An unseated sender resolves to -1 and gets a snapshot without a hand; the snapshot
            // is null only when there is no model.
            int seat = SenderSeat(sender);
            OnlineStateSnapshot snap = CreateSnapshotForPlayer(seat);
            if (snap == null) return;
            snap.lastCommandId = lastCommandId;
            snap.rejectedCommandId = rejectedCommandId;
            if (sender == LocalClientId) OnStateUpdated?.Invoke(snap);
            else Send("Risk_State", sender, snap);
        }

        // ---------------------------------------------------------------- moves

        public void SendMoveCommand(CommandType type, int sourceRegion, int targetRegion, int amount, int[] cards = null, string commandId = null, int attackDice = 0, float timingValue = 0f, bool hasTiming = false, float elapsedSeconds = 0f)
        {
            // Dropped when not connected. A caller that retries with the same command id is
            // acknowledged by the host instead of applied twice.
            if (!IsConnected) return;
            SendToServer("Risk_Move", new OnlineMoveCommand
            {
                matchId = MatchId,
                commandId = commandId ?? NewId(),
                commandType = type,
                playerIndex = MyPlayerIndex,
                sourceRegion = sourceRegion,
                targetRegion = targetRegion,
                amount = amount,
                cards = cards,
                expectedRevision = CurrentRevision,
                attackDice = attackDice,
                timingValue = timingValue,
                hasTiming = hasTiming,
                elapsedSeconds = elapsedSeconds
            });
        }

        public void HostHandleMoveCommand(ulong senderClientId, FastBufferReader reader)
        {
            OnlineMoveCommand cmd = Read<OnlineMoveCommand>(reader);
            if (cmd == null || !IsHost) return;
            // A repeat of an applied command is answered with its id as lastCommandId and the
            // current state, and is not applied again.
            if (MatchStarted && !string.IsNullOrEmpty(cmd.commandId) && executedCommandIds.Contains(cmd.commandId))
            {
                ReplySnapshot(senderClientId, cmd.commandId, null);
                return;
            }
            string refusal = MoveRefusal(senderClientId, cmd);
            if (refusal == null)
            {
                try
                {
                    // An exception from the model is turned into a refusal carrying its message.
                    refusal = ApplyMove(cmd);
                }
                catch (Exception ex)
                {
                    refusal = ex.Message;
                }
            }
            // A successful command has already been broadcast by ApplyMove.
            if (refusal == null) return;
            Debug.Log("[Online] Move " + cmd.commandType + " refused: " + refusal);
            // The refused command id goes back to the sender only, next to the current state.
            ReplySnapshot(senderClientId, null, cmd.commandId);
        }

        private string MoveRefusal(ulong sender, OnlineMoveCommand cmd)
        {
            // Checks run in order and the first failing one names the refusal: match, seat, turn,
            // revision, open race, winner.
            if (!MatchStarted || HostModel == null || cmd.matchId != MatchId) return "match id";
            if (SenderSeat(sender) != cmd.playerIndex) return "seat";
            if (cmd.playerIndex != HostModel.State.player) return "out of turn";
            if (cmd.expectedRevision != CurrentRevision) return "stale revision";
            if (race != null) return "battle open";
            if (HostModel.State.winner >= 0) return "match over";
            return null;
        }

        /// <summary>
        /// Applies an accepted command; returns null, or the reason an attack cannot open.
        /// </summary>
        private string ApplyMove(OnlineMoveCommand cmd)
        {
            WorldModel m = HostModel;
            Battle battle = null;
            switch (cmd.commandType)
            {
                case CommandType.Place: m.Place(cmd.sourceRegion, cmd.amount); break;
                case CommandType.NextPhase: m.NextPhase(); break;
                case CommandType.EndTurn: m.EndTurn(); break;
                case CommandType.Fortify: m.Fortify(cmd.sourceRegion, cmd.targetRegion, cmd.amount); break;
                case CommandType.DonateAid: m.DonateAid(cmd.targetRegion, cmd.amount); break;
                case CommandType.DiscardReserve: m.DiscardUnusableReserve(); break;
                case CommandType.TradeCards: m.TradeCards(cmd.cards); break;
                case CommandType.CaptureAdvance: m.FinishCaptureAdvance(cmd.amount); break;
                // A series attack is resolved at once through BattleSeries, without a race.
                case CommandType.SeriesAttack: battle = BattleSeries.Resolve(m, cmd.sourceRegion, cmd.targetRegion, 5, true); break;
                case CommandType.Attack:
                    // An attack only opens a race; it is rolled later by ResolveRace, and OpenRace
                    // raises the revision.
                    string error = m.AttackError(cmd.sourceRegion, cmd.targetRegion);
                    if (error != null) return error;
                    executedCommandIds.Add(cmd.commandId);
                    OpenRace(cmd);
                    return null;
                default: return "unknown command";
            }
            // Every other accepted command records its id, raises the revision once and is
            // broadcast with its battle, if any.
            executedCommandIds.Add(cmd.commandId);
            CurrentRevision++;
            BroadcastFullSnapshot(cmd.commandId, PublishBattle(battle));
            return null;
        }

        // ---------------------------------------------------------------- bots

        private bool IsBotSeat(int player)
        {
            return HostModel != null && (HostModel.IsBot(player) || Flag(takeover, player));
        }

        private void BotStep()
        {
            // The next step is scheduled first, so a failing step is not retried before the delay.
            nextBotTime = Time.realtimeSinceStartup + BotStepSeconds;
            MatchState s = HostModel.State;
            // The key changes when either the turn or the player changes: turn 3, player 2 gives
            // 50; it stays distinct while player indices stay below 16.
            int key = s.turn * 16 + s.player;
            if (key != botTurnKey)
            {
                botTurnKey = key;
                botAttacks = 0;
            }
            Battle battle = null;
            try
            {
                AiMove plan = WorldAi.Plan(HostModel, botAttacks);
                battle = WorldAi.Execute(HostModel, plan, botAttacks);
                // Rounds fought so far in the turn are fed back to the next plan and execution.
                if (battle != null) botAttacks += battle.rounds;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Online] Bot move failed, ending the turn: " + ex.Message);
                try
                {
                    // A failed bot move forces the fortify phase and ends the turn, so the match
                    // does not stall on that bot.
                    s.phase = Phase.Fortify;
                    HostModel.EndTurn();
                }
                catch (Exception endEx)
                {
                    Debug.LogWarning("[Online] Bot turn could not end: " + endEx.Message);
                }
            }
            // The revision rises and a snapshot goes out after every step, even one that changed
            // nothing.
            CurrentRevision++;
            BroadcastFullSnapshot(null, PublishBattle(battle));
        }

        // ---------------------------------------------------------------- battle race

        private bool SeatMobile(int player)
        {
            // The host's seat uses its own platform; bot seats and unknown seats count as not
            // mobile.
            if (player == MyPlayerIndex) return Application.isMobilePlatform;
            OnlineLobbySlot slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.playerIndex == player);
            return slot != null && !IsBotSeat(player) && slotMobile.TryGetValue(slot.slotIndex, out bool mobile) && mobile;
        }

        /// <summary>
        /// A side that is a bot, taken over or away does not race: it counts as committed.
        /// </summary>
        private bool SeatAbsent(int player)
        {
            // Bots and taken-over seats never race; the host's own seat always does; any other
            // seat is absent when it has no connected slot.
            if (IsBotSeat(player)) return true;
            if (player == MyPlayerIndex) return false;
            OnlineLobbySlot slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.playerIndex == player);
            return slot == null || !slot.isConnected;
        }

        private void OpenRace(OnlineMoveCommand cmd)
        {
            MatchState s = HostModel.State;
            int src = cmd.sourceRegion, tgt = cmd.targetRegion;
            // The defender is whoever owns the target region.
            int attacker = s.player, defender = s.owners[tgt];
            bool attackerMobile = SeatMobile(attacker), defenderMobile = SeatMobile(defender);
            // Both sides start with the no-card frequency and zone values for their platform.
            float attackerFrequency = CombatSkillConfig.GetPlatformFrequency(CombatCardType.None, attackerMobile);
            float attackerZone = CombatSkillConfig.GetPlatformZoneMultiplier(CombatCardType.None, attackerMobile);
            race = new OnlineBattlePrepareData
            {
                matchId = MatchId,
                battleId = NewId(),
                source = src,
                target = tgt,
                attacker = attacker,
                defender = defender,
                sourceTroops = s.troops[src],
                targetTroops = s.troops[tgt],
                requestedAttackDice = cmd.attackDice > 0 ? cmd.attackDice : Math.Min(3, s.troops[src] - 1),
                requestedDefenseDice = Math.Min(2, s.troops[tgt]),
                timeoutSeconds = BattleTimeoutSeconds,
                attackerIsMobile = attackerMobile,
                defenderIsMobile = defenderMobile,
                attackerCard = CombatCardType.None,
                defenderCard = CombatCardType.None,
                attackerFrequency = attackerFrequency,
                attackerZoneMultiplier = attackerZone,
                defenderFrequency = CombatSkillConfig.GetPlatformFrequency(CombatCardType.None, defenderMobile),
                defenderZoneMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(CombatCardType.None, defenderMobile),
                timingFrequency = attackerFrequency,
                zoneMultiplier = attackerZone,
                attackerFocusStock = Stock(s.combatCardFocusStocks, attacker),
                attackerPrecisionStock = Stock(s.combatCardPrecisionStocks, attacker),
                defenderFocusStock = Stock(s.combatCardFocusStocks, defender),
                defenderPrecisionStock = Stock(s.combatCardPrecisionStocks, defender),
                isCombatCardPrototypeMatch = s.isCombatCardPrototypeMatch,
                attackerCommitted = SeatAbsent(attacker),
                defenderCommitted = SeatAbsent(defender)
            };
            // The race clock uses realtime, like the timeout check in Update.
            raceStartTime = Time.realtimeSinceStartup;
            attackInput = defenseInput = null;
            // The snapshot carries the attack's command id and the open race; the prepare event
            // follows.
            CurrentRevision++;
            BroadcastFullSnapshot(cmd.commandId, null);
            PublishPrepare();
        }

        private OnlineBattlePrepareData CurrentRace()
        {
            if (race == null) return null;
            // The elapsed time is stamped on the live race, then a JSON round trip returns a
            // separate copy for sending.
            race.hostElapsedSeconds = Time.realtimeSinceStartup - raceStartTime;
            return JsonUtility.FromJson<OnlineBattlePrepareData>(JsonUtility.ToJson(race));
        }

        private void PublishPrepare()
        {
            OnlineBattlePrepareData prepare = CurrentRace();
            SendToAll("Risk_BattlePrepare", prepare);
            OnBattlePrepared?.Invoke(prepare);
        }

        public void SendAttackInput(string battleId, int attackDice, float timingValue, bool hasTiming, float elapsedSeconds, int cardUsed)
        {
            SendToServer("Risk_BattleInput", new BattleInputData { battleId = battleId, isAttacker = true, dice = attackDice, timingValue = timingValue, hasTiming = hasTiming, elapsedSeconds = elapsedSeconds, cardUsed = cardUsed });
        }

        public void SendDefenseInput(string battleId, int defenseDice, float timingValue, bool hasTiming, float elapsedSeconds, int cardUsed)
        {
            SendToServer("Risk_BattleInput", new BattleInputData { battleId = battleId, isAttacker = false, dice = defenseDice, timingValue = timingValue, hasTiming = hasTiming, elapsedSeconds = elapsedSeconds, cardUsed = cardUsed });
        }

        public void SendSelectCombatCard(string battleId, CombatCardType card)
        {
            SendToServer("Risk_SelectCard", new SelectCombatCardRequestData { battleId = battleId, cardType = (int)card });
        }

        private void HostHandleBattleInput(ulong senderClientId, FastBufferReader reader)
        {
            BattleInputData input = Read<BattleInputData>(reader);
            // Inputs for another battle id, or with no open race, are ignored.
            if (input == null || race == null || input.battleId != race.battleId) return;
            int seat = SenderSeat(senderClientId);
            // Each side is taken once, and only from the seat that plays it; late or repeated
            // inputs fall through to the return.
            if (input.isAttacker && seat == race.attacker && !race.attackerCommitted)
            {
                attackInput = input;
                race.attackerCommitted = true;
            }
            else if (!input.isAttacker && seat == race.defender && !race.defenderCommitted)
            {
                defenseInput = input;
                race.defenderCommitted = true;
            }
            else return;
            // With one side still open the prepare data is republished so everyone sees who has
            // committed.
            if (race.attackerCommitted && race.defenderCommitted) ResolveRace();
            else PublishPrepare();
        }

        private void HostHandleSelectCard(ulong senderClientId, FastBufferReader reader)
        {
            SelectCombatCardRequestData req = Read<SelectCombatCardRequestData>(reader);
            if (req == null || race == null || req.battleId != race.battleId) return;
            int seat = SenderSeat(senderClientId);
            bool isAttacker = seat == race.attacker;
            if (!isAttacker && seat != race.defender) return;
            // A side that has committed can no longer change its card.
            if (isAttacker ? race.attackerCommitted : race.defenderCommitted) return;
            var card = (CombatCardType)req.cardType;
            MatchState s = HostModel.State;
            // A real card needs stock: Focus checks the focus stock, any other card the precision
            // stock.
            if (card != CombatCardType.None && Stock(card == CombatCardType.Focus ? s.combatCardFocusStocks : s.combatCardPrecisionStocks, seat) <= 0) return;
            bool mobile = isAttacker ? race.attackerIsMobile : race.defenderIsMobile;
            float oldFrequency = isAttacker ? race.attackerFrequency : race.defenderFrequency;
            float oldPhase = isAttacker ? race.attackerInitialPhase : race.defenderInitialPhase;
            float frequency = CombatSkillConfig.GetPlatformFrequency(card, mobile);
            float zone = CombatSkillConfig.GetPlatformZoneMultiplier(card, mobile);
            // The new starting phase is computed from the time since the race opened, the old and
            // new frequency and the old phase.
            float phase = CombatSkillConfig.CalculateSmoothPhaseOnFrequencyChange(Time.realtimeSinceStartup - raceStartTime, oldFrequency, frequency, oldPhase);
            if (isAttacker)
            {
                race.attackerCard = card;
                // The attacker's card also updates the shared timing fields.
                race.timingFrequency = race.attackerFrequency = frequency;
                race.zoneMultiplier = race.attackerZoneMultiplier = zone;
                race.timingInitialPhase = race.attackerInitialPhase = phase;
            }
            else
            {
                race.defenderCard = card;
                race.defenderFrequency = frequency;
                race.defenderZoneMultiplier = zone;
                race.defenderInitialPhase = phase;
            }
            var response = new OnlineSelectCombatCardResponseData
            {
                battleId = race.battleId,
                playerIndex = seat,
                cardType = card,
                isAttacker = isAttacker,
                newFrequency = frequency,
                newZoneMultiplier = zone,
                newInitialPhase = phase,
                remainingFocusStock = Stock(s.combatCardFocusStocks, seat),
                remainingPrecisionStock = Stock(s.combatCardPrecisionStocks, seat)
            };
            SendToAll("Risk_CardSelected", response);
            OnCombatCardSelected?.Invoke(response);
        }

        /// <summary>
        /// Rolls the open race with the inputs it got (defaults for a silent side), as the local
        /// battle does, and sends the result to everyone.
        /// </summary>
        private void ResolveRace()
        {
            OnlineBattlePrepareData r = race;
            // The race is cleared first, so Update and the handlers no longer treat it as open.
            race = null;
            WorldModel m = HostModel;
            MatchState s = m.State;
            // If the attack is no longer legal, nothing is rolled; the revision still rises and a
            // snapshot closes the race for everyone.
            if (m.AttackError(r.source, r.target) != null)
            {
                CurrentRevision++;
                BroadcastFullSnapshot(null, null);
                return;
            }
            // The chosen or requested dice are clamped to 1 through min(3, troops - 1): asking for
            // 3 with 3 troops gives 2, and a 1-troop source still rolls 1. A missing or zero input
            // uses the requested value.
            int attackDice = Mathf.Clamp(attackInput != null && attackInput.dice > 0 ? attackInput.dice : r.requestedAttackDice, 1, Math.Max(1, Math.Min(3, s.troops[r.source] - 1)));
            // The same rule for defense with min(2, troops): 1 troop allows 1 die.
            int defenseDice = Mathf.Clamp(defenseInput != null && defenseInput.dice > 0 ? defenseInput.dice : r.requestedDefenseDice, 1, Math.Max(1, Math.Min(2, s.troops[r.target])));
            int attackGrade = Grade(r.attacker, attackInput, r.attackerZoneMultiplier);
            int defenseGrade = Grade(r.defender, defenseInput, r.defenderZoneMultiplier);
            // Cards are spent before the roll, and only in card-prototype matches.
            SpendCard(r.attacker, r.attackerCard);
            SpendCard(r.defender, r.defenderCard);
            Battle battle = m.Attack(r.source, r.target, attackDice, defenseDice, attackGrade, defenseGrade, (int)r.attackerCard, (int)r.defenderCard);
            OnlineBattleEventData ev = PublishBattle(battle, r.battleId);
            CurrentRevision++;
            BroadcastFullSnapshot(null, ev);
        }

        private int Grade(int player, BattleInputData input, float zoneMultiplier)
        {
            // Bot seats roll a skill check for grade 1 or 0; a human side without timing gets 0.
            if (IsBotSeat(player)) return HostModel.BotSkillRoll(player) ? 1 : 0;
            if (input == null || !input.hasTiming) return 0;
            int grade = CombatSkillConfig.EvaluateBonus(input.timingValue, zoneMultiplier);
            // Save versions below 8 cap the grade at 1.
            return HostModel.State.version < 8 ? Math.Min(1, grade) : grade;
        }

        private void SpendCard(int player, CombatCardType card)
        {
            MatchState s = HostModel.State;
            if (!s.isCombatCardPrototypeMatch || card == CombatCardType.None) return;
            int[] stocks = card == CombatCardType.Focus ? s.combatCardFocusStocks : s.combatCardPrecisionStocks;
            // The stock never drops below 0.
            if (Stock(stocks, player) > 0) stocks[player]--;
        }

        /// <summary>
        /// Sends a resolved battle to everyone and shows it here; null in, null out.
        /// </summary>
        private OnlineBattleEventData PublishBattle(Battle b, string battleId = null)
        {
            // Null when nothing was fought, for example after a move without a battle.
            if (b == null) return null;
            var ev = new OnlineBattleEventData
            {
                matchId = MatchId,
                battleId = battleId ?? NewId(),
                source = b.source,
                target = b.target,
                attacker = b.attacker,
                defender = b.defender,
                attackDice = b.attackDice ?? new int[0],
                defenseDice = b.defenseDice ?? new int[0],
                baseAttackDice = b.baseAttackDice ?? b.attackDice ?? new int[0],
                baseDefenseDice = b.baseDefenseDice ?? b.defenseDice ?? new int[0],
                skillAttackDice = b.skillAttackDice ?? b.attackDice ?? new int[0],
                skillDefenseDice = b.skillDefenseDice ?? b.defenseDice ?? new int[0],
                attackSkillApplied = b.attackSkillApplied,
                defenseSkillApplied = b.defenseSkillApplied,
                attackSkillBonusIndex = b.attackSkillBonusIndex,
                defenseSkillBonusIndex = b.defenseSkillBonusIndex,
                lostAttack = b.lostAttack,
                lostDefense = b.lostDefense,
                moved = b.moved,
                sourceAfter = b.sourceAfter,
                targetAfter = b.targetAfter,
                captured = b.captured,
                attackBonusEarned = b.attackBonusEarned,
                defenseBonusEarned = b.defenseBonusEarned,
                attackBonusApplied = b.attackBonusApplied,
                defenseBonusApplied = b.defenseBonusApplied,
                attackerCard = b.attackerActiveCard,
                defenderCard = b.defenderActiveCard,
                attackBoostedDieRaw = b.attackBoostedDieRaw,
                attackBoostedDieFinal = b.attackBoostedDieFinal,
                defenseBoostedDieRaw = b.defenseBoostedDieRaw,
                defenseBoostedDieFinal = b.defenseBoostedDieFinal,
                attackBonusAlteredOutcome = b.attackBonusAlteredOutcome,
                attackBonusUncompared = b.attackBonusUncompared
            };
            SendToAll("Risk_Battle", ev);
            OnBattleReceived?.Invoke(ev);
            return ev;
        }

        // ---------------------------------------------------------------- takeover flags

        public void UpdateClientBotTakeoverState(bool[] playerIsBotTakeover)
        {
            // A copy is stored, so later changes to the caller's array do not alter it.
            clientTakeover = playerIsBotTakeover == null ? null : (bool[])playerIsBotTakeover.Clone();
        }

        public bool IsPlayerBotTakeover(int playerIndex)
        {
            // The host reads its own takeover flags, a client the copy it was given.
            return Flag(IsHost ? takeover : clientTakeover, playerIndex);
        }

        // ---------------------------------------------------------------- return to lobby

        public void RequestReturnToLobby()
        {
            // The host handles its own request directly; a client sends the match id it is in.
            if (IsHost) HostReturnToLobby(MatchId);
            else SendToServer(ReturnLobbyMessage, new ReturnToLobbyRequestData { matchId = MatchId, slotIndex = MySlotIndex, playerIndex = MyPlayerIndex });
        }

        public void HostHandleReturnToLobby(ulong senderClientId, FastBufferReader reader)
        {
            ReturnToLobbyRequestData req = Read<ReturnToLobbyRequestData>(reader);
            if (req != null) HostReturnToLobby(req.matchId);
        }

        /// <summary>
        /// Ends a finished match (or any match with force) and brings everyone back to the room.
        /// A stale match id changes nothing.
        /// </summary>
        public bool HostReturnToLobby(string matchId, bool force = false)
        {
            // Returns false for a client, outside a match, or for a stale match id.
            if (!IsHost || !MatchStarted || HostModel == null || matchId != MatchId) return false;
            // Without force only a match with a winner or in the finished phase ends.
            if (!force && HostModel.State.winner < 0 && HostModel.State.phase != Phase.Finished) return false;
            MatchStarted = false;
            // A new match id, so commands and reconnects carrying the old one are refused.
            MatchId = NewId();
            CurrentRevision = 0;
            executedCommandIds.Clear();
            race = null;
            takeover = new bool[0];
            reservationDeadlines.Clear();
            ActiveDisconnect = null;
            foreach (OnlineLobbySlot slot in CurrentLobby.humanSlots)
            {
                // Seats of players who are gone are freed along with their tokens; connected seats
                // keep theirs.
                if (!slot.isConnected)
                {
                    slot.playerName = "";
                    slotTokens.Remove(slot.slotIndex);
                }
                slot.hasReservation = false;
                slot.remainingReservationSeconds = 0;
                // Everyone but the host must ready up again.
                slot.isReady = slot.isHost;
            }
            SendToAll("Risk_ReturnedToLobby", new ReturnedToLobbyData { matchId = MatchId, lobby = CurrentLobby });
            OnLobbyUpdated?.Invoke(CurrentLobby);
            if (controller != null) controller.HandleReturnToLobbyReceived(CurrentLobby);
            return true;
        }

        // ---------------------------------------------------------------- client handlers

        private void ClientHandleJoinAccept(ulong senderClientId, FastBufferReader reader)
        {
            JoinAcceptData data = Read<JoinAcceptData>(reader);
            if (data == null) return;
            MySlotIndex = data.slotIndex;
            MyPlayerIndex = data.playerIndex;
            // A token from the host replaces both stored tokens, so a later reconnect on this
            // connection uses it.
            if (!string.IsNullOrEmpty(data.reconnectToken)) ReconnectToken = pendingToken = data.reconnectToken;
            if (!string.IsNullOrEmpty(data.matchId)) MatchId = data.matchId;
            accepted = true;
            IsConnected = true;
            ConnectionStatus = OnlineConnectionStatus.Connected;
            ServicesStatus = "Odaya bağlanıldı.";
        }

        private void ClientHandleRefused(ulong senderClientId, FastBufferReader reader)
        {
            RequestRefusedData data = Read<RequestRefusedData>(reader);
            if (data == null) return;
            ServicesStatus = data.reason;
            // The transport is stopped before the host drops the link, so the disconnect callback
            // that follows is ignored.
            StopTransport();
            IsConnected = false;
            ConnectionStatus = OnlineConnectionStatus.Disconnected;
            if (data.isReconnect) OnReconnectFailed?.Invoke(data.reason);
            else OnErrorNotification?.Invoke(data.reason);
        }

        private void ClientHandleLobby(ulong senderClientId, FastBufferReader reader)
        {
            OnlineLobbyState lobby = Read<OnlineLobbyState>(reader);
            if (lobby == null) return;
            CurrentLobby = lobby;
            OnLobbyUpdated?.Invoke(lobby);
        }

        private void ClientHandleStartMatch(ulong senderClientId, FastBufferReader reader)
        {
            StartMatchData data = Read<StartMatchData>(reader);
            if (data == null) return;
            // Empty nested objects from JSON are turned back into null before use.
            Normalize(data.initialSnapshot);
            MatchId = data.matchId ?? "";
            MatchStarted = true;
            CurrentRevision = data.initialSnapshot != null ? data.initialSnapshot.revision : 0;
            MySlotIndex = data.slotIndex;
            MyPlayerIndex = data.playerIndex;
            if (!string.IsNullOrEmpty(data.reconnectToken)) ReconnectToken = pendingToken = data.reconnectToken;
            IsConnected = true;
            ConnectionStatus = OnlineConnectionStatus.Connected;
            latestSnapshot = data.initialSnapshot;
            // The screen must leave the menu before the start data is applied.
            OnMatchStarted?.Invoke();
            if (controller != null) controller.InitializeOnlineMatch(data);
        }

        private void ClientHandleState(ulong senderClientId, FastBufferReader reader)
        {
            OnlineStateSnapshot snap = Read<OnlineStateSnapshot>(reader);
            if (snap == null) return;
            // Snapshots of another match are dropped; an empty id on either side lets the snapshot
            // through.
            if (!string.IsNullOrEmpty(snap.matchId) && !string.IsNullOrEmpty(MatchId) && snap.matchId != MatchId) return;
            Normalize(snap);
            CurrentRevision = snap.revision;
            latestSnapshot = snap;
            OnStateUpdated?.Invoke(snap);
        }

        private void ClientHandleBattlePrepare(ulong senderClientId, FastBufferReader reader)
        {
            OnlineBattlePrepareData data = Read<OnlineBattlePrepareData>(reader);
            if (data != null) OnBattlePrepared?.Invoke(data);
        }

        private void ClientHandleCardSelected(ulong senderClientId, FastBufferReader reader)
        {
            OnlineSelectCombatCardResponseData data = Read<OnlineSelectCombatCardResponseData>(reader);
            if (data != null) OnCombatCardSelected?.Invoke(data);
        }

        private void ClientHandleBattle(ulong senderClientId, FastBufferReader reader)
        {
            OnlineBattleEventData data = Read<OnlineBattleEventData>(reader);
            if (data != null) OnBattleReceived?.Invoke(data);
        }

        private void ClientHandleDisconnectNotice(ulong senderClientId, FastBufferReader reader)
        {
            DisconnectNoticeData notice = Read<DisconnectNoticeData>(reader);
            if (notice == null) return;
            // A reconnect notice clears the active notice only when it is about the same seat.
            if (!notice.reconnected) ActiveDisconnect = notice;
            else if (ActiveDisconnect != null && ActiveDisconnect.slotIndex == notice.slotIndex) ActiveDisconnect = null;
            OnDisconnectNotice?.Invoke(notice);
        }

        private void ClientHandleReturnedToLobby(ulong senderClientId, FastBufferReader reader)
        {
            ReturnedToLobbyData data = Read<ReturnedToLobbyData>(reader);
            if (data == null) return;
            MatchStarted = false;
            MatchId = data.matchId ?? "";
            CurrentRevision = 0;
            CurrentLobby = data.lobby;
            ActiveDisconnect = null;
            latestSnapshot = null;
            OnLobbyUpdated?.Invoke(data.lobby);
            if (controller != null) controller.HandleReturnToLobbyReceived(data.lobby);
        }

        private void ClientHandleSessionEnded(ulong senderClientId, FastBufferReader reader)
        {
            SessionEndedData data = Read<SessionEndedData>(reader);
            // Shut down before raising the event, so handlers already see the disconnected state.
            ShutdownNetwork();
            OnSessionEnded?.Invoke(data != null ? data.reason : "", true);
        }

        /// <summary>
        /// JSON cannot carry a null nested object: an empty battle id means there is none.
        /// </summary>
        private static void Normalize(OnlineStateSnapshot snap)
        {
            if (snap == null) return;
            if (snap.activeBattlePrepare != null && string.IsNullOrEmpty(snap.activeBattlePrepare.battleId)) snap.activeBattlePrepare = null;
            if (snap.battleEvent != null && string.IsNullOrEmpty(snap.battleEvent.battleId)) snap.battleEvent = null;
        }

        // ---------------------------------------------------------------- small helpers

        private OnlineLobbySlot SlotByIndex(int slotIndex)
        {
            return CurrentLobby == null ? null : CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == slotIndex);
        }

        private int SenderSeat(ulong sender)
        {
            // The host's own requests map to its own seat; any unseated sender gets -1.
            if (IsHost && sender == LocalClientId) return MyPlayerIndex;
            OnlineLobbySlot slot = clientSlots.TryGetValue(sender, out int slotIndex) ? SlotByIndex(slotIndex) : null;
            return slot != null ? slot.playerIndex : -1;
        }

        private static string NewId()
        {
            // 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        private static bool Flag(bool[] flags, int index)
        {
            // Null or out-of-range indices read as false.
            return flags != null && index >= 0 && index < flags.Length && flags[index];
        }

        private static int Stock(int[] stocks, int player)
        {
            // Null or out-of-range indices read as 0.
            return stocks != null && player >= 0 && player < stocks.Length ? stocks[player] : 0;
        }

        private static T[] Copy<T>(T[] source)
        {
            // Null becomes an empty array; otherwise a shallow clone, so later changes to the
            // source do not show in the result.
            return source == null ? new T[0] : (T[])source.Clone();
        }
    }
}
