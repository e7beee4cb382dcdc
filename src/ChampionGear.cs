using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps;

// These patches make a champion's rolled stats real: damage, durability, weight, attack speed, cost, stagger and knockback.

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
internal static class ChampionWeaponDamagePatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        // Without a damage roll the item isn't treated as a champion at all, so its extra type and
        // element below are skipped too.
        if (!DungeonWeapons.TryGet(__instance, "TreasureMaps_ChampionDamage", out float power)) return;
        if (power > 0f)
        {
            float total = __result.m_blunt + __result.m_slash + __result.m_pierce +
                          __result.m_fire + __result.m_frost + __result.m_lightning + __result.m_poison + __result.m_spirit;
            // A weapon whose damage adds up to nothing has no split to scale, so the power roll
            // adds nothing to it, and the division below never sees zero.
            if (total > 0f)
            {
                float scale = power / total; // scale every type alike, in proportion to its share
                // Each type grows by its share, so the total rises by exactly power. Slash 30,
                // fire 10, power 20 gives scale 0.5, slash 45, fire 15, total 60.
                __result.m_blunt += __result.m_blunt * scale;
                __result.m_slash += __result.m_slash * scale;
                __result.m_pierce += __result.m_pierce * scale;
                __result.m_fire += __result.m_fire * scale;
                __result.m_frost += __result.m_frost * scale;
                __result.m_lightning += __result.m_lightning * scale;
                __result.m_poison += __result.m_poison * scale;
                __result.m_spirit += __result.m_spirit * scale;
            }
        }

        // The champion's own type, on top of its existing split.
        if (DungeonWeapons.TryGet(__instance, "TreasureMaps_ChampionExtraType", out float extra) && extra > 0f &&
            __instance.m_customData.TryGetValue("TreasureMaps_ChampionExtraTypeName", out string kind))
        {
            // Only the three physical types are recognised here; any other name adds nothing.
            switch (kind)
            {
                case "Blunt": __result.m_blunt += extra; break;
                case "Slash": __result.m_slash += extra; break;
                case "Pierce": __result.m_pierce += extra; break;
            }
        }

        // Fire, Frost, Lightning, Poison or Spirit, beside whichever type the weapon itself rolled.
        if (!DungeonWeapons.TryGet(__instance, "TreasureMaps_ChampionElement", out float element) || element <= 0f) return;
        if (!__instance.m_customData.TryGetValue("TreasureMaps_ChampionElementType", out string which)) return;
        // The element is a flat amount, not scaled by the weapon's split. A missing or unknown
        // type name adds nothing even when the amount is set.
        switch (which)
        {
            case "Fire": __result.m_fire += element; break;
            case "Frost": __result.m_frost += element; break;
            case "Lightning": __result.m_lightning += element; break;
            case "Poison": __result.m_poison += element; break;
            case "Spirit": __result.m_spirit += element; break;
        }
    }
}

// A flat amount of extra durability, not scaled with what's already there.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), typeof(int))]
internal static class ChampionWeaponDurabilityPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (DungeonWeapons.TryGet(__instance, "TreasureMaps_ChampionDurability", out float extra) && extra > 0f)
            __result += extra;
    }
}

// Shown as "weight", so it has to make the weapon lighter or the display would be lying about the thing it's for.
// Scaled down rather than to an absolute number, so a Featherweight axe still weighs more than a Featherweight dagger.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight), typeof(int))]
internal static class ChampionWeaponWeightPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        // The setting is a percent of the normal weight: 60 gives 0.6 times. Above 100 clamps to
        // 1, so the trait never makes a weapon heavier.
        if (DungeonWeapons.HasTrait(__instance, "Featherweight"))
            __result *= Mathf.Clamp01(DungeonWeapons.FeatherweightWeight.Value / 100f);
    }
}

