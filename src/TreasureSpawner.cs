/*
 * Creates the world objects for a treasure hunt: a plain chest, a starred guardian with an
 * optional locked chest beside it, a bounty boss on the surface or inside the nearest dungeon, or
 * a damaged shipwreck ringed by escort creatures. Spawn chooses the path from the hunt's flags
 * and, when a step fails or does not apply, falls back through bounty, guardian and chest in that
 * order. Each object that stands for the hunt gets the hunt id and biome on its ZDO through Mark,
 * which also records that ZDO's id on the hunt. The other ZDO keys let later code tell bosses,
 * escorts, large holds and guarded chests apart.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TreasureMaps;

internal static class TreasureSpawner
{
    /// <summary>
    /// Each of these two flags is true only while Instantiate runs in PlaceChest or SpawnShipwreck.
    /// A finally block clears it even when Instantiate throws.
    /// </summary>
    internal static bool SpawningChest;
    internal static bool SpawningShip;
    /// <summary>
    /// Keys are stable string hashes, so every peer reads the same ZDO fields.
    /// </summary>
    internal static readonly int RoleKey = "TreasureMaps_Role".GetStableHashCode();
    internal static readonly int LargeHoldKey = "TreasureMaps_LargeHold".GetStableHashCode();
    internal static readonly int BossKey = "TreasureMaps_Boss".GetStableHashCode();
    /// <summary>
    /// A bool on a chest that holds a guardian's treasure, so Container.Awake keeps it enlarged
    /// when it is loaded again.
    /// </summary>
    internal static readonly int GuardianChestKey = "TreasureMaps_GuardianChest".GetStableHashCode();
    /// <summary>
    /// A bool on a guardian whose treasure lies in the chest beside it; its own drops stay normal.
    /// </summary>
    private static readonly int GuardsChestKey = "TreasureMaps_GuardsChest".GetStableHashCode();
    /// <summary>
    /// The guarded chest keeps its guardian's ZDOID in these two longs; the guardian lives while
    /// that ZDO exists, since its death destroys it.
    /// </summary>
    private static readonly int GuardianUserKey = "TreasureMaps_GuardianUser".GetStableHashCode();
    private static readonly int GuardianIdKey = "TreasureMaps_GuardianId".GetStableHashCode();
    internal const int RoleTreasure = 0;
    internal const int RoleEscort = 1;
    /// <summary>How far from its guardian a guarded chest stands.</summary>
    private const float GuardedChestDistance = 3f;

    internal static bool Spawn(Hunt hunt)
    {
        // Shipwrecks and dungeon bounties choose their own positions, so they skip the surface
        // ground search below.
        if (hunt.Shipwreck)
        {
            return SpawnShipwreck(hunt);
        }

        if (hunt.Bounty && hunt.Dungeon)
        {
            return SpawnDungeonBounty(hunt);
        }

        if (!FindGround(hunt, out Vector3 position))
        {
            // For the first nine failures a failed search returns false. From the tenth on, the
            // target point itself is used, raised to the water level when its solid height lies
            // lower.
            hunt.SpawnFailures++;
            if (hunt.SpawnFailures < 10)
            {
                return false;
            }

            ZoneSystem.instance.GetSolidHeight(hunt.Target, out float height);
            position = new Vector3(hunt.Target.x, Mathf.Max(height, ZoneSystem.instance.m_waterLevel), hunt.Target.z);
        }

        if (hunt.Bounty)
        {
            // A surface bounty that finds no prefab or fails to spawn drops through to the
            // guardian or chest branches below.
            GameObject prefab = BountyPrefab(hunt.Biome, null);
            if (prefab != null && SpawnBoss(hunt, prefab, position) != null)
            {
                return true;
            }
        }

        if (hunt.Guardian && SpawnGuardian(hunt, position))
        {
            return true;
        }

        return SpawnChest(hunt, position);
    }

    /// <summary>
    /// Each of these reads returns false for a null ZDO or a missing key, because the defaults are
    /// RoleTreasure, 0 or false.
    /// </summary>
    internal static bool IsEscort(ZDO zdo) => zdo != null && zdo.GetInt(RoleKey, RoleTreasure) == RoleEscort;

    internal static bool HasLargeHold(ZDO zdo) => zdo != null && zdo.GetInt(LargeHoldKey, 0) == 1;

    internal static bool IsBoss(ZDO zdo) => zdo != null && zdo.GetInt(BossKey, 0) == 1;

    internal static bool IsGuardianChest(ZDO zdo) => zdo != null && zdo.GetBool(GuardianChestKey, false);

    internal static bool GuardsChest(ZDO zdo) => zdo != null && zdo.GetBool(GuardsChestKey, false);

    /// <summary>
    /// True for a guarded chest while ChestLockedUntilKilled is on and its guardian's ZDO still
    /// exists. A chest dropped by a dead guardian carries no guardian, so it never locks.
    /// </summary>
    internal static bool IsLocked(ZDO zdo)
    {
        if (!TreasureMapsPlugin.GuardedChestLocked.Value || !IsGuardianChest(zdo) || ZDOMan.instance == null)
        {
            return false;
        }

        // SpawnGuardedChest stored the guardian's ZDOID as two longs; both being zero means no
        // guardian was recorded.
        long user = zdo.GetLong(GuardianUserKey, 0L);
        long id = zdo.GetLong(GuardianIdKey, 0L);
        if (user == 0L && id == 0L)
        {
            return false;
        }

        // The ID half was widened from uint, so casting back restores it. A null lookup means the
        // guardian's ZDO is gone, and the chest opens.
        return ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id)) != null;
    }

    internal static bool IsTreasure(ZDO zdo, out string huntId, out Heightmap.Biome biome)
    {
        huntId = zdo != null ? zdo.GetString(TreasureHuntManager.HuntKey, "") : "";
        // With a ZDO but no biome key the biome reads as Meadows; with no ZDO it is 0.
        biome = (Heightmap.Biome)(zdo != null ? zdo.GetInt(TreasureHuntManager.BiomeKey, (int)Heightmap.Biome.Meadows) : 0);
        return !string.IsNullOrEmpty(huntId);
    }

    private static bool FindGround(Hunt hunt, out Vector3 position)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        // Tries up to 30 spots. The first is the target itself, then random points within a radius
        // growing 1.5 m per try: 5.5 m on try 1 and 47.5 m on try 29.
        for (int i = 0; i < 30; i++)
        {
            Vector2 circle = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * (4f + i * 1.5f);
            Vector3 sample = new(hunt.Target.x + circle.x, 0f, hunt.Target.z + circle.y);
            if (!ZoneSystem.instance.GetSolidHeight(sample, out float height))
            {
                continue;
            }

            sample.y = height;
            // Rejects lava and spots less than 0.3 m above the water level, keeping the object on
            // dry ground.
            if (height < water + 0.3f || ZoneSystem.instance.IsLava(sample))
            {
                continue;
            }

            position = sample;
            return true;
        }

        position = Vector3.zero;
        return false;
    }

    private static void Mark(ZNetView view, Hunt hunt)
    {
        ZDO zdo = view.GetZDO();
        zdo.Set(TreasureHuntManager.HuntKey, hunt.Id);
        zdo.Set(TreasureHuntManager.BiomeKey, (int)hunt.Biome);
        // Stores the ZDOID on the hunt split into user and id; a later Mark on the same hunt
        // overwrites it.
        hunt.ZdoUser = zdo.m_uid.UserID;
        hunt.ZdoId = zdo.m_uid.ID;
    }

    private static bool SpawnGuardian(Hunt hunt, Vector3 position)
    {
        GameObject prefab = BiomeCatalog.PickGuardian(hunt.Biome);
        if (prefab == null)
        {
            return false;
        }

        // Raised 0.5 m above the found ground with a random yaw. The instance is destroyed again
        // if it lacks a view, a ZDO or a Character.
        GameObject created = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView view = created.GetComponent<ZNetView>();
        Character character = created.GetComponent<Character>();
        if (view == null || view.GetZDO() == null || character == null)
        {
            UnityEngine.Object.Destroy(created);
            return false;
        }

        // Mark must come before ApplyHealthScale, which scales only ZDOs that already carry a hunt
        // id.
        Mark(view, hunt);
        // Before SetLevel, which sets the health up from m_health.
        ApplyHealthScale(character, view.GetZDO());
        // Min and max are ordered so a swapped config still works. Random.Range excludes its int
        // upper bound, hence max + 1, and the level is stars + 1, so 1 to 2 stars gives level 2 or
        // 3.
        int min = Mathf.Min(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value);
        int max = Mathf.Max(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value);
        character.SetLevel(UnityEngine.Random.Range(min, max + 1) + 1);
        // Registering also adds GuardianAggro, so the guardian hunts players who come near it.
        Guardians.Register(character, hunt.Biome);

        BaseAI ai = created.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.SetPatrolPoint();
            if (ai is MonsterAI monsterAI)
            {
                monsterAI.SetDespawnInDay(false);
            }
        }

        // Without its chest the guardian keeps its treasure and drops it on death.
        if (TreasureMapsPlugin.GuardianGuardsChest.Value && SpawnGuardedChest(hunt, created, position))
        {
            view.GetZDO().Set(GuardsChestKey, true);
        }

        return true;
    }

    /// <summary>
    /// The chest stands a few metres from the guardian, on the ground and never under water,
    /// holding the guardian's treasure. It is not tied to the hunt, which the guardian's death
    /// completes; it remembers the guardian so IsLocked can tell whether it still lives.
    /// </summary>
    private static bool SpawnGuardedChest(Hunt hunt, GameObject guardian, Vector3 position)
    {
        GameObject prefab = BiomeCatalog.GetChestPrefab(hunt.Biome);
        if (prefab == null)
        {
            return false;
        }

        // A random direction scaled to GuardedChestDistance, so the chest lands 3 m from the
        // guardian in the horizontal plane.
        Vector2 side = UnityEngine.Random.insideUnitCircle.normalized * GuardedChestDistance;
        Vector3 spot = new(position.x + side.x, position.y, position.z + side.y);
        // Where no solid height is found the chest keeps the guardian's ground height. Either way
        // it is lifted to the water level if it lies below it.
        if (ZoneSystem.instance.GetSolidHeight(spot, out float height))
        {
            spot.y = height;
        }

        spot.y = Mathf.Max(spot.y, ZoneSystem.instance.m_waterLevel);

        if (!PlaceChest(prefab, spot, out ZNetView view, out Container container))
        {
            return false;
        }

        ZDO guardianZdo = guardian.GetComponent<ZNetView>().GetZDO();
        ZDO zdo = view.GetZDO();
        zdo.Set(GuardianChestKey, true);
        zdo.Set(GuardianUserKey, guardianZdo.m_uid.UserID);
        // Stored as a long and read back with GetLong in IsLocked, which casts it back to uint.
        zdo.Set(GuardianIdKey, (long)guardianZdo.m_uid.ID);
        container.m_autoDestroyEmpty = true;
        Loot.FillGuardianTreasure(container.GetInventory(), guardian.GetComponent<CharacterDrop>(), hunt.Biome, spot + Vector3.up);
        return true;
    }

    private static bool SpawnShipwreck(Hunt hunt)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        // The wreck floats at water level directly on the target point, with no ground search.
        Vector3 position = new(hunt.Target.x, water, hunt.Target.z);
        GameObject prefab = ZNetScene.instance.GetPrefab(TreasureMapsPlugin.ShipPrefab.Value.Trim());
        if (prefab == null)
        {
            // An unknown configured name falls back to the Karve prefab; if that is missing too,
            // nothing spawns and false is returned.
            prefab = ZNetScene.instance.GetPrefab("Karve");
        }

        if (prefab == null)
        {
            return false;
        }

        SpawningShip = true;
        GameObject created;
        try
        {
            created = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
        finally
        {
            SpawningShip = false;
        }

        ZNetView view = created.GetComponent<ZNetView>();
        Container container = created.GetComponentInChildren<Container>();
        // The hold's Container may sit on a child object, hence GetComponentInChildren.
        if (view == null || view.GetZDO() == null || container == null)
        {
            UnityEngine.Object.Destroy(created);
            return false;
        }

        Mark(view, hunt);
        ZDO zdo = view.GetZDO();
        zdo.Set(LargeHoldKey, 1);
        WearNTear wear = created.GetComponent<WearNTear>();
        if (wear != null)
        {
            // Starts the ship damaged. ShipwreckHealthPercent 40 writes 0.4 × the prefab's
            // m_health, and the percentage is clamped to 0–100.
            zdo.Set(ZDOVars.s_health, wear.m_health * Mathf.Clamp01(TreasureMapsPlugin.ShipwreckHealthPercent.Value / 100f));
        }

        Loot.FillHold(container, hunt.Biome, TreasureMapsPlugin.ShipwreckLootRolls.Value);

        // Escorts spawn after the ship is marked and filled. One whose prefab is missing or
        // incomplete is skipped without changing the return value.
        for (int i = 0; i < TreasureMapsPlugin.SerpentCount.Value; i++)
        {
            SpawnEscort(hunt, position);
        }

        return true;
    }

    private static void SpawnEscort(Hunt hunt, Vector3 center)
    {
        GameObject prefab = EscortPrefab(hunt.Biome);
        if (prefab == null)
        {
            return;
        }

        // Each escort is placed on a random bearing 15 to 25 m from the wreck, 0.5 m under the
        // surface.
        Vector2 circle = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(15f, 25f);
        Vector3 position = new(center.x + circle.x, ZoneSystem.instance.m_waterLevel - 0.5f, center.z + circle.y);
        GameObject created = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView view = created.GetComponent<ZNetView>();
        Character character = created.GetComponent<Character>();
        if (view == null || view.GetZDO() == null || character == null)
        {
            UnityEngine.Object.Destroy(created);
            return;
        }

        ZDO zdo = view.GetZDO();
        // These keys are set directly instead of through Mark, so the hunt's recorded ZDOID stays
        // the ship's. RoleEscort lets IsEscort and ApplyHealthScale tell escorts apart.
        zdo.Set(TreasureHuntManager.HuntKey, hunt.Id);
        zdo.Set(TreasureHuntManager.BiomeKey, (int)hunt.Biome);
        zdo.Set(RoleKey, RoleEscort);
        // SerpentMinStars is the floor; the guardians' most stars is the top unless the floor is
        // higher.
        int min = TreasureMapsPlugin.SerpentMinStars.Value;
        // Example: SerpentMinStars 2 with guardian stars 0 to 1 gives max 2, so every escort gets
        // 2 stars (level 3). With a floor of 0 the range is 0 to 1 stars.
        int max = Mathf.Max(min, Mathf.Max(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value));
        character.SetLevel(UnityEngine.Random.Range(min, max + 1) + 1);
        Guardians.Register(character, hunt.Biome);

        BaseAI ai = created.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.SetPatrolPoint();
            if (ai is MonsterAI monsterAI)
            {
                monsterAI.SetDespawnInDay(false);
            }
        }
    }

    /// <summary>
    /// Once LateSerpentKey is set, globally or on the local player, the first LateSerpent prefab
    /// that exists; otherwise, or when none exists, one of the ocean's guardians.
    /// </summary>
    private static GameObject EscortPrefab(Heightmap.Biome biome)
    {
        string key = TreasureMapsPlugin.LateSerpentKey.Value.Trim();
        bool late = key.Length > 0 &&
                    ((ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) ||
                     (Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(key)));
        if (late && ZNetScene.instance != null)
        {
            // Names that resolve to no prefab are skipped, and the list is tried in order.
            foreach (string name in BiomeCatalog.SplitList(TreasureMapsPlugin.LateSerpent.Value))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                {
                    return prefab;
                }
            }
        }

        return BiomeCatalog.PickGuardian(biome);
    }

    private static bool SpawnDungeonBounty(Hunt hunt)
    {
        // Dungeon bounties are placed relative to the local player, so without one nothing spawns
        // and false is returned.
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }

        if (!FindDungeonSpot(player.transform.position, out Vector3 spot, out DungeonGenerator generator))
        {
            return false;
        }

        // Passing the generator lets BountyPrefab prefer creatures that this dungeon's own
        // spawners use.
        GameObject prefab = BountyPrefab(hunt.Biome, generator);
        if (prefab == null)
        {
            return false;
        }

        return SpawnBoss(hunt, prefab, spot) != null;
    }

    private static Character SpawnBoss(Hunt hunt, GameObject prefab, Vector3 position)
    {
        GameObject created = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 0.3f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView view = created.GetComponent<ZNetView>();
        Character character = created.GetComponent<Character>();
        if (view == null || view.GetZDO() == null || character == null)
        {
            UnityEngine.Object.Destroy(created);
            return null;
        }

        Mark(view, hunt);
        view.GetZDO().Set(BossKey, 1);
        // Order matters: the boss multiplier and biome scaling both multiply m_health before
        // SetLevel derives health from it. For example, BossHealthMultiplier 3 and a 1.25 scale
        // give 3.75 × base health before stars.
        ApplyBossStats(character);
        ApplyHealthScale(character, view.GetZDO());
        // Level 3 is two stars, the same for every boss.
        character.SetLevel(3);
        Guardians.Register(character, hunt.Biome);
        BaseAI ai = created.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.SetPatrolPoint();
            if (ai is MonsterAI monsterAI)
            {
                monsterAI.SetDespawnInDay(false);
            }
        }

        return character;
    }

    internal static void ApplyBossStats(Character character)
    {
        // The multiplier is floored at 1, so a configured value below 1 leaves health unchanged;
        // the same holds for BossScale.
        character.m_health *= Mathf.Max(1f, TreasureMapsPlugin.BossHealthMultiplier.Value);
        // CreatureSize applies BossScale itself when it manages sizes; scaling here too made it twice.
        if (!CreatureSize.Managed)
        {
            character.transform.localScale *= Mathf.Max(1f, TreasureMapsPlugin.BossScale.Value);
        }
    }

    /// <summary>
    /// Guardians and bounty targets get HealthPerBossPercentage more health for each boss key set
    /// from their own biome's tier onward (bit i of BossMask is the boss of tier i + 1). Escorts
    /// and dungeon champions, whose hunt id is "dungeon", are left as they are.
    /// </summary>
    internal static void ApplyHealthScale(Character character, ZDO zdo)
    {
        // Skips creatures without a hunt id, so it must run after Mark. Escorts and dungeon
        // champions are excluded explicitly.
        if (character == null || !IsTreasure(zdo, out string huntId, out Heightmap.Biome biome) || IsEscort(zdo) || huntId == "dungeon")
        {
            return;
        }

        BiomeDef def = BiomeCatalog.Get(biome);
        // A biome missing from the catalog is treated as tier 1, so every set boss bit counts.
        int tier = def != null ? def.Tier : 1;
        // The mask never has its sign bit set, so the shifted bits are exactly those bosses.
        int beaten = System.Numerics.BitOperations.PopCount((uint)BiomeCatalog.BossMask() >> Mathf.Max(0, tier - 1));

        // Example: tier 3 with BossMask 0b1011 shifts to 0b10, counting one boss. At 25 percent
        // per boss, health becomes 1.25 × m_health.
        character.m_health *= 1f + TreasureMapsPlugin.GuardianHealthPerBoss.Value / 100f * beaten;
    }

    private static GameObject BountyPrefab(Heightmap.Biome biome, DungeonGenerator generator)
    {
        BiomeDef def = BiomeCatalog.Get(biome);
        if (generator != null)
        {
            // Legal is the biome's configured dungeon-boss list. Pool keeps, each at most once,
            // those whose prefab name matches a creature spawner inside this dungeon.
            List<GameObject> legal = Creatures(def?.DungeonBosses);
            List<GameObject> pool = [];
            GameObject strongest = null;
            float strongestHealth = 0f;
            foreach (CreatureSpawner spawner in generator.GetComponentsInChildren<CreatureSpawner>(true))
            {
                GameObject prefab = spawner.m_creaturePrefab;
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null)
                {
                    continue;
                }

                foreach (GameObject candidate in legal)
                {
                    if (candidate.name == prefab.name && !pool.Contains(candidate))
                    {
                        pool.Add(candidate);
                    }
                }

                // Tracks the non-boss MonsterAI creature with the highest base m_health among the
                // spawners, as the last dungeon fallback.
                if (!character.m_boss && character.GetComponent<MonsterAI>() != null && character.m_health > strongestHealth)
                {
                    strongestHealth = character.m_health;
                    strongest = prefab;
                }
            }

            // Preference order: a legal creature this dungeon spawns, then any legal creature,
            // then the strongest spawner creature. If all three are empty, the surface lists below
            // are used.
            if (pool.Count > 0)
            {
                return pool[UnityEngine.Random.Range(0, pool.Count)];
            }

            if (legal.Count > 0)
            {
                return legal[UnityEngine.Random.Range(0, legal.Count)];
            }

            if (strongest != null)
            {
                return strongest;
            }
        }

        // Without a generator, or when the dungeon yielded nothing, a configured bounty creature
        // is chosen at random, and failing that a biome guardian.
        List<GameObject> configured = Creatures(def?.BountyCreatures);
        if (configured.Count > 0)
        {
            return configured[UnityEngine.Random.Range(0, configured.Count)];
        }

        return BiomeCatalog.PickGuardian(biome);
    }

    private static List<GameObject> Creatures(ConfigEntry<string> entry)
    {
        List<GameObject> result = [];
        // Returns an empty list for a missing entry or scene. Names that resolve to no prefab,
        // lack a Character, or repeat are dropped.
        if (entry == null || ZNetScene.instance == null)
        {
            return result;
        }

        foreach (string name in BiomeCatalog.SplitList(entry.Value))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null && prefab.GetComponent<Character>() != null && !result.Contains(prefab))
            {
                result.Add(prefab);
            }
        }

        return result;
    }

    private static bool FindDungeonSpot(Vector3 from, out Vector3 spot, out DungeonGenerator generator)
    {
        spot = Vector3.zero;
        generator = null;
        float nearest = float.MaxValue;
        // Picks the generator nearest to the given point, skipping null entries.
        foreach (DungeonGenerator found in UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
        {
            if (found == null)
            {
                continue;
            }

            float distance = Vector3.Distance(found.transform.position, from);
            if (distance < nearest)
            {
                nearest = distance;
                generator = found;
            }
        }

        if (generator == null)
        {
            return false;
        }

        List<Room> rooms = [];
        foreach (Room room in generator.GetComponentsInChildren<Room>(true))
        {
            // Prefers non-entrance rooms at least 6 by 6 across; if there are none, any
            // non-entrance room is accepted.
            if (room != null && !room.m_entrance && room.m_size.x >= 6 && room.m_size.z >= 6)
            {
                rooms.Add(room);
            }
        }

        if (rooms.Count == 0)
        {
            foreach (Room room in generator.GetComponentsInChildren<Room>(true))
            {
                if (room != null && !room.m_entrance)
                {
                    rooms.Add(room);
                }
            }
        }

        if (rooms.Count == 0)
        {
            return false;
        }

        // Sorted by descending distance, so the rooms farthest from the player come first.
        rooms.Sort((a, b) => Vector3.Distance(b.transform.position, from).CompareTo(Vector3.Distance(a.transform.position, from)));
        // The first pool tries pick at random among the farthest third, then the remaining rooms
        // are tried in order. With 10 rooms, tries 0–2 draw from the 3 farthest and tries 3–9 take
        // rooms 3 to 9.
        int pool = Mathf.Max(1, rooms.Count / 3);
        int solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        for (int i = 0; i < rooms.Count; i++)
        {
            Room room = i < pool ? rooms[UnityEngine.Random.Range(0, pool)] : rooms[i];
            // Casts down from 0.5 m above the room's origin, reaching the room's height plus 2 m,
            // against solid geometry layers. The first hit becomes the spawn spot.
            if (Physics.Raycast(room.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, room.m_size.y + 2f, solid))
            {
                spot = hit.point;
                return true;
            }
        }

        return false;
    }

    private static bool SpawnChest(Hunt hunt, Vector3 position)
    {
        GameObject prefab = BiomeCatalog.GetChestPrefab(hunt.Biome);
        if (prefab == null)
        {
            return false;
        }

        if (!PlaceChest(prefab, position, out ZNetView view, out Container container))
        {
            return false;
        }

        // Unlike a guarded chest, this chest carries the hunt id itself, so the hunt is tied to
        // it.
        Mark(view, hunt);
        container.m_autoDestroyEmpty = true;
        Loot.FillChest(container, hunt.Biome);
        return true;
    }

    /// <summary>
    /// Places a chest prefab networked, or destroys it and returns false when it has no view or
    /// container.
    /// </summary>
    private static bool PlaceChest(GameObject prefab, Vector3 position, out ZNetView view, out Container container)
    {
        SpawningChest = true;
        GameObject created;
        try
        {
            created = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
        finally
        {
            SpawningChest = false;
        }

        // The ZNetView may sit on the root or on a child, and the Container is looked up among
        // children.
        view = created.GetComponent<ZNetView>();
        if (view == null)
        {
            view = created.GetComponentInChildren<ZNetView>();
        }

        container = created.GetComponentInChildren<Container>();
        if (view == null || view.GetZDO() == null || container == null)
        {
            // An incomplete instance is destroyed so no stray object stays in the world.
            UnityEngine.Object.Destroy(created);
            return false;
        }

        return true;
    }
}
