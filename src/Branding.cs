/*
 * Installs one Harmony prefix on every Window overload of GUI and GUILayout that takes a string
 * parameter named text, so Rebrand rewrites the title string before Unity uses it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Apoapsis.Bootstrap
{
    /// <summary>
    /// Rebrands KSP's IMGUI window title bars. GUI.Window/GUILayout.Window titles are literal
    /// strings, so a prefix on every overload renames LunaMultiplayer's chat window
    /// ("LMP - Luna Multiplayer" -> "Apoapsis Multiplayer") and main window
    /// ("Luna Multiplayer vX.Y.Z" -> "Apoapsis Multiplayer vX.Y.Z") without touching layout.
    /// </summary>
    public static class Branding
    {
        private const string InGameTitle = "LMP - Luna Multiplayer";
        private const string MenuTitlePrefix = "Luna Multiplayer ";
        private static bool _applied;

        public static void Apply()
        {
            // Guarded so repeated calls never patch the same methods twice.
            if (_applied) return;
            _applied = true;

            var prefix = new HarmonyMethod(typeof(Branding).GetMethod(nameof(Prefix),
                BindingFlags.Static | BindingFlags.NonPublic));
            var harmony = new Harmony("dev.apoapsis.branding");

            int patched = 0;
            // Overloads that take the title as GUIContent do not match the filter and stay
            // unpatched.
            foreach (var m in typeof(GUILayout).GetMethods().Concat(typeof(GUI).GetMethods())
                         .Where(m => m.Name == "Window" &&
                                     m.GetParameters().Any(p => p.Name == "text" && p.ParameterType == typeof(string))))
            {
                // Each overload is patched separately, so one failure is logged and the rest are
                // still patched and counted.
                try
                {
                    harmony.Patch(m, prefix: prefix);
                    patched++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Apoapsis] could not patch " + m + ": " + e.Message);
                }
            }
            Debug.Log("[Apoapsis] window branding enabled (" + patched + " overloads)");
        }

        public static string Rebrand(string title)
        {
            if (title == null) return null;
            if (title == InGameTitle) return "Apoapsis Multiplayer";
            // Ordinal prefix match. Everything after "Luna Multiplayer " is kept as it was.
            if (title.StartsWith(MenuTitlePrefix, StringComparison.Ordinal))
                return "Apoapsis Multiplayer " + title.Substring(MenuTitlePrefix.Length);
            return title;
        }

        /// <summary>
        /// Harmony binds prefix parameters by name, so this one must stay named text to receive the
        /// patched method's title argument.
        /// </summary>
        private static void Prefix(ref string text)
        {
            text = Rebrand(text);
        }
    }
}
