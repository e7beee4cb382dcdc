/*
 * Harmony patches that hook the treasure features into the game's lifecycle and objects. Startup
 * and scene or database creation register RPCs and clear per-world caches, and the local player's
 * spawn warms the treasure value caches. Character patches register guardians, name them, show
 * them on the boss bar, complete hunts on death and hand out extra loot. Container patches enlarge
 * treasure chests, lock guarded ones and complete a hunt when its container is emptied or gone.
 * Most decisions rest on tags read from each object's ZDO through TreasureSpawner, plus the static
 * SpawningChest and SpawningShip flags that are set while a chest or ship is being created.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps;

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class RegisterRpcPatch
{
    /// <summary>
    /// Runs after every Game.Start, so the RPC handlers are registered before any treasure messages
    /// are exchanged.
    /// </summary>
    private static void Postfix()
    {
        Rpc.RegisterAll();
    }
}

// Warm up the treasure value caches once the local player has spawned.
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class WarmUpCachesPatch
{
    private static void Postfix(Player __instance)
    {
        // Other players' spawns are ignored, and the coroutine needs the plugin instance as its
        // host.
        if (__instance == Player.m_localPlayer && TreasureMapsPlugin.Instance != null)
        {
            TreasureMapsPlugin.Instance.StartCoroutine(TreasureValue.WarmUp());
        }
    }
}

// Biome loot tables are read from prefabs; drop the copies whenever they are rebuilt. The detected
// dungeon keys and their seal doors live per world, too.
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ClearCachesPatch
{
    private static void Postfix()
    {
        BiomeCatalog.ClearCaches();
        DungeonKeys.ClearDetected();
        DungeonSealDoor.Reset();
    }
}

// Idol candidates are pickable items, which only exist once the object database is filled.
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class ClearIdolsPatch
{
    private static void Postfix()
    {
        IdolCatalog.Clear();
        GemCatalog.Clear();
        TreasureValue.Clear();
        DungeonWeapons.Clear();
    }
}

// Removing a minimap pin also removes a treasure pin close by.
[HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Vector3), typeof(float) })]
internal static class RemoveTreasurePinPatch
{
    // Only a removal that found no ordinary pin is passed on; the result then says whether a
    // treasure pin near the spot was removed.
    private static void Postfix(Vector3 pos, float radius, ref bool __result)
    {
        if (__result)
        {
            return;
        }
        if (TreasureHuntManager.Instance == null)
        {
            return;
        }
        __result = TreasureHuntManager.Instance.RemovePinNear(pos, radius);
    }
}

// The map panel beside a trader's store.
[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
internal static class StoreShowPatch
{
    private static void Postfix(StoreGui __instance, Trader trader)
    {
        // A failure is only logged, so the store itself still opens.
        try
        {
            HildirMapPanel.Show(__instance, trader);
        }
        catch (Exception e)
        {
            TreasureMapsPlugin.Log.LogWarning("Could not open the map panel: " + e);
        }
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
internal static class StoreHidePatch
{
    private static void Postfix()
    {
        HildirMapPanel.Hide();
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
internal static class StoreUpdatePatch
{
    private static void Postfix(StoreGui __instance)
    {
        // Runs after each StoreGui update so the panel can refresh every frame while the store is
        // shown.
        HildirMapPanel.Tick(__instance);
    }
}

// Boss stats and health scaling are applied before Awake runs; the guardian is registered after it.
[HarmonyPatch(typeof(Character), "Awake")]
internal static class GuardianAwakePatch
{
    /// <summary>
    /// Boss stats are applied only to characters whose ZDO is tagged as a boss; every character
    /// with a net view is passed to ApplyHealthScale, which decides from its ZDO.
    /// </summary>
    private static void Prefix(Character __instance)
    {
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (nview != null && TreasureSpawner.IsBoss(nview.GetZDO()))
        {
            TreasureSpawner.ApplyBossStats(__instance);
        }
        if (nview != null)
        {
            TreasureSpawner.ApplyHealthScale(__instance, nview.GetZDO());
        }
    }

    /// <summary>
    /// The private m_nview field is read after Awake has run; only characters whose ZDO carries a
    /// treasure tag are registered, together with that tag's biome.
    /// </summary>
    private static void Postfix(Character __instance, ZNetView ___m_nview)
    {
        ZNetView nview = ___m_nview;
        if (nview == null || nview.GetZDO() == null)
        {
            return;
        }
        if (TreasureSpawner.IsTreasure(nview.GetZDO(), out string _, out Heightmap.Biome biome))
        {
            Guardians.Register(__instance, biome);
        }
    }
}

// The boss bar and its guardians-left counter for a boss that is also a treasure guardian.
[HarmonyPatch]
internal static class GuardianBossBarPatch
{
    /// <summary>
    /// Target of the rewrite below: every call to this method in the patched HUD methods is
    /// replaced.
    /// </summary>
    private static readonly MethodInfo IsBoss = AccessTools.Method(typeof(Character), nameof(Character.IsBoss));
    private static readonly MethodInfo IsBossOrGuardian =
        AccessTools.Method(typeof(GuardianBossBarPatch), nameof(BossOrGuardian));

    // Patch whichever of these EnemyHud methods exist.
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        // Names that AccessTools cannot find are skipped, so each patched method exists.
        foreach (string name in new[] { "LateUpdate", "TestShow", "ShowHud", "UpdateHuds" })
        {
            MethodInfo method = AccessTools.Method(typeof(EnemyHud), name);
            if (method != null)
            {
                yield return method;
            }
        }
    }

    private static bool BossOrGuardian(Character character)
    {
        // A null character counts as neither a boss nor a guardian.
        return character != null && (character.IsBoss() || Guardians.IsGuardian(character));
    }

    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // The character already on the stack becomes the static method's argument, so the
            // stack stays the same while the HUD treats guardians as bosses.
            if (instruction.Calls(IsBoss))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = IsBossOrGuardian;
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
internal static class GuardianNamePatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (!Guardians.IsGuardian(__instance))
        {
            return;
        }
        ZNetView nview = __instance.GetComponent<ZNetView>();
        // The prefix token depends on the boss flag, so the result reads as the localized prefix,
        // a space and the usual name.
        string prefixToken = TreasureSpawner.IsBoss(nview != null ? nview.GetZDO() : null)
            ? "$tm_boss_prefix"
            : "$tm_guardian_prefix";
        __result = Localization.instance.Localize(prefixToken) + " " + __result;
    }
}

// A guardian's death completes its hunt.
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class GuardianDeathPatch
{
    /// <summary>
    /// Of the guardians with a ZDO, only those tagged as treasure and not as escorts send
    /// completion for their hunt id.
    /// </summary>
    private static void Prefix(Character __instance, ZNetView ___m_nview)
    {
        if (!Guardians.IsGuardian(__instance))
        {
            return;
        }
        ZNetView nview = ___m_nview;
        if (nview == null || nview.GetZDO() == null)
        {
            return;
        }
        // An escort's death does not complete the hunt.
        if (TreasureSpawner.IsEscort(nview.GetZDO()))
        {
            return;
        }
        if (TreasureSpawner.IsTreasure(nview.GetZDO(), out string huntId, out _))
        {
            TreasureHuntManager.SendComplete(huntId);
        }
    }
}

// Extra loot for whoever just fought the guardian.
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
internal static class GuardianLootPatch
{
    /// <summary>
    /// Nothing happens for characters not registered as guardians or when drops are disabled;
    /// errors are logged so the character's normal death goes on.
    /// </summary>
    private static void Postfix(CharacterDrop __instance, bool ___m_dropsEnabled)
    {
        try
        {
            Character character = __instance.GetComponent<Character>();
            if (!Guardians.TryGetBiome(character, out Heightmap.Biome biome))
            {
                return;
            }
            if (!___m_dropsEnabled)
            {
                return;
            }
            ZNetView nview = character.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            // A guardian that guards a chest gets no extra loot here.
            if (!TreasureSpawner.GuardsChest(zdo))
            {
                Loot.DropGuardianLoot(__instance, character, biome, TreasureSpawner.IsBoss(zdo));
            }
            // Dungeon hunts also drop weapons, using the tier stored on the ZDO or 1 when none is
            // stored.
            if (zdo != null && zdo.GetString(TreasureHuntManager.HuntKey, "") == "dungeon")
            {
                DungeonWeapons.Drop(character, biome, zdo.GetInt(DungeonKeys.TierKey, 1));
            }
            // Unregistering comes last, so a repeated call finds no biome and drops nothing more.
            Guardians.Unregister(character);
        }
        catch (Exception e)
        {
            TreasureMapsPlugin.Log.LogWarning("Guardian loot failed: " + e);
        }
    }
}

// Keep the guarded chests large enough to hold their guaranteed extra loot.
[HarmonyPatch(typeof(Container), "Awake")]
internal static class TreasureChestAwakePatch
{
    /// <summary>
    /// Smallest grid, in slots, for a treasure chest or large hold; larger containers keep their
    /// size.
    /// </summary>
    private const int SmallestChestWidth = 6;
    private const int SmallestChestHeight = 4;

    private static void Prefix(Container __instance)
    {
        // While spawning, the ZDO is not yet tagged, so the flags decide; otherwise the tags are
        // read from the ZDO of the root override or the parent net view.
        bool treasureChest = TreasureSpawner.SpawningChest;
        bool ship = TreasureSpawner.SpawningShip;
        if (!treasureChest && !ship)
        {
            ZNetView nview = __instance.m_rootObjectOverride != null
                ? __instance.m_rootObjectOverride
                : __instance.GetComponentInParent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            // A ship's container is enlarged only when its ZDO marks a large hold; other
            // containers only when tagged as treasure or as a guardian chest.
            if (nview.GetComponent<Ship>() != null)
            {
                ship = TreasureSpawner.HasLargeHold(zdo);
            }
            else
            {
                treasureChest = TreasureSpawner.IsTreasure(zdo, out string _, out Heightmap.Biome _)
                    || TreasureSpawner.IsGuardianChest(zdo);
            }
        }
        if (!treasureChest && !ship)
        {
            return;
        }
        // Sizes only grow: 5 by 3 becomes 6 by 4, and 8 by 2 becomes 8 by 4.
        __instance.m_width = Mathf.Max(__instance.m_width, SmallestChestWidth);
        __instance.m_height = Mathf.Max(__instance.m_height, SmallestChestHeight);
        // Ship holds are enlarged but not set to go away when empty.
        if (treasureChest)
        {
            // A treasure chest goes away once it is emptied.
            __instance.m_autoDestroyEmpty = true;
        }
    }
}

// A guardian's chest will not give up its contents until the fight is over.
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
internal static class GuardedChestLockPatch
{
    /// <summary>
    /// Returning false skips the original Interact and reports it as not handled.
    /// </summary>
    private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
    {
        try
        {
            ZNetView nview = __instance.m_rootObjectOverride != null
                ? __instance.m_rootObjectOverride
                : __instance.GetComponentInParent<ZNetView>();
            if (nview == null || !nview.IsValid() || !TreasureSpawner.IsLocked(nview.GetZDO()))
            {
                // A chest with no valid net view or no lock tag opens as usual.
                return true;
            }
            if (character != null)
            {
                character.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_guarded"));
            }
            __result = false;
            return false;
        }
        catch (Exception e)
        {
            TreasureMapsPlugin.Log.LogWarning("Guarded chest check failed: " + e.Message);
            // On error the original Interact runs, so a failed check never keeps a chest shut.
            return true;
        }
    }
}

// A treasure container owned here completes its hunt once it is gone or, for a ship, once its hold is empty.
[HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
internal static class TreasureChestEmptiedPatch
{
    /// <summary>
    /// The hunt id is recorded only when this client owns the container and its ZDO is tagged as
    /// treasure; a null state tells the postfix to do nothing.
    /// </summary>
    private static void Prefix(ZNetView ___m_nview, out string __state)
    {
        __state = null;
        ZNetView nview = ___m_nview;
        if (nview != null && nview.IsValid() && nview.IsOwner()
            && TreasureSpawner.IsTreasure(nview.GetZDO(), out string huntId, out _))
        {
            __state = huntId;
        }
    }

    private static void Postfix(Container __instance, ZNetView ___m_nview, string __state)
    {
        if (__state == null)
        {
            return;
        }
        ZNetView nview = ___m_nview;
        // If the net view is missing or invalid after the original ran, the container is treated
        // as gone and the hunt completes.
        if (nview == null || !nview.IsValid())
        {
            TreasureHuntManager.SendComplete(__state);
            return;
        }
        // A ship completes only when nobody is using its hold and the hold has no items; other
        // containers complete only through the check above.
        if (nview.GetComponent<Ship>() == null || __instance.IsInUse() || __instance.GetInventory().NrOfItems() > 0)
        {
            return;
        }
        TreasureHuntManager.SendComplete(__state);
        if (TreasureMapsPlugin.ShipwreckSalvageable.Value)
        {
            // Leave the empty wreck behind, no longer part of the hunt.
            nview.GetZDO().Set(TreasureHuntManager.HuntKey, "");
        }
        else
        {
            // Without salvage the ship is destroyed through its net view.
            nview.Destroy();
        }
    }
}
