/*
 * Caches the game's terrain heightmap build results on disk and feeds them back into
 * HeightmapBuilder, keyed by the bit patterns of center, width and scale plus the distant-LOD
 * flag. Harmony prefixes on IsTerrainReady and RequestTerrain call Offer, which starts a
 * thread-pool read and makes the game wait, then puts the decoded patch into the builder's ready
 * list under its lock. A postfix on Build saves each patch the game builds itself. GenerateKey and
 * KeysNear let the stage system rebuild and list zone keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace WorldCache
{
    /// <summary>
    ///   Stage game.heightmap: a heightmap patch of the game as built for a request, keyed by the exact
    ///   center, width, scale and distant-LOD flag. Cached patches are read off the game thread and handed
    ///   to the builder as ready, so the game does not build them again.
    /// </summary>
    internal static class HeightmapProvider
    {
        internal const string Id = "game.heightmap";

        /// <summary>Set while GenerateKey runs the game's build, so BuildPatch does not store that result.</summary>
        [ThreadStatic] private static bool generating;

        /// <summary>A zone heightmap request was seen, so the zone width and scale for keys are known.</summary>
        internal static volatile bool ZonesUsed;

        internal static Stage Stage;

        private static readonly AccessTools.FieldRef<HeightmapBuilder, object> Lock =
            AccessTools.FieldRefAccess<HeightmapBuilder, object>("m_lock");
        private static readonly AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> Ready =
            AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_ready");
        private static readonly AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> ToBuild =
            AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_toBuild");
        private static readonly Action<HeightmapBuilder, HeightmapBuilder.HMBuildData> BuildMethod =
            AccessTools.MethodDelegate<Action<HeightmapBuilder, HeightmapBuilder.HMBuildData>>(
                AccessTools.Method(typeof(HeightmapBuilder), "Build"));

        /// <summary>
        /// loaded holds decoded patches waiting for the next request, loading marks keys with a
        /// read in flight, and missing marks keys with no usable entry until Build saves them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HeightmapBuilder.HMBuildData> loaded =
            new ConcurrentDictionary<string, HeightmapBuilder.HMBuildData>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte> loading =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte> missing =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Defaults until the first zone request overwrites them in Offer; KeysNear builds zone
        /// keys from these.
        /// </summary>
        private static int zoneWidth = 64;
        private static float zoneScale = 1f;

        internal static void Register()
        {
            // Shuffle4 fits the payload, which consists only of 4-byte floats.
            Stage = new Stage
            {
                Id = Id,
                Owner = Plugin.Guid,
                Version = 1,
                Flags = Codec.Shuffle4,
                Title = Plugin.P("Высоты и биомы зон (игра)", "Zone heights and biomes (game)"),
                Parts = () => Plugin.AllModsInKey.Value ? WorldKey.Mods() : new SortedDictionary<string, string>(),
                CanVerify = () => ZonesUsed && WorldGenerator.instance != null,
                Generate = GenerateKey,
                KeysNear = KeysNear,
            };
            Stages.AddBuiltin(Stage);
        }

        /// <summary>
        /// Clears all three dictionaries and ZonesUsed, so zone width and scale are taken again
        /// from the next zone request.
        /// </summary>
        internal static void Reset()
        {
            loaded.Clear();
            loading.Clear();
            missing.Clear();
            ZonesUsed = false;
        }

        // ----- canonical key ------------------------------------------------------------------------

        private static string Key(Vector3 center, int width, float scale, bool distantLod)
        {
            // Example: center (32, 0, -32), width 64, scale 1, not distant gives
            // Z_42000000_00000000_c2000000_64_3f800000. Bit patterns make the key exact, so 0 and
            // -0 are different keys.
            return (distantLod ? "L" : "Z") + "_" + Bits(center.x) + "_" + Bits(center.y) + "_" + Bits(center.z)
                + "_" + width.ToString(CultureInfo.InvariantCulture) + "_" + Bits(scale);
        }

        private static string Bits(float f) { return BitConverter.ToInt32(BitConverter.GetBytes(f), 0).ToString("x8"); }
        private static float FromBits(string hex) { return BitConverter.ToSingle(BitConverter.GetBytes(int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture)), 0); }

        /// <summary>
        /// Inverse of Key: the hex fields contain no '-' or '_', so a well-formed key splits into
        /// exactly six parts. Widths outside 1..2048 are rejected.
        /// </summary>
        private static bool Parse(string key, out Vector3 center, out int width, out float scale, out bool distantLod)
        {
            center = Vector3.zero; width = 0; scale = 0; distantLod = false;
            string[] p = key.Split('_');
            if (p.Length != 6 || (p[0] != "L" && p[0] != "Z")) return false;
            distantLod = p[0] == "L";
            center = new Vector3(FromBits(p[1]), FromBits(p[2]), FromBits(p[3]));
            width = int.Parse(p[4], CultureInfo.InvariantCulture);
            scale = FromBits(p[5]);
            return width > 0 && width <= 2048;
        }

        // ----- serialization of the gathering result ------------------------------------------------

        private static byte[] Serialize(HeightmapBuilder.HMBuildData data)
        {
            // Layout: count, mask length, the heights, then the mask channel by channel (all r,
            // then all g, b, a). For width 64 there are 65 × 65 = 4225 points, giving 8 + 4225 ×
            // 20 = 84,508 bytes.
            int count = data.m_baseHeights.Count;
            MemoryStream output = new MemoryStream(8 + count * 20);
            BinaryWriter bw = new BinaryWriter(output);
            bw.Write(count);
            bw.Write(data.m_baseMask.Length);
            for (int i = 0; i < count; i++) bw.Write(data.m_baseHeights[i]);
            for (int c = 0; c < 4; c++)
                for (int i = 0; i < data.m_baseMask.Length; i++) bw.Write(data.m_baseMask[i][c]);
            bw.Flush();
            return output.ToArray();
        }

        /// <summary>Rebuilds the request. Called once per key, after the disk read, off the game thread.</summary>
        private static HeightmapBuilder.HMBuildData Deserialize(byte[] raw, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(raw));
            int count = reader.ReadInt32();
            int maskLength = reader.ReadInt32();
            // A patch of width w has (w + 1)² heights and as many mask colours; any other count
            // means the entry does not fit this request.
            if (count != (width + 1) * (width + 1) || maskLength != count) throw new InvalidDataException("heightmap of another size");
            HeightmapBuilder.HMBuildData data = new HeightmapBuilder.HMBuildData(center, width, scale, distantLod, worldGen);
            data.m_baseHeights = new List<float>(count);
            for (int i = 0; i < count; i++) data.m_baseHeights.Add(reader.ReadSingle());
            data.m_baseMask = new Color[maskLength];
            for (int channel = 0; channel < 4; channel++)
                for (int i = 0; i < maskLength; i++)
                {
                    // Color is a struct, so it is copied out, one channel is set, and it is
                    // written back.
                    Color c = data.m_baseMask[i]; c[channel] = reader.ReadSingle(); data.m_baseMask[i] = c;
                }
            // Corner biomes are not stored; they are recomputed at the four corners of the square
            // of side width × scale centred on center.
            Vector3 start = center + new Vector3(width * scale * -0.5f, 0f, width * scale * -0.5f);
            double size = (double)width * scale;
            data.m_cornerBiomes = new BiomeSector[4];
            data.m_cornerBiomes[0] = worldGen.GetBiomeSector(start.x, start.z, false);
            data.m_cornerBiomes[1] = worldGen.GetBiomeSector((float)(start.x + size), start.z, false);
            data.m_cornerBiomes[2] = worldGen.GetBiomeSector(start.x, (float)(start.z + size), false);
            data.m_cornerBiomes[3] = worldGen.GetBiomeSector((float)(start.x + size), (float)(start.z + size), false);
            return data;
        }

        // ----- requests -----------------------------------------------------------------------------

        private static bool Usable(WorldGenerator worldGen)
        {
            // Requires the current world generator with a world that is not the menu world.
            return Plugin.Enabled.Value && Stages.Open && worldGen != null && worldGen == WorldGenerator.instance
                && worldGen.m_world != null && !worldGen.m_world.m_menu;
        }

        /// <summary>Answers IsTerrainReady/RequestTerrain: true = the patch is being read from the cache, so
        ///   the game waits; false = the game goes on as usual (a loaded patch has been moved to ready).</summary>
        private static bool Offer(HeightmapBuilder builder, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            // The first zone request gives the zone width and scale used for zone keys.
            if (!distantLod && !ZonesUsed) { zoneWidth = width; zoneScale = scale; ZonesUsed = true; }
            // Only a stage in Ready state serves requests; otherwise the game builds as usual.
            if (!Usable(worldGen) || Stage.State != StageState.Ready) return false;
            if (distantLod && !Plugin.CacheDistantTerrain.Value) return false;
            string key = Key(center, width, scale, distantLod);
            // A finished read is consumed here. Unless it was built for another generator, the
            // patch joins the ready list if no equal one is there, and false lets the original
            // method find it.
            if (loaded.TryRemove(key, out HeightmapBuilder.HMBuildData data))
            {
                if (data.m_worldGen != worldGen) return false; // built for another world object: rebuild
                lock (Lock.Invoke(builder))
                    if (!Ready.Invoke(builder).Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen)))
                        Ready.Invoke(builder).Add(data);
                return false;
            }
            // Read still in flight: keep the game waiting.
            if (loading.ContainsKey(key)) return true;
            // Known misses and keys with no stored entry go straight to the game's own build.
            if (missing.ContainsKey(key) || !Stages.Has(Id, key)) return false;
            lock (Lock.Invoke(builder))
            {
                // If the game already queued or finished this patch, no read is started.
                if (ToBuild.Invoke(builder).Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen))) return false;
                if (Ready.Invoke(builder).Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen))) return false;
            }
            // TryAdd settles races between callers: only one starts the read, and the others just
            // wait.
            if (!loading.TryAdd(key, 0)) return true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Decoding happens here, off the game thread. A null load or any error records a
                // miss so the next request builds the patch, and finally always clears loading.
                try
                {
                    byte[] raw = Stages.Load(Id, key, "0");
                    if (raw != null) loaded[key] = Deserialize(raw, center, width, scale, distantLod, worldGen);
                    else missing[key] = 0;
                }
                catch (Exception e) { Plugin.Warn("heightmap " + key + ": " + e.Message + "; built again"); Stages.Invalidate(Id, key); missing[key] = 0; }
                finally { loading.TryRemove(key, out byte _); }
            });
            // The first call for a cached key returns true, so the game keeps waiting until the
            // read completes.
            return true;
        }

        /// <summary>Re-runs the game's own gathering: the exact terrain math, never our re-implementation.</summary>
        private static byte[] GenerateKey(string key)
        {
            WorldGenerator worldGen = WorldGenerator.instance;
            // Returns null when the generator, builder instance or Build method is unavailable, or
            // when the key does not parse.
            if (worldGen == null || BuildMethod == null || HeightmapBuilder.instance == null) return null;
            if (!Parse(key, out Vector3 center, out int width, out float scale, out bool distantLod)) return null;
            HeightmapBuilder.HMBuildData data = new HeightmapBuilder.HMBuildData(center, width, scale, distantLod, worldGen);
            // generating is per thread, so a Build the game runs on another thread at the same
            // time is still saved.
            generating = true;
            try { BuildMethod.Invoke(HeightmapBuilder.instance, data); }
            finally { generating = false; }
            return Serialize(data);
        }

        /// <summary>Every zone heightmap key within radius of the given point, nearest first.</summary>
        private static string[] KeysNear(float x, float y, float z, float radius)
        {
            // Nothing can be listed before a zone request has given the zone width and scale.
            if (!ZonesUsed) return new string[0];
            float size = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneSize : 64f;
            radius = Mathf.Min(radius, 10500f + size);
            Vector2s central = ZoneSystem.GetZone(new Vector3(x, 0f, z));
            // Example: radius 200 with 64-unit zones gives r = 4, a 9 × 9 block of 81 zones, of
            // which only those whose centre lies within 200 are kept.
            int r = Mathf.CeilToInt(radius / size);
            List<KeyValuePair<float, string>> found = new List<KeyValuePair<float, string>>();
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    Vector3 center = ZoneSystem.GetZonePos(new Vector2s(central.x + dx, central.y + dy));
                    float distance = new Vector2(center.x - x, center.z - z).magnitude;
                    if (distance > radius) continue;
                    if (new Vector2(center.x, center.z).magnitude > 10500f + size) continue;
                    found.Add(new KeyValuePair<float, string>(distance, Key(center, zoneWidth, zoneScale, false)));
                }
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            string[] keys = new string[found.Count];
            for (int i = 0; i < keys.Length; i++) keys[i] = found[i].Value;
            return keys;
        }

        // ----- patches ------------------------------------------------------------------------------

        [HarmonyPatch(typeof(HeightmapBuilder), "IsTerrainReady")]
        private static class IsReadyPatch
        {
            private static bool Prefix(HeightmapBuilder __instance, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen, ref bool __result)
            {
                // Returning false skips the original and reports not ready while a read is
                // pending; errors fall back to the original method.
                try { if (Offer(__instance, center, width, scale, distantLod, worldGen)) { __result = false; return false; } }
                catch (Exception e) { Plugin.Warn("IsTerrainReady: " + e.Message); }
                return true;
            }
        }

        [HarmonyPatch(typeof(HeightmapBuilder), "RequestTerrain")]
        private static class RequestPatch
        {
            private static bool Prefix(HeightmapBuilder __instance, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen, ref HeightmapBuilder.HMBuildData __result)
            {
                // Skips the original with a null result while a read is pending.
                try { if (Offer(__instance, center, width, scale, distantLod, worldGen)) { __result = null; return false; } }
                catch (Exception e) { Plugin.Warn("RequestTerrain: " + e.Message); }
                return true;
            }
        }

        [HarmonyPatch(typeof(HeightmapBuilder), "Build")]
        private static class BuildPatch
        {
            private static void Postfix(HeightmapBuilder.HMBuildData data)
            {
                // Skips patches built by GenerateKey, incomplete data, other worlds and, unless
                // enabled, distant-LOD patches.
                if (generating || data == null || data.m_baseHeights == null || !Usable(data.m_worldGen)) return;
                if (data.m_distantLod && !Plugin.CacheDistantTerrain.Value) return;
                try
                {
                    string key = Key(data.m_center, data.m_width, data.m_scale, data.m_distantLod);
                    // Dropping the miss mark first lets later requests look up the entry just
                    // saved.
                    missing.TryRemove(key, out byte _);
                    Stages.Save(Id, key, "0", Serialize(data));
                }
                catch (Exception e) { Plugin.Warn("heightmap not cached: " + e.Message); }
            }
        }
    }
}
