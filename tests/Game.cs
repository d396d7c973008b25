using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LmpClient;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apoapsis.Bootstrap.Tests
{
    /// <summary>One game folder in a temp directory for the whole run, as the game's start sets it.</summary>
    public static class Game
    {
        public static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "apoapsis-game-" + Guid.NewGuid())).FullName;

        static Game()
        {
            KSPUtil.ApplicationRootPath = Root;
            Directory.CreateDirectory(Path.Combine(Host.GameData, "SomeMod"));
            File.WriteAllText(Path.Combine(Host.GameData, "SomeMod", "a.cfg"), "PART {}");
            File.WriteAllText(Path.Combine(Host.GameData, "SomeMod", "b.cfg"), "PART {}");
        }

        public static string FilePath(string name) { return Path.Combine(Root, name); }

        /// <summary>
        /// This is empty while no status file exists, so checks such as RunUntilPhase keep waiting
        /// instead of throwing.
        /// </summary>
        public static string Status => File.Exists(FilePath("apoapsis-status.cfg")) ? File.ReadAllText(FilePath("apoapsis-status.cfg")) : "";
        public static string Screen => string.Join("\n", GUI.Drawn);

        /// <summary>Starts the game as a fresh launch, with the add-on and the client, after the launcher wrote the session.</summary>
        public static void Start(string session)
        {
            if (session != null) File.WriteAllText(FilePath("apoapsis-session.cfg"), session);
            File.Delete(FilePath("apoapsis-status.cfg"));
            File.Delete(FilePath("settings.cfg"));
            // The preset is static and the terrain test leaves it at 2, so it is set back to 1,
            // its starting value.
            PQSCache.PresetList.presetIndex = 1;
            Host.Start(new[] { typeof(AutoJoin).Assembly, typeof(MainSystem).Assembly });
        }

        /// <summary>Runs frames until done, or fails after the given seconds.</summary>
        public static void RunUntil(Func<bool> done, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // On a timeout the message carries the status file and the last frame's screen
                // text.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; status:\n" + Status + "\nscreen:\n" + Screen);
                Host.Frame();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The trailing newline stops a prefix from matching: phase=in would not match the line
        /// phase=ingame.
        /// </summary>
        public static void RunUntilPhase(string phase) { RunUntil(() => Status.Contains("phase=" + phase + "\n")); }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is then stopped so that a
            // server, or the refused-join test, can use that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static LmpServer.Server Server(int port, string password, string terrain)
        {
            var server = new LmpServer.Server(port, password, terrain);
            server.Start();
            return server;
        }

        public static void Symlink(string target, string link)
        {
            Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
        }
    }
}
