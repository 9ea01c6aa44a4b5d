/*
 * Reaches three parts of the cache directly: the heightmap key that HeightmapProvider's private
 * Key builds and Parse reads back, Codec's entry format with its checks, and Store's handling of
 * pending writes, damaged files and an index left unfinished. Private methods are called through
 * HarmonyLib's AccessTools. Store's background writes are held back or awaited through callbacks
 * placed on its queue.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WorldCache.Tests
{
    /// <summary>The rules the kept generation rests on: the heightmap key, the entry codec, the store.</summary>
    public class CacheRulesTests
    {
        /// <summary>
        /// A typed delegate bound once to the private static Key method, so the tests call it like
        /// an ordinary method.
        /// </summary>
        static readonly Func<Vector3, int, float, bool, string> Key =
            AccessTools.MethodDelegate<Func<Vector3, int, float, bool, string>>(AccessTools.Method(typeof(HeightmapProvider), "Key"));

        /// <summary>HeightmapProvider.Parse: whether it took the key, and the center, width, scale, distant flag.</summary>
        static object[] Parse(string key)
        {
            // Parse fills its four out arguments into this array. Slot 0, which held the key, then
            // takes the returned flag, so the caller gets success followed by center, width, scale
            // and distant flag.
            var args = new object[] { key, null, null, null, null };
            bool ok = (bool)AccessTools.Method(typeof(HeightmapProvider), "Parse").Invoke(null, args);
            args[0] = ok;
            return args;
        }

        [Fact]
        public void HeightmapKeyRoundTripsBitForBitAndRefusesOthers()
        {
            // -0f has the bit pattern 80000000 and NaN never equals itself, so only a key built
            // from the raw bits survives the round trip. 0f compares equal to -0f, yet it must
            // give another key.
            string key = Key(new Vector3(-0f, float.NaN, 12.5f), 64, 16f, true);
            Assert.StartsWith("L_80000000_", key);
            object[] back = Parse(key);
            Assert.True((bool)back[0]);
            Assert.Equal(key, Key((Vector3)back[1], (int)back[2], (float)back[3], (bool)back[4]));
            Assert.NotEqual(key, Key(new Vector3(0f, float.NaN, 12.5f), 64, 16f, true));

            foreach (string bad in new[] { "Z_0_0_0_64", "Q_0_0_0_64_3f800000", "Z_0_0_0_0_3f800000", "Z_0_0_0_2049_3f800000" })
                Assert.False((bool)Parse(bad)[0], bad);
        }

        [Fact]
        public void CodecRoundTripsAndRefusesDamagedEntries()
        {
            // 1003 bytes of a varied pattern; the length leaves 3 bytes beyond a multiple of 4.
            byte[] raw = Enumerable.Range(0, 1003).Select(i => (byte)(i * 7 % 251)).ToArray();
            byte[] Decode(byte[] entry, string revision = "r") => Codec.Decode(new MemoryStream(entry), revision);
            foreach (int flags in new[] { 0, Codec.Shuffle4 })
            {
                byte[] entry = Codec.Encode(raw, "the key", "r", flags);
                Assert.Equal(raw, Codec.Decode(new MemoryStream(entry), "r", out string key));
                Assert.Equal("the key", key);
            }
            byte[] good = Codec.Encode(raw, "k", "r", Codec.Shuffle4);
            // A revision other than the one written gives null, not an exception, so such an entry
            // counts as a miss.
            Assert.Null(Decode(good, "another"));

            byte[] magic = (byte[])good.Clone();
            magic[0] ^= 1;
            Assert.Contains("not a WorldCache entry", Assert.Throws<InvalidDataException>(() => Decode(magic)).Message);
            byte[] crc = (byte[])good.Clone();
            // Flipping the byte at offset 22 (4+4+4+1+4+1+4) must trip the checksum.
            crc[4 + 4 + 4 + 1 + 4 + 1 + 4] ^= 1;
            Assert.Contains("checksum mismatch", Assert.Throws<InvalidDataException>(() => Decode(crc)).Message);
            Assert.Throws<InvalidDataException>(() => Decode(good.Take(good.Length - 20).ToArray()));
        }

        [Fact]
        public void StoreServesPendingWritesDropsDamagedEntriesAndRebuildsItsIndex()
        {
            new TestGame();
            var store = new Store("1_1");
            byte[] data = { 1, 2, 3 };
            var hold = new ManualResetEventSlim();
            // The queued wait blocks the store's writer until hold is set, so the Save below stays
            // pending. Load must then serve it while no .wce file exists yet.
            store.Enqueue(() => hold.Wait());
            store.Save("s", "k", "0", data, 0);
            Assert.Equal(data, store.Load("s", "k", "0"));
            Assert.Empty(Directory.GetFiles(store.Root, "*.wce", SearchOption.AllDirectories));
            hold.Set();
            Flush(store);

            // another store of the same world while this one never closed: the index is rebuilt from the files
            var again = new Store("1_1");
            Assert.Equal(1, again.Count);
            Assert.Contains("index rebuilt after an unfinished session: 1 entries", TestGame.Output);

            string file = Directory.GetFiles(again.Root, "*.wce", SearchOption.AllDirectories).Single();
            // Five bytes replace the entry. Load gives null and logs it, and once the queued work
            // drains, the entry is gone from the index too.
            File.WriteAllBytes(file, new byte[] { 9, 9, 9, 9, 9 });
            Assert.Null(again.Load("s", "k", "0"));
            Assert.Contains("damaged cache entry", TestGame.Output);
            Flush(again);
            Assert.False(again.Has("s", "k"));
        }

        static void Flush(Store store)
        {
            // AfterWrites runs the callback after the writes queued before it; the five-second
            // limit keeps a stuck queue from hanging the test.
            var done = new ManualResetEventSlim();
            store.AfterWrites(done.Set);
            Assert.True(done.Wait(5000));
        }
    }
}
