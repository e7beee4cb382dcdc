/*
 * Shared state and helpers for fishing hunts. Tugs maps each live float to its bite progress and
 * is filled and emptied by the float patches. The static landed set holds ids of hunts already
 * caught, so HuntAt no longer matches them and Land pays out only once per hunt. Land looks up the
 * hunt, uses up bait that counts, gives loot for the hunt's biome at that bait level, shows a
 * message and then sends completion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TreasureMaps;

/// <summary>Fishing up the treasure of a fishing hunt near its map pin.</summary>
internal static class FishingTreasure
{
    /// <summary>
    /// A float counts as in the water up to 0.6 above the world's water level.
    /// </summary>
    internal const float WaterSurfaceAllowance = 0.6f;
    internal const float FirstNibbleDelay = 1.5f;
    internal const float ShortestNibbleGap = 1.2f;
    internal const float LongestNibbleGap = 2.5f;
    /// <summary>
    /// A hooked float whose line is this short or shorter when it is gone counts as landed.
    /// </summary>
    internal const float LandedLineLength = 0.6f;

    internal static readonly Dictionary<FishingFloat, Tug> Tugs = new();
    private static readonly HashSet<string> landed = new();

    /// <summary>The fishing hunt whose pin is within the fishing radius of the position, if any.</summary>
    internal static Hunt HuntAt(Vector3 position)
    {
        var manager = TreasureHuntManager.Instance;
        if (manager == null) return null;
        var radius = TreasureMapsPlugin.FishingRadius.Value;
        // Distance is measured on the XZ plane only, so the float's height does not matter; where
        // radii overlap, the first hunt in the manager's order wins.
        foreach (var hunt in manager.Hunts)
            if (hunt.Fishing && !landed.Contains(hunt.Id) && Utils.DistanceXZ(position, hunt.PinPos) <= radius)
                return hunt;
        return null;
    }

    internal static bool InWater(FishingFloat fishingFloat)
    {
        if (ZoneSystem.instance == null) return false;
        return fishingFloat.transform.position.y <= ZoneSystem.instance.m_waterLevel + WaterSurfaceAllowance;
    }

    /// <summary>Gives the hunt's fishing loot, using up one bait when it counts, and completes the hunt.</summary>
    internal static void Land(string huntId, string bait)
    {
        var manager = TreasureHuntManager.Instance;
        var player = Player.m_localPlayer;
        // The landed check stops a second payout for the same hunt id.
        if (manager == null || player == null || landed.Contains(huntId)) return;

        Hunt hunt = null;
        // Without a break, the last hunt with a matching id is the one used.
        foreach (var candidate in manager.Hunts)
            if (candidate.Id == huntId) hunt = candidate;
        if (hunt == null) return;

        // The hunt is marked as landed before the loot is given, so HuntAt stops matching it
        // straight away.
        landed.Add(huntId);
        var baitLevel = Loot.BaitLevel(bait);
        // A bait level of 0 uses up no bait and leaves the bait line out of the message.
        if (baitLevel > 0) ConsumeBait(player, bait);
        Loot.GiveFishingLoot(player, hunt.Biome, baitLevel);

        var message = Localization.instance.Localize("$tm_msg_fish_caught");
        var prefab = baitLevel > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(bait) : null;
        var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (item != null)
            message += "\n" + Localization.instance.Localize("$tm_msg_fish_bait", Localization.instance.Localize(item.m_itemData.m_shared.m_name));
        player.Message(MessageHud.MessageType.Center, message);
        TreasureHuntManager.SendComplete(huntId);
    }

    private static void ConsumeBait(Player player, string bait)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(bait) : null;
        var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (item == null) return;
        var name = item.m_itemData.m_shared.m_name;
        // One bait is removed only if the player holds one, matched by its shared item name.
        if (player.GetInventory().CountItems(name, -1, true) > 0)
            player.GetInventory().RemoveItem(name, 1, -1, true);
    }

    internal static void Lost(Tug tug)
    {
        // A tug that never got a bite disappears without a message.
        if (tug == null || !tug.Hooked) return;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_fish_lost"));
    }

    internal sealed class Tug
    {
        public string HuntId;
        public float TimeInZone;
        public float BiteAt;
        public bool Hooked;
        public string Bait;
        public float NextNibble;
    }
}
