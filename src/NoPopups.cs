using System;
using HarmonyLib;
using UnityEngine;

namespace Apoapsis.Bootstrap
{
    /// <summary>
    /// Suppresses KSP's "What's New in version X" dialog so players join the Space Centre directly.
    /// </summary>
    public static class NoPopups
    {
        private static bool _applied;

        public static void Apply()
        {
            // Apply is idempotent so repeated calls never stack a second postfix on
            // WhatsNewDialog.Start.
            if (_applied) return;
            _applied = true;

            // What's New: let KSP construct/configure the dialog (its Start() finds its own
            // references), then dismiss it immediately afterwards.
            try
            {
                var start = AccessTools.Method(typeof(WhatsNewDialog), "Start");
                var postfix = new HarmonyMethod(typeof(NoPopups), nameof(DismissAfterStart));
                new Harmony("dev.apoapsis.nopopups").Patch(start, postfix: postfix);
                Debug.Log("[Apoapsis] What's New dialog suppression enabled");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Apoapsis] could not patch WhatsNewDialog: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony fills __instance by parameter name, so renaming it breaks the injection. A
        /// failed Dismiss only logs and leaves the dialog showing.
        /// </summary>
        private static void DismissAfterStart(WhatsNewDialog __instance)
        {
            try
            {
                AccessTools.Method(typeof(WhatsNewDialog), "Dismiss").Invoke(__instance, null);
                Debug.Log("[Apoapsis] dismissed KSP What's New dialog");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Apoapsis] could not dismiss What's New dialog: " + e.Message);
            }
        }
    }
}
