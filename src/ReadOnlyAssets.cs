using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Apoapsis.Bootstrap
{
    // Mods reached through a symlink get their dlls opened for WRITE by the game's
    // loader, which dies with "Sharing violation". Strip the write intent for files
    // under the game root that lie behind a reparse point, and only when the file
    // already exists - game-side logs/output stay writable.
    public static class ReadOnlyAssets
    {
        /// <summary>
        /// Guards against a second Apply patching the FileStream constructors twice.
        /// </summary>
        private static bool _applied;
        public static int Rewritten;
        private static string _root = "";

        // Result of walking to an ancestor is deterministic; cache per directory
        // so constructors that touch a reparse point repeatedly (loader scanning
        // thousands of files through ONE symlink) cost one walk, not one per file.
        private static readonly Dictionary<string, bool> SharedDirCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static void Apply()
        {
            if (_applied) return;
            _applied = true;
            // Trailing separators are trimmed so the prefix test and the Length comparison in
            // IsShared line up with child directory paths.
            _root = Path.GetFullPath(KSPUtil.ApplicationRootPath).TrimEnd('\\', '/');
            var harmony = new Harmony("dev.apoapsis.readonlyassets");
            var prefix = new HarmonyMethod(typeof(ReadOnlyAssets).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic));
            int patched = 0;
            foreach (var c in typeof(FileStream).GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var ps = c.GetParameters();
                // Only overloads whose first three parameters are path, mode and access are
                // patched; the prefix binds to them by position as __0, __1 and __2.
                if (ps.Length >= 3 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(FileMode) && ps[2].ParameterType == typeof(FileAccess))
                {
                    try { harmony.Patch(c, prefix: prefix); patched++; }
                    catch (Exception e) { Debug.LogWarning("[Apoapsis] could not patch " + c + ": " + e.Message); }
                }
            }
            Debug.Log("[Apoapsis] read-only asset access enabled (" + patched + " FileStream constructors patched)");
        }

        /// <summary>
        /// The mode and access are taken by ref so the rewrite reaches the real constructor call.
        /// </summary>
        private static void Prefix(string __0, ref FileMode __1, ref FileAccess __2)
        {
            try
            {
                // Requests that already lack write intent are left alone.
                if ((__2 & FileAccess.Write) == 0) return;
                // Only opens of a file that already exists are rewritten; Create, Append and
                // OpenOrCreate on a missing file keep their write access.
                if (!(__1 == FileMode.Open || (__1 == FileMode.OpenOrCreate && File.Exists(__0)))) return;
                if (string.IsNullOrEmpty(__0) || !IsShared(__0)) return;
                // OpenOrCreate becomes Open, which is fine because the file was just seen to
                // exist.
                __1 = FileMode.Open;
                __2 = FileAccess.Read;
                Rewritten++;
            }
            catch { /* never break a file open */ }
        }

        private static bool IsShared(string path)
        {
            string dir;
            try { dir = Path.GetDirectoryName(Path.GetFullPath(path)); } catch { return false; }
            // Paths outside the game root are never treated as shared.
            if (dir == null || !dir.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            lock (SharedDirCache)
            {
                if (SharedDirCache.TryGetValue(dir, out bool cached)) return cached;
                // Walked only up to the game root.
                bool shared = false;
                // The walk stops at the root itself, so a reparse point on the root or above it
                // does not count.
                for (string d = dir; d != null && d.Length > _root.Length; d = Path.GetDirectoryName(d))
                {
                    try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) { shared = true; break; } }
                    catch { break; }
                }
                SharedDirCache[dir] = shared;
                return shared;
            }
        }
    }
}
