using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class RegisterRpcPatch
    {
        private static void Postfix()
        {
            Rpc.RegisterAll();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ClearCachesPatch
    {
        private static void Postfix()
        {
            BiomeCatalog.ClearCaches();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ClearIdolsPatch
    {
        private static void Postfix()
        {
            IdolCatalog.Clear();
            GemCatalog.Clear();
        }
    }

    // When no minimap pin was removed, a treasure pin near the spot is removed instead.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin) , new System.Type[] { typeof(Vector3), typeof(float) })]
    internal static class RemoveTreasurePinPatch
    {
        private static void Postfix(Vector3 pos, float radius, ref bool __result)
        {
            // Only takes over when the game removed no pin, so ordinary pins keep their own
            // behavior.
            if (__result || TreasureHuntManager.Instance == null)
            {
                return;
            }
            __result = TreasureHuntManager.Instance.RemovePinNear(pos, radius);
        }
    }

    // Opening, closing and updating the trader screen drives the map panel too.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    internal static class StoreShowPatch
    {
        private static void Postfix(StoreGui __instance, Trader trader)
        {
            // A panel failure is logged and swallowed so the trader screen still opens.
            try
            {
                HildirMapPanel.Show(__instance, trader);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[TreasureMaps] Could not open the map panel: " + e);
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

    [HarmonyPatch(typeof(StoreGui), "Update")]
    internal static class StoreUpdatePatch
    {
        private static void Postfix(StoreGui __instance)
        {
            HildirMapPanel.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class GuardianAwakePatch
    {
        /// <summary>
        /// Boss stats go in before Awake runs, so anything Awake derives from them already sees the
        /// boss values.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && TreasureSpawner.IsBoss(nview.GetZDO()))
            {
                TreasureSpawner.ApplyBossStats(__instance);
            }
        }

        private static void Postfix(Character __instance, ZNetView ___m_nview)
        {
            ZNetView nview = ___m_nview;
            // Guardians are recognized from ZDO data, which is only available once Awake has set
            // up the net view.
            if (nview == null || nview.GetZDO() == null)
            {
                return;
            }
            if (TreasureSpawner.IsTreasure(nview.GetZDO(), out _, out Heightmap.Biome biome))
            {
                Guardians.Register(__instance, biome);
            }
        }
    }

    /// <summary>The enemy HUD treats guardians like bosses: every Character.IsBoss check
    /// in it also accepts guardians.</summary>
    [HarmonyPatch]
    internal static class GuardianBossBarPatch
    {
        private static readonly MethodInfo IsBoss = AccessTools.Method(typeof(Character), nameof(Character.IsBoss));
        private static readonly MethodInfo IsBossOrGuardian = AccessTools.Method(typeof(GuardianBossBarPatch), nameof(BossOrGuardian));

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Methods missing from EnemyHud are skipped, so the patch applies to whichever ones
            // exist.
            foreach (string methodName in new[] { "LateUpdate", "TestShow", "ShowHud", "UpdateHuds" })
            {
                MethodInfo method = AccessTools.Method(typeof(EnemyHud), methodName);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        private static bool BossOrGuardian(Character character)
        {
            return character != null && (character.IsBoss() || Guardians.IsGuardian(character));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(IsBoss))
                {
                    // The virtual call is swapped for a static call taking the same instance
                    // argument, so the stack stays balanced.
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
            // The boss check runs on the ZDO, with null passed when the character has no net view.
            string prefixToken = TreasureSpawner.IsBoss(nview != null ? nview.GetZDO() : null) ? "$tm_boss_prefix" : "$tm_guardian_prefix";
            __result = Localization.instance.Localize(prefixToken) + " " + __result;
        }
    }
}
