/*
 * Tests two patches: Branding.Apply, which changes window titles drawn through GUI.Window and
 * GUILayout.Window, and ReadOnlyAssets.Apply, which changes file opens under the game data folder.
 * Each test applies its patch first, then calls the patched API and checks the observed result.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Apoapsis.Bootstrap.Tests
{
    public class PatchTests
    {
        [Fact]
        public void TheClientsWindowTitlesAreDrawnRebranded()
        {
            Branding.Apply();
            // Clearing the recorded titles keeps draws from earlier tests out of the assertion.
            GUI.Drawn.Clear();
            GUI.Window(1, new Rect(), _ => { }, "LMP - Luna Multiplayer");
            GUILayout.Window(2, new Rect(), _ => { }, "Luna Multiplayer v0.29.0");
            GUILayout.Window(3, new Rect(), _ => { }, "Luna Multiplayer");
            // Every title is wrapped in "== ==", but the bare name keeps its text, so the expected
            // replacement depends on the exact title.
            Assert.Equal(new[] { "== Apoapsis Multiplayer ==", "== Apoapsis Multiplayer v0.29.0 ==", "== Luna Multiplayer ==" }, GUI.Drawn.ToArray());
        }

        [Fact]
        public void AWriteOpenBehindASymlinkUnderTheGameFolderBecomesReadOnly()
        {
            // The shared folder lies outside GameData and is reached only through the LinkedMod
            // symlink, while PlainMod is a real folder that serves as the control.
            var shared = Directory.CreateDirectory(Game.FilePath("outside-" + System.Guid.NewGuid())).FullName;
            File.WriteAllText(Path.Combine(shared, "part.cfg"), "PART {}");
            var plain = Directory.CreateDirectory(Path.Combine(Host.GameData, "PlainMod")).FullName;
            File.WriteAllText(Path.Combine(plain, "part.cfg"), "PART {}");
            var linked = Path.Combine(Host.GameData, "LinkedMod");
            Game.Symlink(shared, linked);

            ReadOnlyAssets.Apply();

            // A ReadWrite request through the link still opens, but with writing removed.
            using (var stream = new FileStream(Path.Combine(linked, "part.cfg"), FileMode.Open, FileAccess.ReadWrite))
                Assert.False(stream.CanWrite);
            using (var stream = new FileStream(Path.Combine(plain, "part.cfg"), FileMode.Open, FileAccess.ReadWrite))
                Assert.True(stream.CanWrite);
        }
    }
}
