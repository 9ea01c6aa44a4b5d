/*
 * Checks what goes into the keys: mods and their settings, the generator's patches, and the
 * world's own parts. It also checks that a changed key throws a stage's cache away and how the
 * change is described. The tests set up a plugins folder with a sample mod of a chosen version,
 * plus config files. They then run the example game, or read WorldKey and HeightmapProvider.Stage
 * directly, changing settings between reads.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>The key half of J5: what the built-in stages' key holds, and a changed key.</summary>
    public class KeyTests
    {
        /// <summary>
        /// Puts the sample mod of the given version into the plugins folder under dir, replacing
        /// any earlier copy.
        /// </summary>
        static string Plugins(string dir, string version)
        {
            string plugins = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(TestGame.SampleMod(version), Path.Combine(plugins, "SampleMod.dll"), true);
            return plugins;
        }

        [Fact]
        public void UpdatedModThrowsTheBuiltInStagesAwayOnceThePlayerSpawned()
        {
            string dir = TestGame.NewDir();
            Plugins(dir, "1.0");
            // The first run, with 1.0, fills the cache; the second run, with 1.1, must find both
            // built-in stages changed.
            TestGame.Example("--dir " + dir, "world kappa 1", "wait 1", "quit");
            Plugins(dir, "1.1");
            string second = TestGame.Example("--dir " + dir, "world kappa 1", "quit");
            Assert.Contains("stage game.heightmap: cache thrown away, changed: мод sample.mod: 1.0 → 1.1", second);
            Assert.Contains("stage game.minimap: cache thrown away, changed: мод sample.mod: 1.0 → 1.1", second);
            // The throw-away is logged only after the player spawned.
            Assert.True(second.IndexOf("player spawned") < second.IndexOf("cache thrown away"));
        }

        [Fact]
        public void KeyHoldsTheModsByTheRulesOfAllModsInKeyAndIgnoredMods()
        {
            string dir = TestGame.NewDir(), config = Path.Combine(dir, "BepInEx", "config");
            Plugins(dir, "1.0");
            Directory.CreateDirectory(config);
            // The sample mod's config turns its generation patch on, and the cache's config turns
            // AllModsInKey off.
            File.WriteAllText(Path.Combine(config, "sample.mod.cfg"), "[General]\nPatchGeneration = true\n");
            File.WriteAllText(Path.Combine(config, "welvotra.worldcache.cfg"), "[Key]\nAllModsInKey = false\n");
            new TestGame("--dir " + dir);

            // off: only a mod patching the generation, with its settings' hash
            Assert.Empty(HeightmapProvider.Stage.Parts());
            string patching = WorldKey.Generation()["gen:sample.mod"];
            // The entry holds the version, "cfg" with an 8-digit hex hash of the mod's settings,
            // and the patched method in brackets.
            Assert.Matches(@"^1\.0 cfg [0-9a-f]{8} \[WorldGenerator\.GetBiome\]$", patching);
            ConfigFile modConfig = BepInEx.Bootstrap.Chainloader.PluginInfos["sample.mod"].Instance.Config;
            // Changing one of the mod's settings changes that hash.
            modConfig[new ConfigDefinition("General", "Strength")].BoxedValue = 2;
            Assert.NotEqual(patching, WorldKey.Generation()["gen:sample.mod"]);
            // a mod with a stage of its own keeps its settings out of the generation's key
            Stages.Register(new Stage { Id = "sample.trees", Owner = "sample.mod" });
            Assert.Equal("1.0 [WorldGenerator.GetBiome]", WorldKey.Generation()["gen:sample.mod"]);

            // on: every mod with its version
            Plugin.AllModsInKey.Value = true;
            Assert.Equal("1.0", HeightmapProvider.Stage.Parts()["mod:sample.mod"]);

            // Listing the mod in IgnoredMods removes it from both the stage parts and the
            // generation parts.
            Plugin.Instance.Config[new ConfigDefinition("Key", "IgnoredMods")].BoxedValue = "local.valheim.probe, sample.mod";
            Assert.Empty(HeightmapProvider.Stage.Parts());
            Assert.False(WorldKey.Generation().ContainsKey("gen:sample.mod"));

            // The world's parts hold the game version and the seed.
            SortedDictionary<string, string> world = WorldKey.World(World.Create("kappa", 1));
            Assert.Equal(Version.Current, world["world:game"]);
            Assert.Equal("1", world["world:seed"]);
        }

        [Fact]
        public void GenerationPatchedAfterTheSpawnThrowsTheBuiltInStagesAway()
        {
            var game = new TestGame();
            game.Run("world kappa 1", "wait 0.5");
            // A patch added after the spawn shows at the next entry: the generator initializes
            // again, the new mod is reported as added, and the heightmap stage is thrown away.
            new Harmony("other.gen").Patch(AccessTools.Method(typeof(WorldGenerator), "GetBiomeSector"), postfix: new HarmonyMethod(typeof(KeyTests), nameof(Nothing)));
            string again = game.Run("world kappa 1");
            Assert.Contains("world generation changed (the generator initialized again): мод генерации harmony:other.gen добавлен (? [WorldGenerator.GetBiomeSector])", again);
            Assert.Contains("stage game.heightmap: cache thrown away, changed: мод генерации harmony:other.gen добавлен", again);
        }

        static void Nothing() { }

        [Fact]
        public void PartsSerializeBackAndTheirChangesAreDescribed()
        {
            var parts = new SortedDictionary<string, string> { ["gen:a"] = "1 [X.Y]", ["map:b"] = "2", ["mod:c"] = "1.0", ["world:seed"] = "7=8" };
            Assert.Equal(parts, WorldKey.Deserialize(WorldKey.Serialize(parts)));
            Assert.Empty(WorldKey.Deserialize(null));
            // Entries split at U+001F, and each name splits from its value at U+001E. The entry
            // without U+001E and the one with an empty name are skipped, and a repeated name keeps
            // its last value, so only k = 2 remains.
            Assert.Equal(new Dictionary<string, string> { ["k"] = "2" }, WorldKey.Deserialize("no separator\u001F\u001Eempty name\u001Fk\u001E1\u001Fk\u001E2"));

            var now = new Dictionary<string, string> { ["gen:a"] = "1 [X.Y]", ["mod:c"] = "1.1", ["world:keys"] = "x", ["other"] = "o" };
            // Expected order: changed and added names as they stand in now, then the names gone
            // from parts in its sorted order. gen:a is equal in both and is not mentioned.
            Assert.Equal("мод c: 1.0 → 1.1; мир/keys добавлен (x); other добавлен (o); мод карты b убран; мир/seed убран", WorldKey.Describe(parts, now));
            Assert.Equal("(нет различий)", WorldKey.Describe(parts, parts));
            // Different parts must give different signatures.
            Assert.NotEqual(WorldKey.Signature(parts), WorldKey.Signature(now));
        }
    }
}
