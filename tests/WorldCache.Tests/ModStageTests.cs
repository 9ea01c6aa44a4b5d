/*
 * Registers stages with chosen ids, owners, versions and dependencies. It checks which
 * registrations are refused, when a stage waits or is ready, which stages survive leaving a world,
 * and how a changed stage drops its own cached data and that of the stages depending on it. Store
 * writes are awaited through Flush before anything is read or checked.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>J17: a mod's own stage, as other mods register it through reflection.</summary>
    public class ModStageTests
    {
        /// <summary>
        /// Every stage made here has config hash c1 and generates one byte, so stages differ only
        /// by id, owner, version and dependencies.
        /// </summary>
        static Stage New(string id, string owner = "sample.mod", int version = 1, params string[] deps) =>
            new Stage { Id = id, Owner = owner, Version = version, ConfigHash = "c1", Deps = deps, Generate = key => new byte[] { 1 } };

        static void Flush()
        {
            var done = new ManualResetEventSlim();
            // The test relies on the callback running once the queued writes are done, and fails
            // if that takes more than five seconds.
            Stages.Store.AfterWrites(done.Set);
            Assert.True(done.Wait(5000));
        }

        [Fact]
        public void StageIsRefusedForReservedOrTakenIdsWaitsForItsDependenciesAndGoesWithItsWorld()
        {
            var game = new TestGame();
            // Empty, null, game-prefixed and generator ids are all refused.
            foreach (string reserved in new[] { "", null, "game.trees", Stages.Generator })
                Assert.False(Stages.Register(New(reserved)));
            Assert.True(Stages.Register(New("sample.trees")));
            // The same id from a second owner is refused, and the log names the stage's first
            // owner.
            Assert.False(Stages.Register(New("sample.trees", "other.mod")));
            Assert.Contains("stage 'sample.trees' of other.mod refused: it belongs to sample.mod", TestGame.Output);
            Assert.Contains("sample.mod", File.ReadAllText(Path.Combine(game.Save, "registrants.txt")));

            game.Run("world kappa 1");
            // sample.rocks is registered before its dependency sample.soil, so it stays Waiting
            // until sample.soil arrives.
            Assert.True(Stages.Register(New("sample.rocks", deps: "sample.soil")));
            Assert.Equal(StageState.Waiting, Stages.Get("sample.rocks").State);
            Assert.True(Stages.Register(New("sample.soil")));
            Assert.Equal(StageState.Ready, Stages.Get("sample.rocks").State);

            // Stages registered inside a world leave with it. sample.trees was registered before
            // entering, so it remains.
            game.Run("leave");
            Assert.Null(Stages.Get("sample.rocks"));
            Assert.Null(Stages.Get("sample.soil"));
            Assert.NotNull(Stages.Get("sample.trees"));
        }

        [Fact]
        public void StagesKeyFollowsItsVersionAndItsDependencies()
        {
            var game = new TestGame();
            game.Run("world kappa 1");
            Stages.Register(New("sample.soil"));
            Stages.Register(New("sample.rocks", deps: "sample.soil"));
            Stages.Save("sample.rocks", "k", "0", new byte[] { 7 });
            Flush();
            Assert.Equal(new byte[] { 7 }, Stages.Load("sample.rocks", "k", "0"));

            // Registering sample.soil again with version 2 changes its key. Its cache is dropped,
            // and so is the cache of sample.rocks, which depends on it.
            Assert.True(Stages.Register(New("sample.soil", version: 2)));
            Assert.Contains("stage sample.soil: cache thrown away, the stage changed (sample.mod v1 config c1 → sample.mod v2 config c1)", TestGame.Output);
            Assert.Contains("stage sample.rocks: cache thrown away, depends on sample.soil", TestGame.Output);
            // The removal goes through the store's writes, so it is awaited before Has is checked.
            Flush();
            Assert.False(Stages.Has("sample.rocks", "k"));
        }
    }
}
