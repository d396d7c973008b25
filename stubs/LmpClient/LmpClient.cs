// Stand-in for the multiplayer client mod (its LmpClient.dll): only the members that the add-on
// reaches by reflection, with a real connection to the server stand-in that walks the client's
// states one a frame and loads the Space Centre once running.
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using LmpClient.Network;
using LmpClient.Systems.SettingsSys;
using UnityEngine;

namespace LmpClient
{
    public enum ClientState
    {
        Disconnected, Connecting, Connected, Handshaking, Handshaked,
        FlagsSynced, SyncingSettings, ScenariosSynced, SettingsSynced, SyncingKerbals, SyncingPlayers, KerbalsSynced,
        SyncingColors, PlayersSynced, SyncingWarpsubspaces, WarpsubspacesSynced, ColorsSynced, SyncingFlags,
        SyncingScenarios, LocksSynced, SyncingLocks, Starting, Running
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class MainSystem : MonoBehaviour
    {
        private const string Version = "0.1.0";
        private TerrainQuality _serverTerrain;

        public static MainSystem Singleton { get; private set; }
        public static ClientState NetworkState { get; set; }
        /// <summary>Why the client disconnected.</summary>
        public string Status { get; set; }

        public void Awake()
        {
            DontDestroyOnLoad(this);
            Singleton = this;
            NetworkState = ClientState.Disconnected;
        }

        /// <summary>
        /// Each frame moves the state one step along the enum's order, not on sync messages from
        /// the server as in the real client. Only the handshake answer and the connection closing
        /// come from the network.
        /// </summary>
        public void Update()
        {
            var connection = NetworkConnection.Current;
            if (connection == null || NetworkState == ClientState.Disconnected) return;
            if (NetworkState == ClientState.Connecting && connection.Open) NetworkState = ClientState.Handshaking;
            if (NetworkState == ClientState.Handshaking && connection.Answer != null)
            {
                // The server answers a right password with its terrain quality, else with why it refused.
                if (Enum.TryParse(connection.Answer, out _serverTerrain)) NetworkState = ClientState.Handshaked;
                else Disconnect(connection.Answer);
            }
            else if (NetworkState >= ClientState.Handshaked && NetworkState < ClientState.Running)
            {
                NetworkState++;
                if (NetworkState == ClientState.SyncingSettings)
                {
                    SettingsSystem.ServerSettings = new SettingsStructure { TerrainQuality = _serverTerrain };
                    SettingsSystem.ValidateSettings();
                }
                if (NetworkState == ClientState.Running) HighLogic.LoadScene(GameScenes.SPACECENTRE);
            }
            if (connection.Closed != null && NetworkState != ClientState.Disconnected) Disconnect(connection.Closed);
        }

        public void OnGUI()
        {
            if (HighLogic.LoadedScene == GameScenes.MAINMENU)
                GUILayout.Window(6701, new Rect(20, 20, 300, 200), DrawWindow, "Luna Multiplayer v" + Version);
            else if (HighLogic.LoadedScene == GameScenes.SPACECENTRE)
                GUILayout.Window(6702, new Rect(20, 400, 300, 200), DrawWindow, "LMP - Luna Multiplayer");
        }

        private static void DrawWindow(int id) { GUI.Label(new Rect(10, 30, 280, 20), "Network: " + NetworkState, GUI.skin.label); }

        public void Disconnect(string reason)
        {
            NetworkState = ClientState.Disconnected;
            Status = reason;
            NetworkConnection.Current.Client.Close();
            Debug.Log("[LMP] disconnected: " + reason);
        }
    }
}

namespace LmpClient.Network
{
    public static class NetworkConnection
    {
        /// <summary>The latest connection; its own thread fills in what happens to it.</summary>
        internal static Connection Current;

        public static void ConnectToServer(string address, int port, string password)
        {
            Current?.Client.Close();
            var connection = Current = new Connection();
            MainSystem.NetworkState = ClientState.Connecting;
            Debug.Log("[LMP] connecting to " + address + ":" + port);
            new Thread(() => connection.Run(address, port, password)) { IsBackground = true }.Start();
        }
    }

    internal class Connection
    {
        internal readonly TcpClient Client = new TcpClient();
        internal volatile bool Open;
        internal volatile string Answer, Closed;

        internal void Run(string address, int port, string password)
        {
            try
            {
                Client.Connect(address, port);
                Open = true;
                var stream = Client.GetStream();
                new StreamWriter(stream) { AutoFlush = true }.WriteLine(password);
                var reader = new StreamReader(stream);
                Answer = reader.ReadLine();
                while (reader.ReadLine() != null) { }
                Closed = "Connection closed by the server";
            }
            catch (Exception e) { Closed = e.Message; }
        }
    }
}

namespace LmpClient.Systems.SettingsSys
{
    public enum TerrainQuality { Low, Default, High }

    public class SettingsStructure { public TerrainQuality TerrainQuality { get; set; } }

    public static class SettingsSystem
    {
        public static SettingsStructure ServerSettings { get; set; }

        /// <summary>Refuses to play on when the server's terrain quality is not the game's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidateSettings()
        {
            if ((int)ServerSettings.TerrainQuality != PQSCache.PresetList.presetIndex)
                MainSystem.Singleton.Disconnect("The server's terrain quality is " + ServerSettings.TerrainQuality + ", and yours differs");
        }
    }
}
