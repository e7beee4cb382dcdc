// Stand-in for the game's DungeonGenerator: builds a dungeon interior from a seed (rooms on a grid, one entrance, an exit teleport, creature spawners and spawn areas).
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public int m_minRooms = 8;
    public int m_maxRooms = 12;
    /// <summary>Rooms are square, this wide, on a grid of the same step.</summary>
    public int m_roomSize = 16;
    public int m_roomHeight = 6;
    /// <summary>Width of a doorway between rooms.</summary>
    public float m_doorWidth = 4f;
    /// <summary>Rooms stay within this distance of the generator, in x and in z.</summary>
    public float m_maxExtent = 200f;
    /// <summary>Names of the creatures its spawners make (prefabs looked up in ZNetScene).</summary>
    public List<string> m_creatures = new List<string>();
    /// <summary>Every this many rooms the room gets a spawn area instead of a spawner.</summary>
    public int m_spawnAreaEvery = 4;

    public int m_generatedSeed;
    public List<Room> m_rooms = new List<Room>();

    private static readonly Vector2Int[] Directions = { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(-1, 0) };

    /// <summary>Generates with a seed taken from where the generator stands.</summary>
    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Vector2i zone = ZoneSystem.GetZone(transform.position);
        int world = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        Generate(world + zone.x * 4271 + zone.y * 9187, mode);
    }

    /// <summary>Builds the interior around the generator from the seed, with between m_minRooms and m_maxRooms rooms.</summary>
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        Clear();
        m_generatedSeed = seed;
        System.Random random = new System.Random(seed);
        int count = random.Next(Mathf.Max(1, m_minRooms), Mathf.Max(1, m_maxRooms) + 1);

        // The layout: cells on a grid, each new room joined to one already there.
        List<Vector2Int> cells = new List<Vector2Int> { Vector2Int.zero };
        HashSet<(Vector2Int, Vector2Int)> links = new HashSet<(Vector2Int, Vector2Int)>();
        int reach = Mathf.Max(0, Mathf.FloorToInt((m_maxExtent - m_roomSize / 2f) / m_roomSize));
        for (int attempt = 0; attempt < count * 200 && cells.Count < count; attempt++)
        {
            Vector2Int from = cells[random.Next(cells.Count)];
            Vector2Int next = from + Directions[random.Next(Directions.Length)];
            // The row in front of the entrance stays open: that is the way out.
            if (cells.Contains(next) || next.y < 0 || Mathf.Abs(next.x) > reach || next.y > reach * 2)
            {
                continue;
            }
            cells.Add(next);
            links.Add((from, next));
            links.Add((next, from));
        }

        // The layout is centred on the generator along z.
        float shift = 0f;
        foreach (Vector2Int cell in cells)
        {
            shift = Mathf.Max(shift, cell.y);
        }
        shift = Mathf.Floor(shift / 2f) * m_roomSize;
        if (shift + m_roomSize / 2f > m_maxExtent)
        {
            shift = m_maxExtent - m_roomSize / 2f;
        }

        List<GameObject> creatures = new List<GameObject>();
        foreach (string name in m_creatures)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null)
            {
                creatures.Add(prefab);
            }
        }

        for (int i = 0; i < cells.Count; i++)
        {
            Vector2Int cell = cells[i];
            Room room = BuildRoom(cell, i == 0, new Vector3(cell.x * m_roomSize, 0f, cell.y * m_roomSize - shift), links);
            m_rooms.Add(room);
            if (i == 0)
            {
                BuildExit(room);
            }
            else if (creatures.Count > 0)
            {
                GameObject creature = creatures[random.Next(creatures.Count)];
                if (m_spawnAreaEvery > 0 && i % m_spawnAreaEvery == 0)
                {
                    BuildSpawnArea(room, creatures);
                }
                else
                {
                    BuildSpawner(room, creature);
                }
            }
        }
    }

    /// <summary>Removes what an earlier generation built.</summary>
    public void Clear()
    {
        foreach (Room room in m_rooms)
        {
            if (room != null)
            {
                ZNetView[] views = room.GetComponentsInChildren<ZNetView>(true);
                foreach (ZNetView view in views)
                {
                    view.Destroy();
                }
                Destroy(room.gameObject);
            }
        }
        m_rooms.Clear();
    }

    private Room BuildRoom(Vector2Int cell, bool entrance, Vector3 local, HashSet<(Vector2Int, Vector2Int)> links)
    {
        GameObject go = new GameObject((entrance ? "Room_entrance_" : "Room_") + cell.x + "_" + cell.y);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = local;
        go.transform.localRotation = Quaternion.identity;
        Room room = go.AddComponent<Room>();
        room.m_size = new Vector3(m_roomSize, m_roomHeight, m_roomSize);
        room.m_entrance = entrance;

        float half = m_roomSize / 2f;
        Solid(go.transform, "floor", new Vector3(0f, -0.25f, 0f), new Vector3(m_roomSize, 0.5f, m_roomSize));
        Solid(go.transform, "ceiling", new Vector3(0f, m_roomHeight + 0.25f, 0f), new Vector3(m_roomSize, 0.5f, m_roomSize));

        List<RoomConnection> connections = new List<RoomConnection>();
        foreach (Vector2Int direction in Directions)
        {
            bool outside = entrance && direction == new Vector2Int(0, -1);
            bool open = outside || links.Contains((cell, cell + direction));
            Vector3 normal = new Vector3(direction.x, 0f, direction.y);
            Vector3 along = new Vector3(direction.y, 0f, direction.x);
            Vector3 edge = normal * half;
            bool alongX = direction.x == 0;
            if (!open)
            {
                Solid(go.transform, "wall", edge + Vector3.up * (m_roomHeight / 2f), alongX ? new Vector3(m_roomSize, m_roomHeight, 0.5f) : new Vector3(0.5f, m_roomHeight, m_roomSize));
                continue;
            }
            // Two wall pieces leave a doorway in the middle.
            float piece = (m_roomSize - m_doorWidth) / 2f;
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 center = edge + along * side * (m_doorWidth / 2f + piece / 2f) + Vector3.up * (m_roomHeight / 2f);
                Solid(go.transform, "wall", center, alongX ? new Vector3(piece, m_roomHeight, 0.5f) : new Vector3(0.5f, m_roomHeight, piece));
            }
            GameObject door = new GameObject(outside ? "entrance" : "door");
            door.transform.SetParent(go.transform, false);
            door.transform.localPosition = edge;
            door.transform.localRotation = Quaternion.LookRotation(normal);
            RoomConnection connection = door.AddComponent<RoomConnection>();
            connection.m_entrance = outside;
            connection.m_type = outside ? "entrance" : "door";
            connections.Add(connection);
        }
        room.m_connections = connections.ToArray();
        return room;
    }

    /// <summary>A teleport in the doorway of the entrance: use it, or walk out through it, to leave.</summary>
    private void BuildExit(Room room)
    {
        RoomConnection entrance = room.GetEntrance();
        GameObject go = new GameObject("exit");
        go.transform.SetParent(room.transform, false);
        go.transform.position = entrance.transform.position;
        go.transform.rotation = entrance.transform.rotation;
        BoxCollider trigger = go.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(m_doorWidth, m_roomHeight, 1f);
        trigger.center = new Vector3(0f, m_roomHeight / 2f, 0.5f);
        Teleport teleport = go.AddComponent<Teleport>();
        teleport.m_hoverText = "$location_exit";
        GameObject arrival = new GameObject("arrival");
        arrival.transform.SetParent(go.transform, false);
        arrival.transform.localPosition = new Vector3(0f, 0.5f, -3f);
        arrival.transform.localRotation = Quaternion.LookRotation(Vector3.back);
        teleport.m_arrivalPoint = arrival.transform;
    }

    private void BuildSpawner(Room room, GameObject creature)
    {
        GameObject template = Template("Spawner_" + creature.name);
        template.AddComponent<ZNetView>();
        CreatureSpawner spawner = template.AddComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creature;
        Place(template, room);
    }

    private void BuildSpawnArea(Room room, List<GameObject> creatures)
    {
        GameObject template = Template("SpawnArea_" + room.name);
        template.AddComponent<ZNetView>();
        SpawnArea area = template.AddComponent<SpawnArea>();
        foreach (GameObject creature in creatures)
        {
            area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = creature, m_weight = 1f });
        }
        Place(template, room);
    }

    /// <summary>An inactive object to fill in before it is copied into the room (so it wakes where it stands, with its fields set).</summary>
    private static GameObject Template(string name)
    {
        GameObject template = new GameObject(name);
        template.transform.SetParent(Engine.PrefabRoot.transform, false);
        return template;
    }

    private static void Place(GameObject template, Room room)
    {
        GameObject created = Instantiate(template, room.transform.position + Vector3.up * 0.1f, room.transform.rotation);
        created.name = template.name;
        created.transform.SetParent(room.transform, true);
        Destroy(template);
    }

    private static void Solid(Transform parent, string name, Vector3 center, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        int layer = LayerMask.NameToLayer("static_solid");
        go.layer = layer >= 0 ? layer : 0;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
    }
}
