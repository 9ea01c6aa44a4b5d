/*
 * Keeps the three pixel arrays the game saves for the world map (mask, biome colours and heights)
 * under a stage whose key is built from the world's map parts. On a later GenerateWorldMap it
 * fills the map textures from those bytes, and the game's drawing is skipped. The
 * SaveMapTextureDataToDisk prefix writes the bytes, and the GenerateWorldMap prefix reads them.
 * When the stage is not Ready, bytes read straight from the store are first checked by recomputing
 * sixteen random pixels, and a mismatch invalidates the whole stage. Both prefixes stand aside
 * when Applies refuses, and an exception lets the game draw as usual.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace WorldCache
{
    // The map of the world, kept as the pixels Minimap.GenerateWorldMap
    // draws, so a later first draw of the same world can skip computing them.
    internal static class MinimapProvider
    {
        internal const string Id = "game.minimap";
        /// <summary>
        /// The one key under which the map is kept, always read and written with the part name "0".
        /// </summary>
        internal const string Key = "world";
        /// <summary>
        /// Set by Register; the draw prefix reads its State.
        /// </summary>
        internal static Stage Stage;

        /// <summary>
        /// Harmony field references that read private Minimap fields through a delegate.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, string> CachePath =
            AccessTools.FieldRefAccess<Minimap, string>("m_cachedMinimapMaskTexturePath");
        private static readonly AccessTools.FieldRef<Minimap, int> Size =
            AccessTools.FieldRefAccess<Minimap, int>("m_textureSize");
        private static readonly AccessTools.FieldRef<Minimap, float> PixelSize =
            AccessTools.FieldRefAccess<Minimap, float>("m_pixelSize");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> MapTexture =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_mapTexture");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> MaskTexture =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_forestMaskTexture");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> HeightTexture =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_heightTexture");
        /// <summary>
        /// Delegate to the private GetPixelColor; VerifyPixels declines to judge when it is null.
        /// </summary>
        private static readonly Func<Minimap, Heightmap.Biome, Color> PixelColor =
            AccessTools.MethodDelegate<Func<Minimap, Heightmap.Biome, Color>>(
                AccessTools.Method(typeof(Minimap), "GetPixelColor"));

        internal static void Register()
        {
            Stage = new Stage
            {
                Id = Id,
                Owner = Plugin.Guid,
                Version = 1,
                Flags = StageFlags.ServerWritable,
                Title = Plugin.P("Карта мира (клиент сервера)", "World map (server client)"),
                Parts = () =>
                {
                    // When AllModsInKey is on, mod entries are merged into the map parts,
                    // replacing any map entry of the same name.
                    SortedDictionary<string, string> parts = WorldKey.Map();
                    if (Plugin.AllModsInKey.Value)
                    {
                        foreach (KeyValuePair<string, string> mod in WorldKey.Mods())
                        {
                            parts[mod.Key] = mod.Value;
                        }
                    }
                    return parts;
                },
                Verify = VerifyPixels
            };
            Stages.AddBuiltin(Stage);
        }

        // Only when the game has no map cache of its own and no other mod's
        // prefix patches the drawing.
        private static bool Applies(Minimap map)
        {
            if (!Plugin.Enabled.Value || !Stages.Open || map == null || ZNet.World == null)
            {
                return false;
            }
            // A non-empty path means the game keeps a mask cache of its own.
            if (!string.IsNullOrEmpty(CachePath(map)))
            {
                return false;
            }
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Minimap), "GenerateWorldMap"));
            if (info != null)
            {
                // A prefix from any other assembly disables the cache; a prefix from this
                // assembly, such as the one below, is allowed.
                foreach (Patch patch in info.Prefixes)
                {
                    if (patch.PatchMethod.DeclaringType.Assembly != typeof(Plugin).Assembly)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // The byte form: the size, then the mask pixels, the biome pixels
        // and the heights.
        private static byte[] Serialize(int size, Color32[] mask, Color32[] biome, float[] heights)
        {
            // At size 2048 there are 4194304 cells, so 4 + 12 × 4194304 = 50331652 bytes. The mask
            // starts at 4, the biome at 4 + 4·cells and the heights at 4 + 8·cells.
            int cells = size * size;
            byte[] raw = new byte[4 + cells * 12];
            Buffer.BlockCopy(BitConverter.GetBytes(size), 0, raw, 0, 4);
            Copy(mask, raw, 4, cells * 4, true);
            Copy(biome, raw, 4 + cells * 4, cells * 4, true);
            // Floats are primitive, so Buffer.BlockCopy takes the array directly; the Color32
            // arrays go through Copy instead.
            Buffer.BlockCopy(heights, 0, raw, 4 + cells * 8, cells * 4);
            return raw;
        }

        private static bool Deserialize(byte[] raw, int expected, out Color32[] mask, out Color32[] biome, out float[] heights)
        {
            mask = biome = null;
            heights = null;
            if (!Fits(raw, expected))
            {
                return false;
            }
            // The arrays are sized from expected, which Fits has made equal to the header.
            int cells = expected * expected;
            mask = new Color32[cells];
            biome = new Color32[cells];
            heights = new float[cells];
            Copy(mask, raw, 4, cells * 4, false);
            Copy(biome, raw, 4 + cells * 4, cells * 4, false);
            Buffer.BlockCopy(raw, 4 + cells * 8, heights, 0, cells * 4);
            return true;
        }

        private static bool Fits(byte[] raw, int size)
        {
            // Both the stored size and the exact length must match, so bytes from another texture
            // size fail.
            return raw != null && raw.Length >= 4 && BitConverter.ToInt32(raw, 0) == size
                && raw.Length == 4 + size * size * 12;
        }

        private static void Copy(Color32[] colors, byte[] raw, int offset, int length, bool toRaw)
        {
            // Pinning stops the collector from moving the array while Marshal.Copy works on its
            // address. Color32 is four bytes, so length is cells × 4, and the pin is freed even on
            // an exception.
            GCHandle pin = GCHandle.Alloc(colors, GCHandleType.Pinned);
            try
            {
                if (toRaw)
                {
                    Marshal.Copy(pin.AddrOfPinnedObject(), raw, offset, length);
                }
                else
                {
                    Marshal.Copy(raw, offset, pin.AddrOfPinnedObject(), length);
                }
            }
            finally
            {
                pin.Free();
            }
        }

        // Sixteen random pixels are computed again and compared with the
        // bytes: the height and the biome colour.
        private static bool? VerifyPixels(string key, byte[] raw)
        {
            Minimap map = Minimap.instance;
            WorldGenerator generator = WorldGenerator.instance;
            if (map == null || generator == null || PixelColor == null)
            {
                return null;
            }
            int size = Size(map);
            float pixel = PixelSize(map);
            if (!Fits(raw, size))
            {
                return false;
            }
            int cells = size * size;
            // Unseeded, so each check samples different pixels and a pass rests on a sample.
            System.Random random = new System.Random();
            int center = size / 2;
            float half = pixel / 2f;
            for (int tries = 0; tries < 16; tries++)
            {
                int y = random.Next(size);
                int x = random.Next(size);
                int index = y * size + x;
                // Pixel centre in world units: with size 2048 and pixel 12, x = 1024 gives wx = 0
                // × 12 + 6 = 6.
                float wx = (x - center) * pixel + half;
                float wy = (y - center) * pixel + half;
                Heightmap.Biome biome = generator.GetBiome(wx, wy);
                // Compared by their bits, so a height must match exactly, not just nearly.
                float height = generator.GetBiomeHeight(biome, wx, wy, out Color _, false, true);
                if (BitConverter.ToInt32(BitConverter.GetBytes(height), 0)
                    != BitConverter.ToInt32(raw, 4 + cells * 8 + index * 4))
                {
                    return false;
                }
                Color32 color = PixelColor(map, biome);
                int at = 4 + cells * 4 + index * 4;
                // Only red, green and blue are compared; alpha is not.
                if (color.r != raw[at] || color.g != raw[at + 1] || color.b != raw[at + 2])
                {
                    return false;
                }
            }
            return true;
        }

        // On a hit the textures are filled from the bytes and the game's own
        // drawing is skipped.
        [HarmonyPatch(typeof(Minimap), "GenerateWorldMap")]
        private static class GeneratePatch
        {
            /// <summary>
            /// Low priority makes this prefix run after prefixes of higher priority.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(Minimap __instance)
            {
                try
                {
                    if (!Applies(__instance) || Stage.State == StageState.Off)
                    {
                        return true;
                    }
                    Stopwatch time = Stopwatch.StartNew();
                    // When Ready, the bytes are loaded through Stages; otherwise they come
                    // straight from the store (null without one) and are verified below first.
                    bool loaded = Stage.State == StageState.Ready;
                    byte[] raw = loaded ? Stages.Load(Id, Key, "0") : Stages.Store?.Load(Id, Key, "0");
                    if (raw == null)
                    {
                        return true;
                    }
                    if (!loaded)
                    {
                        bool? check = VerifyPixels(Key, raw);
                        // A null result, where verification was impossible, is accepted like a
                        // pass.
                        if (check == false)
                        {
                            Stages.InvalidateStage(Id);
                            Plugin.Warn("world map in the cache differs from the generation now: thrown away. Mods patching the generation: "
                                + WorldKey.GenerationOwners());
                            return true;
                        }
                    }
                    int size = Size(__instance);
                    if (!Deserialize(raw, size, out Color32[] mask, out Color32[] biome, out float[] heights))
                    {
                        // A wrong size drops only this key, while a failed verification drops the
                        // whole stage.
                        Stages.Invalidate(Id, Key);
                        return true;
                    }
                    // Heights go into the red channel of a float colour array, and the other
                    // channels stay zero.
                    Color[] floats = new Color[heights.Length];
                    for (int i = 0; i < heights.Length; i++)
                    {
                        floats[i].r = heights[i];
                    }
                    Texture2D maskTexture = MaskTexture(__instance);
                    maskTexture.SetPixels32(mask);
                    maskTexture.Apply();
                    Texture2D mapTexture = MapTexture(__instance);
                    mapTexture.SetPixels32(biome);
                    mapTexture.Apply();
                    Texture2D heightTexture = HeightTexture(__instance);
                    heightTexture.SetPixels(floats);
                    heightTexture.Apply();
                    Plugin.Log($"world map read from the cache in {time.ElapsedMilliseconds} ms");
                    // Returning false skips the game's own GenerateWorldMap.
                    return false;
                }
                catch (Exception error)
                {
                    Plugin.Warn("world map not read: " + error.Message);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "SaveMapTextureDataToDisk")]
        private static class SavePatch
        {
            /// <summary>
            /// Runs before the game writes its files and takes the same arrays it is about to save.
            /// </summary>
            private static void Prefix(Minimap __instance, Color32[] maskPixels, Color32[] biomePixels, float[] savedHeightPixels)
            {
                try
                {
                    if (!Applies(__instance) || maskPixels == null || biomePixels == null || savedHeightPixels == null)
                    {
                        return;
                    }
                    Stages.Save(Id, Key, "0", Serialize(Size(__instance), maskPixels, biomePixels, savedHeightPixels));
                    Plugin.Log("world map kept for the next visit");
                }
                catch (Exception error)
                {
                    Plugin.Warn("world map not kept: " + error.Message);
                }
            }
        }
    }
}
