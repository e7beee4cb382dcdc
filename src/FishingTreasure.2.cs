using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    // Treasure hidden in the water instead of the ground. Cast a fishing float over a hunt's dive
    // site: after a while in the water a bite hooks, and reeling it in pulls up the map. A line
    // that breaks loses the catch.
    internal static class FishingTreasure
    {
        /// <summary>
        /// Keyed by the float object itself, so each cast gets its own state. Entries are removed
        /// when the float is destroyed, when a hooked float's view goes invalid, or when an
        /// unhooked float leaves its hunt.
        /// </summary>
        internal static readonly Dictionary<FishingFloat, Tug> Tugs = new Dictionary<FishingFloat, Tug>();
        /// <summary>
        /// Ids of hunts already fished up. Entries are never removed, so each hunt pays out at most
        /// once.
        /// </summary>
        private static readonly HashSet<string> landed = new HashSet<string>();

        internal sealed class Tug
        {
            public string HuntId;
            public float TimeInZone;
            public float BiteAt;
            public bool Hooked;
            public string Bait;
            public float NextNibble;
        }

        internal static Hunt HuntAt(Vector3 position)
        {
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            if (manager == null)
            {
                return null;
            }
            string localId = TreasureHuntManager.LocalId;
            float radius = TreasureMapsPlugin.FishingRadius.Value;
            foreach (Hunt hunt in manager.Hunts)
            {
                // Only XZ distance counts, so depth and float height don't matter. The first
                // matching hunt in list order wins when radii overlap.
                if (hunt.Fishing && !landed.Contains(hunt.Id) && Utils.DistanceXZ(position, hunt.PinPos) <= radius)
                {
                    return hunt;
                }
            }
            return null;
        }

        // The float has to be in water, not on dry land around the site.
        internal static bool InWater(FishingFloat fishingFloat)
        {
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            // The 0.6 allowance lets a float bobbing just above the water level still count as in
            // the water.
            return fishingFloat.transform.position.y <= ZoneSystem.instance.m_waterLevel + 0.6f;
        }

        internal static void Land(string huntId, string bait)
        {
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            Player player = Player.m_localPlayer;
            if (manager == null || player == null || landed.Contains(huntId))
            {
                return;
            }
            Hunt hunt = null;
            // No early exit, so if two hunts share an id the last one in the list is the one used.
            foreach (Hunt h in manager.Hunts)
            {
                if (h.Id == huntId)
                {
                    hunt = h;
                }
            }
            if (hunt == null)
            {
                return;
            }
            // Recorded before loot is given, so a second call for the same hunt returns at the
            // check above instead of paying twice.
            landed.Add(huntId);
            int level = Loot.BaitLevel(bait);
            // Only bait that gives a level above zero is taken from the inventory. Otherwise the
            // loot rolls at level 0 and nothing is removed.
            if (level > 0)
            {
                ConsumeBait(player, bait);
            }
            Loot.GiveFishingLoot(player, hunt.Biome, level);
            string message = Localization.instance.Localize("$tm_msg_fish_caught");
            // Name the bait that was used.
            GameObject baitPrefab = level > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(bait) : null;
            ItemDrop baitDrop = baitPrefab != null ? baitPrefab.GetComponent<ItemDrop>() : null;
            if (baitDrop != null)
            {
                message += "\n" + Localization.instance.Localize("$tm_msg_fish_bait", Localization.instance.Localize(baitDrop.m_itemData.m_shared.m_name));
            }
            player.Message(MessageHud.MessageType.Center, message);
            TreasureHuntManager.SendComplete(huntId);
        }

        private static void ConsumeBait(Player player, string bait)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(bait) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;
            }
            string name = drop.m_itemData.m_shared.m_name;
            // A single unit is removed, and only if the player still holds one.
            if (player.GetInventory().CountItems(name) > 0)
            {
                player.GetInventory().RemoveItem(name, 1);
            }
        }

        // Only a catch that was already hooked is worth telling the player about.
        internal static void Lost(Tug tug)
        {
            if (tug == null || !tug.Hooked)
            {
                return;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_fish_lost"));
        }
    }

    [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
    internal static class FishingTreasureUpdatePatch
    {
        private static void Prefix(FishingFloat __instance, ZNetView ___m_nview, out FishingTreasure.Tug __state)
        {
            // A null state tells the postfix there is nothing to resolve for this frame.
            __state = null;
            // Only the owner of the float advances the tug, so other clients never time a bite or
            // land a catch.
            if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || Player.m_localPlayer == null)
            {
                return;
            }
            Hunt hunt = FishingTreasure.HuntAt(__instance.transform.position);
            FishingTreasure.Tugs.TryGetValue(__instance, out FishingTreasure.Tug tug);
            if (tug == null)
            {
                if (hunt == null)
                {
                    return;
                }
                // Min and max are sorted so a config with the bounds swapped still gives a valid
                // range. For example, 20 and 8 become 8 to 20 seconds.
                float min = Mathf.Min(TreasureMapsPlugin.FishingBiteMin.Value, TreasureMapsPlugin.FishingBiteMax.Value);
                float max = Mathf.Max(TreasureMapsPlugin.FishingBiteMin.Value, TreasureMapsPlugin.FishingBiteMax.Value);
                tug = new FishingTreasure.Tug { HuntId = hunt.Id, BiteAt = Random.Range(min, max) };
                FishingTreasure.Tugs[__instance] = tug;
            }
            else if (!tug.Hooked && (hunt == null || hunt.Id != tug.HuntId))
            {
                FishingTreasure.Tugs.Remove(__instance);
                return;
            }
            if (!tug.Hooked)
            {
                if (!FishingTreasure.InWater(__instance))
                {
                    return;
                }
                // Only fixed steps spent in water count toward the bite, so time spent over land
                // pauses the wait instead of resetting it.
                tug.TimeInZone += Time.fixedDeltaTime;
                if (tug.TimeInZone >= tug.BiteAt)
                {
                    tug.Hooked = true;
                    // The bait is read at the moment of the bite, and that is the bait Land later
                    // names and consumes.
                    tug.Bait = __instance.GetBait();
                    // The first repeat nibble comes 1.5 s after the bite. After that the gap is
                    // 1.2 to 2.5 s.
                    tug.NextNibble = Time.time + 1.5f;
                    __instance.m_nibbleEffect.Create(__instance.transform.position, Quaternion.identity);
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_fish_bite"));
                }
            }
            else if (Time.time >= tug.NextNibble)
            {
                tug.NextNibble = Time.time + Random.Range(1.2f, 2.5f);
                __instance.m_nibbleEffect.Create(__instance.transform.position, Quaternion.identity);
            }
            __state = tug;
        }

        // Once the float is gone, a short line means it was reeled in; anything else is lost.
        private static void Postfix(FishingFloat __instance, ZNetView ___m_nview, float ___m_lineLength, FishingTreasure.Tug __state)
        {
            if (__state == null || !__state.Hooked)
            {
                return;
            }
            // A valid view means the float still exists this step, so the catch is not resolved
            // yet.
            if (___m_nview != null && ___m_nview.IsValid())
            {
                return;
            }
            // Removed here so the OnDestroy patch finds no entry and doesn't also report the catch
            // as lost.
            FishingTreasure.Tugs.Remove(__instance);
            // A line reeled down to 0.6 or less counts as landed. Any longer line counts as broken
            // or abandoned.
            if (___m_lineLength <= 0.6f)
            {
                FishingTreasure.Land(__state.HuntId, __state.Bait);
            }
            else
            {
                FishingTreasure.Lost(__state);
            }
        }
    }

    [HarmonyPatch(typeof(FishingFloat), "OnDestroy")]
    internal static class FishingTreasureDestroyPatch
    {
        private static void Postfix(FishingFloat __instance)
        {
            // Floats already resolved by the FixedUpdate postfix, or never near a hunt, have no
            // entry here.
            if (!FishingTreasure.Tugs.TryGetValue(__instance, out FishingTreasure.Tug tug))
            {
                return;
            }
            FishingTreasure.Tugs.Remove(__instance);
            FishingTreasure.Lost(tug);
        }
    }
}