/// <summary>
/// The single-item weight is cut by the same factor, so both weight readings agree.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetNonStackedWeight))]
internal static class ChampionWeaponSingleWeightPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (DungeonWeapons.HasTrait(__instance, "Featherweight"))
            __result *= Mathf.Clamp01(DungeonWeapons.FeatherweightWeight.Value / 100f);
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
internal static class ChampionWeaponStaminaPatch
{
    private static void Postfix(Attack __instance, ItemDrop.ItemData ___m_weapon, ref float __result)
    {
        // A flat saving, floored at zero: an attack costing 12 with 15 saved costs nothing, never
        // a negative cost.
        if (DungeonWeapons.TryGet(___m_weapon, "TreasureMaps_ChampionStamina", out float saved) && saved > 0f)
            __result = Mathf.Max(0f, __result - saved);
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new System.Type[0])]
internal static class ChampionWeaponEitrPatch
{
    private static void Postfix(Attack __instance, ItemDrop.ItemData ___m_weapon, ref float __result)
    {
        // Attacks that cost no eitr are left alone.
        if (DungeonWeapons.TryGet(___m_weapon, "TreasureMaps_ChampionEitr", out float saved) && saved > 0f && __result > 0f)
            __result = Mathf.Max(0f, __result - saved);
    }
}

// Speeding the animator up speeds the swing up. The raised speed is remembered so it isn't raised again every frame,
// and forgotten once the attack is over.
[HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
internal static class ChampionWeaponSpeedPatch
{
    // What the animator's speed was left at, so a speed already raised isn't raised again.
    private static float applied = -1f;

    private static void Postfix(Character ___m_character, Animator ___m_animator)
    {
        // Only the local player's animator is sped up.
        if (___m_animator == null || ___m_character == null || ___m_character != Player.m_localPlayer) return;
        // Cleared between attacks, so the next attack's first frame is raised again.
        if (!___m_character.InAttack()) { applied = -1f; return; }

        if (!DungeonWeapons.TryGet(DungeonWeapons.Weapon(___m_character), "TreasureMaps_ChampionSpeed", out float gain) || gain <= 0f) return;
        float current = ___m_animator.speed;
        // A near-zero speed is left alone. If the game has reset the speed since, it no longer
        // matches applied and is raised again. Speed 1 with gain 20 becomes 1.2, and the next
        // frame sees 1.2 and stops.
        if (current < 0.01f || Mathf.Approximately(current, applied)) return;
        applied = current * (1f + gain / 100f);
        ___m_animator.speed = applied;
    }
}

// Stagger and knockback are multiplied on the hit itself, so a charged attack still staggers its enemy more than a
// quick one rather than this flattening the difference.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class ChampionWeaponHitPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        // Runs before the hit is applied, and only for weapon hits on creatures, never on players. A hit with no
        // skill, such as the damage thorns send back, is not a weapon's.
        if (hit == null || __instance == null || __instance is Player || hit.m_skill == Skills.SkillType.None) return;

        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker != Player.m_localPlayer) return;

        ItemDrop.ItemData weapon = DungeonWeapons.Weapon(attacker);
        // Only weapons with a damage roll count as champions here.
        if (!DungeonWeapons.TryGet(weapon, "TreasureMaps_ChampionDamage", out _)) return;

        // Health percentage is 0 to 1, the setting a percent. With 30 and a bonus of 50, an enemy
        // under 30% health takes 1.5 times the damage.
        if (DungeonWeapons.HasTrait(weapon, "Executioner") && __instance.GetHealthPercentage() * 100f < DungeonWeapons.ExecutionerHealth.Value)
            hit.m_damage.Modify(1f + DungeonWeapons.ExecutionerBonus.Value / 100f);

        if (DungeonWeapons.TryGet(weapon, "TreasureMaps_ChampionStagger", out float stagger) && stagger > 0f)
            hit.m_staggerMultiplier *= 1f + stagger / 100f;

        if (DungeonWeapons.TryGet(weapon, "TreasureMaps_ChampionKnockback", out float knockback) && knockback > 0f)
            hit.m_pushForce *= 1f + knockback / 100f;

        // A flat heal per damaging hit, not a share of the damage. Since this runs before the hit
        // lands, the killing blow still heals.
        if (DungeonWeapons.TryGet(weapon, "TreasureMaps_ChampionLifesteal", out float steal) && steal > 0f && !__instance.IsDead() && hit.GetTotalDamage() > 0f)
            attacker.Heal(steal, showText: true);
    }
}

