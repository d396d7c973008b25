/*
 * Before LMP validates its settings, copies the server's TerrainQuality into the local terrain
 * preset and saves it. Apply finds the LmpClient assembly by name at runtime and attaches Prefix
 * with Harmony, so Apply must run after LMP is loaded. Prefix reads ServerSettings through
 * reflection, changes nothing when the value is missing, outside 0 to 2, or already current, and
 * logs any failure instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Apoapsis.Bootstrap
{
    // Mirror the server's TerrainQuality preset into PQSCache.PresetList.presetIndex
    // right before LMP validates its settings.
    public static class TerrainMatch
    {
        private static readonly string[] Names = { "Low", "Default", "High" };
        /// <summary>
        /// Stays null until Prefix actually changes the preset.
        /// </summary>
        public static string LastChange;

        public static bool Apply()
        {
            var lmp = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LmpClient");
            // Returns false here, with nothing patched, when LMP or the method cannot be found.
            var method = lmp?.GetType("LmpClient.Systems.SettingsSys.SettingsSystem")?.GetMethod("ValidateSettings", BindingFlags.Public | BindingFlags.Static);
            if (method == null)
            {
                Debug.LogWarning("[Apoapsis] LMP SettingsSystem.ValidateSettings not found; terrain matching disabled");
                return false;
            }
            var harmony = new Harmony("dev.apoapsis.terrainmatch");
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(TerrainMatch).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
            Debug.Log("[Apoapsis] terrain quality matching enabled");
            return true;
        }

        private static void Prefix(MethodBase __originalMethod)
        {
            try
            {
                var settingsSystem = __originalMethod.DeclaringType;
                object settings = settingsSystem.GetProperty("ServerSettings", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
                object quality = settings?.GetType().GetProperty("TerrainQuality")?.GetValue(settings, null);
                if (quality == null) return;
                // Convert.ToInt32 also accepts a boxed enum value, so TerrainQuality need not be a
                // plain int.
                int want = Convert.ToInt32(quality);
                if (want < 0 || want > 2) return;
                int cur = PQSCache.PresetList.presetIndex;
                if (cur == want) return;
                PQSCache.PresetList.presetIndex = want;
                // Saving makes the new preset index persist beyond this session.
                GameSettings.SaveSettings();
                LastChange = "Matched server terrain quality: " + Name(cur) + " -> " + Name(want);
                Debug.Log("[Apoapsis] " + LastChange);
            }
            catch (Exception e) { Debug.LogWarning("[Apoapsis] terrain matching failed: " + e.Message); }
        }

        /// <summary>
        /// Name(1) gives "Default" and Name(5) gives "5".
        /// </summary>
        private static string Name(int i) { return i >= 0 && i < Names.Length ? Names[i] : i.ToString(); }
    }
}
