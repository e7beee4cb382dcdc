using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    // Sends "complete" the instant the guardian dies. Only instances with a valid
    // ZNetView and ZDO that are marked as treasure report the completion.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class GuardianDeathPatch
    {
        private static void Prefix(Character __instance, ZNetView ___m_nview)
        {
            if (!Guardians.IsGuardian(__instance)) return;

            ZNetView nview = ___m_nview;
            // Escort and treasure checks need the ZDO, so a guardian without a view or ZDO never
            // reports completion.
            if (nview == null || nview.GetZDO() == null) return;

            // Guard escorts aren't guardians.
            if (TreasureSpawner.IsEscort(nview.GetZDO())) return;

            if (TreasureSpawner.IsTreasure(nview.GetZDO(), out string hash, out _))
                TreasureHuntManager.SendComplete(hash);
        }
    }

    // Drops the guardian's loot for its biome when drops are enabled. Boss guardians
    // get their own table.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    internal static class GuardianLootPatch
    {
        private static void Postfix(CharacterDrop __instance, bool ___m_dropsEnabled)
        {
            try
            {
                Character character = __instance.GetComponent<Character>();
                if (!Guardians.TryGetBiome(character, out Heightmap.Biome biome)) return;

                // The biome check comes first so non-guardians return before drop settings are
                // read.
                if (!___m_dropsEnabled) return;

                ZNetView nview = character.GetComponent<ZNetView>();
                Loot.DropGuardianLoot(__instance, character, biome, TreasureSpawner.IsBoss(nview != null ? nview.GetZDO() : null));
                // Unregistering after the drop means this guardian cannot drop loot a second time.
                Guardians.Unregister(character);
            }
            catch (System.Exception e)
            {
                // Exceptions are logged rather than rethrown so that a loot failure does not break
                // the original death handling.
                Debug.LogWarning("[TreasureMaps] Guardian loot failed: " + e);
            }
        }
    }

    // Treasure chests and ships with a large hold get an inventory of at least 6x4.
    // Both ride the spawn-scope flags for fresh spawns; otherwise the object's ZDO is
    // checked, which also covers spawns past a restart. Treasure chests auto-destroy
    // once empty.
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class TreasureChestAwakePatch
    {
        private static void Prefix(Container __instance)
        {
            // Spawn-scope flags are checked first because a fresh spawn's ZDO may not carry the
            // treasure markers yet when Awake runs.
            bool chest = TreasureSpawner.SpawningChest;
            bool ship = TreasureSpawner.SpawningShip;
            if (!chest && !ship)
            {
                // The root override takes precedence, since the container's view can sit on a
                // different object than its parent chain.
                ZNetView nview = (__instance.m_rootObjectOverride != null
                    ? __instance.m_rootObjectOverride
                    : __instance.GetComponentInParent<ZNetView>());
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null) return;

                if (nview.GetComponent<Ship>() != null)
                {
                    ship = TreasureSpawner.HasLargeHold(zdo);
                }
                else
                {
                    chest = TreasureSpawner.IsTreasure(zdo, out _, out _);
                }
            }
            if (!chest && !ship) return;

            // Max only ever enlarges the inventory, so a prefab already wider or taller than 6x4
            // keeps its own size.
            __instance.m_width = Mathf.Max(__instance.m_width, 6);
            __instance.m_height = Mathf.Max(__instance.m_height, 4);

            if (chest)
            {
                __instance.m_autoDestroyEmpty = true;
            }
        }
    }

    // Empty treasure holds close their hunt.
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    internal static class TreasureChestEmptiedPatch
    {
        private static void Prefix(ZNetView ___m_nview, out string __state)
        {
            // A null state tells the postfix to do nothing, and the hash is read before the
            // original method can destroy the object.
            __state = null;

            ZNetView z = ___m_nview;
            if (z != null && z.IsValid() && z.IsOwner()
                && TreasureSpawner.IsTreasure(z.GetZDO(), out string hash, out _))
            {
                __state = hash;
            }
        }

        private static void Postfix(Container __instance, ZNetView ___m_nview, string __state)
        {
            // Only owners of a valid treasure ZDO set a hash in the prefix, so non-owners and
            // ordinary containers exit here.
            if (__state == null) return;

            ZNetView z = ___m_nview;
            // CheckForChanges can destroy an auto-destroy chest once it is empty, leaving the view
            // invalid, so the hunt is completed here without touching the object.
            if (z == null || !z.IsValid())
            {
                TreasureHuntManager.SendComplete(__state);
                return;
            }

            // Chests keep their m_autoDestroyEmpty behaviour; ships get cleaned up here
            // instead, once the hold is empty and no longer in use.
            if (z.GetComponent<Ship>() == null || __instance.IsInUse() || __instance.GetInventory().NrOfItems() > 0) return;
            TreasureHuntManager.SendComplete(__state);
            // A salvageable hull stays; its hunt is cleared on the ZDO instead.
            if (TreasureMapsPlugin.ShipwreckSalvageable.Value)
            {
                // Blanking the hunt key keeps later empty checks on this hull from completing the
                // hunt again.
                z.GetZDO().Set(TreasureHuntManager.HuntKey, "");
                return;
            }
            z.Destroy();
        }
    }
}