// A timed block while holding a ParryStagger weapon staggers the attacker, even one the game wouldn't stagger on a block.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
internal static class ChampionWeaponParryPatch
{
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

    private const float MaximumParryTimer = 0.25f;
    private const float NotBlocking = -1f;

    // GetCurrentBlocker isn't public: the item that was blocking when the blow landed.
    private static readonly System.Reflection.MethodInfo CurrentBlocker =
        AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

    /// <summary>
    /// Whether the block counts as a parry is settled before the game's block runs, then handed to
    /// Postfix through __state.
    /// </summary>
    private static void Prefix(Humanoid __instance, out bool __state)
    {
        __state = false;
        // A traitless weapon has nothing to count.
        if (__instance is not Player || DungeonWeapons.ParryHandledElsewhere) return;
        if (!DungeonWeapons.HasTrait(__instance.GetCurrentWeapon(), "ParryStagger")) return;

        ItemDrop.ItemData blocker = CurrentBlocker?.Invoke(__instance, null) as ItemDrop.ItemData;
        float timer = BlockTimer(__instance);
        // A parry needs a blocker that has a timed-block bonus, a block actually in progress, and
        // the block started less than 0.25 seconds ago.
        __state = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f &&
                  timer != NotBlocking && timer < MaximumParryTimer;
    }

    private static void Postfix(bool __result, bool __state, HitData hit, Character attacker)
    {
        // Only on a block that succeeded, and never on an attacker the game already staggers when
        // blocked, so it isn't staggered twice.
        if (!__state || !__result || attacker == null || attacker.m_staggerWhenBlocked || hit == null) return;
        attacker.Stagger(-hit.m_dir);
    }
}

// Each trait has to say what it does, or it's a number on the weapon with a name nobody knows - so these ride on
// GetTooltip, ahead of the game's own stat lines.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ChampionWeaponTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (!DungeonWeapons.IsChampion(item)) return;
        // Prepended, so the trait lines come before the game's own.
        __result = DungeonWeapons.Tooltip(item) + __result;
    }
}

// Champion armour adds its rolled armour on top of the piece's own.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
internal static class ChampionArmorPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (DungeonWeapons.TryGet(__instance, "TreasureMaps_ChampionArmor", out float extra) && extra > 0f)
            __result += extra;
    }
}

// Movement speed, stamina and health regeneration and carry weight from worn champion pieces.
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
internal static class ChampionArmorMovePatch
{
    private static void Postfix(Character ___m_character, ref float speed)
    {
        if (___m_character == null || ___m_character != Player.m_localPlayer) return;
        float bonus = DungeonWeapons.Worn("TreasureMaps_ChampionMove");
        // Multiplies the speed: a worn total of 10 gives 1.1 times.
        if (bonus > 0f) speed *= 1f + bonus / 100f;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
internal static class ChampionArmorStaminaRegenPatch
{
    private static void Postfix(Character ___m_character, ref float staminaMultiplier)
    {
        if (___m_character == null || ___m_character != Player.m_localPlayer) return;
        // Added to the multiplier, not multiplied: 20 adds 0.2.
        staminaMultiplier += DungeonWeapons.Worn("TreasureMaps_ChampionStaminaRegen") / 100f;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
internal static class ChampionArmorHealthRegenPatch
{
    private static void Postfix(Character ___m_character, ref float regenMultiplier)
    {
        if (___m_character == null || ___m_character != Player.m_localPlayer) return;
        regenMultiplier += DungeonWeapons.Worn("TreasureMaps_ChampionHealthRegen") / 100f;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyMaxCarryWeight))]
internal static class ChampionArmorCarryPatch
{
    private static void Postfix(Character ___m_character, ref float limit)
    {
        if (___m_character == null || ___m_character != Player.m_localPlayer) return;
        limit += DungeonWeapons.Worn("TreasureMaps_ChampionCarry");
    }
}

// Stalwart armour cuts how much stagger a hit builds up.
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStagger))]
internal static class ChampionArmorStalwartPatch
{
    private static void Postfix(Character ___m_character, ref float use)
    {
        if (___m_character == null || ___m_character != Player.m_localPlayer) return;
        // A reduction of 40 leaves 0.6 of the stagger. 100 or more clamps to zero stagger.
        if (DungeonWeapons.WornTrait("Stalwart"))
            use *= Mathf.Clamp01(1f - DungeonWeapons.StalwartReduction.Value / 100f);
    }
}

