using System;
using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps
{
    // Builds a key's dungeon on the opener's client: one of the biome's dungeon locations, its
    // interior generated afresh inside a slot high above the map, its spawners tagged with the
    // key's tier and one of them with the champion.
    internal static class DungeonBuilder
    {
        /// <summary>The generator stands this high, well above the interior height of the slots.</summary>
        private const float BuildHeight = 5000f;
        /// <summary>With no entrance doorway, players arrive this far above the entrance room's floor.</summary>
        private const float EntryLift = 0.5f;

        // A bool on the one spawner whose creature becomes the dungeon's champion.
        internal static readonly int ChampionKey = "TreasureMaps_DungeonChampion".GetStableHashCode();

        // The location's prefab name, which the dungeon prefixes are matched against; empty
        // when there is none.
        internal static string LocationName(ZoneSystem.ZoneLocation location)
        {
            return location != null && location.m_prefabName != null ? location.m_prefabName : "";
        }

        // True when the location holds an interior built by a DungeonGenerator.
        internal static bool IsSkyDungeon(ZoneSystem.ZoneLocation location)
        {
            if (location == null) return false;
            location.m_prefab.Load();
            try
            {
                GameObject asset = location.m_prefab.Asset;
                if (asset == null) return false;
                Location info = asset.GetComponent<Location>();
                return info != null && info.m_hasInterior && asset.GetComponentInChildren<DungeonGenerator>(true) != null;
            }
            finally
            {
                location.m_prefab.Release();
            }
        }

        /// <summary>
        /// Generates the dungeon in the slot and tells where players arrive. Everything it makes lies
        /// around DungeonSlots.Center(slot) at BuildHeight, so the slot's sweep removes it. False when
        /// the biome has no dungeon to build or the generator left no rooms.
        /// </summary>
        internal static bool Build(int slot, BiomeDef def, int seed, float scale, int tier, out Vector3 entry, out Quaternion rotation)
        {
            entry = Vector3.zero;
            rotation = Quaternion.identity;
            ZoneSystem.ZoneLocation location = Pick(def, seed);
            if (location == null)
            {
                TreasureMapsPlugin.Log.LogWarning("No dungeon location found for " + (def != null ? def.Key : "?") + ".");
                return false;
            }
            string name = LocationName(location);

            Vector3 center = DungeonSlots.Center(slot) + Vector3.up * BuildHeight;
            location.m_prefab.Load();
            try
            {
                GameObject asset = location.m_prefab.Asset;
                DungeonGenerator template = asset != null ? asset.GetComponentInChildren<DungeonGenerator>(true) : null;
                if (template == null) return false;

                GameObject created = UnityEngine.Object.Instantiate(template.gameObject, center, Quaternion.identity);
                DungeonGenerator generator = created.GetComponent<DungeonGenerator>();
                // The size setting is a multiple of the normal number of rooms; at least one room.
                generator.m_minRooms = Mathf.Max(1, Mathf.RoundToInt(generator.m_minRooms * scale));
                generator.m_maxRooms = Mathf.Max(generator.m_minRooms, Mathf.RoundToInt(generator.m_maxRooms * scale));
                generator.Generate(seed, ZoneSystem.SpawnMode.Full);
            }
            finally
            {
                location.m_prefab.Release();
            }

            Room entrance = DungeonSealDoor.EntranceRoom(slot);
            if (entrance == null)
            {
                TreasureMapsPlugin.Log.LogWarning("The " + name + " dungeon has no entrance room.");
                return false;
            }

            Tag(slot, def, tier, entrance.transform.position);

            // A sealed type whose seal fails still opens, with the arrival just inside.
            if (DungeonSealDoor.Sealed(name) && DungeonSealDoor.Seal(slot, out entry, out rotation))
            {
                return true;
            }
            Arrival(entrance, out entry, out rotation);
            return true;
        }

        // One of the biome's key dungeons, the same one for the same seed on every peer.
        private static ZoneSystem.ZoneLocation Pick(BiomeDef def, int seed)
        {
            if (def == null || ZoneSystem.instance == null) return null;
            List<string> prefixes = DungeonKeys.Prefixes(def);
            var candidates = new List<ZoneSystem.ZoneLocation>();
            var names = new List<string>();
            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
            {
                if (location == null || !location.m_enable) continue;
                string name = LocationName(location);
                if (name.Length == 0 || names.Contains(name)) continue;
                if (!StartsWithAny(name, prefixes) || !IsSkyDungeon(location)) continue;
                names.Add(name);
                candidates.Add(location);
            }
            if (candidates.Count == 0) return null;

            // Sorted by name, so the list order of the locations does not change the pick.
            candidates.Sort((a, b) => string.CompareOrdinal(LocationName(a), LocationName(b)));
            return candidates[new System.Random(seed).Next(candidates.Count)];
        }

        // True when the location name starts with one of the prefixes, in any case.
        internal static bool StartsWithAny(string name, List<string> prefixes)
        {
            foreach (string prefix in prefixes)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Every spawner and spawn area in the slot gets the tier; the spawner farthest from the
        // entrance that has a creature makes the champion.
        private static void Tag(int slot, BiomeDef def, int tier, Vector3 entrance)
        {
            ZDO champion = null;
            float farthest = -1f;
            foreach (CreatureSpawner spawner in UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
            {
                ZDO zdo = InSlot(spawner, slot);
                if (zdo == null) continue;
                zdo.Set(DungeonKeys.TierKey, tier);
                float distance = Vector3.Distance(spawner.transform.position, entrance);
                if (spawner.m_creaturePrefab != null && distance > farthest)
                {
                    farthest = distance;
                    champion = zdo;
                }
            }
            foreach (SpawnArea area in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
            {
                ZDO zdo = InSlot(area, slot);
                if (zdo != null) zdo.Set(DungeonKeys.TierKey, tier);
            }
            if (champion != null)
            {
                champion.Set(ChampionKey, true);
                champion.Set(TreasureHuntManager.BiomeKey, (int)def.Biome);
            }
        }

        private static ZDO InSlot(Component component, int slot)
        {
            if (component == null || DungeonSlots.SlotAt(component.transform.position) != slot) return null;
            ZNetView view = component.GetComponent<ZNetView>();
            return view != null ? view.GetZDO() : null;
        }

        // Just inside the entrance, facing into the dungeon, as DungeonSealDoor.Seal places it.
        private static void Arrival(Room room, out Vector3 entry, out Quaternion rotation)
        {
            RoomConnection door = room.GetEntrance();
            if (door == null)
            {
                entry = room.transform.position + Vector3.up * EntryLift;
                rotation = room.transform.rotation;
                return;
            }
            DungeonSealDoor.Arrival(door, DungeonSealDoor.Inward(room, door), out entry, out rotation);
        }
    }
}
