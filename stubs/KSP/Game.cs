// Stand-in for Kerbal Space Program itself: the game types that the add-on and the multiplayer
// client stand-in use, and the game's start (Host.Main), which loads the plug-ins under GameData/,
// creates their [KSPAddon] behaviours and runs the scenes and frames as the engine does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly }
    /// <summary>
    /// KSP's KSPAddon keeps the startup scene and the once flag to decide when and how often the
    /// behaviour is created. This stub ignores both, and Host.Start creates each marked
    /// MonoBehaviour type once, in the loading scene.
    /// </summary>
    public KSPAddon(Startup startup, bool once) { }
}

public static class KSPUtil { public static string ApplicationRootPath = ""; }

/// <summary>
/// Only four scenes exist here, while KSP also has flight, editor and other scenes.
/// </summary>
public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SPACECENTRE }

public static class GameSettings
{
    public static bool SHOW_WHATSNEW_DIALOG = true, SHOW_ANALYTICS_DIALOG = true;
    public static bool SERENITY_SHOW_EXPANSION_INFO = true, MISSION_SHOW_EXPANSION_INFO = true;

    public static void SaveSettings()
    {
        // KSP saves its whole settings file. This stub writes only these five keys and replaces
        // anything else in settings.cfg.
        File.WriteAllText(Path.Combine(KSPUtil.ApplicationRootPath, "settings.cfg"),
            "SHOW_WHATSNEW_DIALOG = " + SHOW_WHATSNEW_DIALOG + "\nSHOW_ANALYTICS_DIALOG = " + SHOW_ANALYTICS_DIALOG +
            "\nSERENITY_SHOW_EXPANSION_INFO = " + SERENITY_SHOW_EXPANSION_INFO + "\nMISSION_SHOW_EXPANSION_INFO = " + MISSION_SHOW_EXPANSION_INFO +
            "\nTERRAIN_PRESET = " + PQSCache.PresetList.presetIndex + "\n");
        Debug.Log("[GameSettings] settings.cfg saved");
    }
}

public class PQSCachePresetLibrary { public int presetIndex = 1; }
public class PQSCache { public static PQSCachePresetLibrary PresetList = new PQSCachePresetLibrary(); }

public static class HighLogic
{
    public static GameScenes LoadedScene;

    /// <summary>Drops the scene's objects but those given to DontDestroyOnLoad, then builds the new scene.</summary>
    public static void LoadScene(GameScenes scene)
    {
        Host.Objects.RemoveAll(o => !o.kept);
        LoadedScene = scene;
        Host.LevelLoadedAt = Time.realtimeSinceStartup;
        Debug.Log("[HighLogic] scene " + scene);
        if (scene == GameScenes.LOADING) LoadingScreen.Instance = new LoadingScreen();
        if (scene != GameScenes.MAINMENU) return;
        foreach (var name in new[] { "Start Game", "Settings", "Quit" })
            new GameObject(name + " collider", new GameObject(name).AddComponent<TextProButton3D>().gameObject).AddComponent<Collider>();
        new GameObject("What's New").AddComponent<WhatsNewDialog>();
    }
}

public class TextProButton3D : MonoBehaviour { }

public class WhatsNewDialog : MonoBehaviour
{
    private void Start() { Debug.Log("[WhatsNew] What's New dialog opened"); }
    private void OnGUI() { GUI.Label(new Rect(440, 200, 400, 300), "What's New in this version", GUI.skin.label); }

    private void Dismiss()
    {
        Host.Objects.Remove(gameObject);
        Debug.Log("[WhatsNew] What's New dialog closed");
    }
}

public class LoadingScreen
{
    public static LoadingScreen Instance;
    public List<LoadingSystem> loaders = new List<LoadingSystem> { new LoadingSystem() };
}

/// <summary>The game's loader: a file a frame, it opens each file under GameData/ for read and write, and reads it.</summary>
public class LoadingSystem
{
    private readonly string[] _files = Directory.GetFiles(Host.GameData, "*", SearchOption.AllDirectories);
    private int _next;