// Worn elemental resistances, applied on top of the armour's own damage modifiers.
[HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
internal static class ChampionArmorResistPatch
{
    /// <summary>
    /// One list reused by every call and cleared before it is filled.
    /// </summary>
    private static readonly List<HitData.DamageModPair> pairs = new List<HitData.DamageModPair>();

    private static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
    {
        if (__instance != Player.m_localPlayer) return;
        List<string> resists = DungeonWeapons.WornResists();
        if (resists.Count == 0) return;

        pairs.Clear();
        foreach (string resist in resists)
        {
            HitData.DamageType type;
            switch (resist)
            {
                case "Fire": type = HitData.DamageType.Fire; break;
                case "Frost": type = HitData.DamageType.Frost; break;
                case "Lightning": type = HitData.DamageType.Lightning; break;
                case "Poison": type = HitData.DamageType.Poison; break;
                case "Spirit": type = HitData.DamageType.Spirit; break;
                // Names outside the five elements are skipped rather than guessed at.
                default: continue;
            }
            pairs.Add(new HitData.DamageModPair { m_type = type, m_modifier = HitData.DamageModifier.Resistant });
        }
        mods.Apply(pairs);
    }
}

// Thorns armour sends a share of a melee hit back at whatever struck it.
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class ChampionArmorThornsPatch
{
    private static void Prefix(Character __instance, HitData hit, out float __state)
    {
        __state = 0f;
        // Melee hits on the local player only, measured before the game handles the hit.
        if (hit == null || hit.m_ranged || __instance != Player.m_localPlayer || __instance.IsDead()) return;
        if (!DungeonWeapons.WornTrait("Thorns")) return;
        __state = hit.GetTotalDamage();
    }

    private static void Postfix(Character __instance, HitData hit, float __state)
    {
        if (__state <= 0f || hit == null) return;
        Character attacker = hit.GetAttacker();
        // Never reflected at players or at an attacker that's already dead.
        if (attacker == null || attacker is Player || attacker.IsDead()) return;

        // 50 damage with a 20 percent setting sends 10 back.
        float back = __state * DungeonWeapons.ThornsPercent.Value / 100f;
        if (back <= 0f) return;

        HitData rebound = new HitData
        {
            m_point = attacker.GetCenterPoint(),
            m_dir = (attacker.transform.position - __instance.transform.position).normalized,
        };
        // Sent back as untyped damage, not in the split of the original hit.
        rebound.m_damage.m_damage = back;
        // The reflected hit is credited to the player who was struck.
        rebound.SetAttacker(__instance);
        attacker.Damage(rebound);
    }
}

// A champion shield's rolled block power on top of its own.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int))]
internal static class ChampionBlockPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (__instance == null) return;
        if (DungeonWeapons.TryGet(__instance, "TreasureMaps_ChampionBlock", out float extra) && extra > 0f)
            __result += extra;
    }
}

// Hearty and Tireless add to the food totals while equipped.
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
internal static class ChampionVitalityPatch
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina)
    {
        if (__instance != Player.m_localPlayer) return;
        // Each trait's total from equipped gear is added straight onto the food values.
        hp += DungeonWeapons.EquippedTrait("Hearty");
        stamina += DungeonWeapons.EquippedTrait("Tireless");
    }
}

// Flat armour from worn champion pieces, added to the body armour total.
[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
internal static class ChampionFlatArmorPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        if (__instance != Player.m_localPlayer) return;
        __result += DungeonWeapons.Worn("TreasureMaps_ChampionFlatArmor");
    }
}
