/*
 * Defines the hunt record and the shared world state that server and clients pass around as plain
 * text, plus the routed RPC names and their wiring. A Hunt flattens to one '|'-separated line
 * whose field order is fixed by the Field indices. SharedState writes its period counters, count
 * maps and every hunt as key=value lines, and reads them back while skipping anything it cannot
 * parse. Rpc.RegisterAll binds each RPC name to its TreasureServer or TreasureHuntManager handler
 * on the single ZRoutedRpc instance, so it only takes effect once that instance exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TreasureMaps
{
    internal static class HuntKinds
    {
        /// <summary>
        /// Chest comes first and is also the value TryParse falls back to; TypeToken and PinToken
        /// likewise map any kind not named in their chains to the chest tokens.
        /// </summary>
        internal static readonly HuntKind[] All = { HuntKind.Chest, HuntKind.Guardian, HuntKind.Fishing, HuntKind.Shipwreck, HuntKind.Bounty };
        internal static string TypeToken(HuntKind kind) => kind == HuntKind.Guardian ? "$tm_type_guardian" : kind == HuntKind.Fishing ? "$tm_type_fishing" : kind == HuntKind.Shipwreck ? "$tm_type_shipwreck" : kind == HuntKind.Bounty ? "$tm_type_bounty" : "$tm_type_chest";
        internal static string PinToken(HuntKind kind) => kind == HuntKind.Guardian ? "$tm_pin_guardian" : kind == HuntKind.Fishing ? "$tm_pin_fishing" : kind == HuntKind.Shipwreck ? "$tm_pin_shipwreck" : kind == HuntKind.Bounty ? "$tm_pin_bounty" : "$tm_pin";
        /// <summary>
        /// Matches the enum member name ignoring case, so "guardian" and "GUARDIAN" both give
        /// Guardian; null, numeric or unknown text returns false with kind set to Chest.
        /// </summary>
        internal static bool TryParse(string text, out HuntKind kind)
        {
            foreach (HuntKind candidate in All)
                if (candidate.ToString().Equals(text, StringComparison.OrdinalIgnoreCase)) { kind = candidate; return true; }
            kind = HuntKind.Chest; return false;
        }
    }

    /// <summary>
    /// One treasure hunt. Only the fields written by Serialize survive a save or broadcast;
    /// SpawnClaimant, SpawnClaimTime, SeenThisSession, UnseenNearTime, NextClaimTime and
    /// SpawnFailures start at their defaults after Deserialize.
    /// </summary>
    internal sealed class Hunt
    {
        public string Id, OwnerName = "";
        public Heightmap.Biome Biome;
        public HuntKind Kind;
        public bool Dungeon;
        /// <summary>
        /// Only x and z are stored, so y is 0 after a round trip.
        /// </summary>
        public Vector3 Target, PinPos;
        public HuntState State;
        /// <summary>
        /// ZdoUser and ZdoId together make up the ZDOID returned by Zdo, and are written as two
        /// separate plain numbers.
        /// </summary>
        public long ZdoUser;
        public uint ZdoId;
        public List<long> Participants = new List<long>();
        public long Owner;
        public long SpawnClaimant;
        public float SpawnClaimTime;
        public bool SeenThisSession;
        public float UnseenNearTime;
        public float NextClaimTime;
        public int SpawnFailures;
        public bool Guardian => Kind == HuntKind.Guardian;
        public bool Fishing => Kind == HuntKind.Fishing;
        public bool Shipwreck => Kind == HuntKind.Shipwreck;
        public bool Bounty => Kind == HuntKind.Bounty;
        public ZDOID Zdo => new ZDOID(ZdoUser, ZdoId);

        /// <summary>
        /// F keeps at most two decimals, so 123.456 is written as "123.46"; both helpers use the
        /// invariant culture so the text does not depend on the machine's locale.
        /// </summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static float P(string value) => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static class Field
        {
            /// <summary>
            /// Positions in the '|' record. Dungeon and RequiredCount are both 13: a record needs
            /// fields 0 to 12 to load, and an optional fourteenth field holds the dungeon flag.
            /// </summary>
            internal const int Id = 0, Biome = 1, Kind = 2, TargetX = 3, TargetZ = 4, PinX = 5, PinZ = 6, State = 7,
                ZdoUser = 8, ZdoId = 9, Owner = 10, OwnerName = 11, Participants = 12, Dungeon = 13, RequiredCount = 13;
        }

        /// <summary>
        /// Line breaks are removed as well, so a name cannot end a hunt= line early when
        /// SharedState.ToText joins lines with '\n'.
        /// </summary>
        private static string Clean(string value) // '|' ',' ';' are only serialization delimiters
        {
            if (string.IsNullOrEmpty(value)) return "";
            var builder = new StringBuilder(value.Length);
            foreach (char c in value) if (c != '|' && c != ';' && c != ',' && c != '\n' && c != '\r') builder.Append(c);
            return builder.ToString();
        }

        /// <summary>
        /// The join order must stay in step with Field; enums are written as their integer values.
        /// An empty Participants list writes an empty field, which Deserialize reads back as no
        /// participants.
        /// </summary>
        public string Serialize()
        {
            var list = new List<string>();
            foreach (long id in Participants) list.Add(id.ToString(CultureInfo.InvariantCulture));
            return string.Join("|", Id, ((int)Biome).ToString(CultureInfo.InvariantCulture),
                ((int)Kind).ToString(CultureInfo.InvariantCulture), F(Target.x), F(Target.z), F(PinPos.x), F(PinPos.z),
                ((int)State).ToString(CultureInfo.InvariantCulture), ZdoUser.ToString(CultureInfo.InvariantCulture),
                ZdoId.ToString(CultureInfo.InvariantCulture), Owner.ToString(CultureInfo.InvariantCulture), Clean(OwnerName),
                string.Join(",", list.ToArray()), Dungeon ? "1" : "0");
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, such as null input, fewer than
        /// RequiredCount fields or a non-numeric number field, so callers only need a null check.
        /// </summary>
        public static Hunt Deserialize(string raw)
        {
            try
            {
                string[] f = raw.Split('|');
                if (f.Length < Field.RequiredCount) return null;
                var hunt = new Hunt
                {
                    Id = f[Field.Id], Biome = (Heightmap.Biome)int.Parse(f[Field.Biome], CultureInfo.InvariantCulture),
                    Kind = (HuntKind)int.Parse(f[Field.Kind], CultureInfo.InvariantCulture),
                    Target = new Vector3(P(f[Field.TargetX]), 0f, P(f[Field.TargetZ])),
                    PinPos = new Vector3(P(f[Field.PinX]), 0f, P(f[Field.PinZ])),
                    State = (HuntState)int.Parse(f[Field.State], CultureInfo.InvariantCulture),
                    ZdoUser = long.Parse(f[Field.ZdoUser], CultureInfo.InvariantCulture),
                    ZdoId = uint.Parse(f[Field.ZdoId], CultureInfo.InvariantCulture),
                    Owner = long.Parse(f[Field.Owner], CultureInfo.InvariantCulture), OwnerName = f[Field.OwnerName]
                };
                hunt.Dungeon = f.Length > Field.Dungeon && f[Field.Dungeon] == "1"; // older hunts carry no flag
                // Ids that do not parse, including the single empty piece from an empty list, are
                // skipped instead of failing the whole hunt.
                foreach (string part in f[Field.Participants].Split(','))
                    if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) hunt.Participants.Add(id);
                return hunt;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// World-wide counters plus the active hunts; the three periods start at -1 until set or
    /// parsed.
    /// </summary>
    internal sealed class SharedState
    {
        public int Period = -1;
        public readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        public int BountyPeriod = -1;
        public readonly Dictionary<string, int> BountyTaken = new Dictionary<string, int>();
        public int KeyPeriod = -1;
        public readonly Dictionary<string, int> KeysTaken = new Dictionary<string, int>();
        public int MapRolls, KeyRolls;
        public readonly List<Hunt> Hunts = new List<Hunt>();

        /// <summary>
        /// Linear scan returning the first hunt with that Id, or null.
        /// </summary>
        public Hunt Find(string id) { foreach (Hunt hunt in Hunts) if (hunt.Id == id) return hunt; return null; }

        /// <summary>
        /// Writes one key=value line per scalar and per count map and one hunt= line per hunt;
        /// Parse accepts the keys in any order.
        /// </summary>
        public string ToText()
        {
            var builder = new StringBuilder();
            builder.Append("period=").Append(Period.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "bought=", Bought);
            builder.Append("bountyperiod=").Append(BountyPeriod.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "bountytaken=", BountyTaken);
            builder.Append("keyperiod=").Append(KeyPeriod.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "keystaken=", KeysTaken);
            builder.Append("maprolls=").Append(MapRolls.ToString(CultureInfo.InvariantCulture)).Append('\n');
            builder.Append("keyrolls=").Append(KeyRolls.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (Hunt hunt in Hunts) builder.Append("hunt=").Append(hunt.Serialize()).Append('\n');
            return builder.ToString();
        }

        /// <summary>
        /// Writes the key, then name:count pairs joined with ','; an empty map still writes the key
        /// with nothing after it, which ParseCounts reads back as empty.
        /// </summary>
        private static void AppendCounts(StringBuilder builder, string key, Dictionary<string, int> counts)
        {
            builder.Append(key);
            bool first = true;
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (!first) builder.Append(',');
                first = false;
                builder.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            builder.Append('\n');
        }

        /// <summary>
        /// Pieces that do not split into exactly two parts on ':' or whose count is not an integer
        /// are skipped; a repeated name keeps the last count.
        /// </summary>
        private static void ParseCounts(string value, Dictionary<string, int> counts)
        {
            foreach (string pair in value.Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                    counts[parts[0]] = count;
            }
        }

        /// <summary>
        /// Null or empty text gives a fresh state with periods at -1 and no hunts. Each line is
        /// trimmed and split at its first '=', and lines with no key or an unknown key are ignored.
        /// </summary>
        public static SharedState Parse(string text)
        {
            var state = new SharedState();
            if (string.IsNullOrEmpty(text)) return state;
            foreach (string line in text.Split('\n'))
            {
                string current = line.Trim();
                int separator = current.IndexOf('=');
                if (separator <= 0) continue;
                string key = current.Substring(0, separator), value = current.Substring(separator + 1);
                // int.TryParse writes 0 to its out target on failure, so a malformed period or
                // roll count becomes 0 rather than the -1 default.
                if (key == "period") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Period);
                else if (key == "bought") ParseCounts(value, state.Bought);
                else if (key == "bountyperiod") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.BountyPeriod);
                else if (key == "bountytaken") ParseCounts(value, state.BountyTaken);
                else if (key == "keyperiod") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.KeyPeriod);
                else if (key == "keystaken") ParseCounts(value, state.KeysTaken);
                else if (key == "maprolls") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.MapRolls);
                else if (key == "keyrolls") int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.KeyRolls);
                else if (key == "hunt") { Hunt hunt = Hunt.Deserialize(value); if (hunt != null) state.Hunts.Add(hunt); }
            }
            return state;
        }
    }

    internal static class Rpc
    {
        internal const string State = "TreasureMaps_State", RequestState = "TreasureMaps_RequestState", Buy = "TreasureMaps_Buy",
            BuyResult = "TreasureMaps_BuyResult", Leave = "TreasureMaps_Leave", ClaimSpawn = "TreasureMaps_ClaimSpawn",
            SpawnGranted = "TreasureMaps_SpawnGranted", Spawned = "TreasureMaps_Spawned", Complete = "TreasureMaps_Complete",
            Completed = "TreasureMaps_Completed", Admin = "TreasureMaps_Admin", TurnIn = "TreasureMaps_TurnIn",
            TurnInResult = "TreasureMaps_TurnInResult", TurnedIn = "TreasureMaps_TurnedIn", Started = "TreasureMaps_Started",
            BuyKey = "TreasureMaps_BuyKey", BuyKeyResult = "TreasureMaps_BuyKeyResult", ReleaseKey = "TreasureMaps_ReleaseKey";

        /// <summary>
        /// ToServer drops the call silently unless both the router and the network object exist,
        /// and uses the overload that names no target peer.
        /// </summary>
        internal static bool Ready => ZRoutedRpc.instance != null && ZNet.instance != null;
        internal static void ToServer(string method, params object[] args) { if (Ready) ZRoutedRpc.instance.InvokeRoutedRPC(method, args); }

        /// <summary>
        /// With no ZRoutedRpc yet this returns without registering anything, DungeonRpc included,
        /// so nothing is bound until a call happens with the instance present.
        /// </summary>
        internal static void RegisterAll()
        {
            if (ZRoutedRpc.instance == null) return;
            // RequestState carries no payload, so its handler takes only the sender id as an
            // Action<long>.
            ZRoutedRpc.instance.Register(RequestState, new Action<long>(TreasureServer.OnRequestState));
            ZRoutedRpc.instance.Register<ZPackage>(Buy, TreasureServer.OnBuy);
            ZRoutedRpc.instance.Register<ZPackage>(Leave, TreasureServer.OnLeave);
            ZRoutedRpc.instance.Register<string>(ClaimSpawn, TreasureServer.OnClaimSpawn);
            ZRoutedRpc.instance.Register<ZPackage>(Spawned, TreasureServer.OnSpawned);
            ZRoutedRpc.instance.Register<string>(Complete, TreasureServer.OnComplete);
            ZRoutedRpc.instance.Register<ZPackage>(Admin, TreasureServer.OnAdmin);
            ZRoutedRpc.instance.Register<ZPackage>(TurnIn, TreasureServer.OnTurnIn);
            ZRoutedRpc.instance.Register<string>(BuyKey, TreasureServer.OnBuyKey);
            ZRoutedRpc.instance.Register<string>(ReleaseKey, TreasureServer.OnReleaseKey);
            ZRoutedRpc.instance.Register<string>(State, TreasureHuntManager.OnState);
            ZRoutedRpc.instance.Register<ZPackage>(BuyResult, TreasureHuntManager.OnBuyResult);
            ZRoutedRpc.instance.Register<ZPackage>(BuyKeyResult, TreasureHuntManager.OnBuyKeyResult);
            ZRoutedRpc.instance.Register<string>(SpawnGranted, TreasureHuntManager.OnSpawnGranted);
            ZRoutedRpc.instance.Register<string>(Completed, TreasureHuntManager.OnCompleted);
            ZRoutedRpc.instance.Register<ZPackage>(TurnInResult, TreasureHuntManager.OnTurnInResult);
            ZRoutedRpc.instance.Register<ZPackage>(TurnedIn, TreasureHuntManager.OnTurnedIn);
            ZRoutedRpc.instance.Register<ZPackage>(Started, TreasureHuntManager.OnStarted);
            DungeonRpc.Register();
        }
    }
}
