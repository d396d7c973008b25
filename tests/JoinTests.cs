using System.Collections.Generic;
using System.IO;
using LmpClient.Systems.SettingsSys;
using Xunit;

namespace Apoapsis.Bootstrap.Tests
{
    public class JoinTests
    {
        [Fact]
        public void TheSessionJoinsTheServerAndReachesTheSpaceCentre()
        {
            var port = Game.FreePort();
            Game.Server(port, "pass=word", "Default");
            // The session mixes a line with no '=', spaces around '=', and a password that itself
            // holds '='. The join must still send exactly pass=word.
            Game.Start("written by the launcher\nhost = localhost\nport=" + port + "\npassword=pass=word\n");
            // So far only Awake has run, inside Host.Start, so the session file is already gone at
            // that point.
            Assert.False(File.Exists(Game.FilePath("apoapsis-session.cfg")));

            var phases = new List<string>();
            Game.RunUntil(() =>
            {
                // The first status line is the phase, and each new one is recorded in the order it
                // is first seen.
                var phase = Game.Status.Split('\n')[0];
                if (!phases.Contains(phase)) phases.Add(phase);
                return phase == "phase=ingame";
            });
            Assert.Equal(new[] { "phase=loading", "phase=menu", "phase=connecting", "phase=starting", "phase=ingame" }, phases);
            Assert.Matches("^phase=ingame\nlmpState=Running\nscene=SPACECENTRE\ndetail=.+\nerror=\nserver=localhost:" + port + "\nupdatedUtc=.+\n$", Game.Status);
            // The overlay holds on the Space Centre, then fades out.
            Assert.Contains("APOAPSIS", Game.Screen);
            Game.RunUntil(() => !Game.Screen.Contains("APOAPSIS"), 3);
        }

        [Fact]
        public void AMissingPortJoinsOnPort8800()
        {
            // The session has no password line, and the server here expects an empty line as the
            // password.
            Game.Server(8800, "", "Default");
            Game.Start("host=localhost\n");
            Game.RunUntilPhase("ingame");
        }

        [Fact]
        public void ARefusedJoinFailsWithRetryAndQuit()
        {
            var port = Game.FreePort();
            // No server listens yet, so the connect fails. The text after the colon is the socket
            // exception's message, which Connection.Run stores in Closed.
            Game.Start("host=localhost\nport=" + port + "\npassword=secret\n");
            Game.RunUntilPhase("failed");
            Assert.Contains("error=Connection failed or was refused: Connection refused\n", Game.Status);
            Assert.Contains("Could not join the server", Game.Screen);

            // TypeLine sets the click for the next frame, and GUI.Button returns true for the
            // button with that text. Host.Quit is set by Application.Quit.
            Host.TypeLine("Quit game");
            Host.Frame();
            Assert.True(Host.Quit);

            Game.Server(port, "secret", "Default");
            // RunUntil never checks Host.Quit, so frames keep running after the Quit click.
            Host.TypeLine("Retry");
            Game.RunUntilPhase("ingame");
        }

        [Fact]
        public void TheServerGoingAwayAfterJoiningIsADisconnect()
        {
            var port = Game.FreePort();
            var server = Game.Server(port, "", "Default");
            Game.Start("host=localhost\nport=" + port + "\n");
            Game.RunUntilPhase("ingame");
            // Stop closes the accepted client, and the client's read loop ends on null. That gives
            // Closed the text expected below, and Update then disconnects.
            server.Stop();
            Game.RunUntilPhase("disconnected");
            Assert.Contains("detail=Disconnected from server: Connection closed by the server\n", Game.Status);
        }

        [Fact]
        public void TheServersTerrainQualityIsMatchedAndSaved()
        {
            var port = Game.FreePort();
            // The server sends High and the game's preset starts at 1. ValidateSettings compares
            // (int)High = 2 with 1, and the test expects the preset to become 2 and be saved.
            Game.Server(port, "", "High");
            Game.Start("host=localhost\nport=" + port + "\n");
            var shown = false;
            Game.RunUntil(() =>
            {
                // Screen holds only the last frame's text, so the message is caught in whichever
                // frame it is drawn.
                shown |= Game.Screen.Contains("Matched server terrain quality: Default -> High");
                return Game.Status.StartsWith("phase=ingame");
            });
            Assert.True(shown);
            Assert.Equal(2, PQSCache.PresetList.presetIndex);
            Assert.Contains("TERRAIN_PRESET = 2", File.ReadAllText(Game.FilePath("settings.cfg")));

            // A preset already equal to the server's is left as it is, and nothing is saved.
            File.Delete(Game.FilePath("settings.cfg"));
            // ServerSettings still holds High from the join, so 2 now equals presetIndex 2 and the
            // check finds nothing to change.
            SettingsSystem.ValidateSettings();
            Assert.False(File.Exists(Game.FilePath("settings.cfg")));
        }
    }
}
