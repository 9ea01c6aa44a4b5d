/*
 * Enters a world that has no cache yet and checks what follows: the loading-screen tip, the
 * popup's Wait and Play buttons, and the mode and speed of the Prepare run that each button
 * starts. Prepare's static Running, Fast, Mode and Budget are read after each command.
 */
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J12: the first entry into an uncached world.</summary>
    public class EntryPromptTests
    {
        const string Tip = "loading screen: WorldCache: this world is not cached yet";

        [Fact]
        public void FirstEntryShowsTheTipAsksAndWaitPreparesUntilPlay()
        {
            var game = new TestGame();
            Assert.Contains(Tip, game.Run("world delta 9"));
            Assert.EndsWith("[right \"Wait\", left \"Play\"]", game.Run("popup").Trim());
            game.Run("press right");
            // Wait, the right button, starts a fast Entry run and leaves a single Play button.
            Assert.True(Prepare.Running && Prepare.Fast);
            Assert.Equal(PrepareMode.Entry, Prepare.Mode);
            Assert.EndsWith("[center \"Play\"]", game.Run("popup").Trim());

            // Play ends the fast part but not the run.
            Assert.Contains("pressed Play", game.Run("press center"));
            Assert.True(Prepare.Running);
            Assert.False(Prepare.Fast);
            Assert.Equal("no popup", game.Run("popup").Split('\n')[1]);

            // the world is cached now: no tip, no question
            string again = game.Run("leave", "world delta 9");
            Assert.DoesNotContain(Tip, again);
            Assert.DoesNotContain("popup \"World cache\"", again);
        }

        [Fact]
        public void AskedOncePerWorldAndNeverWhenSwitchedOff()
        {
            var game = new TestGame();
            game.Run("world delta 9");
            // Answering Play to the first question starts a Smart run instead.
            Assert.Contains("The cache fills as you go", game.Run("press left"));
            Assert.Equal(PrepareMode.Smart, Prepare.Mode);
            // After the stop, entering the same world again asks nothing: the question comes once
            // per world.
            game.Run("worldcache stop");
            Assert.DoesNotContain("popup \"World cache\"", game.Run("world delta 9"));

            Plugin.AskOnFirstEntry.Value = false;
            string off = game.Run("world epsilon 3");
            Assert.DoesNotContain(Tip, off);
            Assert.DoesNotContain("popup \"World cache\"", off);
        }

        [Fact]
        public void WaitRunThatUsedAllItsPlacesCarriesOnAsSmart()
        {
            var game = new TestGame();
            game.Run("world delta 9");
            // few places: a small circle around the player and no places of interest
            Plugin.AroundRadius.Value = 100f;
            HarmonyLib.Traverse.Create(ZoneSystem.instance).Field("m_locationIcons").GetValue<System.Collections.IDictionary>().Clear();
            game.Run("press right");
            // At most 40 waits of 0.5 s, 20 s of game time, for the reduced Entry run to end and
            // hand over to Smart.
            for (int i = 0; i < 40 && Prepare.Mode == PrepareMode.Entry; i++) game.Run("wait 0.5");
            Assert.Contains("preparing finished: Done: everything is prepared", TestGame.Output);
            Assert.Equal(PrepareMode.Smart, Prepare.Mode);
            Assert.True(Prepare.Running);
            // 1L << 30 is 1 GiB; the Smart run that carries on gets a budget below it.
            Assert.True(Prepare.Budget < 1L << 30);
            Assert.Equal("no popup", game.Run("popup").Split('\n')[1]);
        }
    }
}
