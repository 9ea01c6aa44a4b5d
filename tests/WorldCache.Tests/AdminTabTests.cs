/*
 * Drives a TestGame through text commands and checks the admin menu's tab and the settings bar by
 * what the last GUI repaint drew and what the config file holds. The first test walks the tab in a
 * world, from the size button through preparing and stopping to switching the cache off and
 * clearing it. The second test shows the world-only buttons disabled outside a world. The third
 * test types into the place drawer and resets it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J15 and J16: the admin menu's tab and the bar's place in the settings manager.</summary>
    public class AdminTabTests
    {
        /// <summary>
        /// Joins every line of the most recent repaint, so each assert reads what the GUI showed
        /// after the last command, not what the command printed.
        /// </summary>
        static string Gui => string.Join("\n", GUI.LastRepaint);

        [Fact]
        public void TabShowsTheCacheAndItsButtonsAct()
        {
            var game = new TestGame();
            Assert.Contains("admin tab: {\"Api\":1,\"Id\":\"worldcache.cache\"", game.Run("admin"));
            game.Run("click 5 GB");
            // The 5 GB button stores the limit in megabytes in the plugin's config file: 5 × 1024
            // = 5120.
            Assert.Contains("LimitMB = 5120", File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", "welvotra.worldcache.cfg")));

            game.Run("world iota 4", "wait 1.1");
            Assert.Contains("Zone heights and biomes (game)  game  ready", Gui);
            Assert.Contains("World map (server client)  game  ready  0 MB  0/1/1", Gui);
            Assert.Contains("[Invite the players]", Gui);
            game.Run("click Prepare", "wait 0.1");
            Assert.True(Prepare.Running);
            Assert.Contains("[Stop]  Smart: 0 %", Gui);
            // Stop ends the run, Off sets Enabled to false, and This world clears the cache; once
            // the tab is closed, a new admin command no longer reports it.
            game.Run("click Stop", "click Off", "click This world", "wait 0.1");
            Assert.False(Prepare.Running);
            Assert.False(Plugin.Enabled.Value);
            Assert.Contains("Cache cleared (", Gui);
            Assert.DoesNotContain("admin tab:", game.Run("admin close", "admin"));
        }

        [Fact]
        public void OutsideAWorldTheWorldsButtonsDoNothing()
        {
            var game = new TestGame();
            game.Run("admin");
            Assert.Contains("Clear  [This world] (disabled)  [All worlds]", Gui);
            Assert.Contains("[Prepare] (disabled)  In a world only.", Gui);
            Assert.DoesNotContain("Invite", Gui);
            game.Run("click This world", "click Prepare", "wait 0.1");
            Assert.DoesNotContain("cleared", Gui);
            Assert.False(Prepare.Running);
            game.Run("click All worlds");
            Assert.Contains("Every world's cache cleared", Gui);
        }

        [Fact]
        public void PlaceDrawerSetsXFromANumberAndResetsBoth()
        {
            var game = new TestGame();
            Plugin.WindowY.Value = 40f;
            game.Run("config", "type 250", "wait 0.1");
            Assert.Equal(250f, Plugin.WindowX.Value);
            Assert.Contains("Window/X = 250  <250>  [Default place]", Gui);
            // Neither text is taken: abc is not a number and -5 is below zero, so X keeps 250.
            foreach (string refused in new[] { "abc", "-5" })
            {
                game.Run("type " + refused);
                Assert.Equal(250f, Plugin.WindowX.Value);
            }
            // Resets Y as well, though only X was typed; Y had been set to 40 before.
            game.Run("click Default place");
            Assert.Equal(0f, Plugin.WindowX.Value);
            Assert.Equal(0f, Plugin.WindowY.Value);
        }
    }
}
