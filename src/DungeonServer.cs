/*
 * Runs the server's bookkeeping for shared dungeon slots. A client's Open request names a biome, a
 * group, a position and a tier. The server validates it, reserves a random free slot in the
 * instances dictionary and sends the build order to the opener alone. The opener's Built reply
 * then triggers Enter for every member. Leave, Fell and disconnects remove members, and an emptied
 * or never-built instance is closed from Tick by sweeping its slot. The same Tick sweeps every
 * slot once per session, guarded by the swept flag, which Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TreasureMaps
{
    // One instance is one slot: its member list, whether it is built, and the position everyone is
    // sent back to. Lives on the server only.
    internal sealed class DungeonInstance
    {
        /// <summary>
        /// Key in the instances dictionary, echoed back by clients in Built, Leave and Fell.
        /// </summary>
        public string Id;
        /// <summary>
        /// Between 0 and DungeonSlots.Count - 1. FreeSlot keeps it unique among live instances.
        /// </summary>
        public int Slot;
        public string Biome;
        public int Tier = 1;
        /// <summary>The peer that turned the key, and the one that builds the dungeon.</summary>
        public long Builder;
        /// <summary>
        /// Worked out once from the opener's position. It is sent with Enter and becomes the
        /// tombstone target when the slot is swept on close.
        /// </summary>
        public Vector3 Return;
        public bool Built;
        /// <summary>
        /// Player ids. Only removals happen after OnOpen fills the list.
        /// </summary>
        public readonly List<long> Members = new List<long>();
        /// <summary>When an emptied instance closes; -1 while it still has members.</summary>
        public float CloseAt = -1f;
        /// <summary>A build that never reports back gets its slot back after a timeout.</summary>
        public float CreatedAt;
    }

    // Server side: assign a slot, send the build order to ONE peer, relay "enter" to the group,
    // sweep the slot when the last member leaves, and send players back near Hildir's camp.
    //
    // Sweeping matters because the coordinates are REUSED: a second group in the same slot would
    // otherwise inherit what the first group left behind.
    internal static class DungeonServer
    {
        /// <summary>
        /// Cut from the 32-digit "N" form of a new GUID.
        /// </summary>
        private const int IdLength = 12;
        /// <summary>How long an emptied instance waits before it is closed.</summary>
        private const float CloseDelaySeconds = 3f;
        /// <summary>Scatter around Hildir's camp.</summary>
        private const float ReturnSpread = 4f;
        /// <summary>Scatter of moved tombstones around their target.</summary>
        private const float TombstoneSpread = 2f;
        /// <summary>
        /// Height in metres added to a moved tombstone's target.
        /// </summary>
        private const float TombstoneLift = 0.5f;

        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        // ------------------------------ lifecycle ------------------------------

        internal static void Reset()
        {
            // Forgets instances without sweeping them. Setting swept to false makes the next Tick
            // sweep every slot.
            instances.Clear();
            swept = false;
        }

        // ------------------------------ requests ------------------------------

        internal static void OnOpen(long sender, ZPackage package)
        {
            if (!IsServer) return;

            string biomeKey = package.ReadString();
            int count = package.ReadInt();
            var members = new List<long>();
            // Read order must match the Open sender: biome key, member count, member ids,
            // position, then tier. Duplicate ids and players already in an instance are dropped
            // without notice.
            for (int i = 0; i < count; i++)
            {
                long uid = package.ReadLong();
                if (!members.Contains(uid) && !InAny(uid)) members.Add(uid);
            }
            Vector3 near = package.ReadVector3();
            int tier = Mathf.Clamp(package.ReadInt(), 1, 3);

            BiomeDef def = DungeonKeys.Find(biomeKey);
            // Unlike other members, an opener who is already in an instance gets the whole request
            // refused.
            if (!DungeonKeys.Offers(def) || InAny(sender))
            {
                TreasureMapsPlugin.Log.LogWarning("Refused a dungeon for " + biomeKey + (InAny(sender) ? ": that player is already in one." : ": that biome has no dungeons for keys."));
                Fail(sender, "$tm_dungeon_failed");
                return;
            }

            // The opener is always in the group, and always the one that builds.
            if (!members.Contains(sender)) members.Insert(0, sender);

            // Returns -1 when every slot is held, including slots whose builds have not reported
            // back.
            int slot = FreeSlot();
            if (slot < 0) { Fail(sender, "$tm_dungeon_busy"); return; }

            // CreatedAt starts the build timeout that Tick checks.
            var instance = new DungeonInstance
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, IdLength),
                Slot = slot,
                Biome = def.Key,
                Tier = tier,
                Builder = sender,
                Return = ReturnPoint(near),
                CreatedAt = Time.time
            };
            instance.Members.AddRange(members);
            instances[instance.Id] = instance;

            // Min and max settings entered in reverse order are put back in order.
            int min = Mathf.Min(TreasureMapsPlugin.DungeonSizeMin.Value, TreasureMapsPlugin.DungeonSizeMax.Value);
            int max = Mathf.Max(TreasureMapsPlugin.DungeonSizeMin.Value, TreasureMapsPlugin.DungeonSizeMax.Value);

            // The build order carries the id, slot, biome key, a random seed, a size between min
            // and max, and the tier. Only the opener receives it.
            var build = new ZPackage();
            build.Write(instance.Id);
            build.Write(slot);
            build.Write(def.Key);
            build.Write(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            build.Write(UnityEngine.Random.Range((float)min, (float)max));
            build.Write(tier);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, DungeonRpc.Build, build);
        }

        internal static void OnBuilt(long sender, ZPackage package)
        {
            if (!IsServer) return;

            string id = package.ReadString();
            bool ok = package.ReadBool();
            DungeonInstance instance;
            // Replies with an unknown id, or from any peer other than the recorded builder, are
            // ignored.
            if (!instances.TryGetValue(id, out instance) || instance.Builder != sender) return;

            // A failed build frees the slot at once and sweeps it.
            if (!ok) { instances.Remove(id); Close(instance); Fail(sender, "$tm_dungeon_failed"); return; }

            // Position and rotation are read only after a successful build.
            Vector3 position = package.ReadVector3();
            Quaternion rotation = package.ReadQuaternion();
            instance.Built = true;

            // Built once, then every member of the group is sent in.
            foreach (long uid in instance.Members)
            {
                var enter = new ZPackage();
                enter.Write(instance.Id);
                enter.Write(instance.Biome);
                enter.Write(position);
                enter.Write(rotation);
                enter.Write(instance.Return);
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, DungeonRpc.Enter, enter);
            }
        }

        internal static void OnLeave(long sender, string id)
        {
            if (!IsServer) return;
            DungeonInstance instance;
            // A null id becomes "", so the lookup simply misses.
            if (instances.TryGetValue(id ?? "", out instance)) RemoveMember(instance, sender);
        }

        /// <summary>A member fell out of the dungeon: send them a rescue, and if they were the last one, let the instance close.</summary>
        internal static void OnFell(long sender, string id)
        {
            if (!IsServer) return;
            DungeonInstance instance;
            if (!instances.TryGetValue(id ?? "", out instance)) return;
            // Reports from players who are not members of this instance are ignored.
            if (!instance.Members.Contains(sender)) return;

            // Only the last member is removed here, which starts the close delay. Other fallers
            // stay members and just receive a rescue carrying last, the biome and the tier.
            bool last = instance.Members.Count == 1;
            if (last) RemoveMember(instance, sender);

            var rescue = new ZPackage();
            rescue.Write(id);
            rescue.Write(last);
            rescue.Write(instance.Biome);
            rescue.Write(instance.Tier);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, DungeonRpc.Rescue, rescue);
        }

        internal static void OnDisconnect(long uid)
        {
            if (!IsServer) return;
            // Removes the peer from every instance. Any group this empties starts its close delay.
            foreach (DungeonInstance instance in new List<DungeonInstance>(instances.Values)) RemoveMember(instance, uid);
        }

        private static void RemoveMember(DungeonInstance instance, long uid)
        {
            instance.Members.Remove(uid);
            // The delay is set only once, so a later removal cannot push the close time back.
            if (instance.Members.Count == 0 && instance.CloseAt < 0f) instance.CloseAt = Time.time + CloseDelaySeconds;
        }

        // ------------------------------ ticking ------------------------------

        internal static void Tick()
        {
            if (!IsServer || ZDOMan.instance == null || ZoneSystem.instance == null) return;

            // On the first tick, clear every slot of what an earlier session left behind.
            if (!swept)
            {
                swept = true;
                // Tombstones found in this sweep go next to the camp closest to the world origin.
                // With no camp they go to (0, 1, 0), because y 0 is below the interior height.
                Vector3 near = ReturnPoint(Vector3.zero);
                for (int i = 0; i < DungeonSlots.Count; i++) Sweep(i, near);
            }

            if (instances.Count == 0) return;
            List<DungeonInstance> closing = null;
            foreach (DungeonInstance instance in instances.Values)
            {
                // An unbuilt instance times out 90 s after CreatedAt. One emptied at 100 s closes
                // on the first tick at or after 103 s.
                bool timedOut = !instance.Built && Time.time - instance.CreatedAt > BuildTimeout;
                bool closed = instance.CloseAt >= 0f && Time.time >= instance.CloseAt;
                if (timedOut || closed)
                {
                    if (closing == null) closing = new List<DungeonInstance>();
                    closing.Add(instance);
                }
            }
            // Instances are collected first, because removing from the dictionary while
            // enumerating it throws.
            if (closing == null) return;
            foreach (DungeonInstance instance in closing)
            {
                instances.Remove(instance.Id);
                Close(instance);
            }
        }

        // ------------------------------ internals ------------------------------

        private static bool InAny(long uid)
        {
            foreach (DungeonInstance instance in instances.Values)
            {
                if (instance.Members.Contains(uid)) return true;
            }
            return false;
        }

        private static int FreeSlot()
        {
            var taken = new HashSet<int>();
            foreach (DungeonInstance instance in instances.Values) taken.Add(instance.Slot);

            var free = new List<int>();
            for (int i = 0; i < DungeonSlots.Count; i++) { if (!taken.Contains(i)) free.Add(i); }
            // Picks at random among the free slots. With slots 0 and 5 taken, the choice is one of
            // the other 30.
            return free.Count == 0 ? -1 : free[UnityEngine.Random.Range(0, free.Count)];
        }

        /// <summary>Where a returning player stands: next to the closest Hildir camp; otherwise above the world's centre for someone up in a slot, or just above where they stood.</summary>
        private static Vector3 ReturnPoint(Vector3 near)
        {
            ZoneSystem.LocationInstance camp;
            // Looks for the Hildir_camp location instance closest to near.
            if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation("Hildir_camp", near, out camp))
            {
                // Moves out ReturnSpread metres in a random horizontal direction, and 1 m up.
                Vector2 spread = UnityEngine.Random.insideUnitCircle.normalized * ReturnSpread;
                return camp.m_position + new Vector3(spread.x, 1f, spread.y);
            }
            // A position above the interior height lies inside a slot, so the player is sent 40 m
            // above the origin; otherwise 1 m above where they stood.
            return near.y > DungeonSlots.InteriorHeight ? Vector3.up * 40f : near + Vector3.up;
        }

        private static void Fail(long uid, string token)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, DungeonRpc.Fail, token);
        }

        private static void Close(DungeonInstance instance)
        {
            // Tombstones in the slot are moved to this instance's return point.
            Sweep(instance.Slot, instance.Return);
        }

        /// <summary>How long a group waits for their dungeon to be built before the slot is recycled.</summary>
        private const float BuildTimeout = 90f;
        /// <summary>The FindObjects parameter created empty for each sweep.</summary>
        private const int VisitedParameter = 2;

        // Cached lookups.
        private static readonly int PlayerHash = "Player".GetStableHashCode();
        private static readonly int TombstoneHash = "Player_tombstone".GetStableHashCode();
        /// <summary>
        /// Found by reflection. Sweep does nothing when it is null.
        /// </summary>
        private static readonly MethodInfo FindObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects");

        private static readonly Dictionary<string, DungeonInstance> instances = new Dictionary<string, DungeonInstance>();
        /// <summary>
        /// False until the first Tick after start or Reset has swept all slots.
        /// </summary>
        private static bool swept;

        /// <summary>
        /// Destroy every loaded ZDO in the slot that is not a player.
        ///
        /// <para>Tombstones are NOT destroyed - a body left out there must still be recoverable - but
        /// they are MOVED next to the given target.</para>
        /// </summary>
        private static void Sweep(int slot, Vector3 tombstoneTarget)
        {
            if (FindObjects == null || ZDOMan.instance == null) return;
            // Any exception ends the sweep at that point and is logged, not rethrown.
            try
            {
                var parameters = FindObjects.GetParameters();
                // One filter object is shared by every zone call in this sweep, and found
                // accumulates across all of them.
                object filter = Activator.CreateInstance(parameters[VisitedParameter].ParameterType);
                var found = new List<ZDO>();

                Vector3 center = DungeonSlots.Center(slot);
                // Covers zones from the centre out to ceil(Half / zone size) + 1 in every
                // direction, so the whole square of side 2 * Half is reached.
                int radius = Mathf.CeilToInt(DungeonSlots.Half / ZoneSystem.c_ZoneSize) + 1;
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        // Every zone around the slot's centre, out to past its edge.
                        FindObjects.Invoke(ZDOMan.instance, new object[] { ZoneSystem.GetZone(center + new Vector3(dx * ZoneSystem.c_ZoneSize, 0f, dz * ZoneSystem.c_ZoneSize)), found, filter });
                    }
                }

                long session = ZDOMan.GetSessionID();
                foreach (ZDO zdo in found)
                {
                    // found can hold objects from outside this slot or below the interior height.
                    // SlotAt keeps only those in this slot.
                    if (zdo == null || DungeonSlots.SlotAt(zdo.GetPosition()) != slot) continue;
                    int prefab = zdo.GetPrefab();
                    // Players are never moved or destroyed.
                    if (prefab == PlayerHash) continue;

                    // Takes ownership before changing or destroying the ZDO.
                    zdo.SetOwner(session);
                    if (prefab == TombstoneHash)
                    {
                        Vector2 spread = UnityEngine.Random.insideUnitCircle * TombstoneSpread;
                        Vector3 to = tombstoneTarget + new Vector3(spread.x, TombstoneLift, spread.y);
                        // Spawn point and position are both set to a point within TombstoneSpread
                        // of the target and TombstoneLift above it.
                        zdo.Set(ZDOVars.s_spawnPoint, to);
                        zdo.SetPosition(to);
                    }
                    else ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            catch (Exception e) { TreasureMapsPlugin.Log.LogWarning("Could not clear dungeon " + slot + ": " + e.Message); }
        }
    }
}
