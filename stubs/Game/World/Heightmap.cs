// Stand-in for the game's Heightmap: the Biome flags and the world's ground height and biome at a point.
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    /// <summary>The biome of the world at a point (from the world generator).</summary>
    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    /// <summary>The terrain height under a point; false before the world exists.</summary>
    public static bool GetHeight(Vector3 point, out float height)
    {
        if (WorldGenerator.instance == null)
        {
            height = 0f;
            return false;
        }
        height = WorldGenerator.instance.GetHeight(point.x, point.z);
        return true;
    }

    public Biome GetBiome(Vector3 point) => FindBiome(point);
}
