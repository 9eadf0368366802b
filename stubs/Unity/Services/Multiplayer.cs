// Stand-in for Unity Services' Unity.Services.Multiplayer sessions: a room is a file under the temp folder, its relay is the loopback NetworkManager.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;

namespace Unity.Services.Multiplayer
{
    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        internal bool UsesNetwork;
    }

    public static class SessionOptionsExtensions
    {
        // The relay is this machine: the host listens on a free loopback port registered with the room.
        public static T WithRelayNetwork<T>(this T options, string region = null) where T : SessionOptions
        {
            options.UsesNetwork = true;
            return options;
        }
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        bool IsHost { get; }
        int MaxPlayers { get; }
        Task LeaveAsync();
    }

    public interface IHostSession : ISession
    {
        Task DeleteAsync();
    }

    public enum SessionError
    {
        Unknown,
        NotAuthorized,
        SessionNotFound
    }

    public class SessionException : Exception
    {
        public SessionException(string message, SessionError error) : base(message)
        {
            Error = error;
        }

        public SessionError Error { get; }
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LocalMultiplayer();
    }

    internal sealed class LocalMultiplayer : IMultiplayerService
    {
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        internal static readonly string RoomFolder = Path.Combine(Path.GetTempPath(), "bralemex-rooms");

        public Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions)
        {
            return Task.FromResult(Create(sessionOptions));
        }

        public Task<ISession> JoinSessionByCodeAsync(string sessionCode)
        {
            return Task.FromResult(Join(sessionCode));
        }

        private static IHostSession Create(SessionOptions options)
        {
            SignedIn();
            var room = new LocalSession { Id = Guid.NewGuid().ToString("N"), MaxPlayers = options.MaxPlayers, IsHost = true };
            if (options.UsesNetwork)
            {
                UnityTransport transport = Transport();
                transport.SetConnectionData("127.0.0.1", 0);
                if (!NetworkManager.Singleton.StartHost())
                {
                    throw new SessionException("Relay host could not start.", SessionError.Unknown);
                }
                room.Port = transport.ConnectionData.Port;
            }
            Directory.CreateDirectory(RoomFolder);
            while (true)
            {
                room.Code = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[Random.Shared.Next(CodeAlphabet.Length)]).ToArray());
                try
                {
                    using var file = new StreamWriter(new FileStream(RoomPath(room.Code), FileMode.CreateNew));
                    file.Write(JsonConvert.SerializeObject(room));
                    return room;
                }
                catch (IOException) when (File.Exists(RoomPath(room.Code)))
                {
                    // Code taken by another room: draw again.
                }
            }
        }

        private static ISession Join(string code)
        {
            SignedIn();
            code = (code ?? "").ToUpperInvariant();
            if (code.Length == 0 || !code.All(char.IsLetterOrDigit) || !File.Exists(RoomPath(code)))
            {
                throw new SessionException("Session not found: " + code, SessionError.SessionNotFound);
            }
            var room = JsonConvert.DeserializeObject<LocalSession>(File.ReadAllText(RoomPath(code)));
            room.IsHost = false;
            if (room.Port != 0)
            {
                Transport().SetConnectionData("127.0.0.1", room.Port);
                NetworkManager.Singleton.StartClient();
            }
            return room;
        }

        internal static string RoomPath(string code)
        {
            return Path.Combine(RoomFolder, code + ".json");
        }

        private static void SignedIn()
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                throw new SessionException("The player is not signed in.", SessionError.NotAuthorized);
            }
        }

        private static UnityTransport Transport()
        {
            var transport = NetworkManager.Singleton?.NetworkConfig.NetworkTransport as UnityTransport;
            if (transport == null)
            {
                throw new SessionException("No NetworkManager with a UnityTransport to carry the session.", SessionError.Unknown);
            }
            return transport;
        }
    }

    internal sealed class LocalSession : IHostSession
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public int MaxPlayers { get; set; }
        public ushort Port { get; set; }

        [JsonIgnore]
        public bool IsHost { get; set; }

        // Leaving stops the session's network; a host leaving ends the room.
        public Task LeaveAsync()
        {
            if (Port != 0)
            {
                NetworkManager.Singleton?.Shutdown();
            }
            if (IsHost)
            {
                File.Delete(LocalMultiplayer.RoomPath(Code));
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync()
        {
            return LeaveAsync();
        }
    }
}
