// Stand-in for Unity Services' Unity.Services.Multiplayer sessions: a room is a file under the temp folder, its relay the loopback NetworkManager.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;

namespace Unity.Services.Multiplayer
{
    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        internal bool UsesNetwork;
    }

    public static class SessionOptionsExtensions
    {
        // The session then starts NetworkManager.Singleton itself: host on create, client on join.
        public static T WithRelayNetwork<T>(this T options) where T : SessionOptions
        {
            options.UsesNetwork = true;
            return options;
        }
    }

    public interface ISession
    {
        string Code { get; }
        Task LeaveAsync();
    }

    public interface IHostSession : ISession
    {
    }

    public class SessionException : Exception
    {
        public SessionException(string message) : base(message)
        {
        }
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LocalMultiplayer();

        // Rooms are <CODE>.json files holding the host's loopback port.
        private sealed class LocalMultiplayer : IMultiplayerService
        {
            private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

            public async Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions)
            {
                // A real service answers after the call has returned.
                await Task.Yield();
                SignedIn();
                var room = new LocalSession { IsHost = true };
                if (sessionOptions.UsesNetwork)
                {
                    UnityTransport transport = Transport();
                    transport.SetConnectionData("127.0.0.1", 0);
                    if (!NetworkManager.Singleton.StartHost())
                    {
                        throw new SessionException("The relay host could not start.");
                    }
                    room.Port = transport.Port;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(RoomPath("")));
                do
                {
                    room.Code = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[Random.Shared.Next(CodeAlphabet.Length)]).ToArray());
                }
                while (File.Exists(RoomPath(room.Code)));
                File.WriteAllText(RoomPath(room.Code), new JObject { ["port"] = room.Port }.ToString());
                return room;
            }

            // An unknown code fails as a missing room does.
            public async Task<ISession> JoinSessionByCodeAsync(string sessionCode)
            {
                await Task.Yield();
                SignedIn();
                string code = (sessionCode ?? "").ToUpperInvariant();
                if (code.Length == 0 || !code.All(char.IsLetterOrDigit) || !File.Exists(RoomPath(code)))
                {
                    throw new SessionException("Session not found: " + code);
                }
                var room = new LocalSession { Code = code, Port = (ushort)JObject.Parse(File.ReadAllText(RoomPath(code)))["port"] };
                if (room.Port != 0)
                {
                    Transport().SetConnectionData("127.0.0.1", room.Port);
                    if (!NetworkManager.Singleton.StartClient())
                    {
                        throw new SessionException("The relay client could not start.");
                    }
                }
                return room;
            }

            private static void SignedIn()
            {
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    throw new SessionException("The player is not signed in.");
                }
            }

            private static UnityTransport Transport()
            {
                var transport = NetworkManager.Singleton?.NetworkConfig.NetworkTransport as UnityTransport;
                if (transport == null)
                {
                    throw new SessionException("No NetworkManager with a UnityTransport to carry the session.");
                }
                return transport;
            }
        }

        private sealed class LocalSession : IHostSession
        {
            public string Code { get; set; }
            public ushort Port;
            public bool IsHost;

            // Leaving stops the session's network; the host leaving ends the room.
            public Task LeaveAsync()
            {
                if (Port != 0)
                {
                    NetworkManager.Singleton?.Shutdown();
                }
                if (IsHost)
                {
                    File.Delete(RoomPath(Code));
                }
                return Task.CompletedTask;
            }
        }

        private static string RoomPath(string code)
        {
            return Path.Combine(Path.GetTempPath(), "bralemex-rooms", code + ".json");
        }
    }
}
