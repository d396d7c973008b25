/*
 * Start the game with or without a session and drive frames. Without a session, nothing is written
 * or drawn and the main-menu colliders stay enabled. With one, the first frame shows the overlay,
 * the menu buttons' colliders are disabled, and the What's New dialog is gone with its four flags
 * cleared.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Apoapsis.Bootstrap.Tests
{
    public class GameStartTests
    {
        [Fact]
        public void WithoutASessionTheAddOnStaysIdle()
        {
            Game.Start(null);
            Game.RunUntil(() => HighLogic.LoadedScene == GameScenes.MAINMENU);
            // Time.timeSinceLevelLoad counts from the LoadScene call for the main menu, so the
            // menu gets two seconds for anything delayed to happen.
            Game.RunUntil(() => Time.timeSinceLevelLoad > 2);
            Assert.False(File.Exists(Game.FilePath("apoapsis-status.cfg")));
            Assert.DoesNotContain("APOAPSIS", Game.Screen);
            Assert.All(Object.FindObjectsOfType<Collider>(), c => Assert.True(c.enabled));
        }

        [Fact]
        public void TheOverlayDrawsTheServerAndTheStages()
        {
            Game.Start("host=localhost\nport=" + Game.FreePort() + "\nname=Kerbin Club\n");
            // A single frame is enough: Host.Start already ran Awake, and this frame steps the
            // loader once and then runs Start, Update and OnGUI.
            Host.Frame();
            Assert.Contains("Joining Kerbin Club  ·  localhost:", Game.Screen);
            Assert.Contains("›  Launching game\n    Loading multiplayer components\n    Connecting to server", Game.Screen);
            Assert.Matches(@"\n\d+%\nLoading \S+\n", Game.Screen);
            Assert.Contains("elapsed  ·  ", Game.Screen);
        }

        [Fact]
        public void WhileJoiningTheMainMenuButtonsTakeNoClicks()
        {
            Game.Start("host=localhost\nport=" + Game.FreePort() + "\n");
            Game.RunUntil(() => HighLogic.LoadedScene == GameScenes.MAINMENU);
            Host.Frame();
            var buttons = Object.FindObjectsOfType<TextProButton3D>();
            Assert.NotEmpty(buttons);
            Assert.All(buttons.SelectMany(b => b.GetComponentsInChildren<Collider>(true)), c => Assert.False(c.enabled));
        }

        [Fact]
        public void TheWhatsNewDialogIsDismissedAfterItsStart()
        {
            Game.Start(null);
            Game.RunUntil(() => HighLogic.LoadedScene == GameScenes.MAINMENU);
            Host.Frame();
            // FindObjectsOfType searches Host.Objects, so this passes only once the dialog's
            // GameObject has been removed from that list.
            Assert.Empty(Object.FindObjectsOfType<WhatsNewDialog>());
            Assert.False(GameSettings.SHOW_WHATSNEW_DIALOG || GameSettings.SHOW_ANALYTICS_DIALOG ||
                         GameSettings.SERENITY_SHOW_EXPANSION_INFO || GameSettings.MISSION_SHOW_EXPANSION_INFO);
        }
    }
}
