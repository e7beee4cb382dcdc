/*
 * Client side of a dungeon trip. TryUse gathers the nearby party and asks the server to open a
 * dungeon, and the server answers through OnBuild (generate here and reply Built), OnEnter
 * (teleport in) or OnFail. While inside, the player's custom data under DataKey holds an
 * "id|back|entry|biomeKey" record, which HasDungeon, Tick, ReadEntry, Read and Leave all read.
 * Tick reports falls to the server, and its OnRescue reply either puts the player back at the
 * entry or sends them out with a fresh key. The static timers openPendingUntil, settleUntil,
 * leavingUntil and fallReported are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TreasureMaps
{
    internal static class DungeonClient
    {
        /// <summary>
        /// Positions of the fields in the '|'-separated record stored under DataKey.
        /// </summary>
        private const int DataId = 0;
        private const int DataBack = 1;
        private const int DataEntry = 2;
        /// <summary>
        /// All timers below are in seconds and compared with Time.time.
        /// </summary>
        private const float OpenWaitSeconds = 15f;
        private const float GroundGraceSeconds = 10f;
        private const float FallCheckSeconds = 0.25f;
        private const float AirborneSeconds = 2f;
        private const float GroundProbeDepth = 1000f;
        private const float FallReportCooldown = 5f;
        private const float SettleSeconds = 8f;
        private const float LeaveSeconds = 10f;
        private const string DataKey = "TreasureMaps.Dungeon";
        /// <summary>
        /// Zero means no open request is waiting; OnEnter and OnFail reset it.
        /// </summary>
        private static float openPendingUntil;
        private static float nextFallCheck;
        private static float lastGround;
        /// <summary>
        /// Cached layer mask; zero means it has not been built yet.
        /// </summary>
        private static int groundMask;
        private static float fallReported;
        private static float settleUntil;
        private static Vector3 rescueEntry;
        private static float leavingUntil;
        /// <summary>
        /// Harmony field ref to the private height a fall is measured from; writing the current
        /// height into it keeps a teleport from counting as a long fall.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        // Use the key: gather the nearby players who can come along and ask the server
        // to open the dungeon for all of them.
        internal static bool TryUse(Player player, ItemDrop.ItemData item, string biomeKey)
        {
            if (player == null) return false;

            // Already inside one.
            if (player.InInterior() || HasDungeon(player))
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_dungeon_inside"));
                return true;
            }

            // A repeat use within 15 s of a request is swallowed but still returns true, so the
            // use counts as handled.
            if (Time.time < openPendingUntil) return true;
            if (!Rpc.Ready) return true;

            List<Player> near = new List<Player>();
            Player.GetPlayersInRange(player.transform.position, TreasureMapsPlugin.DungeonPartyRange.Value, near);
            // The local session is added first, so it is always in the list and duplicates are
            // filtered against it.
            List<long> sessions = new List<long> { ZDOMan.GetSessionID() };
            foreach (Player other in near)
            {
                // Dead players, players already in an interior and players without a session ID
                // are left behind.
                if (other == null || other == player || other.IsDead() || other.InInterior()) continue;
                long session = other.GetZDOID().UserID;
                if (session == 0L || sessions.Contains(session)) continue;
                sessions.Add(session);
            }

            // Order is biomeKey, count, each session, position, tier; the server must read the
            // fields in this order.
            ZPackage package = new ZPackage();
            package.Write(biomeKey);
            package.Write(sessions.Count);
            foreach (long session in sessions)
            {
                package.Write(session);
            }
            package.Write(player.transform.position);
            package.Write(DungeonKeys.Tier(item));

            openPendingUntil = Time.time + OpenWaitSeconds;
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_dungeon_opening"));
            DungeonFade.Begin();
            Rpc.ToServer(DungeonRpc.Open, package);
            return true;
        }

        /// <summary>
        /// The server asks this client to generate the dungeon; fields are read in the order the
        /// server wrote them, and building waits until the screen is black.
        /// </summary>
        internal static void OnBuild(long sender, ZPackage package)
        {
            string id = package.ReadString();
            int slot = package.ReadInt();
            string biomeKey = package.ReadString();
            int seed = package.ReadInt();
            float scale = package.ReadSingle();
            int tier = package.ReadInt();
            DungeonFade.Begin();
            DungeonFade.WhenDark(() => BuildAndReply(id, slot, biomeKey, seed, scale, tier));
        }

        private static void BuildAndReply(string id, int slot, string biomeKey, int seed, float scale, int tier)
        {
            ZPackage package = new ZPackage();
            package.Write(id);
            bool ok = false;
            Vector3 entry = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            try
            {
                // The key may have moved since TryUse, so it is checked again; the build runs only
                // if it is still there.
                if (!HasKey(biomeKey, tier)) TreasureMapsPlugin.Log.LogWarning("Dungeon key for " + biomeKey + " is no longer in the inventory.");
                ok = HasKey(biomeKey, tier) && DungeonBuilder.Build(slot, DungeonKeys.Find(biomeKey), seed, scale, tier, out entry, out rotation);
            }
            catch (Exception exception)
            {
                TreasureMapsPlugin.Log.LogWarning("Dungeon generation failed: " + exception);
                ok = false;
            }
            package.Write(ok);
            if (ok)
            {
                package.Write(entry);
                package.Write(rotation);
                // The key is only taken after a successful build.
                ConsumeKey(biomeKey, tier);
            }
            Rpc.ToServer(DungeonRpc.Built, package);
        }

        internal static void OnEnter(long sender, ZPackage package)
        {
            Player player = Player.m_localPlayer;
            string id = package.ReadString();
            string biomeKey = package.ReadString();
            Vector3 entry = package.ReadVector3();
            Quaternion rotation = package.ReadQuaternion();
            Vector3 back = package.ReadVector3();
            // The pending wait is cleared whether or not the player goes in.
            openPendingUntil = 0f;
            // A missing or dead player cannot enter, so the server is told to drop them from the
            // dungeon.
            if (player == null || player.IsDead())
            {
                DungeonFade.End();
                Rpc.ToServer(DungeonRpc.Leave, id);
                return;
            }
            // Format uses invariant round-trip text, so a back point of (10, 20.5, -3) is stored
            // as "10,20.5,-3".
            player.m_customData[DataKey] = id + "|" + Format(back) + "|" + Format(entry) + "|" + biomeKey;
            // Set 10 s ahead, so Time.time - lastGround stays negative for a while; the no-floor
            // check in Tick cannot fire until 12 s after entry (10 + AirborneSeconds 2).
            lastGround = Time.time + GroundGraceSeconds;
            player.TeleportTo(entry, rotation, true);
            DungeonFade.End();
            BiomeDef biome = DungeonKeys.Find(biomeKey);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_dungeon_enter", biome != null ? biome.DisplayName : biomeKey));
        }

        internal static void OnFail(long sender, string token)
        {
            openPendingUntil = 0f;
            DungeonFade.End();
            Player player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(token));
        }

        private static int GroundMask()
        {
            // If none of the layers exist, GetMask gives 0 and the lookup repeats on the next
            // call.
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            return groundMask;
        }

        // While settling after a teleport, keep the recorded fall altitude level with the
        // player so the move is not taken for a fall.
        internal static void FrameTick()
        {
            Player player = Player.m_localPlayer;
            if (player != null && Time.time < settleUntil)
            {
                MaxAirAltitude(player) = player.transform.position.y;
            }
        }

        // --- Emergency exit ------------------------------------------------
        // A player who drops far below the entry, or hangs in the air with no floor
        // beneath, is reported to the server, which answers with a rescue.

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Throttles the checks to one every 0.25 s.
            if (Time.time < nextFallCheck) return;
            nextFallCheck = Time.time + FallCheckSeconds;
            if (player.IsDead() || player.IsTeleporting() || !HasDungeon(player)) return;

            string id;
            Vector3 entry;
            if (!ReadEntry(player, out id, out entry)) return;

            // Touching ground resets the airborne timer and ends the check.
            if (player.IsOnGround())
            {
                lastGround = Time.time;
                return;
            }
            // With an entry at y 100 and a fall distance of 30, the player counts as falling below
            // y 70.
            bool falling = player.transform.position.y < entry.y - TreasureMapsPlugin.DungeonFallDistance.Value;
            // The ray starts 1 m above the player and probes 1000 m down for any ground layer.
            bool noFloor = Time.time - lastGround > AirborneSeconds && !Physics.Raycast(player.transform.position + Vector3.up, Vector3.down, GroundProbeDepth, GroundMask());
            if (!falling && !noFloor) return;
            // At most one report every 5 s while the fall goes on.
            if (Time.time - fallReported < FallReportCooldown) return;
            fallReported = Time.time;
            // The entry is kept so OnRescue can return the player to it.
            rescueEntry = entry;
            Rpc.ToServer(DungeonRpc.Fell, id);
        }

        /// <summary>
        /// The server's answer to a fall report: either back to the entry, or out of the dungeon
        /// with a replacement key.
        /// </summary>
        internal static void OnRescue(long sender, ZPackage package)
        {
            Player player = Player.m_localPlayer;
            string id = package.ReadString();
            bool leaveIt = package.ReadBool();
            string biomeKey = package.ReadString();
            int tier = package.ReadInt();
            if (player == null || player.IsDead()) return;
            // For 8 s FrameTick keeps the fall height level with the player so the rescue teleport
            // does no fall damage.
            settleUntil = Time.time + SettleSeconds;
            lastGround = Time.time;
            MaxAirAltitude(player) = player.transform.position.y;
            if (!leaveIt)
            {
                player.TeleportTo(rescueEntry, player.transform.rotation, true);
                return;
            }
            // Leaving clears the record and tells the server once the fade is done; the key is
            // handed back since the dungeon is given up.
            Leave(player, true);
            ItemDrop.ItemData key = DungeonKeys.Create(DungeonKeys.Find(biomeKey), tier);
            if (key == null) return;
            // If the inventory has no room, the key is dropped at the player's feet.
            if (!player.GetInventory().AddItem(key))
            {
                ItemDrop.DropItem(key, 1, player.transform.position, Quaternion.identity);
            }
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_dungeon_fell"));
        }

        // --- Leave ---------------------------------------------------------

        private static bool ReadEntry(Player player, out string id, out Vector3 entry)
        {
            id = null;
            entry = Vector3.zero;
            string data;
            if (!player.m_customData.TryGetValue(DataKey, out data) || string.IsNullOrEmpty(data)) return false;
            string[] parts = data.Split('|');
            // At least three fields are needed for the entry to be present.
            if (parts.Length <= DataEntry) return false;
            id = parts[DataId];
            entry = Parse(parts[DataEntry]);
            return true;
        }

        internal static bool HasDungeon(Player player)
        {
            return player != null && player.m_customData.ContainsKey(DataKey);
        }

        internal static void Leave(Player player, bool teleport)
        {
            if (player == null) return;
            // A second teleporting leave within 10 s of the first is ignored while the fade-out
            // runs.
            if (teleport && Time.time < leavingUntil) return;
            Vector3 back;
            string id = Read(player, out back);
            // The record is removed at once, so HasDungeon turns false and Tick stops watching
            // before the teleport.
            player.m_customData.Remove(DataKey);
            // Without a teleport the server is only told, and only when a record existed.
            if (!teleport)
            {
                if (id != null) Rpc.ToServer(DungeonRpc.Leave, id);
                return;
            }
            // With no record, the player goes to their custom spawn, else their home point, else
            // 40 m above the world origin.
            if (id == null)
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                back = profile != null && profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : (profile != null ? profile.GetHomePoint() : Vector3.up * 40f);
            }
            leavingUntil = Time.time + LeaveSeconds;
            // Covers the wait for the fade, so FrameTick keeps the fall height pinned until the
            // teleport.
            settleUntil = Time.time + LeaveSeconds;
            DungeonFade.Begin();
            DungeonFade.WhenDark(() =>
            {
                // Clears the guard so a later leave is accepted.
                leavingUntil = 0f;
                Player current = Player.m_localPlayer;
                if (current != null && !current.IsDead())
                {
                    settleUntil = Time.time + SettleSeconds;
                    MaxAirAltitude(current) = current.transform.position.y;
                    current.TeleportTo(back, current.transform.rotation, true);
                    current.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_dungeon_left"));
                }
                DungeonFade.End();
                // The server is told even if the player died during the fade.
                if (id != null) Rpc.ToServer(DungeonRpc.Leave, id);
            });
        }

        private static string Read(Player player, out Vector3 back)
        {
            back = Vector3.zero;
            string data;
            if (!player.m_customData.TryGetValue(DataKey, out data) || string.IsNullOrEmpty(data)) return null;
            string[] parts = data.Split('|');
            // At least two fields are needed for the back point; the id is returned, or null if
            // the record is absent or too short.
            if (parts.Length <= DataBack) return null;
            back = Parse(parts[DataBack]);
            return parts[DataId];
        }

        private static string Format(Vector3 value)
        {
            // Round-trip format in invariant culture gives Parse the same floats back in any
            // locale, and keeps ',' free as the separator.
            return value.x.ToString("R", CultureInfo.InvariantCulture) + "," + value.y.ToString("R", CultureInfo.InvariantCulture) + "," + value.z.ToString("R", CultureInfo.InvariantCulture);
        }

        private static Vector3 Parse(string raw)
        {
            string[] parts = raw.Split(',');
            // A malformed value falls back to 40 m above the origin.
            if (parts.Length != 3) return Vector3.up * 40f;
            float x, y, z;
            // A component that fails to parse is left at 0.
            float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
            return new Vector3(x, y, z);
        }

        // The key may have been picked up or dropped since it was used.
        private static ItemDrop.ItemData FindKey(string biomeKey, int tier)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                string key;
                // A key matches on biome name, ignoring case, and on the same tier.
                if (DungeonKeys.IsKey(item, out key) && string.Equals(key, biomeKey, StringComparison.OrdinalIgnoreCase) && DungeonKeys.Tier(item) == tier) return item;
            }
            return null;
        }

        private static bool HasKey(string biomeKey, int tier)
        {
            return FindKey(biomeKey, tier) != null;
        }

        // Only once the dungeon was built: a failed build keeps the key.
        private static void ConsumeKey(string biomeKey, int tier)
        {
            ItemDrop.ItemData item = FindKey(biomeKey, tier);
            // Removes only one key from the stack.
            if (item != null) Player.m_localPlayer.GetInventory().RemoveOneItem(item);
        }
    }
}
