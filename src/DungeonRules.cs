/*
 * Hooks dungeon behaviour into the game through Harmony patches and a per-frame ticker, with
 * DungeonSlots.SlotAt deciding whether a position lies inside a dungeon (any slot of zero or
 * more). Creatures spawned there are levelled by the dungeon's tier or turned into champions.
 * Using a key, touching a teleport, dying or respawning inside route the local player through
 * DungeonClient.TryUse or Leave. Game start and peer disconnects reset or update DungeonServer,
 * and map, exploration and biome tracking are suspended inside. The spawn-area patch and the
 * Character.Awake patch share one static list that exists only between SpawnOne's prefix and
 * postfix.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    internal static class DungeonRules
    {
        // Raises a creature to a random star level for the tier, never lowering it.
        internal static void Level(Character character, int tier)
        {
            // Null, player and tamed characters are left alone, so this never levels a player or a
            // tamed creature.
            if (character == null || character.IsPlayer() || character.IsTamed())
            {
                return;
            }
            DungeonKeys.Stars(tier, out int low, out int high);
            // Range over ints excludes its upper bound, so high + 1 makes high reachable; with low
            // 1 and high 3 the roll is 1 to 3 and the level 2 to 4.
            int level = UnityEngine.Random.Range(low, high + 1) + 1;
            // A creature already at or above the rolled level keeps its level.
            if (level > character.GetLevel())
            {
                character.SetLevel(level);
            }
        }

        // Reads biome and tier from the spawner's data.
        internal static void MakeChampion(Character character, ZDO spawner)
        {
            // Missing keys default to 1 for both biome and tier.
            MakeChampion(character, (Heightmap.Biome)spawner.GetInt(TreasureHuntManager.BiomeKey, 1), spawner.GetInt(DungeonKeys.TierKey, 1));
        }

        internal static void MakeChampion(Character character, Heightmap.Biome biome, int tier)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Without a networked object nothing is marked, so the character gets no boss stats or
            // champion level.
            if (zdo == null)
            {
                return;
            }
            // The ZDO gets the boss and hunt keys before the biome and tier keys and before
            // ApplyBossStats runs.
            zdo.Set(TreasureSpawner.BossKey, 1);
            zdo.Set(TreasureHuntManager.HuntKey, "dungeon");
            // Identity first, so the stats apply as the real thing.
            zdo.Set(TreasureHuntManager.BiomeKey, (int)biome, false);
            zdo.Set(DungeonKeys.TierKey, tier, false);
            TreasureSpawner.ApplyBossStats(character);

            // The top of the tier's star range.
            DungeonKeys.Stars(tier, out int _, out int boss);
            // The level is the top of the tier's range plus one, so a tier whose high is 3 gives
            // level 4.
            character.SetLevel(boss + 1);
            Guardians.Register(character, biome);
        }
    }

    // Runs the client every frame and the server once a second.
    internal class DungeonTicker : MonoBehaviour
    {
        /// <summary>
        /// Time of the next server tick; it starts at zero, so the first Update runs one.
        /// </summary>
        private float next;
        private void Update()
        {
            // Any exception is logged as a warning; since the client ticks run first, a client
            // failure also skips that frame's server tick.
            try
            {
                DungeonClient.FrameTick();
                DungeonClient.Tick();
                if (Time.time < next)
                {
                    return;
                }
                // The next server tick is due one second after this one.
                next = Time.time + 1f;
                DungeonServer.Tick();
            }
            catch (System.Exception error)
            {
                TreasureMapsPlugin.Log.LogWarning("Dungeon tick failed: " + error.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class DungeonResetPatch
    {
        private static void Postfix()
        {
            // Runs after Game.Start so server dungeon state starts fresh for each game session.
            DungeonServer.Reset();
        }
    }

    // Using a dungeon key hands it to the client instead of the normal item use.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class DungeonKeyUsePatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!DungeonKeys.IsKey(item, out string biome))
            {
                // Items that are not dungeon keys keep the normal use.
                return true;
            }
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                // Returning false skips the original, so a key used by anyone but the local player
                // does nothing.
                return false;
            }
            DungeonClient.TryUse(player, item, biome);
            return false;
        }
    }

    // Inside a dungeon, a teleport takes the local player out of it instead.
    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    internal static class DungeonExitPatch
    {
        private static bool Prefix(Teleport __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (hold || character == null || character != Player.m_localPlayer)
            {
                return true;
            }
            // Teleports outside every slot keep their normal behaviour.
            if (DungeonSlots.SlotAt(__instance.transform.position) < 0)
            {
                return true;
            }
            DungeonClient.Leave(Player.m_localPlayer, true);
            // With the original skipped, __result reports the interaction as handled.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Teleport), nameof(Teleport.OnTriggerEnter))]
    internal static class DungeonExitTriggerPatch
    {
        private static bool Prefix(Teleport __instance, Collider collider)
        {
            Player player = collider != null ? collider.GetComponent<Player>() : null;
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }
            if (DungeonSlots.SlotAt(__instance.transform.position) < 0)
            {
                return true;
            }
            if (player.IsTeleporting())
            {
                // A player already teleporting is ignored, so the trigger does not start a second
                // leave.
                return false;
            }
            DungeonClient.Leave(player, true);
            return false;
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class DungeonDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && DungeonClient.HasDungeon(__instance))
            {
                // On death the leave is passed false, where the exits and respawn pass true.
                DungeonClient.Leave(__instance, false);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class DungeonSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // A player who respawns with a dungeon still recorded, or inside a slot, is sent out.
            if (DungeonClient.HasDungeon(__instance) || DungeonSlots.SlotAt(__instance.transform.position) >= 0)
            {
                DungeonClient.Leave(__instance, true);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    internal static class DungeonDisconnectPatch
    {
        private static void Prefix(ZNetPeer peer)
        {
            if (peer != null)
            {
                // Peers are passed to the server by their uid.
                DungeonServer.OnDisconnect(peer.m_uid);
            }
        }
    }

    // Creatures spawned inside a dungeon are levelled by its tier; marked
    // spawners produce a champion.
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    internal static class DungeonSpawnerPatch
    {
        /// <summary>
        /// ___m_nview is the spawner's own network view, read through Harmony's field injection.
        /// </summary>
        private static void Postfix(CreatureSpawner __instance, ZNetView __result, ZNetView ___m_nview)
        {
            try
            {
                if (__result == null || DungeonSlots.SlotAt(__instance.transform.position) < 0)
                {
                    return;
                }
                Character character = __result.GetComponent<Character>();
                if (character == null)
                {
                    return;
                }
                ZDO zdo = ___m_nview != null ? ___m_nview.GetZDO() : null;
                // A spawner flagged with ChampionKey makes a champion; otherwise the tier comes
                // from the spawner, or 1 when it has no ZDO.
                if (zdo != null && zdo.GetBool(DungeonBuilder.ChampionKey, false))
                {
                    DungeonRules.MakeChampion(character, zdo);
                }
                else
                {
                    DungeonRules.Level(character, zdo != null ? zdo.GetInt(DungeonKeys.TierKey, 1) : 1);
                }
            }
            catch (System.Exception error)
            {
                TreasureMapsPlugin.Log.LogWarning("Dungeon spawn tweak failed: " + error.Message);
            }
        }
    }

    // Creatures created while a spawn area inside a dungeon spawns are collected
    // through Character.Awake and levelled by the area's tier afterwards.
    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
    internal static class DungeonSpawnAreaPatch
    {
        /// <summary>
        /// Non-null only during a SpawnOne inside a slot; the capture patch adds every Character
        /// that wakes in that window.
        /// </summary>
        internal static List<Character> Spawned;
        /// <summary>
        /// Tier read in the prefix and used by the postfix of the same call.
        /// </summary>
        private static int tier = 1;

        private static void Prefix(SpawnArea __instance)
        {
            // Spawn areas outside any slot leave the list null, so nothing is captured.
            Spawned = DungeonSlots.SlotAt(__instance.transform.position) >= 0 ? new List<Character>() : null;
            if (Spawned == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            tier = view != null && view.GetZDO() != null ? view.GetZDO().GetInt(DungeonKeys.TierKey, 1) : 1;
        }

        private static void Postfix()
        {
            List<Character> instances = Spawned;
            // The list is cleared before levelling, so characters that wake after this point are
            // not collected.
            Spawned = null;
            if (instances == null)
            {
                return;
            }

            foreach (Character character in instances)
            {
                DungeonRules.Level(character, tier);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    internal static class DungeonSpawnAreaCapturePatch
    {
        private static void Postfix(Character __instance)
        {
            if (DungeonSpawnAreaPatch.Spawned != null)
            {
                DungeonSpawnAreaPatch.Spawned.Add(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
    internal static class DungeonExplorePatch
    {
        private static bool Prefix(Player player)
        {
            // Returning false skips the exploration update, so map areas are not revealed from
            // inside a dungeon; a null player lets it run.
            return player == null || DungeonSlots.SlotAt(player.transform.position) < 0;
        }
    }

    // The map is hidden while inside a dungeon, and the minimap returns on leaving.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    internal static class DungeonMinimapPatch
    {
        /// <summary>
        /// Set only when this patch closed the map, so the minimap is reopened only in that case.
        /// </summary>
        private static bool hidden;

        private static void Postfix(Minimap __instance)
        {
            Player player = Player.m_localPlayer;
            if (player != null && DungeonSlots.SlotAt(player.transform.position) >= 0)
            {
                if (__instance.m_mode != Minimap.MapMode.None)
                {
                    __instance.SetMapMode(Minimap.MapMode.None);
                    hidden = true;
                }
                return;
            }
            if (hidden)
            {
                hidden = false;
                // The small minimap is restored only when maps are allowed and the mode is still
                // None.
                if (!Game.m_noMap && __instance.m_mode == Minimap.MapMode.None)
                {
                    __instance.SetMapMode(Minimap.MapMode.Small);
                }
            }
        }
    }

    // Biome changes are not tracked inside a dungeon.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateBiome))]
    internal static class DungeonBiomePatch
    {
        private static bool Prefix(Player __instance)
        {
            // Skipping UpdateBiome inside keeps the player's last biome.
            return DungeonSlots.SlotAt(__instance.transform.position) < 0;
        }
    }
}
