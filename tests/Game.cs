using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
            Directory.CreateDirectory(Host.GameData);
        }

        public static string FilePath(string name) { return Path.Combine(Root, name); }

        public static void Symlink(string target, string link)
        {
            Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
        }
    }
}
