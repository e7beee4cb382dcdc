// Stand-in for the game's WorldGenerator: a seeded map of ground height and biomes over a disc of 10 km radius.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public const float WorldRadius = 10000f;
    public const float WaterLevel = 30f;

    private readonly int m_seed;
    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        System.Random random = new System.Random(seed);
        m_offsetX = random.Next(-10000, 10000);
        m_offsetZ = random.Next(-10000, 10000);
        instance = this;
    }

    public int GetSeed() => m_seed;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>Water wherever the ground lies under the water level; otherwise rings out from the centre
    /// (Meadows with the start area, Black Forest, Plains, Mistlands, then Deep North to the north and Ash Lands to the south),
    /// broken up by noise, with Swamp in low wet patches and Mountain on high ground.</summary>
    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        float height = GetHeight(wx, wz);
        if (height < WaterLevel)
        {
            return Heightmap.Biome.Ocean;
        }
        float distance = Mathf.Sqrt(wx * wx + wz * wz);
        float ring = distance + 700f * Noise(wx / 3000f + 11f, wz / 3000f - 7f);
        float patch = Noise(wx / 700f - 31f, wz / 700f + 5f);
        float wet = Noise(wx / 500f + 71f, wz / 500f + 13f);
        if (ring > 1200f && height > WaterLevel + 70f)
        {
            return Heightmap.Biome.Mountain;
        }
        if (distance < 700f)
        {
            return Heightmap.Biome.Meadows;
        }
        if (ring < 2000f)
        {
            return patch > 0.5f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        }
        if (ring < 4000f)
        {
            if (wet > 0.25f && height < WaterLevel + 20f)
            {
                return Heightmap.Biome.Swamp;
            }
            return patch < -0.45f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
        }
        if (ring < 6000f)
        {
            if (wet > 0.35f && height < WaterLevel + 20f)
            {
                return Heightmap.Biome.Swamp;
            }
            return Heightmap.Biome.Plains;
        }
        if (ring < 7500f)
        {
            return Heightmap.Biome.Mistlands;
        }
        return wz >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    /// <summary>Ground height in metres (the water level is 30): rolling land and seas, hills, a raised start area
    /// and open sea past the edge of the world.</summary>
    public float GetHeight(float wx, float wz)
    {
        float distance = Mathf.Sqrt(wx * wx + wz * wz);
        float continent = Fbm(wx / 1600f, wz / 1600f);
        float height = WaterLevel + 8f + 55f * continent;
        float hills = Noise(wx / 800f + 3f, wz / 800f - 17f);
        if (hills > 0.2f)
        {
            height += (hills - 0.2f) * 170f;
        }
        height += 3f * Noise(wx / 60f, wz / 60f);
        // The start area is always dry land.
        if (distance < 800f)
        {
            float lift = 1f - distance / 800f;
            height = Mathf.Max(height, WaterLevel + 6f + 10f * lift);
        }
        // The sea past the rim.
        if (distance > WorldRadius - 500f)
        {
            height -= (distance - (WorldRadius - 500f)) * 0.2f;
        }
        return height;
    }

    /// <summary>Lava pools in the Ash Lands.</summary>
    public bool IsLava(float wx, float wz)
    {
        return GetBiome(wx, wz) == Heightmap.Biome.AshLands && Noise(wx / 90f + 5f, wz / 90f + 9f) > 0.55f;
    }

    private float Fbm(float x, float z)
    {
        return 0.6f * Noise(x, z) + 0.3f * Noise(x * 2.1f + 5.3f, z * 2.1f - 1.7f) + 0.1f * Noise(x * 4.3f - 9.1f, z * 4.3f + 2.2f);
    }

    /// <summary>Smooth value noise in -1..1, seeded.</summary>
    private float Noise(float x, float z)
    {
        x += m_offsetX;
        z += m_offsetZ;
        int x0 = Mathf.FloorToInt(x);
        int z0 = Mathf.FloorToInt(z);
        float fx = x - x0;
        float fz = z - z0;
        float sx = fx * fx * (3f - 2f * fx);
        float sz = fz * fz * (3f - 2f * fz);
        float a = Lattice(x0, z0);
        float b = Lattice(x0 + 1, z0);
        float c = Lattice(x0, z0 + 1);
        float d = Lattice(x0 + 1, z0 + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sz);
    }

    private float Lattice(int x, int z)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + z * 668265263 + m_seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFF) / 32767.5f - 1f;
        }
    }
}