    public bool IsReady() { return _next >= _files.Length; }
    public float ProgressFraction() { return _files.Length == 0 ? 1f : (float)_next / _files.Length; }
    public string ProgressTitle() { return IsReady() ? "Done" : "Loading " + _files[_next].Substring(Host.GameData.Length + 1); }

    internal void Step()
    {
        var file = _files[_next++];
        try
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite)) stream.ReadByte();
            Debug.Log("[Loader] loaded " + file);
        }
        catch (Exception e) { Debug.LogWarning("[Loader] cannot open " + file + ": " + e.Message); }
    }
}

/// <summary>The game's start and its frames.</summary>
public static class Host
{
    public static readonly List<GameObject> Objects = new List<GameObject>();
    public static bool Quit;
    internal static readonly Stopwatch Clock = new Stopwatch();
    internal static float LevelLoadedAt;
    private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
    private static string _typed;

    public static string GameData => Path.Combine(KSPUtil.ApplicationRootPath, "GameData");

    public static void Main()
    {
        KSPUtil.ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
        Start(Directory.GetFiles(GameData, "*.dll", SearchOption.AllDirectories).OrderBy(f => f).Select(Assembly.LoadFrom));
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) TypeLine(line); }) { IsBackground = true }.Start();
        while (!Quit)
        {
            Frame();
            Thread.Sleep(33);
        }
        Environment.Exit(0);
    }

    /// <summary>Opens the loading scene and creates a behaviour for each [KSPAddon] of the plug-ins.</summary>
    public static void Start(IEnumerable<Assembly> plugins)
    {
        Objects.Clear();
        Started.Clear();
        Quit = false;
        Clock.Restart();
        HighLogic.LoadScene(GameScenes.LOADING);
        foreach (var type in plugins.SelectMany(Types).Where(t => t.IsSubclassOf(typeof(MonoBehaviour)) && t.IsDefined(typeof(KSPAddon), false)))
            new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>A line the player typed: clicks, on the next frame, the GUI button or else the main-menu button of that name.</summary>
    public static void TypeLine(string line) { _typed = line; }

    public static void Frame()
    {
        var click = GUI.Click = Interlocked.Exchange(ref _typed, null);
        if (HighLogic.LoadedScene == GameScenes.LOADING)
        {
            var loader = LoadingScreen.Instance.loaders[0];
            if (loader.IsReady()) HighLogic.LoadScene(GameScenes.MAINMENU);
            else loader.Step();
        }
        foreach (var b in Live()) if (Started.Add(b)) Call(b, "Start");
        foreach (var b in Live()) Call(b, "Update");
        GUI.Drawn.Clear();
        foreach (var b in Live()) Call(b, "OnGUI");
        File.WriteAllLines(Path.Combine(KSPUtil.ApplicationRootPath, "screen.txt"), GUI.Drawn);
        if (click != null && GUI.Click != null) ClickMenu(click);
        GUI.Click = null;
    }

    internal static void Call(object target, string method)
    {
        try { target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogWarning("Exception in " + target.GetType().Name + "." + method + ": " + e.InnerException); }
    }

    /// <summary>The enabled behaviours still in the scene, looked up again for each one so a scene change drops the rest.</summary>
    private static IEnumerable<MonoBehaviour> Live()
    {
        foreach (var b in Objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
            if (b.enabled && Objects.Contains(b.gameObject)) yield return b;
    }

    private static void ClickMenu(string name)
    {
        var button = UnityEngine.Object.FindObjectsOfType<TextProButton3D>().FirstOrDefault(b => b.gameObject.name == name);
        if (button == null) Debug.Log("[Input] nothing named " + name + " to click");
        else if (button.GetComponentsInChildren<Collider>(true).Any(c => c.enabled)) Debug.Log("[MainMenu] " + name + " pressed");
        else Debug.Log("[MainMenu] the click on " + name + " hit nothing");
    }

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }
}
