// Stand-in for the game's map (global namespace): a small texture (256 px of 96 m) drawn from the
// generator, each pixel at its centre; the explored bits around the player, the pins.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Awake sets instance and allocates the three textures plus one explored bit per pixel. Update
/// marks as explored the pixels within ExploreRadius of the local player. GenerateWorldMap samples
/// the generator once per pixel centre and fills all three textures; for example, pixel x lies at
/// (x − 128) × 96 + 48 m, so pixel 0 is at −12240 m.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Bed, Death, Boss, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public PinType m_type;
        public Vector3 m_pos;
    }

    public const float ExploreRadius = 300f;

    public static Minimap instance;

    private int m_textureSize = 256;
    private float m_pixelSize = 96f;
    /// <summary>Where the game would keep its own copy of the map: this stand-in keeps none.</summary>
    private string m_cachedMinimapMaskTexturePath;
    private Texture2D m_mapTexture;
    private Texture2D m_forestMaskTexture;
    private Texture2D m_heightTexture;
    private List<PinData> m_pins = new List<PinData>();
    private BitArray m_explored;

    internal Texture2D MapTexture => m_mapTexture;
    internal Texture2D ForestMaskTexture => m_forestMaskTexture;
    internal Texture2D HeightTexture => m_heightTexture;

    void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
        m_forestMaskTexture = new Texture2D(m_textureSize, m_textureSize);
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize);
        m_explored = new BitArray(m_textureSize * m_textureSize);
    }

    void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, ExploreRadius);
    }

    /// <summary>Draws the three textures from the generator, then hands their pixels to be saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateWorldMap()
    {
        WorldGenerator generator = WorldGenerator.instance;
        int size = m_textureSize, half = size / 2;
        var mask = new Color32[size * size];
        var biomes = new Color32[size * size];
        var heights = new float[size * size];
        var heightColors = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float wx = (x - half) * m_pixelSize + m_pixelSize / 2f;
                float wy = (y - half) * m_pixelSize + m_pixelSize / 2f;
                Heightmap.Biome biome = generator.GetBiome(wx, wy);
                float height = generator.GetBiomeHeight(biome, wx, wy, out Color _, false, true);
                int i = y * size + x;
                heights[i] = height;
                heightColors[i].r = height;
                biomes[i] = GetPixelColor(biome);
                mask[i] = GetMaskColor(wx, wy, height, biome);
            }
        m_forestMaskTexture.SetPixels32(mask);
        m_forestMaskTexture.Apply();
        m_mapTexture.SetPixels32(biomes);
        m_mapTexture.Apply();
        m_heightTexture.SetPixels(heightColors);
        m_heightTexture.Apply();
        SaveMapTextureDataToDisk(mask, biomes, heights);
    }

    /// <summary>The game's own saving of the drawn map; with no path set, as here, nothing is saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveMapTextureDataToDisk(Color32[] maskPixels, Color32[] biomePixels, float[] savedHeightPixels)
    {
        if (string.IsNullOrEmpty(m_cachedMinimapMaskTexturePath)) return;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Color GetPixelColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.57f, 0.65f, 0.28f, 1f);
            case Heightmap.Biome.BlackForest: return new Color(0.42f, 0.45f, 0.25f, 1f);
            case Heightmap.Biome.Swamp: return new Color(0.64f, 0.45f, 0.34f, 1f);
            case Heightmap.Biome.Mountain: return new Color(1f, 1f, 1f, 1f);
            case Heightmap.Biome.Plains: return new Color(0.9f, 0.8f, 0.45f, 1f);
            default: return new Color(0.1f, 0.2f, 0.5f, 1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome) =>
        new Color(biome == Heightmap.Biome.BlackForest ? 1f : 0f, height < 30f ? 1f : 0f, 0f, 1f);

    private Vector3 MapPointToWorld(float mx, float my) =>
        new Vector3((mx * m_textureSize - m_textureSize / 2) * m_pixelSize, 0f, (my * m_textureSize - m_textureSize / 2) * m_pixelSize);

    internal void Explore(Vector3 point, float radius)
    {
        int size = m_textureSize, half = size / 2;
        int cx = Mathf.FloorToInt(point.x / m_pixelSize) + half, cy = Mathf.FloorToInt(point.z / m_pixelSize) + half;
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < size && y < size && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    m_explored[y * size + x] = true;
    }

    internal void AddPin(PinType type, Vector3 pos) => m_pins.Add(new PinData { m_type = type, m_pos = pos });
}
