/*
 * Visits generated worlds twice and checks that the second visit serves zone heightmaps and the
 * world map from the store instead of building them. The served data must equal what the game
 * itself builds. A third test patches the generator while the patching mod is ignored in the key,
 * so only the spot check can notice the change and discard the stage.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J3, J4 and the spot checks of J5: the generation kept and served.</summary>
    public class GenerationTests
    {
        /// <summary>
        /// Delegate to the builder's private Build, used to rebuild a served zone the game's way.
        /// </summary>
        static readonly Action<HeightmapBuilder, HeightmapBuilder.HMBuildData> Build =
            AccessTools.MethodDelegate<Action<HeightmapBuilder, HeightmapBuilder.HMBuildData>>(AccessTools.Method(typeof(HeightmapBuilder), "Build"));

        /// <summary>
        /// Takes N from the log's "N of them built".
        /// </summary>
        static int Built(string line) => int.Parse(System.Text.RegularExpressions.Regex.Match(line, @"(\d+) of them built").Groups[1].Value);

        [Fact]
        public void SecondVisitServesZoneHeightsAsTheGameBuildsThem()
        {
            var game = new TestGame();
            int first = Built(game.Run("world beta 7", "wait 1", "leave"));
            string second = game.Run("world beta 7", "wait 1");
            Assert.Matches(@"game\.heightmap [1-9]\d* hits", second);
            // Zones served from the cache are not built, so the second count must be lower.
            Assert.True(Built(second) < first);
            // The predicate accepts any path, so this only asserts that at least one L_ file was
            // written.
            Assert.Contains(Directory.GetFiles(Stages.Store.Root, "L_*.wce", SearchOption.AllDirectories), _ => true);

            // A zone the builder did not make came from the cache. Rebuilding it at the same
            // center, width and scale must give the same heights, mask and corner biomes, element
            // for element.
            HeightmapBuilder.HMBuildData served = ZoneSystem.instance.ReadyZones.First(d => !d.m_builtByBuilder);
            var built = new HeightmapBuilder.HMBuildData(served.m_center, served.m_width, served.m_scale, false, WorldGenerator.instance);
            Build(HeightmapBuilder.instance, built);
            Assert.Equal(built.m_baseHeights, served.m_baseHeights);
            Assert.Equal(built.m_baseMask, served.m_baseMask);
            Assert.Equal(built.m_cornerBiomes, served.m_cornerBiomes);

            // without CacheDistantTerrain the distant tiles are the game's alone
            Plugin.CacheDistantTerrain.Value = false;
            game.Run("world gamma 8", "wait 1");
            // Stages.Store.Root now belongs to gamma, a world never visited before.
            Assert.Empty(Directory.GetFiles(Stages.Store.Root, "L_*.wce", SearchOption.AllDirectories));
        }

        [Fact]
        public void SecondVisitReadsTheMapInsteadOfDrawingIt()
        {
            var game = new TestGame();
            Assert.Contains("world map kept for the next visit", game.Run("world beta 7", "wait 1"));
            Color32[] drawn = Minimap.instance.MapTexture.GetPixels32(), mask = Minimap.instance.ForestMaskTexture.GetPixels32();
            Color[] heights = Minimap.instance.HeightTexture.GetPixels();
            string second = game.Run("leave", "world beta 7");
            // The second visit reads the textures; every pixel must equal the ones drawn on the
            // first visit.
            Assert.Matches(@"world map read from the cache in \d+ ms", second);
            Assert.DoesNotContain("world map kept", second);
            Assert.Equal(drawn, Minimap.instance.MapTexture.GetPixels32());
            Assert.Equal(mask, Minimap.instance.ForestMaskTexture.GetPixels32());
            Assert.Equal(heights, Minimap.instance.HeightTexture.GetPixels());
        }

        /// <summary>A diagnostic mod in IgnoredMods; its patch changes the heights in the spot-check test.</summary>
        [BepInEx.BepInPlugin("local.valheim.probe", "Probe", "1.0")]
        public class Probe : BepInEx.BaseUnityPlugin { }

        [Fact]
        public void SpotCheckThrowsAwayAStageTheGenerationNoLongerMatches()
        {
            var game = new TestGame("", typeof(Probe).Assembly);
            game.Run("world beta 7", "wait 1", "leave");
            // The first check, with the debug log on, finds the pieces still matching.
            Assert.Contains("cached pieces match", Checked(game));

            // the probe, in IgnoredMods, changes the heights: the key stays, the spot check sees it
            new Harmony("local.valheim.probe").Patch(AccessTools.Method(typeof(WorldGenerator), "GetBiomeHeight"),
                postfix: new HarmonyMethod(typeof(GenerationTests), nameof(Higher)));
            string changed = game.Run("world beta 7", "wait 1");
            Assert.Contains("stage game.heightmap (welvotra.worldcache): cached piece", changed);
            Assert.Contains("the stage's cache is thrown away", changed);
            // The key's change message must not appear, because the key stayed the same.
            Assert.DoesNotContain("cache thrown away, changed", changed);
        }

        static string Checked(TestGame game)
        {
            // The debug log is on for this one run only.
            Plugin.DebugLog.Value = true;
            string text = game.Run("world beta 7", "wait 1", "leave");
            Plugin.DebugLog.Value = false;
            return text;
        }

        /// <summary>
        /// Adds 1 to every GetBiomeHeight result.
        /// </summary>
        static void Higher(ref float __result) => __result += 1f;
    }
}
