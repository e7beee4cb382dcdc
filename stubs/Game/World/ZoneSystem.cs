// Stand-in for the game's ZoneSystem: 64 m zones, the location types and their placed instances (spawned when the player comes near), ground queries, global keys.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// Update loads a square of zones around the local player into m_loadedZones on each frame: with
/// m_activeArea 2 that is 5 by 5, 25 zones, each 64 m wide. The first time a zone that holds a
/// LocationInstance joins that set, SpawnLocation instantiates its prefab, so GenerateLocations
/// must fill m_locationInstances from a seed beforehand. Ground queries go to
/// WorldGenerator.instance; without it, height is 0 and the bool forms return false. Global keys
/// are matched without regard to case.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    /// <summary>One kind of location: its prefab, where it may go and how many.</summary>
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity = 1;
        public bool m_unique;
        public float m_minDistance;
        public float m_maxDistance = 9000f;
        public float m_minAltitude = 1f;
        public float m_maxAltitude = 1000f;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
        public bool m_randomRotation = true;

        public int Hash => m_prefabName.GetStableHashCode();
    }

    /// <summary>One placed location.</summary>
    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float c_ZoneSize = 64f;
    public const float c_ZoneHalfSize = 32f;
    /// <summary>Interiors stand this high above their location.</summary>
    public const float c_InteriorHeight = 5000f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    /// <summary>How many zones around the player's zone are loaded (2 zones: about 128 m).</summary>
    public int m_activeArea = 2;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public GameObject m_zoneCtrlPrefab;
    public HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            LoadAround(Player.m_localPlayer.transform.position);
        }
    }

    // ----- zones -----

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + c_ZoneHalfSize) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneHalfSize) / c_ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2i zone)
    {
        return new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);
    }

    public bool IsZoneLoaded(Vector3 point) => m_loadedZones.Contains(GetZone(point));

    public bool IsZoneLoaded(Vector2i zone) => m_loadedZones.Contains(zone);

    /// <summary>Loads the zones around a point: a placed location in one of them is spawned the first time.</summary>
    public void LoadAround(Vector3 point)
    {
        Vector2i center = GetZone(point);
        for (int dz = -m_activeArea; dz <= m_activeArea; dz++)
        {
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                Vector2i zone = new Vector2i(center.x + dx, center.y + dz);
                if (!m_loadedZones.Add(zone))
                {
                    continue;
                }
                if (m_locationInstances.TryGetValue(zone, out LocationInstance location) && !location.m_placed)
                {
                    SpawnLocation(location);
                }
            }
        }
    }

    // ----- locations -----

    /// <summary>Places every enabled location type in the world from the seed: in zones of its biome, within its distance
    /// and altitude ranges, one per zone.</summary>
    public void GenerateLocations(int seed)
    {
        m_locationInstances.Clear();
        foreach (ZoneLocation location in m_locations)
        {
            if (location == null || !location.m_enable || location.m_prefab == null || !location.m_prefab.IsValid)
            {
                continue;
            }
            System.Random random = new System.Random(seed ^ location.Hash);
            int placed = 0;
            int wanted = location.m_unique ? 1 : location.m_quantity;
            for (int attempt = 0; attempt < 20000 && placed < wanted; attempt++)
            {
                float angle = (float)(random.NextDouble() * Math.PI * 2.0);
                float distance = location.m_minDistance + (float)random.NextDouble() * (location.m_maxDistance - location.m_minDistance);
                Vector3 point = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                Vector2i zone = GetZone(point);
                if (m_locationInstances.ContainsKey(zone))
                {
                    continue;
                }
                Vector3 position = GetZonePos(zone) + new Vector3((float)(random.NextDouble() - 0.5) * 24f, 0f, (float)(random.NextDouble() - 0.5) * 24f);
                if ((WorldGenerator.instance.GetBiome(position) & location.m_biome) == 0)
                {
                    continue;
                }
                float altitude = WorldGenerator.instance.GetHeight(position.x, position.z) - m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude)
                {
                    continue;
                }
                position.y = WorldGenerator.instance.GetHeight(position.x, position.z);
                m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = position };
                placed++;
            }
        }
    }

    /// <summary>Spawns a placed location: its prefab comes alive there, and a location with an interior gets it
    /// generated high above, its entrance and exit teleports linked.</summary>
    public GameObject SpawnLocation(LocationInstance location)
    {
        location.m_placed = true;
        location.m_location.m_prefab.Load();
        GameObject asset = location.m_location.m_prefab.Asset;
        Vector2i zone = GetZone(location.m_position);
        int seed = (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) + zone.x * 4271 + zone.y * 9187;
        Quaternion rotation = location.m_location.m_randomRotation
            ? Quaternion.Euler(0f, new System.Random(seed).Next(0, 16) * 22.5f, 0f)
            : Quaternion.identity;
        GameObject created = Instantiate(asset, location.m_position, rotation);
        created.name = location.m_location.m_prefabName;
        location.m_location.m_prefab.Release();

        foreach (DungeonGenerator generator in created.GetComponentsInChildren<DungeonGenerator>(true))
        {
            generator.transform.position = new Vector3(location.m_position.x, c_InteriorHeight, location.m_position.z);
            generator.transform.rotation = rotation;
            generator.Generate(seed, SpawnMode.Full);
            Teleport inside = generator.GetComponentInChildren<Teleport>(true);
            foreach (Teleport outside in created.GetComponentsInChildren<Teleport>(true))
            {
                if (inside != null && outside.GetComponentInParent<DungeonGenerator>() == null)
                {
                    outside.m_targetPoint = inside.m_arrivalPoint;
                    inside.m_targetPoint = outside.m_arrivalPoint;
                }
            }
        }
        return created;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = null;
        float best = float.MaxValue;
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_location.m_prefabName != name)
            {
                continue;
            }
            float distance = Vector3.Distance(location.m_position, point);
            if (distance < best)
            {
                best = distance;
                closest = location;
            }
        }
        return closest != null;
    }

    // ----- ground -----

    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }

    /// <summary>The highest solid surface under a point (within heightMargin above it): a collider, or else the ground.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin + 2000f, mask) && hit.point.y > height)
        {
            height = hit.point.y;
        }
        return WorldGenerator.instance != null;
    }

    public bool IsLava(Vector3 p) => WorldGenerator.instance != null && WorldGenerator.instance.IsLava(p.x, p.z);

    // ----- global keys -----

    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
}
