/*
 * Stages fake cache entries on disk and drives a TestGame through text commands. It checks two
 * things: lowering the disk limit removes caches in a fixed order, and switching the cache off
 * stops all work and leaves the disk as it was. Entry makes files of a chosen size and last-write
 * time, so the test can set sizes and ages without using real room. Both tests read the log text
 * that game.Run returns.
 */
using System;
using System.IO;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J6 and J18: the disk limit, and the cache switched off.</summary>
    public class LimitTests
    {
        /// <summary>An entry of this size on the disk (sparse: it takes no room), last used then.</summary>
        static void Entry(string folder, string name, int mb, int year)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name + ".wce");
            // Setting the length of a new file grows it to that size. mb << 20 turns megabytes
            // into bytes, so 50 becomes 52,428,800. The cast to long comes before the shift, so
            // sizes of 2048 MB or more do not overflow an int.
            using (var f = new FileStream(file, FileMode.Create)) f.SetLength((long)mb << 20);
            // The write time stands for the entry's last use, which decides which entries go
            // first.
            File.SetLastWriteTimeUtc(file, new DateTime(year, 1, 1));
        }

        [Fact]
        public void SmallerLimitRemovesOtherWorldsUnusedLongestThenThisWorldsOldEntries()
        {
            var game = new TestGame();
            // This is the folder of the world entered below, named from the world's uid and seed
            // like the other folders, 1_1 and 2_2.
            string here = Path.Combine(game.Save, World.Create("kappa", 1).m_uid + "_1");
            Entry(Path.Combine(game.Save, "1_1", "game.heightmap"), "a", 50, 2020);
            Entry(Path.Combine(game.Save, "2_2", "game.heightmap"), "b", 45, 2020);
            // The folder times rank the other worlds: 1_1, last used in 2020, goes before 2_2,
            // last used in 2021.
            Directory.SetLastWriteTimeUtc(Path.Combine(game.Save, "1_1"), new DateTime(2020, 1, 1));
            Directory.SetLastWriteTimeUtc(Path.Combine(game.Save, "2_2"), new DateTime(2021, 1, 1));
            Entry(Path.Combine(here, "game.heightmap"), "old", 95, 2019);
            Entry(Path.Combine(here, "game.heightmap"), "new", 10, 2022);
            game.Run("world kappa 1");

            // The entries total 50 + 45 + 95 + 10 = 200 MB. Removing both other worlds leaves 105
            // MB, still over 100, so this world's 2019 entry (95 MB) also goes and 10 MB remains.
            Plugin.LimitMegabytes.Value = 100;
            string log = game.Run("wait 1");
            int first = log.IndexOf("limit 100 MB: cache of world 1_1 removed (50 MB)"), second = log.IndexOf("limit 100 MB: cache of world 2_2 removed (45 MB)");
            int entries = log.IndexOf("limit 100 MB: 1 entries unused the longest removed (95 MB)");
            // The order is proved by positions in the log, and passing the log as the message
            // shows it on failure.
            Assert.True(first >= 0 && second > first && entries > second, log);
            Assert.False(File.Exists(Path.Combine(here, "game.heightmap", "old.wce")));
            Assert.True(File.Exists(Path.Combine(here, "game.heightmap", "new.wce")));
        }

        [Fact]
        public void CacheSwitchedOffReadsAndWritesNothingAndStopsThePreparation()
        {
            var game = new TestGame();
            game.Run("world kappa 1", "worldcache prepare around 100");
            Assert.True(Prepare.Running);
            // Switching Enabled off ends the run at once, with no stop command.
            Plugin.Enabled.Value = false;
            Assert.False(Prepare.Running);
            Assert.Contains("The world cache is off.", game.Run("worldcache prepare"));

            // The .wce count is taken before re-entering, so an equal count afterwards shows
            // nothing was written while the cache was off.
            int files = Directory.GetFiles(game.Save, "*.wce", SearchOption.AllDirectories).Length;
            string again = game.Run("leave", "world kappa 1", "goto 600 600", "wait 1");
            Assert.Contains("cache off (Enabled = false", again);
            Assert.Contains("nothing served yet", again);
            Assert.Equal(files, Directory.GetFiles(game.Save, "*.wce", SearchOption.AllDirectories).Length);
        }
    }
}
