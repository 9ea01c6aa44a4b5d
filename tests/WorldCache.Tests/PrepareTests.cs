/*
 * Tests the run that fills a world's cache ahead of time. It covers waiting for the loading, the
 * run's state in prepare.txt carrying on at the next visit, pause reasons and the three seconds
 * they last after ending, finishing on the volume, stopping, and the on-screen bar. Preparing
 * returns a game with a run already started, with the private start delay set to zero. Status
 * picks the preparing line from the status command. Bar joins what GUI recorded at its last
 * repaint, so the bar's labels and positions can be matched as text.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J8, J9, J13: preparing a world ahead, stopping it, its bar.</summary>
    public class PrepareTests
    {
        /// <summary>The world entered and a run started; the loading pause after the spawn is over at once.</summary>
        static TestGame Preparing(string mode, int mb)
        {
            var game = new TestGame();
            game.Run("world gamma 5", "worldcache prepare " + mode + " " + mb);
            // Traverse reaches the private static field, so these tests need not wait after the
            // spawn.
            Traverse.Create(typeof(Prepare)).Field("startDelay").SetValue(0f);
            return game;
        }

        /// <summary>
        /// Returns null when no line mentions preparing, which StopEndsTheRun relies on.
        /// </summary>
        static string Status(TestGame game) => game.Run("worldcache status").Split('\n').FirstOrDefault(l => l.Contains("preparing:"));

        static string Bar(TestGame game) => string.Join("\n", GUI.LastRepaint);

        [Fact]
        public void PrepareWaitsForTheLoadingAndCarriesOnAtTheNextVisit()
        {
            var game = new TestGame();
            Assert.Contains("preparing the world: Around me, 100 MB", game.Run("world gamma 5", "worldcache prepare around 100"));
            // Just after entry the run has not started: 0 of 100 MB, paused for the loading.
            Assert.Contains("Around me 0 % (0 MB / 100 MB) Around me - paused: loading", Status(game));
            game.Run("leave");
            string saved = File.ReadAllText(Directory.GetFiles(game.Save, "prepare.txt", SearchOption.AllDirectories).Single());
            // The budget is kept in bytes: 100 << 20 = 104857600.
            Assert.Contains("running=1\nmode=AroundMe\nbudget=104857600", saved);
            Assert.Contains("preparing the world carries on: Around me, 0 MB of 100 MB", game.Run("world gamma 5"));
            Assert.True(Prepare.Running);
        }

        [Fact]
        public void PauseReasonsHoldTheRunUntilThreeSecondsAfterTheyEnd()
        {
            var game = Preparing("around", 500);
            game.Run("wait 1");
            Assert.EndsWith("paused: loading", Status(game));
            // One second in, the run is still paused for loading; 3.3 seconds in, it is not, which
            // matches the three seconds after a reason ends.
            game.Run("wait 2.3");
            Assert.DoesNotContain("paused", Status(game));
            game.Run("combat on");
            Assert.EndsWith("paused: combat", Status(game));
            // Two seconds after combat ends is still inside those three seconds.
            game.Run("combat off", "wait 2");
            Assert.EndsWith("paused: combat", Status(game));
            // At 8 FPS the run pauses for low FPS, shown both in the status and on the bar.
            game.Run("fps 8", "wait 1.5");
            Assert.EndsWith("paused: low FPS", Status(game));
            Assert.Contains("paused: low FPS", Bar(game));
            // 4.5 seconds at 60 FPS outlasts the three seconds after every reason.
            game.Run("fps 60", "wait 4.5");
            Assert.DoesNotContain("paused", Status(game));
        }

        [Fact]
        public void RunFinishesOnItsVolumeAndTheBarSaysSoForSixSeconds()
        {
            var game = Preparing("around", 16);
            game.Run("wait 1");
            // a large piece written during the run counts towards its volume
            var large = new byte[17 << 20];
            new System.Random(1).NextBytes(large);
            Stages.Save(HeightmapProvider.Id, "large", "0", large);
            // Polls for up to 20 half-seconds, ten seconds in all, for the run to end.
            for (int i = 0; i < 20 && Prepare.Running; i++) game.Run("wait 0.5");
            Assert.Equal("Done: the volume is reached", Prepare.Finished);
            Assert.True(Prepare.WrittenBytes >= 16 << 20);
            Assert.Contains("Done: the volume is reached", Bar(game));
            // After six seconds the bar no longer shows the done message.
            game.Run("wait 6");
            Assert.DoesNotContain("Done", Bar(game));
        }

        [Fact]
        public void StopEndsTheRun()
        {
            var game = Preparing("smart", 100);
            Assert.Contains("preparing stopped", game.Run("worldcache stop"));
            Assert.False(Prepare.Running);
            Assert.Null(Status(game));
            // Stopped appears on the bar at 750,8, the place it takes while X and Y are 0.
            Assert.Contains("label 750,8 420x34: Stopped", Bar(game));
            Assert.StartsWith("running=0", File.ReadAllText(Path.Combine(Stages.Store.Root, "prepare.txt")));
        }

        [Fact]
        public void BarMovesByDragAndGoesBackOnDoubleClick()
        {
            var game = Preparing("around", 100);
            Assert.Contains("texture 750,8 420x40", Bar(game));
            // Dragging from 960,20 to 400,300 moves the bar by -560 and +280, from 750,8 to
            // 190,288. The new place is saved to the config file as X and Y.
            game.Run("mouse down 960 20", "mouse drag 400 300", "mouse up 400 300");
            Assert.Contains("texture 190,288 420x40", Bar(game));
            string config = File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", "welvotra.worldcache.cfg"));
            Assert.Contains("X = 190\n", config);
            Assert.Contains("Y = 288\n", config);

            // A double-click sets X and Y back to 0, which returns the bar to 750,8.
            game.Run("mouse double 200 300");
            Assert.Contains("texture 750,8 420x40", Bar(game));
            Assert.Equal(0f, Plugin.WindowX.Value);
            Assert.Equal(0f, Plugin.WindowY.Value);
        }
    }
}
