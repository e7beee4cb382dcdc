using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    /// <summary>
    /// Seals a dungeon's entrance with two exit walls across the doorway, side walls out to the
    /// rock and extra rows up to the ceiling.
    /// </summary>
    internal static class DungeonSealDoor
    {
        private const float SmallestFacingSquared = 0.01f;
        private const float SmallestSize = 0.1f;
        private const float SmallestWallScale = 0.25f;
        private const float LargestWallScale = 4f;
        private const float MostOverlap = 0.15f;
        private const float OverlapShare = 0.05f;
        private const int MostWallsPerSide = 12;
        private const int MostExtraRows = 8;
        private const float EntryDepth = 4f;
        private const float EntryLift = 0.5f;
        private const float SmallestGap = 0.05f;
        private const float ProbeOffset = 0.05f;
        private const float ProbeReach = 40f;
        // Sinks the wall into the stone past the measured face.
        private const float RockPadding = 0.3f;
        // Each corner of a mesh's bounds is carried into the prefab's own space,
        // so the box covers the whole model.
        private const int BoxCorners = 8;
        private const int CornerYBit = 2;
        private const int CornerZBit = 4;
        /// <summary>
        /// Used when a prefab has no usable mesh: x is width, y height and z depth.
        /// </summary>
        private static readonly Vector3 FallbackDoorSize = new Vector3(4f, 4f, 0.5f);
        private static readonly Vector3 FallbackWallSize = new Vector3(4f, 2f, 0.5f);

        // Fractions of a column's width where the ceiling above it is probed.
        private static readonly float[] CeilingProbes = { -0.4f, 0f, 0.4f };

        // Fractions of the wall's height where the rock to each side is probed.
        private static readonly float[] SideProbes = { 0.15f, 0.5f, 0.85f };

        // Stored on each placed wall so it is set up the same way when loaded.
        internal static readonly int WallKey = "TreasureMaps_DungeonWall".GetStableHashCode();
        internal static readonly int WallScaleKey = "TreasureMaps_DungeonWallScale".GetStableHashCode();
        internal static readonly int ExitKey = "TreasureMaps_DungeonExit".GetStableHashCode();
        internal static readonly int StretchKey = "TreasureMaps_DungeonStretch".GetStableHashCode();

        private static GameObject prefab;
        private static bool searched;
        private static GameObject sidePrefab;
        private static bool sideSearched;

        /// <summary>
        /// The first listed id that has a ZNetView wins, since Place discards copies without one.
        /// The result, even null, is kept until Reset. While ZNetScene is missing nothing is marked
        /// searched, so a later call tries again.
        /// </summary>
        private static GameObject Prefab()
        {
            if (searched || ZNetScene.instance == null)
            {
                return prefab;
            }
            searched = true;
            foreach (string id in BiomeCatalog.SplitList(TreasureMapsPlugin.DungeonDoorPrefab.Value))
            {
                GameObject candidate = ZNetScene.instance.GetPrefab(id);
                if (candidate != null && candidate.GetComponent<ZNetView>() != null)
                {
                    prefab = candidate;
                    break;
                }
            }
            return prefab;
        }

        // Locations whose name starts with one of the configured prefixes are sealed.
        internal static bool Sealed(string locationName)
        {
            foreach (string prefix in BiomeCatalog.SplitList(TreasureMapsPlugin.DungeonSealedTypes.Value))
            {
                if (locationName.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Forgets the cached prefabs so they are looked up again.
        internal static void Reset()
        {
            prefab = null;
            searched = false;
            sidePrefab = null;
            sideSearched = false;
        }

        // Walls off the entrance of the dungeon in the given slot and returns
        // where a player arrives inside it.
        internal static bool Seal(int slot, out Vector3 entry, out Quaternion rotation)
        {
            // Set first so every false return still assigns both.
            entry = Vector3.zero;
            rotation = Quaternion.identity;

            Room instance = EntranceRoom(slot);
            RoomConnection entrance = instance != null ? instance.GetEntrance() : null;
            if (entrance == null)
            {
                TreasureMapsPlugin.Log.LogWarning("The dungeon has no entrance to seal.");
                return false;
            }

            // It sets the walls' facing and moves the arrival point into the dungeon.
            Vector3 inward = Inward(instance, entrance);

            GameObject source = Prefab();
            if (source == null)
            {
                TreasureMapsPlugin.Log.LogWarning("No exit door prefab found; set ExitDoorPrefab under 3e - Dungeons.");
                return false;
            }
            Quaternion facing = Quaternion.LookRotation(inward);
            Vector3 side = facing * Vector3.right;

            Vector3 floor = entrance.transform.position;

            // Floored at 0.1 so a zero or negative setting still gives a wall.
            float scale = Mathf.Max(SmallestSize, TreasureMapsPlugin.DungeonDoorScale.Value);
            Bounds local = LocalBounds(source, FallbackDoorSize);
            float width = local.size.x * scale;
            int placed = 0;
            foreach (float sign in new[] { -1f, 1f })
            {
                // Used as the stretch, sign mirrors the left doorway wall on its x axis, and Anchor
                // mirrors the centre offset the same way so the wall still stands on bottomCenter.
                // Each doorway wall is width wide and centred width/2 either side of the entrance,
                // so the pair covers -width to +width: bounds 2 m wide at scale 1.5 give walls
                // centred at ±1.5 and 6 m covered.
                Vector3 bottomCenter = floor + side * (sign * width / 2f);
                if (Place(source, Anchor(bottomCenter, facing, local, scale, sign), facing, scale, true, sign) != null)
                {
                    placed++;
                }
            }
            // One placed doorway wall is enough to go on. With none there is no seal and no side
            // walls.
            if (placed == 0)
            {
                return false;
            }

            GameObject wallPrefab = SidePrefab();
            // Zero or less places no side walls.
            int wallsPerSide = Mathf.Max(0, TreasureMapsPlugin.DungeonDoorWallsPerSide.Value);
            if (wallPrefab != null && wallsPerSide > 0)
            {
                Bounds sideLocal = LocalBounds(wallPrefab, FallbackWallSize);
                float wallHeight = local.size.y * scale;
                // Side walls are scaled so their height matches the doorway walls, kept within
                // 0.25 to 4: a 4 m doorway and a 2 m side prefab give 2.
                float wallScale = Mathf.Clamp(wallHeight / Mathf.Max(SmallestSize, sideLocal.size.y), SmallestWallScale, LargestWallScale);
                float openWidth = width;
                float sideWidth = sideLocal.size.x * wallScale;
                // Side walls overlap their neighbours a little so no gap shows.
                float overlap = Mathf.Min(MostOverlap, sideWidth * OverlapShare);

                // Each entry is the offset along side from the entrance and the column's width.
                // The doorway walls are included so they are capped too.
                List<Vector2> columns = new List<Vector2>
                {
                    new Vector2(-width / 2f, width),
                    new Vector2(width / 2f, width)
                };
                foreach (float sign in new[] { -1f, 1f })
                {
                    // The probes start just past the doorway walls, so the distance is measured
                    // from their outer edge.
                    float reachedOut = RockDistance(floor, side * sign, openWidth, wallHeight);
                    int wanted = wallsPerSide;
                    float farSpan = sideWidth;
                    // With rock found, the side is split into equal walls that just reach it: rock
                    // 9.3 m out and 4 m walls give 3 walls of 3.1 m. With no rock, the configured
                    // number of full-width walls is used.
                    if (reachedOut > 0f)
                    {
                        wanted = Mathf.Clamp(Mathf.CeilToInt(reachedOut / sideWidth), 1, MostWallsPerSide);
                        farSpan = reachedOut / wanted;
                    }
                    // Widens or narrows the wall along x to its span plus the overlap: a 3.1 m
                    // span, 0.15 overlap and 4 m walls give 0.8125.
                    float sideStretch = (farSpan + overlap) / Mathf.Max(SmallestSize, sideWidth);
                    for (int index = 0; index < wanted; index++)
                    {
                        // Side walls start at openWidth, the outer edge of the doorway walls, and
                        // run end to end outward: the second 3.1 m wall is centred at openWidth +
                        // 4.65.
                        float centre = openWidth + farSpan * (index + 0.5f);
                        Vector3 bottomCenter = floor + side * (sign * centre);
                        Place(wallPrefab, Anchor(bottomCenter, facing, sideLocal, wallScale, sideStretch), facing, wallScale, false, sideStretch);
                        columns.Add(new Vector2(sign * centre, farSpan));
                    }
                }
                // Each column is stacked up to the ceiling above it.
                FillToCeiling(wallPrefab, sideLocal, wallScale, sideWidth, overlap, floor, side, facing, wallHeight, columns);
            }

            Arrival(entrance, inward, out entry, out rotation);
            return true;
        }

        // The first entrance room whose position falls in the slot.
        internal static Room EntranceRoom(int slot)
        {
            foreach (Room room in Object.FindObjectsByType<Room>(FindObjectsSortMode.None))
            {
                if (room != null && room.m_entrance && DungeonSlots.SlotAt(room.transform.position) == slot)
                {
                    return room;
                }
            }
            return null;
        }

        // Points from the entrance towards the room's position, flattened.
        internal static Vector3 Inward(Room room, RoomConnection entrance)
        {
            Vector3 inward = room.transform.position - entrance.transform.position;
            inward.y = 0f;
            // A room position within 0.1 m of the entrance horizontally gives no usable direction,
            // so the entrance's backward axis is used instead.
            if (inward.sqrMagnitude < SmallestFacingSquared)
            {
                inward = -entrance.transform.forward;
            }
            // Flattened again because the fallback axis may tilt.
            inward.y = 0f;
            inward.Normalize();
            return inward;
        }

        // Players arrive a few metres in from the entrance, facing into the dungeon.
        internal static void Arrival(RoomConnection entrance, Vector3 inward, out Vector3 entry, out Quaternion rotation)
        {
            entry = entrance.transform.position + inward * EntryDepth + Vector3.up * EntryLift;
            rotation = Quaternion.LookRotation(inward);
        }

        // Adds rows on top of each column until the ceiling above it is reached.
        private static void FillToCeiling(GameObject sidePrefab, Bounds side, float sideScale, float width, float overlap, Vector3 floor, Vector3 right, Quaternion facing, float height, List<Vector2> columns)
        {
            foreach (Vector2 column in columns)
            {
                Vector3 bottom = floor + right * column.x;
                float gap = CeilingGap(bottom, right, column.y, height);
                // Gaps of 0.05 m or less need no row.
                if (gap <= SmallestGap)
                {
                    continue;
                }
                // Rows needed to close the gap, 1 to 8: a 5 m gap over 4 m walls gives 2 rows,
                // their bottoms at 3.95 and 7.95.
                int extra = Mathf.Clamp(Mathf.CeilToInt(gap / height), 1, MostExtraRows);
                // Uses the column's own width, so the doorway columns are capped with side walls
                // widened to match.
                float stretch = (column.y + overlap) / Mathf.Max(SmallestSize, width);
                for (int row = 0; row < extra; row++)
                {
                    // Each row sits slightly lower so it overlaps the one below.
                    Vector3 bottomCenter = bottom + Vector3.up * (height * (row + 1) - SmallestGap);
                    Place(sidePrefab, Anchor(bottomCenter, facing, side, sideScale, stretch), facing, sideScale, false, stretch);
                }
            }
        }

        // Measured from the top of a column's bottom wall, so the wall already
        // there never counts as what it caps.
        private static float CeilingGap(Vector3 bottom, Vector3 right, float columnWidth, float height)
        {
            // Only these layers count as ceiling.
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small");
            float reachedUp = 0f;
            bool hit = false;
            foreach (float across in CeilingProbes)
            {
                // Each probe starts 0.05 m above the bottom wall's top and reaches 40 m, so the
                // distance is the rest of the gap.
                if (!Physics.Raycast(bottom + right * (columnWidth * across) + Vector3.up * (height + ProbeOffset), Vector3.up, out RaycastHit reach, ProbeReach, mask))
                {
                    continue;
                }
                // A hit on a seal wall drops that probe entirely; the ray does not go on to the
                // rock behind it.
                if (reach.collider.GetComponentInParent<DungeonSealMark>() != null)
                {
                    continue;
                }
                hit = true;
                reachedUp = Mathf.Max(reachedUp, reach.distance + RockPadding);
            }
            // No ceiling within reach counts as one wall height, so the column still gets one row.
            return hit ? reachedUp : height;
        }

        /// <summary>
        /// Same lookup as Prefab, over the wall prefab list.
        /// </summary>
        private static GameObject SidePrefab()
        {
            if (sideSearched || ZNetScene.instance == null)
            {
                return sidePrefab;
            }
            sideSearched = true;
            foreach (string id in BiomeCatalog.SplitList(TreasureMapsPlugin.DungeonDoorWallPrefab.Value))
            {
                GameObject candidate = ZNetScene.instance.GetPrefab(id);
                if (candidate != null && candidate.GetComponent<ZNetView>() != null)
                {
                    sidePrefab = candidate;
                    break;
                }
            }
            return sidePrefab;
        }

        /// <summary>
        /// Destroys the copy and returns null when it has no ZDO, so every wall kept is networked.
        /// </summary>
        private static GameObject Place(GameObject source, Vector3 position, Quaternion rotation, float scale, bool exit, float stretch = 1f)
        {
            GameObject wall = Object.Instantiate(source, position, rotation);
            ZNetView view = wall.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                Object.Destroy(wall);
                return null;
            }
            ZDO zdo = view.GetZDO();
            // The keys are written before Apply because Apply reads them back.
            zdo.Set(WallKey, true);
            zdo.Set(WallScaleKey, scale);
            zdo.Set(ExitKey, exit);
            zdo.Set(StretchKey, stretch);
            Apply(wall, zdo);
            return wall;
        }

        // Distance to the rock along one side of the doorway, the farthest of the
        // probes. The seal's own walls are skipped.
        private static float RockDistance(Vector3 floor, Vector3 outward, float from, float height)
        {
            // Only these layers count as rock.
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "Default_small");
            float reachedOut = 0f;
            foreach (float across in SideProbes)
            {
                if (!Physics.Raycast(floor + outward * (from + ProbeOffset) + Vector3.up * (height * across), outward, out RaycastHit reach, ProbeReach, mask))
                {
                    continue;
                }
                if (reach.collider.GetComponentInParent<DungeonSealMark>() != null)
                {
                    continue;
                }
                reachedOut = Mathf.Max(reachedOut, reach.distance + RockPadding);
            }
            // 0 when no probe hits rock, which makes Seal fall back to the configured wall count.
            return reachedOut;
        }

        // True when every object from the node up to the root is active.
        private static bool Shown(Transform node, Transform root)
        {
            // If root is not an ancestor, the walk goes on to the scene root.
            for (Transform walk = node; walk != null; walk = walk.parent)
            {
                if (!walk.gameObject.activeSelf)
                {
                    return false;
                }
                if (walk == root)
                {
                    break;
                }
            }
            return true;
        }

        // Bounds of the prefab's visible meshes in its own space, or the fallback
        // size when none are found.
        private static Bounds LocalBounds(GameObject source, Vector3 fallback)
        {
            Transform root = source.transform;
            bool found = false;
            Bounds box = new Bounds();
            // Inactive children are listed too, then dropped by Shown or by a missing or disabled
            // renderer.
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || !Shown(filter.transform, root))
                {
                    continue;
                }
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                Bounds mine = mesh.bounds;
                // Bit 1 of i picks min or max x, bit 2 picks y and bit 4 picks z, so i from 0 to 7
                // visits every corner: i = 5 is max x, min y, max z.
                for (int i = 0; i < BoxCorners; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? mine.min.x : mine.max.x,
                        (i & CornerYBit) == 0 ? mine.min.y : mine.max.y,
                        (i & CornerZBit) == 0 ? mine.min.z : mine.max.z);
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!found)
                    {
                        box = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        box.Encapsulate(point);
                    }
                }
            }
            // The fallback box rests on y = 0, centred on x and z: a 4 by 2 fallback spans y from
            // 0 to 2.
            if (!found || box.size.x < SmallestSize || box.size.y < SmallestSize)
            {
                box = new Bounds(new Vector3(0f, fallback.y / 2f, 0f), fallback);
            }
            return box;
        }

        // Position for the pivot so the bottom centre of the scaled bounds lands
        // on the given point.
        private static Vector3 Anchor(Vector3 bottomCenter, Quaternion rotation, Bounds local, float scale, float stretch = 1f)
        {
            // Bounds centred at x 0.2 with min y -0.5, at scale 2 and stretch 1, give low (0.4,
            // -1, ...). The pivot ends 1 m above the point and 0.4 m to its left.
            Vector3 low = new Vector3(local.center.x * stretch, local.min.y, local.center.z) * scale;
            return bottomCenter - (rotation * low);
        }

        /// <summary>
        /// Looks at the component's own ZNetView, then its parents'. False when no ZDO is found.
        /// </summary>
        internal static bool IsWall(Component component)
        {
            ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                view = component != null ? component.GetComponentInParent<ZNetView>() : null;
            }
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(WallKey, false);
        }

        // Shared by dungeon-built walls and walls loaded from the world.
        internal static void Apply(GameObject wall, ZDO zdo)
        {
            // Runs only once per object.
            if (wall.GetComponent<DungeonSealMark>() != null)
            {
                return;
            }
            wall.AddComponent<DungeonSealMark>();

            // Apply multiplies the current scale, so a second run would compound it; the mark
            // added above prevents that. Stretch scales x only, and a negative stretch mirrors.
            float scale = zdo.GetFloat(WallScaleKey, 1f);
            Vector3 local = wall.transform.localScale * scale;
            local.x *= zdo.GetFloat(StretchKey, 1f);
            wall.transform.localScale = local;

            // DestroyImmediate removes these components within this call, before the exit
            // behaviour is added.
            foreach (Door door in wall.GetComponentsInChildren<Door>(true))
            {
                Object.DestroyImmediate(door);
            }
            foreach (WearNTear wearNTear in wall.GetComponentsInChildren<WearNTear>(true))
            {
                Object.DestroyImmediate(wearNTear);
            }
            foreach (Piece piece in wall.GetComponentsInChildren<Piece>(true))
            {
                Object.DestroyImmediate(piece);
            }
            // Kinematic bodies are not moved by physics, so the walls stay where they were placed.
            foreach (Rigidbody body in wall.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
            }
            // Only the doorway walls let a player leave.
            if (zdo.GetBool(ExitKey, true))
            {
                // A wall saved without the exit key also counts as an exit.
                wall.AddComponent<DungeonExitDoor>();
            }
        }
    }

    // Marks the seal's walls so probes and Apply recognise them.
    internal class DungeonSealMark : MonoBehaviour
    {
    }

    // Lets the local player leave the dungeon by using the wall.
    internal class DungeonExitDoor : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            return Localization.instance.Localize("$tm_dungeon_wall\n[<color=yellow><b>$KEY_Use</b></color>] $tm_dungeon_leave");
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$tm_dungeon_wall");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Only a tap by the local player leaves; holding does nothing.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || user != Player.m_localPlayer)
            {
                return false;
            }
            DungeonClient.Leave(Player.m_localPlayer, true);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
    internal static class DungeonDoorAwakePatch
    {
        /// <summary>
        /// Walls loaded from the world get the same setup. Place also calls Apply after writing the
        /// keys; the mark keeps the two paths from both applying.
        /// </summary>
        private static void Postfix(ZNetView __instance)
        {
            ZDO zdo = __instance.GetZDO();
            if (zdo != null && zdo.GetBool(DungeonSealDoor.WallKey, false))
            {
                DungeonSealDoor.Apply(__instance.gameObject, zdo);
            }
        }
    }

    [HarmonyPatch]
    internal static class DungeonDoorDamagePatch
    {
        /// <summary>
        /// Only the Damage(HitData) methods that exist are patched; a type without one is skipped.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type[] types = { typeof(Destructible), typeof(MineRock), typeof(MineRock5), typeof(WearNTear) };
            foreach (System.Type type in types)
            {
                System.Reflection.MethodInfo method = AccessTools.Method(type, nameof(Destructible.Damage), new[] { typeof(HitData) });
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Returning false skips the original Damage, so seal walls take none from these types.
        /// </summary>
        private static bool Prefix(Component __instance)
        {
            return !DungeonSealDoor.IsWall(__instance);
        }
    }
}
