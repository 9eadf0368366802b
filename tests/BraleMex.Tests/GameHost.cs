/*
 * Boots the game in process for the scene classes and runs the Player example as a child process,
 * both pointed at a local HTTP server that answers the version manifest. GameHost's constructor
 * resets the Engine, makes a fresh temp profile folder, and points the persistent path, data path
 * and WorldGame.DataDirectoryOverride into it. It then starts a ManifestServer and sets the
 * manifest URL variable, all before Engine.Start. Start adds WorldGame and runs frames until the
 * update check leaves Checking. Dispose undoes the static settings and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityStandIn;
using Xunit;

// The engine stand-in and WorldGame keep static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraleMex.Tests
{
    /// <summary>
    /// Starts WorldGame the way examples/Player does, on a fresh profile folder, with the update
    /// server's stand-in served on 127.0.0.1 (or an address where nothing listens).
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public readonly string Profile;
        public readonly ManifestServer Server;
        public WorldGame Game { get; private set; }

        /// <summary>
        /// With reachable false the URL names a port that was free when probed and has no listener,
        /// so the update check cannot connect; the server is created either way.
        /// </summary>
        public GameHost(string manifest = null, bool reachable = true)
        {
            Engine.Reset();
            Profile = Directory.CreateTempSubdirectory("bralemex-").FullName;
            Engine.PersistentDataPath = Path.Combine(Profile, "persistent");
            Engine.DataPath = Path.Combine(Profile, "player", "bin", "x", "Data");
            WorldGame.DataDirectoryOverride = Profile;
            Server = new ManifestServer(manifest ?? StandInManifest());
            string url = reachable ? Server.Url("surum.json") : "http://127.0.0.1:" + ManifestServer.FreePort() + "/surum.json";
            Environment.SetEnvironmentVariable(AppVersionConfig.ManifestUrlVariable, url);
            Engine.Start(new[] { "-batchmode" });
        }

        /// <summary>Creates the scene object with WorldGame and runs frames until the update check has answered.</summary>
        public WorldGame Start()
        {
            Game = new GameObject("WorldGame").AddComponent<WorldGame>();
            Assert.True(RunUntil(() => Game.mandatoryUpdateState != WorldGame.MandatoryUpdateState.Checking), "the update check never answered");
            return Game;
        }

        public bool RunUntil(Func<bool> condition, float seconds = 10f) => Engine.RunUntil(condition, seconds);

        public void Dispose()
        {
            // The Engine is reset before the server closes, and the override and environment
            // variable are cleared so the next host inherits none of them.
            Engine.Reset();
            Server.Dispose();
            WorldGame.DataDirectoryOverride = null;
            Environment.SetEnvironmentVariable(AppVersionConfig.ManifestUrlVariable, null);
            // An IOException while deleting is swallowed, leaving the folder in the temp
            // directory.
            try { Directory.Delete(Profile, true); } catch (IOException) { }
        }

        public static string RepoFile(params string[] parts)
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BraleMex.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, Path.Combine(parts));
        }

        public static string StandInManifest() => File.ReadAllText(RepoFile("stubs", "update-server", "surum.json"));

        /// <summary>
        /// Runs examples/Player as a child process in <paramref name="workDir"/> with the given
        /// arguments; returns its exit code and everything it printed.
        /// </summary>
        public static (int code, string output) RunPlayer(string workDir, string manifestUrl, float timeoutSeconds, params string[] args)
        {
            // With the trailing separator trimmed, the base directory is the framework folder and
            // its parent names the build configuration: .../bin/Debug/net10.0/ gives Debug.
            string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            string dll = RepoFile("examples", "Player", "bin", config, "net10.0", "BraleMex.Player.dll");
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            foreach (string a in args) info.ArgumentList.Add(a);
            info.Environment[AppVersionConfig.ManifestUrlVariable] = manifestUrl;
            info.Environment["BRALEMEX_PERSISTENT_DATA_PATH"] = Path.Combine(workDir, "persistent");
            info.Environment["BRALEMEX_DATA_PATH"] = Path.Combine(workDir, "player", "bin", "x", "Data");
            StringBuilder output = new StringBuilder();
            using (Process p = new Process { StartInfo = info })
            {
                // Output events arrive on other threads, so both streams append to one builder
                // under a lock, in the order received.
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // On timeout the whole process tree is killed and the result is -1 with TIMEOUT
                // appended to the output so far.
                if (!p.WaitForExit((int)(timeoutSeconds * 1000)))
                {
                    p.Kill(true);
                    return (-1, output + "\nTIMEOUT");
                }
                // The wait without a timeout returns only after the redirected streams are
                // drained, so no printed line is missed.
                p.WaitForExit();
                lock (output) return (p.ExitCode, output.ToString());
            }
        }
    }

    /// <summary>Serves files on 127.0.0.1 (also as localhost); any other path is 404.</summary>
    public sealed class ManifestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Maps request paths without their leading slash to bodies; locked because Serve runs on
        /// the caller's thread while requests are answered on a background task.
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly int port = FreePort();

        public ManifestServer(string manifest)
        {
            Serve("surum.json", Encoding.UTF8.GetBytes(manifest));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // Answers one request at a time: 200 with the body, 404 for any unknown path.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // After Dispose closes the listener, GetContext throws; the catch swallows
                        // it and the loop ends because IsListening is false.
                        HttpListenerContext ctx = listener.GetContext();
                        byte[] body;
                        lock (files) files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out body);
                        ctx.Response.StatusCode = body != null ? 200 : 404;
                        if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
        }

        public void Serve(string file, byte[] body)
        {
            lock (files) files[file] = body;
        }

        public string Url(string file) => "http://127.0.0.1:" + port + "/" + file;

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port, which is read and released
            // at once.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => listener.Close();
    }
}
