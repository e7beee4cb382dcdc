using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps;

/// <summary>
/// Picks where a new hunt goes. It runs on the server, which may have no local player and no
/// loaded zones, so it asks the world generator and the location list, never the scene.
/// </summary>
internal static class LocationFinder
{
    /// <summary>
    /// The world is a disc of this radius around the origin; samples are spread evenly over it.
    /// </summary>
    private const float WorldRadius = 10000f;
    private const int Tries = 5000;
    /// <summary>
    /// Land counts only this far above the water, so the ground search around the target
    /// (TreasureSpawner.FindGround) finds dry ground.
    /// </summary>
    private const float LandMargin = 2f;
    /// <summary>
    /// Hunts keep at least this far apart, measured flat, so two markers never share one spot.
    /// </summary>
    private const float HuntSpacing = 150f;
    /// <summary>
    /// A fishing spot lies in water at least this deep, found by walking from the biome's land
    /// in steps of ShoreStep, up to ShoreReach, in ShoreDirections directions.
    /// </summary>
    private const float FishingDepth = 1.5f;
    private const float ShoreStep = 5f;
    private const float ShoreReach = 200f;
    private const int ShoreDirections = 8;
    private const float FullTurnDegrees = 360f;
    /// <summary>
    /// The escorts circle the derelict up to 25 m out, so the sea must be deep there too.
    /// </summary>
    private const float EscortReach = 25f;
    private const int EscortChecks = 4;
    /// <summary>
    /// A dungeon hunt uses a location when its target lies this close to it (the saved target
    /// keeps two decimals).
    /// </summary>
    private const float SameSpot = 1f;

    /// <summary>
    /// Land of the biome for chests, guardians and outdoor bounties; water beside the biome's land
    /// for fishing; open sea at least ShipwreckMinDepth deep for a shipwreck. The result keeps y at
    /// 0. False when no free spot turned up.
    /// </summary>
    internal static bool TryFindFor(HuntKind kind, Heightmap.Biome biome, List<Hunt> existing, out Vector3 target)
    {
        target = Vector3.zero;
        if (WorldGenerator.instance == null || ZoneSystem.instance == null)
        {
            return false;
        }

        for (int i = 0; i < Tries; i++)
        {
            Vector2 point = UnityEngine.Random.insideUnitCircle * WorldRadius;
            Vector3 sample = new(point.x, 0f, point.y);
            bool found;
            switch (kind)
            {
                case HuntKind.Shipwreck:
                    found = IsOpenSea(sample);
                    break;
                case HuntKind.Fishing:
                    found = IsLand(sample, biome) && TryShore(sample, biome, out sample);
                    break;
                default:
                    found = IsLand(sample, biome);
                    break;
            }

            // Checked on the final spot, since a fishing spot moves off the shore.
            if (found && FarFromHunts(sample, existing))
            {
                target = sample;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The position of a placed location whose name starts with one of the biome's dungeon
    /// prefixes and that no hunt in the list uses yet, picked at random among them.
    /// </summary>
    internal static bool TryFindDungeon(BiomeDef def, List<Hunt> existing, out Vector3 target)
    {
        target = Vector3.zero;
        if (def == null || def.DungeonLocations == null || ZoneSystem.instance == null)
        {
            return false;
        }

        List<string> prefixes = BiomeCatalog.SplitList(def.DungeonLocations.Value);
        List<Vector3> free = [];
        foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
        {
            string name = DungeonBuilder.LocationName(instance.m_location);
            if (name.Length == 0 || !DungeonBuilder.StartsWithAny(name, prefixes) || UsedByHunt(instance.m_position, existing))
            {
                continue;
            }

            free.Add(instance.m_position);
        }

        if (free.Count == 0)
        {
            return false;
        }

        target = free[UnityEngine.Random.Range(0, free.Count)];
        return true;
    }

    private static float Depth(Vector3 position) =>
        ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(position.x, position.z);

    private static bool IsLand(Vector3 position, Heightmap.Biome biome) =>
        WorldGenerator.instance.GetBiome(position.x, position.z) == biome && Depth(position) <= -LandMargin;

    /// <summary>
    /// The centre and EscortChecks points on the escorts' ring must all be deep enough.
    /// </summary>
    private static bool IsOpenSea(Vector3 position)
    {
        float depth = TreasureMapsPlugin.ShipwreckMinDepth.Value;
        if (Depth(position) < depth)
        {
            return false;
        }

        for (int i = 0; i < EscortChecks; i++)
        {
            Vector3 edge = position + Quaternion.Euler(0f, i * FullTurnDegrees / EscortChecks, 0f) * Vector3.forward * EscortReach;
            if (Depth(edge) < depth)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Walks out from a point on the biome's land, starting in a random direction, and returns the
    /// first spot whose water is FishingDepth deep. A walk that reaches another biome's land first
    /// is given up, so the spot sits just off that biome's own shore.
    /// </summary>
    private static bool TryShore(Vector3 land, Heightmap.Biome biome, out Vector3 water)
    {
        float start = UnityEngine.Random.Range(0f, FullTurnDegrees);
        for (int d = 0; d < ShoreDirections; d++)
        {
            Vector3 direction = Quaternion.Euler(0f, start + d * FullTurnDegrees / ShoreDirections, 0f) * Vector3.forward;
            for (float distance = ShoreStep; distance <= ShoreReach; distance += ShoreStep)
            {
                Vector3 sample = land + direction * distance;
                float depth = Depth(sample);
                if (depth >= FishingDepth)
                {
                    water = sample;
                    return true;
                }

                if (depth <= 0f && WorldGenerator.instance.GetBiome(sample.x, sample.z) != biome)
                {
                    break;
                }
            }
        }

        water = land;
        return false;
    }

    private static bool FarFromHunts(Vector3 position, List<Hunt> existing)
    {
        if (existing == null)
        {
            return true;
        }

        foreach (Hunt hunt in existing)
        {
            if (Utils.DistanceXZ(position, hunt.Target) < HuntSpacing)
            {
                return false;
            }
        }

        return true;
    }

    private static bool UsedByHunt(Vector3 position, List<Hunt> existing)
    {
        if (existing == null)
        {
            return false;
        }

        foreach (Hunt hunt in existing)
        {
            if (hunt.Dungeon && Utils.DistanceXZ(position, hunt.Target) < SameSpot)
            {
                return true;
            }
        }

        return false;
    }
}
