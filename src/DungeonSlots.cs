/*
 * Maps slot indices to zone-aligned centres and back. Center puts even slots on the +Ring column
 * and odd slots on the −Ring column, steps Spacing along z, then snaps the point to its zone's
 * centre. SlotAt checks a square of half-width Half around each centre, only for heights at or
 * above InteriorHeight.
 */
using System;
using UnityEngine;

namespace TreasureMaps
{
    // A separate space for every group of players, high above the map.
    //
    // 32 slots in two columns, alternating between x = 9,600 m and x = -9,600 m, 512 m apart
    // along z and centred on zero. Only positions above the interior height belong to a slot.
    internal static class DungeonSlots
    {
        internal const int Count = 32;
        /// <summary>Half the width of a slot.</summary>
        internal const float Half = 240f;
        private const float Ring = 9600f;
        private const float Spacing = 512f;
        private const int PerSide = 16;
        /// <summary>Anything lower is not inside a slot.</summary>
        internal const float InteriorHeight = 3000f;

        internal static Vector3 Center(int slot)
        {
            float x = slot % 2 == 0 ? Ring : -Ring;
            // Before snapping, slot 0 is at x 9,600, z −3,840, and slot 31 is at x −9,600, z
            // 3,840.
            float z = -((PerSide - 1) * Spacing / 2f) + (slot / 2) * Spacing;
            return ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(x, 0f, z)));
        }

        /// <summary>The slot containing a position, or -1 when it is below the interior height or outside every slot.</summary>
        internal static int SlotAt(Vector3 position)
        {
            // Positions below the interior height are never in a slot. SlotAt returns the first
            // slot whose square contains the point.
            if (position.y < InteriorHeight) return -1;
            for (int i = 0; i < Count; i++)
            {
                Vector3 center = Center(i);
                if (Mathf.Abs(position.x - center.x) <= Half && Mathf.Abs(position.z - center.z) <= Half) return i;
            }
            return -1;
        }
    }
}
