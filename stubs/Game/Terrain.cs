// Stand-in for the game's terrain pipeline (global namespace): the heightmap builder with its lock,
// its two lists and its build thread, and the zone system that asks for the 5x5 zones of 64 m around
// a point, one new zone a frame, nearest first, plus one distant-terrain tile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;
        public Color[] m_baseMask;
        public BiomeSector[] m_cornerBiomes;
        /// <summary>Set by the build thread: this patch was built, not handed in ready.</summary>
        internal bool m_builtByBuilder;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    public static HeightmapBuilder instance;

    private readonly object m_lock = new object();
    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();
    private readonly Thread m_thread;
    private volatile bool m_stop;

    public HeightmapBuilder()
    {
        instance = this;
        m_thread = new Thread(BuildThread) { Name = "HeightmapBuilder", IsBackground = true };
        m_thread.Start();
    }

    internal void Dispose()
    {
        m_stop = true;
        m_thread.Join();
        if (instance == this) instance = null;
    }

    /// <summary>True once the patch is built; an unknown request is queued for the build thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (m_ready.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen))) return true;
            if (!m_toBuild.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen)))
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return false;
        }
    }

    /// <summary>The built patch, taken out of the ready list; null while it is not built (it is queued).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrain(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            int i = m_ready.FindIndex(d => d.IsEqual(center, width, scale, distantLod, worldGen));
            if (i >= 0)
            {
                HMBuildData data = m_ready[i];
                m_ready.RemoveAt(i);
                return data;
            }
            if (!m_toBuild.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen)))
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return null;
        }
    }

    void BuildThread()
    {
        while (!m_stop)
        {
            HMBuildData next;
            lock (m_lock) next = m_toBuild.FirstOrDefault();
            if (next == null) { Thread.Sleep(1); continue; }
            Build(next);
            next.m_builtByBuilder = true;
            lock (m_lock)
            {
                m_toBuild.Remove(next);
                m_ready.Add(next);
            }
        }
    }

    /// <summary>Heights and mask of the (w+1)^2 points and the corner biomes. Pure: any thread may call it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Build(HMBuildData data)
    {
        int width = data.m_width, n = width + 1;
        float scale = data.m_scale;
        WorldGenerator worldGen = data.m_worldGen;
        Vector3 start = data.m_center + new Vector3(width * scale * -0.5f, 0f, width * scale * -0.5f);
        var heights = new List<float>(n * n);
        var mask = new Color[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float wx = start.x + i * scale, wz = start.z + j * scale;
                heights.Add(worldGen.GetBiomeHeight(worldGen.GetBiome(wx, wz), wx, wz, out mask[j * n + i]));
            }
        double size = (double)width * scale;
        data.m_cornerBiomes = new[]
        {
            worldGen.GetBiomeSector(start.x, start.z, false),
            worldGen.GetBiomeSector((float)(start.x + size), start.z, false),
            worldGen.GetBiomeSector(start.x, (float)(start.z + size), false),
            worldGen.GetBiomeSector((float)(start.x + size), (float)(start.z + size), false),
        };
        data.m_baseMask = mask;
        data.m_baseHeights = heights;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const int ZoneWidth = 64;
    public const int ActiveArea = 2;
    public const float DistantScale = 16f;

    public static ZoneSystem instance;
    public float m_zoneSize = ZoneWidth;
    private Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();

    readonly List<Vector2s> queue = new List<Vector2s>();
    readonly List<Vector2s> asked = new List<Vector2s>();
    readonly Dictionary<(int, int), HeightmapBuilder.HMBuildData> ready = new Dictionary<(int, int), HeightmapBuilder.HMBuildData>();
    Vector3 center, distantCenter;
    bool active, distantReady, reported = true;

    void Awake()
    {
        instance = this;
        // a few places of interest, from the seed
        var random = new System.Random(WorldGenerator.instance?.m_world.m_seed ?? 0);
        string[] names = { "Altar", "Altar", "Altar", "Altar", "Altar", "Trader", "Trader", "Ruin", "Ruin", "Ruin", "Tower", "Tower" };
        foreach (string place in names)
        {
            double angle = random.NextDouble() * Math.PI * 2, distance = 600 + random.NextDouble() * 3000;
            m_locationIcons[new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance))] = place;
        }
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneWidth / 2f) / ZoneWidth), Mathf.FloorToInt((point.z + ZoneWidth / 2f) / ZoneWidth));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * (float)ZoneWidth, 0f, id.y * (float)ZoneWidth);

    /// <summary>The zones around this point are wanted now, nearest first, and the distant tile under it.</summary>
    internal void LoadAround(Vector3 point)
    {
        active = true;
        center = point;
        Vector2s middle = GetZone(point);
        queue.Clear();
        for (int dy = -ActiveArea; dy <= ActiveArea; dy++)
            for (int dx = -ActiveArea; dx <= ActiveArea; dx++)
            {
                var zone = new Vector2s(middle.x + dx, middle.y + dy);
                if (!ready.ContainsKey((zone.x, zone.y)) && !asked.Any(z => z.x == zone.x && z.y == zone.y)) queue.Add(zone);
            }
        queue.Sort((a, b) => (GetZonePos(a) - point).sqrMagnitude.CompareTo((GetZonePos(b) - point).sqrMagnitude));
        float tile = ZoneWidth * DistantScale;
        var tileCenter = new Vector3(Mathf.Round(point.x / tile) * tile, 0f, Mathf.Round(point.z / tile) * tile);
        if (tileCenter != distantCenter || !distantReady) { distantCenter = tileCenter; distantReady = false; }
        reported = false;
    }

    public bool IsLoaded => queue.Count == 0 && asked.Count == 0 && distantReady;

    internal IEnumerable<HeightmapBuilder.HMBuildData> ReadyZones => ready.Values;

    /// <summary>The zones around the current point that are ready, and how many of them the builder built.</summary>
    internal (int ready, int built) Around()
    {
        Vector2s middle = GetZone(center);
        int count = 0, built = 0;
        for (int dy = -ActiveArea; dy <= ActiveArea; dy++)
            for (int dx = -ActiveArea; dx <= ActiveArea; dx++)
                if (ready.TryGetValue((middle.x + dx, middle.y + dy), out HeightmapBuilder.HMBuildData data))
                {
                    count++;
                    if (data.m_builtByBuilder) built++;
                }
        return (count, built);
    }

    void Update()
    {
        WorldGenerator worldGen = WorldGenerator.instance;
        HeightmapBuilder builder = HeightmapBuilder.instance;
        if (!active || worldGen == null || builder == null) return;
        if (queue.Count > 0) { asked.Add(queue[0]); queue.RemoveAt(0); }
        foreach (Vector2s zone in asked.ToList())
        {
            HeightmapBuilder.HMBuildData data = builder.RequestTerrain(GetZonePos(zone), ZoneWidth, 1f, false, worldGen);
            if (data == null) continue;
            asked.Remove(zone);
            ready[(zone.x, zone.y)] = data;
        }
        if (!distantReady && builder.IsTerrainReady(distantCenter, ZoneWidth, DistantScale, true, worldGen))
            distantReady = builder.RequestTerrain(distantCenter, ZoneWidth, DistantScale, true, worldGen) != null;
        if (IsLoaded && !reported && Player.m_localPlayer != null)
        {
            Console.WriteLine(Report());
        }
    }

    /// <summary>The line on the zones around the current point; said once a round of loading.</summary>
    internal string Report()
    {
        reported = true;
        (int count, int built) = Around();
        return $"zones around ({center.x:0}, {center.z:0}): {count} ready, {built} of them built by the builder; distant terrain ready";
    }
}
