/*
 * Checks the plugin's start and a world's cache. On start, the config file holds every named
 * setting and takes an old-named file's values once, the two built-in stages exist, and
 * WorldGenerator is patched. Entering a world opens its cache folder with meta.txt and open.lock,
 * and a clean quit writes index.bin and removes the lock. The status lists each stage. Clearing
 * works for this world, for all worlds inside a world, and with no world open. Folder gives a
 * world's cache folder name from its uid and seed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J1, J2, J7, J10: the start, a world's cache with the world, the status, the clearing.</summary>
    public class StartTests
    {
        /// <summary>
        /// Every key the config file must hold; each is looked for as a new line starting with the
        /// key and " = ".
        /// </summary>
        static readonly string[] Settings =
        {
            "Enabled", "LimitMB", "AskOnFirstEntry", "ShowProgress", "DebugLog", "AllModsInKey", "IgnoredMods", "SpotChecks",
            "CacheDistantTerrain", "Mode", "VolumeMB", "CustomMB", "AroundRadius", "MinFps", "PauseInCombat", "Threads",
            "SleepMs", "X", "Y", "InviteMB"
        };

        static string Folder(string name, int seed) => World.Create(name, seed).m_uid + "_" + seed;

        [Fact]
        public void StartWritesEverySettingAndTakesOverTheOldFileOnce()
        {
            string dir = TestGame.NewDir(), config = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // A file under the old name carries LimitMB = 777 into the first start.
            File.WriteAllText(Path.Combine(config, "local.valheim.worldcache.cfg"), "[General]\nLimitMB = 777\n");
            new TestGame("--dir " + dir);
            string file = File.ReadAllText(Path.Combine(config, "welvotra.worldcache.cfg"));
            foreach (string key in Settings) Assert.Contains("\n" + key + " = ", file);
            Assert.Contains("LimitMB = 777", file);
            Assert.Equal(777, Plugin.LimitMegabytes.Value);
            Assert.Contains("settings taken over from local.valheim.worldcache.cfg", TestGame.Output);
            Assert.Contains("WorldCache 0.1.12: limit", TestGame.Output);
            Assert.Equal(new[] { "game.heightmap", "game.minimap" }, Stages.All().Select(s => s.Id));
            // Harmony lists the patched methods, and WorldGenerator's Initialize must be among
            // them.
            Assert.Contains(HarmonyLib.Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(WorldGenerator) && m.Name == "Initialize");

            // a second start keeps the file of the current name
            File.WriteAllText(Path.Combine(config, "local.valheim.worldcache.cfg"), "[General]\nLimitMB = 888\n");
            // The old file now says 888, but a file under the current name exists, so 777 stays
            // and nothing is taken over.
            string again = TestGame.Example("--dir " + dir, "worldcache");
            Assert.DoesNotContain("taken over", again);
            Assert.Contains("limit 777 MB", again);
        }

        [Fact]
        public void WorldOpensItsCacheAndACleanQuitLeavesTheIndex()
        {
            var game = new TestGame();
            string root = Path.Combine(game.Save, Folder("alpha", 42));
            string entered = game.Run("world alpha 42");
            Assert.Contains("ENTRY: in the world", entered);
            Assert.True(File.Exists(Path.Combine(root, "meta.txt")));
            Assert.True(File.Exists(Path.Combine(root, "open.lock")));
            Store store = Stages.Store;

            // the same world again keeps the open cache
            string again = game.Run("world alpha 42");
            // The same store object shows the cache was not closed and opened again.
            Assert.Same(store, Stages.Store);
            Assert.DoesNotContain("world left", again);

            game.Run("quit");
            // After a clean quit the index is on disk and the lock is gone.
            Assert.True(File.Exists(Path.Combine(root, "index.bin")));
            Assert.False(File.Exists(Path.Combine(root, "open.lock")));
        }

        [Fact]
        public void StatusShowsTheCacheAndEachStage()
        {
            var game = new TestGame();
            // The status line is the second line of the output.
            Assert.StartsWith("WorldCache 0.1.12: on, limit 2 GB, used 0 MB", game.Run("worldcache").Split('\n')[1]);
            string status = game.Run("world alpha 42", "wait 1", "worldcache status");
            // After a second in the world, the heightmap has saved at least once, and the minimap
            // has had one miss and one save.
            Assert.Matches(@"game\.heightmap \(welvotra\.worldcache\): ready, \d+ MB, hits 0, misses 0, saves [1-9]", status);
            Assert.Matches(@"game\.minimap \(welvotra\.worldcache\): ready, \d+ MB, hits 0, misses 1, saves 1", status);
            Assert.Contains("used ", status);
        }

        [Fact]
        public void ClearRemovesThisWorldThenTheOthersAndWithNoWorldEveryWorld()
        {
            var game = new TestGame();
            game.Run("world beta 1", "wait 1", "world alpha 42", "wait 1");
            Assert.True(Stages.Store.Count > 0);
            // A plain clear empties only the current world's store; beta's folder remains.
            Assert.Matches(@"Cache cleared \(\d+ MB\)", game.Run("worldcache clear", "wait 1"));
            Assert.Equal(0, Stages.Store.Count);
            Assert.True(Directory.Exists(Path.Combine(game.Save, Folder("beta", 1))));

            // clear all inside a world removes the other worlds' folders but keeps this world's
            // meta.txt.
            game.Run("worldcache clear all", "wait 1");
            Assert.False(Directory.Exists(Path.Combine(game.Save, Folder("beta", 1))));
            Assert.True(File.Exists(Path.Combine(game.Save, Folder("alpha", 42), "meta.txt")));

            game.Run("leave", "wait 1");
            // With no world open, clear all leaves no folders under game.Save.
            Assert.Contains("Every world's cache cleared", game.Run("worldcache clear all"));
            Assert.Empty(Directory.GetDirectories(game.Save));
        }
    }
}
