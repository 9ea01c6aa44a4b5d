/*
 * Drives the game's graphics settings through the settings command, which returns the shown rows
 * as text. It checks the cache's rows and their values, and that toggles, steppers and buttons
 * change the plugin's settings and config file. In a world, the buttons prepare and clear this
 * world.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J14: the cache's rows in the game's graphics settings.</summary>
    public class SettingsMenuTests
    {
        static string Row(string rows, string label) => rows.Split('\n').First(l => l.StartsWith("settings:   " + label + "  "));

        [Fact]
        public void RowsShowTheSettingsAndTheirControlsAct()
        {
            var game = new TestGame();
            string rows = game.Run("settings");
            string[] labels = { "World cache - WorldCache", "World cache  [on]", "Ask on the first entry  [on]", "Disk limit  [<] 2 GB [>]", "Used  0 MB",
                "Clear the cache  1:[This world] (disabled)  2:[All worlds]", "Preparing: mode  [<] (disabled) Smart [>]",
                "Preparing: volume  [<] 1 GB [>]", "Prepare the world  1:[Prepare] (disabled)", "Progress  in a world only" };
            // Substring(12) drops the 12-character "settings:   " prefix. The ten rows from the
            // heading must match in order. Outside a world, This world and Prepare are disabled.
            Assert.Equal(labels, rows.Split('\n').SkipWhile(l => !l.Contains("WorldCache")).Take(10).Select(l => l.Substring(12)));
            Assert.Contains("list 650 high", rows);

            // One step right from 2 GB gives 5 GB, saved as LimitMB = 5120 (5 × 1024).
            Assert.Contains("Disk limit  [<] 5 GB [>]", game.Run("settings Disk right"));
            string config = Path.Combine(game.Dir, "BepInEx", "config", "welvotra.worldcache.cfg");
            Assert.Contains("LimitMB = 5120", File.ReadAllText(config));
            game.Run("settings World cache toggle");
            Assert.Contains("Enabled = false", File.ReadAllText(config));
            // A second toggle brings Enabled back to true, and each toggle is written to the file
            // at once.
            game.Run("settings World cache toggle", "settings close");
            Assert.Contains("Enabled = true", File.ReadAllText(config));

            game.Run("world theta 3", "settings");
            // In a world the clear button is enabled, and Prepare 1 starts a run.
            Assert.Contains("Clear the cache  1:[This world]  2:[All worlds]", game.Run("settings Prepare 1", "wait 1"));
            Assert.True(Prepare.Running);
            Assert.Contains("Prepare the world  1:[Stop]", game.Run("settings"));
            // Clearing this world also ends the run.
            Assert.Contains("Cache cleared (", game.Run("settings Clear 1"));
            Assert.False(Prepare.Running);
        }

        [Fact]
        public void SteppersStopAtTheirEndsAndShowTheNearestValue()
        {
            var game = new TestGame();
            game.Run("settings");
            Plugin.LimitMegabytes.Value = 3000;
            Plugin.VolumeMegabytes.Value = 0;
            // Values set from code show in the rows only after the wait.
            string rows = game.Run("wait 0.6", "settings");
            // 3000 MB lies between steps and shows the nearest one: 2 GB (2048) is 952 away and 5
            // GB (5120) is 2120 away. A volume of 0 shows as Custom 3 GB.
            Assert.Contains("Disk limit  [<] 2 GB [>]", rows);
            Assert.Contains("Preparing: volume  [<] Custom 3 GB [>] (disabled)", rows);
            Plugin.LimitMegabytes.Value = 1536;
            // 1536 MB is 512 from both 1 GB and 2 GB, and shows as 1 GB.
            Assert.Contains("Disk limit  [<] 1 GB [>]", game.Run("wait 0.6", "settings"));
            Plugin.LimitMegabytes.Value = 20480;
            // 20480 MB is 20 GB, the last step, so right is disabled and clicking it keeps the
            // value.
            Assert.Contains("Disk limit  [<] 20 GB [>] (disabled)", game.Run("wait 0.6", "settings"));
            Assert.Contains("right of Disk limit cannot be clicked", game.Run("settings Disk right"));
            Assert.Equal(20480, Plugin.LimitMegabytes.Value);
            // Three steps right from Smart end at WholeWorld.
            game.Run("settings Preparing: mode right", "settings Preparing: mode right", "settings Preparing: mode right");
            Assert.Equal(PrepareMode.WholeWorld, Plugin.PrepareModeSetting.Value);
        }

        [Fact]
        public void ToggleFollowsTheSettingWithoutWritingItBack()
        {
            var game = new TestGame();
            game.Run("settings");
            int changes = 0;
            // Counting SettingChanged shows that redrawing the toggle does not set the value
            // again; only the test's own change is counted.
            Plugin.Enabled.SettingChanged += (_, __) => changes++;
            Plugin.Enabled.Value = false;
            Assert.Contains("World cache  [off]", game.Run("wait 0.6", "settings"));
            Assert.Equal(1, changes);
        }
    }
}
