// Stand-in content of the game's world: building pieces (gates, walls, fire, map table) and location prefabs (Hildir's camp, dungeons per biome).
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public static class WorldContent
{
    /// <summary>The dungeon location types: name, biome, how many, room counts and the creatures inside.</summary>
    private static readonly (string name, Heightmap.Biome biome, int quantity, int minRooms, int maxRooms, string[] creatures)[] Dungeons =
    {
        ("Crypt2", Heightmap.Biome.BlackForest, 6, 6, 10, new[] { "Skeleton", "Ghost" }),
        ("Crypt3", Heightmap.Biome.BlackForest, 4, 8, 12, new[] { "Skeleton", "Skeleton_Poison" }),
        ("TrollCave02", Heightmap.Biome.BlackForest, 4, 3, 5, new[] { "Troll" }),
        ("SunkenCrypt4", Heightmap.Biome.Swamp, 6, 8, 14, new[] { "Draugr", "Draugr_Elite", "Blob" }),
        ("MountainCave02", Heightmap.Biome.Mountain, 5, 6, 10, new[] { "Ulv", "Fenring_Cultist", "Bat" }),
        ("Mistlands_DvergrTownEntrance1", Heightmap.Biome.Mistlands, 5, 8, 12, new[] { "Dverger", "Seeker", "Tick" }),
        ("MorgenHole1", Heightmap.Biome.AshLands, 4, 4, 6, new[] { "Morgen", "Charred_Melee" }),
        ("FrostCave1", Heightmap.Biome.DeepNorth, 4, 6, 10, new[] { "Ulv", "Fenring" }),
    };

    /// <summary>The networked building pieces: gates (doors) and walls, a fire pit and a cartography table.</summary>
    public static List<GameObject> BuildPieces()
    {
        return new List<GameObject>
        {
            Gate("darkwood_gate", "$piece_darkwoodgate", new Vector3(4f, 4f, 0.4f), 1000f),
            Gate("wood_gate", "$piece_woodgate", new Vector3(4f, 4f, 0.3f), 500f),
            Gate("iron_grate", "$piece_irongrate", new Vector3(2f, 3f, 0.2f), 1500f),
            Wall("stone_wall_4x2", "$piece_stonewall4x2", new Vector3(4f, 2f, 1f), 1500f),
            Wall("stone_wall_2x1", "$piece_stonewall2x1", new Vector3(2f, 1f, 1f), 1500f),
            Wall("woodwall", "$piece_woodwall", new Vector3(2f, 2f, 0.2f), 400f),
            FirePit("fire_pit", false),
            CartographyTable("piece_cartographytable"),
        };
    }

    /// <summary>The location types: Hildir's camp near the start and dungeons in their biomes (each with an interior).</summary>
    public static List<ZoneSystem.ZoneLocation> BuildLocations(Func<string, GameObject> findPrefab)
    {
        List<ZoneSystem.ZoneLocation> locations = new List<ZoneSystem.ZoneLocation>
        {
            new ZoneSystem.ZoneLocation
            {
                m_prefabName = "Hildir_camp",
                m_prefab = new SoftReference<GameObject>(HildirCamp(findPrefab)),
                m_biome = Heightmap.Biome.Meadows,
                m_quantity = 1,
                m_unique = true,
                m_minDistance = 150f,
                m_maxDistance = 400f,
                m_minAltitude = 2f,
                m_exteriorRadius = 20f,
                m_interiorRadius = 20f,
                m_randomRotation = false
            }
        };
        foreach (var dungeon in Dungeons)
        {
            locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = dungeon.name,
                m_prefab = new SoftReference<GameObject>(DungeonLocation(dungeon.name, dungeon.minRooms, dungeon.maxRooms, dungeon.creatures)),
                m_biome = dungeon.biome,
                m_quantity = dungeon.quantity,
                m_minDistance = 300f,
                m_maxDistance = 9000f,
                m_minAltitude = 1f,
                m_exteriorRadius = 12f,
                m_interiorRadius = 12f
            });
        }
        return locations;
    }

    // ----- pieces -----

    private static GameObject Gate(string name, string token, Vector3 size, float health)
    {
        GameObject gate = Piece(name, token, health);
        Solid(gate.transform, "frame_left", new Vector3(-size.x / 2f + 0.1f, size.y / 2f, 0f), new Vector3(0.2f, size.y, size.z));
        Solid(gate.transform, "frame_right", new Vector3(size.x / 2f - 0.1f, size.y / 2f, 0f), new Vector3(0.2f, size.y, size.z));
        GameObject leaf = Solid(gate.transform, "door", new Vector3(0f, size.y / 2f, 0f), new Vector3(size.x - 0.4f, size.y, size.z));
        Door door = gate.AddComponent<Door>();
        door.m_name = token;
        door.m_doorObject = leaf;
        return gate;
    }

    private static GameObject Wall(string name, string token, Vector3 size, float health)
    {
        GameObject wall = Piece(name, token, health);
        Solid(wall.transform, "wall", new Vector3(0f, size.y / 2f, 0f), size);
        return wall;
    }

    private static GameObject FirePit(string name, bool infinite)
    {
        GameObject fire = Piece(name, "$piece_firepit", 200f);
        Solid(fire.transform, "stones", new Vector3(0f, 0.15f, 0f), new Vector3(1.5f, 0.3f, 1.5f));
        Fireplace fireplace = fire.AddComponent<Fireplace>();
        fireplace.m_infiniteFuel = infinite;
        return fire;
    }

    /// <summary>
    /// Only a collider and a renderer. The game's cartography table also carries a MapTable
    /// component for sharing the map.
    /// </summary>
    private static GameObject CartographyTable(string name)
    {
        GameObject table = Piece(name, "$piece_cartographytable", 400f);
        Solid(table.transform, "top", new Vector3(0f, 0.9f, 0f), new Vector3(2f, 0.1f, 1.2f));
        table.transform.Find("top").gameObject.AddComponent<MeshRenderer>();
        return table;
    }

    /// <summary>
    /// No m_resources are set, so every piece built here costs nothing, unlike the game's pieces,
    /// which need materials.
    /// </summary>
    private static GameObject Piece(string name, string token, float health)
    {
        GameObject go = PrefabObject(name, null);
        go.layer = Layer("piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_health = health;
        return go;
    }

    // ----- locations -----

    /// <summary>Hildir's camp: Hildir herself (a trader), a fire that never goes out, three lanterns and her map table.</summary>
    private static GameObject HildirCamp(Func<string, GameObject> findPrefab)
    {
        GameObject camp = PrefabObject("Hildir_camp", null);
        Location location = camp.AddComponent<Location>();
        location.m_exteriorRadius = 20f;
        location.m_interiorRadius = 20f;

        GameObject hildirPrefab = findPrefab("Hildir");
        GameObject hildir;
        if (hildirPrefab != null)
        {
            hildir = UnityEngine.Object.Instantiate(hildirPrefab, camp.transform, false);
            hildir.name = "Hildir";
        }
        else
        {
            hildir = PrefabObject("Hildir", camp.transform);
            hildir.AddComponent<Trader>();
        }
        hildir.transform.localPosition = new Vector3(0f, 0f, 4f);
        hildir.transform.localRotation = Quaternion.LookRotation(Vector3.back);

        GameObject fire = FirePit("fire_pit", true);
        fire.transform.SetParent(camp.transform, false);
        fire.name = "fire_pit";
        fire.transform.localPosition = Vector3.zero;

        Vector3[] lanterns = { new Vector3(2f, 0f, 5f), new Vector3(-5f, 0f, 1f), new Vector3(5f, 0f, -2f) };
        for (int i = 0; i < lanterns.Length; i++)
        {
            GameObject lantern = PrefabObject("Lantern_" + (i + 1), camp.transform);
            lantern.transform.localPosition = lanterns[i];
            GameObject light = PrefabObject("light", lantern.transform);
            light.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            light.AddComponent<Light>();
        }

        GameObject table = PrefabObject("MapTable", camp.transform);
        table.transform.localPosition = new Vector3(-3f, 0f, 4f);
        Solid(table.transform, "top", new Vector3(0f, 0.9f, 0f), new Vector3(2f, 0.1f, 1.2f)).AddComponent<MeshRenderer>();
        Vegvisir reader = table.AddComponent<Vegvisir>();
        reader.m_name = "$piece_hildir_maptable";
        reader.m_locationName = "Crypt2";
        reader.m_pinName = "$location_crypt";
        return camp;
    }

    /// <summary>A dungeon location: an entrance on the surface (a teleport) and an interior that is generated when placed.</summary>
    private static GameObject DungeonLocation(string name, int minRooms, int maxRooms, string[] creatures)
    {
        GameObject root = PrefabObject(name, null);
        Location location = root.AddComponent<Location>();
        location.m_hasInterior = true;
        location.m_exteriorRadius = 12f;
        location.m_interiorRadius = 12f;

        GameObject entrance = PrefabObject("entrance", root.transform);
        Solid(entrance.transform, "arch_left", new Vector3(-2.5f, 2f, 0f), new Vector3(1f, 4f, 1f));
        Solid(entrance.transform, "arch_right", new Vector3(2.5f, 2f, 0f), new Vector3(1f, 4f, 1f));
        BoxCollider trigger = entrance.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0f, 2f, 0f);
        trigger.size = new Vector3(4f, 4f, 1f);
        Teleport teleport = entrance.AddComponent<Teleport>();
        teleport.m_hoverText = "$location_enter";
        GameObject arrival = PrefabObject("arrival", entrance.transform);
        arrival.transform.localPosition = new Vector3(0f, 0.5f, -3f);
        arrival.transform.localRotation = Quaternion.LookRotation(Vector3.back);
        teleport.m_arrivalPoint = arrival.transform;

        // The interior is networked: destroying its ZDO takes every room with it.
        GameObject interior = PrefabObject("Interior", root.transform);
        interior.AddComponent<ZNetView>();
        DungeonGenerator generator = interior.AddComponent<DungeonGenerator>();
        generator.m_minRooms = minRooms;
        generator.m_maxRooms = maxRooms;
        generator.m_creatures = new List<string>(creatures);
        return root;
    }

    // ----- helpers -----

    /// <summary>A new object that is a prefab: under Engine.PrefabRoot (or a prefab), so it never wakes.</summary>
    private static GameObject PrefabObject(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent != null ? parent : Engine.PrefabRoot.transform, false);
        return go;
    }

    private static GameObject Solid(Transform parent, string name, Vector3 center, Vector3 size)
    {
        GameObject go = PrefabObject(name, parent);
        go.transform.localPosition = center;
        go.layer = Layer("static_solid");
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        return go;
    }

    private static int Layer(string name)
    {
        int layer = LayerMask.NameToLayer(name);
        return layer >= 0 ? layer : 0;
    }
}
