// Stand-in for the game's world and its generator (global namespace, as the game declares them):
// a plain, deterministic generator over a disc of 10500 m, made from value noise of the seed, so the
// same seed gives the same world bit for bit. Not the game's terrain, only something of its shape.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Version
{
    /// <summary>The game's version; the world's key holds it.</summary>
    public static string Current = "0.9.0";

    public static string GetVersionString(bool withBuild) => withBuild ? Current + " (stand-in)" : Current;
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldVersion = 1;
    public bool m_menu;
    public List<string> m_startingGlobalKeys = new List<string>();

    /// <summary>A world of this name and seed; its uid is a stable hash of the name.</summary>
    public static World Create(string name, int seed) => new World
    {
        m_name = name,
        m_seed = seed,
        m_seedName = seed.ToString(System.Globalization.CultureInfo.InvariantCulture),
        m_uid = StableHash(name),
    };

    internal static long StableHash(string text)
    {
        unchecked
        {
            long h = 1125899906842597L;
            foreach (char c in text) h = 31 * h + c;
            return h & long.MaxValue;
        }
    }
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean }
}

/// <summary>The biome at a corner of a patch and the ring of the world it lies in.</summary>
public struct BiomeSector
{
    public Heightmap.Biome m_biome;
    public int m_ring;
}

public struct Vector2s
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class WorldGenerator
{
    public const float WorldRadius = 10500f;

    public static WorldGenerator instance;
    public World m_world;
    readonly int seed;

    WorldGenerator(World world)
    {
        m_world = world;
        seed = world.m_seed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world) => instance = new WorldGenerator(world);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Deitialize() => instance = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > WorldRadius || Land(wx, wy, d) < 0f) return Heightmap.Biome.Ocean;
        float n = Fbm(wx / 1400f, wy / 1400f, 3, 11);
        if (d < 900f) return Heightmap.Biome.Meadows;
        if (Fbm(wx / 700f, wy / 700f, 2, 17) > 0.68f) return Heightmap.Biome.Mountain;
        if (d < 3000f) return n > 0.5f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (d < 6000f) return n > 0.55f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        return n > 0.45f ? Heightmap.Biome.Plains : Heightmap.Biome.Swamp;
    }

    /// <summary>The ground height of a biome at a point, and its mask colour (r: forest, g: roughness).
    /// The coarse height leaves the small bumps out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool flat = false, bool coarse = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float land = Land(wx, wy, d);
        float hills = Fbm(wx / 300f, wy / 300f, 3, 23);
        float bumps = coarse ? 0f : Ground(wx, wy);
        float height = 30f + land * 60f;
        switch (biome)
        {
            case Heightmap.Biome.Ocean: height = Mathf.Min(height, 28f) - 10f; break;
            case Heightmap.Biome.Mountain: height += 60f + hills * 120f; break;
            case Heightmap.Biome.Swamp: height = 29f + hills * 4f; break;
            case Heightmap.Biome.Plains: height += hills * 12f; break;
            default: height += hills * 25f; break;
        }
        float forest = biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Meadows ? Fbm(wx / 90f, wy / 90f, 2, 31) : 0f;
        mask = new Color(forest, hills, 0f, 0f);
        return flat ? 30f : height + bumps;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiomeSector(float wx, float wy, bool coarse)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        return new BiomeSector { m_biome = GetBiome(wx, wy), m_ring = Mathf.FloorToInt(d / 1500f) };
    }

    /// <summary>The ground's small relief at a point: the mean of 5x5 samples over the metre around it, so
    /// that the detail does not alias.</summary>
    float Ground(float wx, float wy)
    {
        float sum = 0f;
        for (int j = -2; j <= 2; j++)
            for (int i = -2; i <= 2; i++)
                sum += Relief(wx + i * 0.2f, wy + j * 0.2f);
        return sum / 25f;
    }

    /// <summary>Stones and hollows of a few metres: a warped noise of many octaves.</summary>
    float Relief(float wx, float wy)
    {
        float qx = Fbm(wx / 40f, wy / 40f, 8, 41), qy = Fbm(wx / 40f + 5.2f, wy / 40f + 1.3f, 8, 43);
        return (Fbm(wx / 18f + qx * 3f, wy / 18f + qy * 3f, 10, 29) - 0.5f) * 3f;
    }

    /// <summary>Above 0 on land: noise, falling off towards the edge of the disc.</summary>
    float Land(float wx, float wy, float d) => Fbm(wx / 2500f, wy / 2500f, 3, 5) - 0.35f - Mathf.Max(0f, d - 9000f) / 1500f;

    float Fbm(float x, float y, int octaves, int salt)
    {
        float sum = 0f, amplitude = 0.5f;
        for (int o = 0; o < octaves; o++)
        {
            sum += Value(x, y, salt + o * 101) * amplitude;
            x *= 2.03f; y *= 2.03f; amplitude *= 0.5f;
        }
        return sum / (1f - amplitude * 2f);
    }

    float Value(float x, float y, int salt)
    {
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float a = Hash(x0, y0, salt), b = Hash(x0 + 1, y0, salt), c = Hash(x0, y0 + 1, salt), e = Hash(x0 + 1, y0 + 1, salt);
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + e) * fx * fy;
    }

    float Hash(int x, int y, int salt)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041 + salt * 2246822519u);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / 16777216f;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
}

public static class Utils
{
    /// <summary>Set by the game at its start: DIR/save.</summary>
    internal static string SaveDataPath = Path.GetFullPath("save");

    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
}
