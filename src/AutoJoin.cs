/*
 * Reads a one-shot key=value session file at start-up, deletes it, then drives a LunaMultiplayer
 * connection to that server without player input while drawing a full-screen progress overlay.
 * Awake parses the file and switches the component on. Update runs each frame as a state machine
 * over the loaded KSP scene and the LMP network state, which is read by reflection on the
 * LmpClient assembly; it calls RequestConnect from the main menu and Fail on refusal or timeout.
 * Each phase change is mirrored to a status file in the game folder, and OnGUI paints the overlay
 * from the same fields, offering Retry or Quit after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Apoapsis.Bootstrap
{
    /// <summary>
    /// With Startup.Instantly and once set to true, KSP creates a single instance at launch.
    /// DontDestroyOnLoad in Awake keeps that instance through every scene change from the loading
    /// screens to the Space Centre.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class AutoJoin : MonoBehaviour
    {
        /// <summary>
        /// Read from the KSP root folder in Awake and deleted straight after reading.
        /// </summary>
        private const string SessionFile = "apoapsis-session.cfg";
        /// <summary>
        /// Rewritten in the KSP root folder by WriteStatus, but only when its content changes.
        /// </summary>
        private const string StatusFile = "apoapsis-status.cfg";
        private const float MenuSettleSeconds = 1.5f;   // let LMP finish initialising
        /// <summary>
        /// Measured from _connectRequestedAt. Past this, Update fails the join unless LMP has
        /// reached Running.
        /// </summary>
        private const float ConnectTimeoutSeconds = 90f;

        /// <summary>
        /// Stays null when there was no session file, and then Get returns "" for every key. The
        /// code reads the keys host, port, password and name.
        /// </summary>
        private Dictionary<string, string> _session;
        /// <summary>
        /// True only when a session file was found. Update and OnGUI return at once otherwise, so a
        /// normal game start is untouched.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Set by RequestConnect just before invoking LMP and cleared by Retry. It gates the
        /// refusal and timeout checks in Update.
        /// </summary>
        private bool _connectRequested;
        /// <summary>
        /// Once true, Update only watches for a later disconnect, and OnGUI runs its
        /// hold-then-fade.
        /// </summary>
        private bool _inGame;
        /// <summary>
        /// Set last in Fail. It stops Update right after BlockMenuClicks and switches OnGUI to the
        /// error screen until Retry clears it.
        /// </summary>
        private bool _failed;
        private bool _menuBlocked;
        /// <summary>
        /// Real time when the Space Centre was reached online. OnGUI measures HoldSeconds and
        /// FadeSeconds from here.
        /// </summary>
        private float _inGameAt;
        private const float HoldSeconds = 1.2f;   // on the Space Centre before the overlay lifts
        private const float FadeSeconds = 0.6f;    // overlay fade-out once live
        /// <summary>
        /// Used for the 3-second grace on Disconnected and for the timeout.
        /// </summary>
        private float _connectRequestedAt;
        /// <summary>
        /// Values set in this class are loading, menu, connecting, starting, ingame, disconnected
        /// and failed. It is written as the phase line of the status file.
        /// </summary>
        private string _phase = "loading";
        private string _detail = "Loading KSP assets";
        private string _error;
        /// <summary>
        /// Status content without the timestamp line. WriteStatus compares against it to skip
        /// identical writes.
        /// </summary>
        private string _lastWritten = "";

        // UI assets (built in OnGUI on first draw — styles can't be made this early)
        private Texture2D _bg, _bar, _track, _shine, _flame, _star;
        private GUIStyle _title, _text, _small, _done, _errTitle, _errText, _pct, _tip, _brand;
        /// <summary>
        /// x and y are screen fractions from 0 to 1, and z runs from 0.3 to 1.3. DrawStars uses z
        /// for drift speed, brightness and size.
        /// </summary>
        private Vector3[] _stars;
        /// <summary>
        /// -1 means not yet counted. ModCount fills this once and reuses it.
        /// </summary>
        private int _modCount = -1;

        /// <summary>
        /// OnGUI shows one tip at a time and moves to the next every 7 seconds, wrapping round the
        /// array.
        /// </summary>
        private static readonly string[] Tips = new[] {
            "Tip: the first join with a big modpack is the slowest. KSP caches ModuleManager patches for next time.",
            "Tip: players on different warp timelines can't see each other. Press Sync in the multiplayer window.",
            "Tip: craft within 100 m of the launch pad or runway are protected and hidden from other players.",
            "Tip: craft with parts from mods the server doesn't have won't appear for other players.",
            "Tip: the host can save and restore the universe in Host a Server, Saves.",
            "Tip: switching back to a server you've played before reuses its mods instantly.",
            "Tip: Breaking Ground and Making History parts only show for players who own those DLCs."
        };
        /// <summary>
        /// Eight labels, indexed 0 to 7 by StageIndex. Stages before the index are ticked and the
        /// stage at the index is highlighted.
        /// </summary>
        private static readonly string[] Stages = new[] {
            "Launching game", "Loading multiplayer components", "Connecting to server",
            "Authenticating", "Downloading world data", "Synchronising vessels",
            "Loading Space Centre", "Connected"
        };

        /// <summary>
        /// The settings and Harmony patches below apply on every start. Only the session part
        /// depends on the file being present.
        /// </summary>
        public void Awake()
        {
            // Keeps the component alive across scene loads so Update can follow the whole join.
            DontDestroyOnLoad(this);
            ReadOnlyAssets.Apply();
            // These GameSettings flags switch off KSP's start-up information dialogs.
            GameSettings.SHOW_WHATSNEW_DIALOG = false;
            GameSettings.SHOW_ANALYTICS_DIALOG = false;
            GameSettings.SERENITY_SHOW_EXPANSION_INFO = false;
            GameSettings.MISSION_SHOW_EXPANSION_INFO = false;
            NoPopups.Apply();
            Branding.Apply();

            var file = Path.Combine(KSPUtil.ApplicationRootPath, SessionFile);
            // Without a session file the component stays inactive.
            if (!File.Exists(file)) return;

            try
            {
                // Each line is split at its first '=' only, so "password=a=b" gives key password
                // and value "a=b". Lines without '=' are dropped, and keys and values are trimmed.
                // A repeated key makes ToDictionary throw; the finally block still deletes the
                // file, and _active stays false.
                _session = File.ReadAllLines(file)
                    .Select(l => l.Split(new[] { '=' }, 2))
                    .Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            }
            finally
            {
                // Remove immediately: the session file carries the password and must not
                // survive once we've read it.
                try { File.Delete(file); } catch (Exception e) { Debug.LogWarning("[Apoapsis] could not delete session file: " + e.Message); }
            }

            _active = true;
            Log("auto-join requested for " + Get("host") + ":" + Get("port"));
            // The first status write reports phase loading before any scene has finished.
            WriteStatus();
        }

        public void Update()
        {
            if (!_active) return;

            var scene = HighLogic.LoadedScene;
            var lmpState = LmpState();

            // After arrival only a disconnect matters. The _phase check below makes it log just
            // once.
            if (_inGame)
            {
                // LMP tears the whole network down when something goes wrong (kick, version
                // mismatch, server shutdown) instead of going to the main menu. Watch for that.
                if (lmpState == "Disconnected" && _phase != "disconnected")
                {
                    SetPhase("disconnected", "Disconnected from server: " + LmpStatusText());
                    Log(_detail);
                }
                WriteStatus();
                return;
            }

            // Lock out the main-menu buttons as soon as the main menu exists, so the
            // player can't backtrack to the Main Menu or open another server mid-join.
            BlockMenuClicks();

            // Once the join has failed the failure screen owns the player until they retry or
            // quit — otherwise a stray click on the menu restarts the connection.
            if (_failed) return;

            // LoadProgress and StageIndex also key off these two scenes.
            if (scene == GameScenes.LOADING || scene == GameScenes.LOADINGBUFFER)
            {
                SetPhase("loading", "Loading game assets and multiplayer components");
            }
            else
            {
                // LMP has synced but KSP is still switching scenes. Returning here skips the
                // timeout check, so a slow scene load after Running cannot be failed.
                if (_connectRequested && lmpState == "Running" && scene != GameScenes.SPACECENTRE)
                {
                    // LMP sends us to the Space Centre once the server has synced us in.
                    SetPhase("starting", "Loading Space Centre");
                    WriteStatus();
                    return;
                }

                // Connects only from the main menu, after 1.5 s in the scene and once LMP's
                // singleton is enabled. If RequestConnect cannot find the LMP method it leaves
                // _connectRequested false, and this branch tries again next frame.
                if (scene == GameScenes.MAINMENU && !_connectRequested)
                {
                    SetPhase("menu", "Preparing multiplayer");
                    // Give LMP a beat to finish its controllers before starting the connection.
                    if (Time.timeSinceLevelLoad >= MenuSettleSeconds && LmpReady())
                        RequestConnect();
                }
                else if (scene == GameScenes.SPACECENTRE && lmpState == "Running")
                {
                    SetPhase("ingame", "Connected - welcome to the Space Centre");
                    Log("reached the Space Centre online");
                    WriteStatus();
                    // Hold on the Space Centre briefly, then fade the overlay, so the player lands
                    // on a settled Space Centre instead of a sudden cut.
                    _inGame = true;
                    _inGameAt = Time.realtimeSinceStartup;
                    // Overwrites the stored password with an empty string now that LMP has used
                    // it.
                    _session["password"] = ""; // clear from memory once used
                    return;
                }
            }

            if (_connectRequested)
            {
                // A Disconnected state in the first 3 seconds after the request is not treated as
                // a refusal. Example: at 91 s with state "SyncingLocks", the timeout message reads
                // "Timed out while synchronising vessels".
                if (lmpState == "Disconnected" && Time.realtimeSinceStartup - _connectRequestedAt > 3f)
                    Fail("Connection failed or was refused: " + LmpStatusText());
                else if (Time.realtimeSinceStartup - _connectRequestedAt > ConnectTimeoutSeconds && lmpState != "Running")
                    Fail("Timed out while " + Describe(lmpState).ToLowerInvariant());
                else
                {
                    var connDetail = Describe(lmpState);
                    // While LMP is synchronising our terrain settings, surface what is
                    // actually being regenerated - it can take a while and the player
                    // should know why.
                    if (TerrainMatch.LastChange != null &&
                        (lmpState == "SyncingSettings" || lmpState == "SettingsSynced"))
                    {
                        connDetail = TerrainMatch.LastChange;
                    }
                    // The overlay counts Running and Starting as "starting" and every other state
                    // as "connecting".
                    SetPhase(lmpState == "Running" || lmpState == "Starting" ? "starting" : "connecting", connDetail);
                }
            }

            WriteStatus();
        }

        /// <summary>
        /// Looks up the public static ConnectToServer(string, int, string) on LMP's
        /// NetworkConnection by reflection.
        /// </summary>
        private void RequestConnect()
        {
            var networkConnection = FindType("LmpClient.Network.NetworkConnection");
            var method = networkConnection?.GetMethod("ConnectToServer", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(string), typeof(int), typeof(string) }, null);
            if (method == null)
                return; // LMP not loaded; timeout/phase will reflect that

            TerrainMatch.Apply();

            int port;
            // A missing or non-numeric port falls back to 8800.
            if (!int.TryParse(Get("port"), out port)) port = 8800;

            // Set before the call, so a throwing call still leaves the request recorded until
            // Retry clears it.
            _connectRequested = true;
            _connectRequestedAt = Time.realtimeSinceStartup;
            try
            {
                method.Invoke(null, new object[] { Get("host"), port, Get("password") });
                Log("asked LunaMultiplayer to connect to " + Get("host") + ":" + port);
                SetPhase("connecting", "Contacting server");
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps whatever the target throws in a
                // TargetInvocationException, so the inner message is the one shown.
                Fail("Could not start the connection: " + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>
        /// The status is written before _failed is set. Update returns early from then on, so this
        /// is the last status write until Retry.
        /// </summary>
        private void Fail(string message)
        {
            _error = message;
            SetPhase("failed", message);
            Log("auto-join failed: " + message);
            WriteStatus();
            _failed = true;
        }

        /// <summary>
        /// Clears the failure and request flags. On the main menu, the next Update calls
        /// RequestConnect again, since timeSinceLevelLoad is already past the settle time.
        /// </summary>
        private void Retry()
        {
            Log("retrying the connection");
            _failed = false;
            _error = null;
            _connectRequested = false;
            SetPhase("menu", "Preparing multiplayer");
            WriteStatus();
        }

        /// <summary>
        /// Disable every main-menu button's collider, so the player can't back out to the
        /// Main Menu or start another server. Runs once, as soon as the main menu's buttons exist.
        /// </summary>
        private void BlockMenuClicks()
        {
            // _menuBlocked makes this run its work only once per game session.
            if (HighLogic.LoadedScene != GameScenes.MAINMENU || _menuBlocked) return;

            var buttons = FindObjectsOfType<TextProButton3D>();
            if (buttons.Length == 0) return; // menu not built yet - try again next frame

            // Passing true includes colliders on inactive children as well.
            foreach (var collider in buttons.SelectMany(b => b.GetComponentsInChildren<Collider>(true)))
                collider.enabled = false;

            _menuBlocked = true; // don't touch the main menu again once it's safely built
            Log("main menu input blocked (" + buttons.Length + " buttons)");
        }

        // ---- LMP reflection hooks ----

        private static Type FindType(string name)
        {
            // Finds the loaded assembly whose simple name is LmpClient. Returns null when LMP is
            // absent, and every caller chains ?. to fall back.
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "LmpClient")?
                .GetType(name);
        }

        private static bool LmpReady()
        {
            // Ready means MainSystem.Singleton exists and is an enabled Behaviour.
            var type = FindType("LmpClient.MainSystem");
            var singleton = type?.GetProperty("Singleton", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null) as Behaviour;
            return singleton != null && singleton.enabled;
        }

        private static string LmpState()
        {
            var type = FindType("LmpClient.MainSystem");
            var prop = type?.GetProperty("NetworkState", BindingFlags.Static | BindingFlags.Public);
            // Returns the name of LMP's NetworkState value, such as "Running", or "Unavailable"
            // when LMP cannot be read. Update compares these names as plain strings.
            return prop?.GetValue(null, null)?.ToString() ?? "Unavailable";
        }

        private static string LmpStatusText()
        {
            var type = FindType("LmpClient.MainSystem");
            var singleton = type?.GetProperty("Singleton", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null);
            // Reads the Status instance property from the singleton. A null or empty value becomes
            // "no reason given".
            var status = singleton == null ? null : type.GetProperty("Status")?.GetValue(singleton, null) as string;
            return string.IsNullOrEmpty(status) ? "no reason given" : status;
        }

        // ---- phase / status reporting ----

        private static string Describe(string state)
        {
            // Maps LMP state names onto the labels in Stages. StageIndex switches on these exact
            // strings, so a label changed here must also change there. Unknown states keep their
            // raw name, for example "Waiting for LunaMultiplayer (Disconnected)".
            switch (state)
            {
                case "Connecting": return "Connecting to server";
                case "Handshaked": case "Connected": case "Handshaking": return "Authenticating";
                case "FlagsSynced": case "SyncingSettings": case "ScenariosSynced": case "SettingsSynced":
                case "SyncingKerbals": case "SyncingPlayers": case "KerbalsSynced": case "SyncingColors":
                case "PlayersSynced": case "SyncingWarpsubspaces": case "WarpsubspacesSynced":
                case "ColorsSynced": case "SyncingFlags": case "SyncingScenarios":
                    return "Downloading world data";
                case "LocksSynced": case "SyncingLocks": return "Synchronising vessels";
                case "Starting": case "Running": return "Loading Space Centre";
                default: return "Waiting for LunaMultiplayer (" + state + ")";
            }
        }

        /// <summary>
        /// Only updates the fields. Callers write the status file themselves.
        /// </summary>
        private void SetPhase(string phase, string detail) { _phase = phase; _detail = detail; }

        private void WriteStatus()
        {
            // Newlines in detail and error become spaces so each field stays on one key=value
            // line.
            var content =
                "phase=" + _phase + "\n" +
                "lmpState=" + LmpState() + "\n" +
                "scene=" + HighLogic.LoadedScene + "\n" +
                "detail=" + _detail.Replace('\n', ' ') + "\n" +
                "error=" + (_error ?? "").Replace('\n', ' ') + "\n" +
                "server=" + Get("host") + ":" + Get("port") + "\n";
            // The timestamp is added after this comparison, so it only changes when some other
            // field does.
            if (content == _lastWritten) return;
            _lastWritten = content;
            // A failed write is only logged, and the join carries on.
            try { File.WriteAllText(Path.Combine(KSPUtil.ApplicationRootPath, StatusFile), content + "updatedUtc=" + DateTime.UtcNow.ToString("o") + "\n"); }
            catch (Exception e) { Debug.LogWarning("[Apoapsis] status write failed: " + e.Message); }
        }

        private void Log(string msg) { Debug.Log("[Apoapsis] " + msg); }

        private string Get(string key)
        {
            string value;
            return _session != null && _session.TryGetValue(key, out value) ? value : "";
        }

        private static Texture2D Solid(Color c)
        {
            // A 1×1 texture that DrawTexture stretches to any rectangle.
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        // ---- overlay ----

        public void OnGUI()
        {
            // The overlay exists only for an auto-join session.
            if (!_active) return;

            // Fade the overlay out shortly after the player lands in the Space Centre, rather
            // than cutting away the instant LMP hands over the scene.
            var fadeAlpha = 1f;
            if (_inGame)
            {
                // Example: 1.5 s after arrival, elapsed is 0.3 and alpha is 1 - 0.3/0.6 = 0.5.
                // From 1.8 s nothing is drawn at all.
                var elapsed = Time.realtimeSinceStartup - _inGameAt - HoldSeconds;
                if (elapsed >= FadeSeconds) return;
                fadeAlpha = elapsed <= 0f ? 1f : 1f - elapsed / FadeSeconds;
            }

            // _bg doubles as the flag that every style and texture has been built.
            if (_bg == null)
            {
                // deep space, Apoapsis orange, Syvebex cyan
                _bg = Solid(new Color(0.055f, 0.067f, 0.125f));
                _bar = Solid(new Color(0.980f, 0.450f, 0.130f));
                _title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _title.normal.textColor = new Color(0.900f, 0.930f, 0.950f);
                _text = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
                _text.normal.textColor = new Color(0.130f, 0.830f, 0.930f);
                _small = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                _small.normal.textColor = new Color(0.550f, 0.600f, 0.650f);
                // The alignment changes before _done is copied from _text, so _done is
                // left-aligned too.
                _text.alignment = TextAnchor.MiddleLeft;
                _done = new GUIStyle(_text) { fontSize = 18 };
                _done.normal.textColor = new Color(0.200f, 0.830f, 0.600f);
                _errTitle = new GUIStyle(_small) { fontSize = 22, fontStyle = FontStyle.Bold };
                _errTitle.normal.textColor = new Color(0.970f, 0.440f, 0.440f);
                _errText = new GUIStyle(_small) { fontSize = 16, wordWrap = true };
                _errText.normal.textColor = new Color(0.900f, 0.930f, 0.950f);
                InitExtras();
            }

            // A low depth draws this overlay on top of OnGUI output that has a higher depth.
            GUI.depth = -1000;
            var saved = GUI.color;
            // GUI.color's alpha multiplies every draw below, which is what fades the whole
            // overlay.
            GUI.color = new Color(1f, 1f, 1f, fadeAlpha);
            int w = Screen.width, h = Screen.height;
            GUI.DrawTexture(new Rect(0, 0, w, h), _bg);
            DrawStars(w, h, fadeAlpha);

            float top = h * 0.16f; // title sits at 16% height, logo just above it
            if (_flame != null)
            {
                // The logo height pulses 3.5% either side of 96 px, with a period of about 3.9 s.
                // The width keeps the image's aspect ratio, and the y offset keeps the pulse
                // centred in the 96 px slot.
                var s = 96f * (1f + 0.035f * Mathf.Sin(Time.realtimeSinceStartup * 1.6f));
                var fw = s * _flame.width / _flame.height;
                GUI.DrawTexture(new Rect(w / 2f - fw / 2f, top - 96f - 14f + (96f - s) / 2f, fw, s), _flame);
            }
            GUI.Label(new Rect(0, top, w, 50), "APOAPSIS", _title);
            var name = Get("name");
            GUI.Label(new Rect(0, top + 54, w, 26), (string.IsNullOrEmpty(name) ? "Joining server" : "Joining " + name) + "  ·  " + Get("host") + ":" + Get("port"), _small);
            GUI.Label(new Rect(0, h - 40, w, 24), "SYVEBEX STUDIOS", _brand);

            // The failure screen returns early but restores GUI.color first, like the normal path
            // at the end.
            if (_failed)
            {
                GUI.Label(new Rect(0, top + 120, w, 30), "Could not join the server", _errTitle);
                GUI.Label(new Rect(w / 2f - 300, top + 160, 600, 60), _detail, _errText);
                GUI.Label(new Rect(0, top + 220, w, 24), "Wrong password or server details? Quit, then change them in the Apoapsis launcher.", _small);
                if (GUI.Button(new Rect(w / 2f - 170, top + 270, 160, 40), "Retry")) Retry();
                if (GUI.Button(new Rect(w / 2f + 10, top + 270, 160, 40), "Quit game")) Application.Quit();
                GUI.color = saved;
                return;
            }

            // Progress
            int stage = StageIndex();
            float cardTop = top + 100f, listX = w / 2f - 170f;
            for (int j = 0; j < Stages.Length; j++)
            {
                // Completed stages get a tick in _done, the current stage a "›" in _text, and
                // later stages plain _small. At stage 7, stages 0 to 6 are ticked.
                var style = j < stage ? _done : (j == stage ? _text : _small);
                var mark = j < stage ? "✓  " : (j == stage ? "›  " : "    ");
                GUI.Label(new Rect(listX, cardTop + j * 28, 400, 26), mark + Stages[j], style);
            }

            // Bar: determinate when KSP's loaders report a fraction, otherwise a sweep.
            float t = Time.realtimeSinceStartup;
            // With eight stages at 28 px each, the bar sits 242 px below cardTop.
            float barW = 420f, barX = w / 2f - barW / 2f, barY = cardTop + Stages.Length * 28 + 18f;
            GUI.DrawTexture(new Rect(barX, barY, barW, 6), _track);
            float frac; string sub;
            if (LoadProgress(out frac, out sub))
            {
                GUI.DrawTexture(new Rect(barX, barY, barW * frac, 6), _bar);
                // The highlight moves at 160 px/s and wraps over the filled width. The width has a
                // 5% floor (21 px), so the highlight still moves when the fraction is near zero.
                GUI.DrawTexture(new Rect(barX + Mathf.Repeat(t * 160f, barW * Mathf.Max(frac, 0.05f)), barY, 24f, 6), _shine);
                GUI.Label(new Rect(0, barY + 14, w, 30), Mathf.FloorToInt(frac * 100f) + "%", _pct);
                GUI.Label(new Rect(w / 2f - 380, barY + 46, 760, 22), Shorten(sub, 90), _small);
            }
            else
            {
                // Without a fraction, an 80 px block swings sinusoidally across the remaining 340
                // px.
                GUI.DrawTexture(new Rect(barX + (Mathf.Sin(t * 2.2f) * 0.5f + 0.5f) * (barW - 80f), barY, 80f, 6), _bar);
                GUI.Label(new Rect(0, barY + 14, w, 30), _detail, _small);
            }

            // The time is counted from game launch, not from the join. Example: 125 s shows
            // "2:05".
            var ts = TimeSpan.FromSeconds(t);
            GUI.Label(new Rect(0, barY + 72, w, 22),
                string.Format("{0}:{1:00} elapsed  ·  {2} mods  ·  network: {3}", (int)ts.TotalMinutes, ts.Seconds, ModCount(), LmpState()), _small);
            // Example: at t = 50 s, (int)(50/7) = 7 and 7 % 7 = 0, so the first tip is shown.
            GUI.Label(new Rect(w / 2f - 380, barY + 112, 760, 44), Tips[(int)(t / 7f) % Tips.Length], _tip);
            GUI.color = saved;
        }

        /// <summary>
        /// Called once from OnGUI's first draw, after the main styles exist, since the styles here
        /// copy _small.
        /// </summary>
        private void InitExtras()
        {
            _track = Solid(new Color(1f, 1f, 1f, 0.08f));
            _shine = Solid(new Color(1f, 1f, 1f, 0.35f));
            _star = Solid(Color.white);
            _pct = new GUIStyle(_small) { fontSize = 22, fontStyle = FontStyle.Bold };
            _pct.normal.textColor = new Color(0.980f, 0.620f, 0.250f);
            _tip = new GUIStyle(_small) { fontSize = 15, wordWrap = true, fontStyle = FontStyle.Italic };
            _tip.normal.textColor = new Color(0.750f, 0.780f, 0.840f);
            _brand = new GUIStyle(_small) { fontSize = 12, fontStyle = FontStyle.Bold };
            _brand.normal.textColor = new Color(0.620f, 0.660f, 0.760f);

            // Static star field; fixed seed so it looks the same every load.
            var rng = new System.Random(4242);
            // 140 stars. The fixed seed gives the same layout on every launch.
            _stars = Enumerable.Range(0, 140)
                .Select(_ => new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(),
                                         0.3f + (float)rng.NextDouble())) // z = drift speed
                .ToArray();

            try
            {
                // The logo comes from an embedded resource. The 2×2 texture is resized by
                // LoadImage, and _flame stays null if the resource is missing, so OnGUI skips the
                // logo.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Apoapsis.Bootstrap.syvebex-flame.png"))
                    if (s != null) { var buf = new byte[s.Length]; s.Read(buf, 0, buf.Length); _flame = new Texture2D(2, 2, TextureFormat.RGBA32, false); _flame.LoadImage(buf); }
            }
            catch (Exception e) { Debug.LogWarning("[Apoapsis] logo load failed: " + e.Message); }
        }

        private void DrawStars(float w, float h, float alpha)
        {
            float t = Time.realtimeSinceStartup;
            var prev = GUI.color;
            for (int i = 0; i < _stars.Length; i++)
            {
                var s = _stars[i];
                // Drift is 0.004·z screen widths per second, wrapped by Repeat. Example: z = 1
                // crosses the screen in 250 s.
                float x = Mathf.Repeat(s.x - t * 0.004f * s.z, 1f) * w;
                // Base brightness rises with z and a sine scales it between 0.5 and 1. Adding i to
                // the phase keeps the stars out of step with each other.
                float twinkle = (0.25f + 0.35f * s.z) * (0.75f + 0.25f * Mathf.Sin(t * (1f + s.z) + i));
                GUI.color = new Color(1f, 1f, 1f, twinkle * alpha);
                // Only stars with z above 1.15, the fastest ones, are 2 px.
                var sz = s.z > 1.15f ? 2f : 1f;
                GUI.DrawTexture(new Rect(x, s.y * h, sz, sz), _star);
            }
            GUI.color = prev;
        }

        /// <summary>
        /// KSP's loaders report which loader is on and how far through it is; summed over
        /// all loaders that gives a determinate bar and a sensible title line.
        /// </summary>
        private static bool LoadProgress(out float frac, out string title)
        {
            frac = 0f; title = "";
            var scene = HighLogic.LoadedScene;
            // Outside the loading scenes there is no fraction, and OnGUI shows the sweep instead.
            if (scene != GameScenes.LOADING && scene != GameScenes.LOADINGBUFFER) return false;
            try
            {
                var ls = LoadingScreen.Instance;
                var loaders = ls == null ? null : ls.loaders;
                if (loaders == null || loaders.Count == 0) return false;
                // The current loader is the first one not ready. Each loader counts as an equal
                // share. Example: 4 loaders, with the second half done, gives (1 + 0.5) / 4 = 37%.
                int cur = loaders.FindIndex(l => l != null && !l.IsReady());
                if (cur < 0) { frac = 1f; title = "Finishing up"; return true; }
                frac = Mathf.Clamp01((cur + Mathf.Clamp01(loaders[cur].ProgressFraction())) / loaders.Count);
                title = loaders[cur].ProgressTitle() ?? "";
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Number of folders under GameData, leaving out the stock game, the multiplayer
        /// client, Harmony and this add-on's own folder.
        /// </summary>
        private int ModCount()
        {
            // Counted once. An error is cached as 0.
            if (_modCount >= 0) return _modCount;
            try
            {
                // These names must match the folder names exactly.
                var skip = new[] { "Squad", "SquadExpansion", "LunaMultiplayer", "000_Harmony", "ApoapsisBootstrap" };
                _modCount = Directory.GetDirectories(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"))
                    .Count(d => !skip.Contains(Path.GetFileName(d)));
            }
            catch { _modCount = 0; }
            return _modCount;
        }

        /// <summary>
        /// Keeps the result at max characters. Example: a 100-character title with max 90 becomes
        /// 89 characters plus "…".
        /// </summary>
        private static string Shorten(string s, int max) { return s.Length > max ? s.Substring(0, max - 1) + "…" : s; }

        private int StageIndex()
        {
            var scene = HighLogic.LoadedScene;
            if (scene == GameScenes.LOADING || scene == GameScenes.LOADINGBUFFER)
                return Time.timeSinceLevelLoad < 3f ? 0 : 1;
            if (!_connectRequested) return 2;
            switch (Describe(LmpState()))
            {
                case "Authenticating": return 3;
                case "Downloading world data": return 4;
                case "Synchronising vessels": return 5;
                // Stage 7 is only reached once the scene really is the Space Centre.
                case "Loading Space Centre": return scene == GameScenes.SPACECENTRE ? 7 : 6;
                default: return 2;
            }
        }
    }
}
