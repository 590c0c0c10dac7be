// Stand-in for the game's world: 64 m zones and their sectors, global keys and the location list
// (ZoneSystem), a small deterministic world of several biomes with some water (WorldGenerator), days
// (EnvMan), and the Game object whose private Start runs as the world starts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s
{
    public int x, y;

    public Vector2s(int x, int y) { this.x = x; this.y = y; }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public enum GlobalKeys { NoMap }

public class Heightmap
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}

/// <summary>A reference to an asset by name.</summary>
public struct SoftReference<T>
{
    public string Name;
}

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    // Zones -160 to 159 each way cover the world, whose edge is 10 km out.
    private const int HalfWidth = 160;
    public const int SectorCount = HalfWidth * 2 * HalfWidth * 2;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    /// <summary>A sector's place in ZDOMan's per-sector index; past the array when off the map.</summary>
    public struct SectorIndex
    {
        public uint Sector;
    }

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static SectorIndex SectorToIndex(int x, int y)
    {
        bool inside = x >= -HalfWidth && x < HalfWidth && y >= -HalfWidth && y < HalfWidth;
        return new SectorIndex { Sector = inside ? (uint)((y + HalfWidth) * HalfWidth * 2 + x + HalfWidth) : uint.MaxValue };
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    public List<LocationInstance> GetLocationList() => m_locationInstances;

    /// <summary>A generated location of this prefab stands here.</summary>
    public void RegisterLocation(string prefabName, Vector3 position) =>
        m_locationInstances.Add(new LocationInstance
        {
            m_location = new ZoneLocation { m_prefabName = prefabName, m_prefab = new SoftReference<GameObject> { Name = prefabName } },
            m_position = position,
        });
}

/// <summary>Meadows in the middle, then rings of biomes (the north side differs from the south),
/// a lake south-east of the middle and the sea past the world's edge.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > 10000f || IsLake(wx, wy)) return Heightmap.Biome.Ocean;
        if (r < 1200f) return Heightmap.Biome.Meadows;
        if (r < 3000f) return wy >= 0f ? Heightmap.Biome.BlackForest : wx < 0f ? Heightmap.Biome.Swamp : Heightmap.Biome.Meadows;
        if (r < 5000f) return wy >= 0f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        if (r < 7500f) return wy >= 0f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
        return wy >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    private static bool IsLake(float wx, float wy) => (wx - 600f) * (wx - 600f) + (wy + 400f) * (wy + 400f) < 150f * 150f;

    public float GetHeight(float wx, float wy)
    {
        float rolling = Mathf.Sin(wx / 97f) * Mathf.Cos(wy / 131f);
        switch (GetBiome(wx, wy))
        {
            case Heightmap.Biome.Ocean: return 10f;
            case Heightmap.Biome.Swamp: return 30.5f + rolling;
            case Heightmap.Biome.Mountain: return 120f + 40f * rolling;
            case Heightmap.Biome.BlackForest: return 40f + 10f * rolling;
            default: return 36f + 4f * rolling;
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;

    private void Awake() => instance = this;

    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    // The local player's own map is off.
    public static bool m_noMap;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => System.Console.WriteLine("[Info   :Game] World started");
}
