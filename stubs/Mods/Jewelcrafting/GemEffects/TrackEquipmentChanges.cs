// Stand-in for Jewelcrafting's equipment tracking: sums the gem effects of what a player wears and holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Jewelcrafting.GemEffects
{
    public static class TrackEquipmentChanges
    {
        /// <summary>Item custom data holding the gems socketed into it: prefab names, comma-separated.</summary>
        public const string SocketsKey = "Jewelcrafting_Sockets";

        private static readonly Dictionary<Player, EquipmentEffects> trackers = new Dictionary<Player, EquipmentEffects>();

        /// <summary>The player's current effect totals, recalculated when the equipped items change.</summary>
        public static Dictionary<Effect, float> EffectsOf(Player player)
        {
            if (!trackers.TryGetValue(player, out EquipmentEffects tracker))
            {
                trackers[player] = tracker = new EquipmentEffects { player = player };
            }
            tracker.Update();
            return tracker.Totals;
        }

        public class EquipmentEffects
        {
            public Player player;
            /// <summary>Items held in the hands count at this share of their power.</summary>
            public float weaponMultiplier = 1f;
            public readonly Dictionary<Effect, float> Totals = new Dictionary<Effect, float>();
            private readonly List<ItemDrop.ItemData> seen = new List<ItemDrop.ItemData>();

            public void Update()
            {
                List<ItemDrop.ItemData> equipped = player.GetInventory().GetEquippedItems();
                if (Same(equipped)) return;
                seen.Clear();
                seen.AddRange(equipped);
                Totals.Clear();
                foreach (ItemDrop.ItemData item in equipped)
                {
                    CalculateEffects(item);
                }
            }

            /// <summary>Adds the powers of the gems socketed into one item, on each location the item fills.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void CalculateEffects(ItemDrop.ItemData item)
            {
                if (!item.m_customData.TryGetValue(SocketsKey, out string sockets)) return;
                float multiplier = Utils.GetGemLocation(item.m_shared, player) == GemLocation.Weapon ? weaponMultiplier : 1f;
                GemLocation[] locations = { Utils.GetGemLocation(item.m_shared, player), Utils.GetItemGemLocation(item) };
                foreach (string gem in sockets.Split(','))
                {
                    if (!Jewelcrafting.EffectPowers.TryGetValue(gem.Trim().GetStableHashCode(), out var powers)) continue;
                    var seeds = new Dictionary<string, uint>();
                    foreach (string type in System.Enum.GetNames(typeof(GemType)))
                    {
                        seeds[type] = (uint)(gem + type).GetStableHashCode();
                    }
                    foreach (GemLocation location in locations)
                    {
                        if (powers.TryGetValue(location, out List<EffectPower> list))
                        {
                            ApplyEffectPowers(list, seeds, multiplier);
                        }
                    }
                }
            }

            /// <summary>Rolls each power from its colour's seed and adds it, times the multiplier, to the totals.</summary>
            public void ApplyEffectPowers(List<EffectPower> powers, Dictionary<string, uint> seeds, float multiplier)
            {
                foreach (EffectPower power in powers)
                {
                    float roll = seeds.TryGetValue(power.Type.ToString(), out uint seed) ? seed % 1001 / 1000f : 0f;
                    Totals.TryGetValue(power.Effect, out float total);
                    Totals[power.Effect] = total + Mathf.Lerp(power.MinPower, power.MaxPower, roll) * multiplier;
                }
            }

            private bool Same(List<ItemDrop.ItemData> equipped)
            {
                if (equipped.Count != seen.Count) return false;
                for (int i = 0; i < seen.Count; i++)
                {
                    if (seen[i] != equipped[i]) return false;
                }
                return true;
            }
        }
    }
}
