/*
 * Keeps the treasure-hunt state that all players share, and the server-side handlers that change
 * it. Each hunt is turned into one pipe-separated line, and `SharedState` gathers those lines with
 * its stock counters into a line-based text. That text is both the save file and the payload
 * broadcast to clients. `TreasureServer` loads that state lazily for the current world and rolls
 * the counters when a period changes. It answers routed RPCs for buying, leaving, spawn claims,
 * completion, turn-in and admin actions, and ends every change by saving the file and broadcasting
 * the full text to every peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace TreasureMaps
{
    internal enum HuntKind
    {
        Chest,
        Guardian,
        Fishing,
        Shipwreck,
        Bounty
    }

    /// <summary>Shared labels and notice text for hunt kinds.</summary>
    internal static class HuntKinds
    {
        /// <summary>
        /// Fixed list that `TryParse` walks. Its order is also the order in which a name is
        /// matched.
        /// </summary>
        internal static readonly HuntKind[] All = { HuntKind.Chest, HuntKind.Guardian, HuntKind.Fishing, HuntKind.Shipwreck, HuntKind.Bounty };

        /// <summary>
        /// Maps a kind to its type label token. The default branch covers `Chest` and also any
        /// integer cast to `HuntKind` that is outside the named values.
        /// </summary>
        internal static string TypeToken(HuntKind kind)
        {
            switch (kind)
            {
                case HuntKind.Guardian: return "$tm_type_guardian";
                case HuntKind.Fishing: return "$tm_type_fishing";
                case HuntKind.Shipwreck: return "$tm_type_shipwreck";
                case HuntKind.Bounty: return "$tm_type_bounty";
                default: return "$tm_type_chest";
            }
        }

        /// <summary>
        /// Maps a kind to the token used for its map pin. As in `TypeToken`, anything that is not
        /// one of the four named kinds falls back to the chest token.
        /// </summary>
        internal static string PinToken(HuntKind kind)
        {
            switch (kind)
            {
                case HuntKind.Guardian: return "$tm_pin_guardian";
                case HuntKind.Fishing: return "$tm_pin_fishing";
                case HuntKind.Shipwreck: return "$tm_pin_shipwreck";
                case HuntKind.Bounty: return "$tm_pin_bounty";
                default: return "$tm_pin";
            }
        }

        /// <summary>
        /// Matches only on enum names, ignoring case. "bounty" gives `Bounty`, but a numeric string
        /// such as "1" never matches. On no match, or on null text, `kind` is set to `Chest` and
        /// the method returns false, so callers must check the return value and not the out value.
        /// </summary>
        internal static bool TryParse(string text, out HuntKind kind)
        {
            foreach (var candidate in All)
            {
                if (candidate.ToString().Equals(text, StringComparison.OrdinalIgnoreCase))
                {
                    kind = candidate;
                    return true;
                }
            }
            kind = HuntKind.Chest;
            return false;
        }
    }

    /// <summary>
    /// One treasure hunt. The fields up to `Dungeon` and the participant list are persisted through
    /// `Serialize`. `SpawnClaimant`, `SpawnClaimTime`, `SeenThisSession`, `UnseenNearTime`,
    /// `NextClaimTime` and `SpawnFailures` are not written, so each parse resets them to their
    /// defaults.
    /// </summary>
    internal sealed class Hunt
    {
        public string Id;
        public Heightmap.Biome Biome;
        public HuntKind Kind;
        public bool Dungeon;
        /// <summary>
        /// Only x and z are kept. Serialization drops y, and every constructor here sets it to 0.
        /// </summary>
        public Vector3 Target;
        /// <summary>
        /// Position of the map marker. It may be offset from `Target` so the pin does not reveal
        /// the exact spot.
        /// </summary>
        public Vector3 PinPos;
        public HuntState State;
        /// <summary>ZDOID of the buried chest once spawned (0 until then).</summary>
        public long ZdoUser;
        /// <summary>
        /// Together with `ZdoUser`, forms the `Zdo` identifier recorded by `OnSpawned`.
        /// </summary>
        public uint ZdoId;
        /// <summary>
        /// Player id of the buyer. `OnLeave` and the active-hunt limits in `OnBuy` compare against
        /// it.
        /// </summary>
        public long Owner;
        public string OwnerName = "";
        public List<long> Participants = new List<long>();
        /// <summary>Client id of the player currently spawning this chest (0 = nobody). Server-held.</summary>
        public long SpawnClaimant;
        /// <summary>When the claim was granted, so a stalled spawn doesn't lock the hunt forever. Server-held.</summary>
        public float SpawnClaimTime;
        public bool SeenThisSession;
        public float UnseenNearTime;
        public float NextClaimTime;
        public int SpawnFailures;

        public bool Guardian => Kind == HuntKind.Guardian;
        public bool Fishing => Kind == HuntKind.Fishing;
        public bool Shipwreck => Kind == HuntKind.Shipwreck;
        public bool Bounty => Kind == HuntKind.Bounty;

        /// <summary>
        /// Rebuilds the identifier from its two stored halves each time it is read.
        /// </summary>
        public ZDOID Zdo => new ZDOID(ZdoUser, ZdoId);

        /// <summary>
        /// Formats with at most two decimals in the invariant culture. 123.456 becomes "123.46" and
        /// 5.0 becomes "5", so coordinates lose precision on every save.
        /// </summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Inverse of `F`. It throws on bad text, and `Deserialize` catches that.
        /// </summary>
        private static float P(string value) => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// Strips the pipe, semicolon, comma and line-break characters. A free-form name could
        /// otherwise split a serialized field or a state line. "Ann|Bo" becomes "AnnBo".
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var cleaned = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c != '|' && c != ';' && c != ',' && c != '\n' && c != '\r')
                {
                    cleaned.Append(c);
                }
            }
            return cleaned.ToString();
        }

        /// <summary>
        /// Writes 14 pipe-separated fields in a fixed order that `Deserialize` reads by index: id,
        /// biome, kind, target x/z, pin x/z, state, ZDO user and id, owner, owner name,
        /// comma-separated participants, and a dungeon flag of "1" or "0". Enums are written as
        /// integers, and a new field must be appended at the end to keep the indexes stable.
        /// </summary>
        public string Serialize()
        {
            var ids = new List<string>();
            foreach (var id in Participants) ids.Add(id.ToString(CultureInfo.InvariantCulture));
            // Only `OwnerName` passes through `Clean`. `Id` and the participant ids are written as
            // they are.
            return string.Join("|", new[]
            {
                Id,
                ((int)Biome).ToString(CultureInfo.InvariantCulture),
                ((int)Kind).ToString(CultureInfo.InvariantCulture),
                F(Target.x), F(Target.z), F(PinPos.x), F(PinPos.z),
                ((int)State).ToString(CultureInfo.InvariantCulture),
                ZdoUser.ToString(CultureInfo.InvariantCulture),
                ZdoId.ToString(CultureInfo.InvariantCulture),
                Owner.ToString(CultureInfo.InvariantCulture),
                Clean(OwnerName),
                string.Join(",", ids.ToArray()),
                Dungeon ? "1" : "0"
            });
        }

        /// <summary>
        /// Returns null rather than throwing on bad input. `SharedState.Parse` relies on this to
        /// skip a broken hunt line and keep the rest.
        /// </summary>
        public static Hunt Deserialize(string raw)
        {
            try
            {
                var parts = raw.Split('|');
                // Thirteen fields are required. The fourteenth, the dungeon flag, is optional and
                // defaults to false, so a 13-field line still loads.
                if (parts.Length < 13) return null;
                var hunt = new Hunt
                {
                    Id = parts[0],
                    Biome = (Heightmap.Biome)int.Parse(parts[1], CultureInfo.InvariantCulture),
                    Kind = (HuntKind)int.Parse(parts[2], CultureInfo.InvariantCulture),
                    Target = new Vector3(P(parts[3]), 0f, P(parts[4])),
                    PinPos = new Vector3(P(parts[5]), 0f, P(parts[6])),
                    State = (HuntState)int.Parse(parts[7], CultureInfo.InvariantCulture),
                    ZdoUser = long.Parse(parts[8], CultureInfo.InvariantCulture),
                    ZdoId = uint.Parse(parts[9], CultureInfo.InvariantCulture),
                    Owner = long.Parse(parts[10], CultureInfo.InvariantCulture),
                    OwnerName = parts[11]
                };
                // Only the exact text "1" counts as true. Any other value, or a missing field,
                // gives false.
                hunt.Dungeon = parts.Length > 13 && parts[13] == "1";
                // Participant pieces that do not parse are skipped, not failed. An empty field
                // gives one empty piece, which yields no participants.
                foreach (var piece in parts[12].Split(','))
                {
                    long id;
                    if (long.TryParse(piece, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    {
                        hunt.Participants.Add(id);
                    }
                }
                return hunt;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>The whole shared world state: stock counters and every active hunt.</summary>
    internal sealed class SharedState
    {
        /// <summary>Period the <see cref="Bought"/> counters belong to.</summary>
        public int Period = -1;
        /// <summary>Stock id -> copies bought this period.</summary>
        public readonly Dictionary<string, int> Bought = new Dictionary<string, int>();
        /// <summary>Period the <see cref="BountyTaken"/> counters belong to.</summary>
        public int BountyPeriod = -1;
        /// <summary>biomeKey -> bounty maps taken this bounty period.</summary>
        public readonly Dictionary<string, int> BountyTaken = new Dictionary<string, int>();
        /// <summary>
        /// Every active hunt, in insertion order. Removal happens in `TreasureServer` when a hunt
        /// is left, completed, turned in or cleared.
        /// </summary>
        public readonly List<Hunt> Hunts = new List<Hunt>();

        /// <summary>
        /// Linear search that returns the first hunt with a matching id, or null. Ids come from
        /// `CreateHunt`, so duplicates are not expected.
        /// </summary>
        public Hunt Find(string id)
        {
            foreach (var hunt in Hunts)
            {
                if (hunt.Id == id) return hunt;
            }
            return null;
        }

        /// <summary>
        /// Produces one "key=value" line per setting, then one "hunt=" line per hunt. `Parse` reads
        /// the same format, and this exact text is both saved to disk and broadcast over RPC.
        /// </summary>
        public string ToText()
        {
            var builder = new StringBuilder();
            builder.Append("period=").Append(Period.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "bought=", Bought);
            builder.Append("bountyperiod=").Append(BountyPeriod.ToString(CultureInfo.InvariantCulture)).Append('\n');
            AppendCounts(builder, "bountytaken=", BountyTaken);
            foreach (var hunt in Hunts)
            {
                builder.Append("hunt=").Append(hunt.Serialize()).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes the pairs as "key:count" separated by commas, for example "bought=a:2,b:1". An
        /// empty dictionary still produces the key line with nothing after the equals sign.
        /// </summary>
        private static void AppendCounts(StringBuilder builder, string key, Dictionary<string, int> counts)
        {
            builder.Append(key);
            bool first = true;
            foreach (var pair in counts)
            {
                if (!first) builder.Append(',');
                first = false;
                builder.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            builder.Append('\n');
        }

        /// <summary>
        /// Reverses `AppendCounts`. A piece without exactly one colon, or with a non-integer count,
        /// is ignored. An empty value gives one empty piece, which is skipped. A repeated key keeps
        /// its last count.
        /// </summary>
        private static void ParseCounts(string value, Dictionary<string, int> counts)
        {
            foreach (var piece in value.Split(','))
            {
                var kv = piece.Split(':');
                int count;
                if (kv.Length == 2 && int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    counts[kv[0]] = count;
                }
            }
        }

        /// <summary>
        /// Null or empty text gives a fresh state with both periods at -1. The next `RollPeriod`
        /// will then see a change and reset the counters.
        /// </summary>
        public static SharedState Parse(string text)
        {
            var state = new SharedState();
            if (string.IsNullOrEmpty(text)) return state;
            foreach (var raw in text.Split('\n'))
            {
                // Trimming removes a stray carriage return or trailing space, so keys and values
                // compare exactly.
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                // Skips blank lines and lines that start with "=". Unknown keys fall through every
                // branch below and are ignored.
                if (eq <= 0) continue;
                // Splits at the first equals sign only, so a hunt line whose value contains "="
                // stays whole.
                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1);
                if (key == "period")
                {
                    // If the period does not parse, `TryParse` writes 0 into the field instead of
                    // keeping the default.
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Period);
                }
                else if (key == "bought")
                {
                    ParseCounts(value, state.Bought);
                }
                else if (key == "bountyperiod")
                {
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.BountyPeriod);
                }
                else if (key == "bountytaken")
                {
                    ParseCounts(value, state.BountyTaken);
                }
                else if (key == "hunt")
                {
                    var hunt = Hunt.Deserialize(value);
                    if (hunt != null) state.Hunts.Add(hunt);
                }
            }
            return state;
        }
    }

    internal static class Rpc
    {
        /// <summary>
        /// Names of the routed RPCs. Each name must be identical on every peer, or a message finds
        /// no handler.
        /// </summary>
        internal const string State = "TreasureMaps_State";
        internal const string RequestState = "TreasureMaps_RequestState";
        internal const string Buy = "TreasureMaps_Buy";
        internal const string BuyResult = "TreasureMaps_BuyResult";
        internal const string Leave = "TreasureMaps_Leave";
        internal const string ClaimSpawn = "TreasureMaps_ClaimSpawn";
        internal const string SpawnGranted = "TreasureMaps_SpawnGranted";
        internal const string Spawned = "TreasureMaps_Spawned";
        internal const string Complete = "TreasureMaps_Complete";
        internal const string Completed = "TreasureMaps_Completed";
        internal const string Admin = "TreasureMaps_Admin";
        internal const string TurnIn = "TreasureMaps_TurnIn";
        internal const string TurnInResult = "TreasureMaps_TurnInResult";
        internal const string TurnedIn = "TreasureMaps_TurnedIn";
        internal const string Started = "TreasureMaps_Started";

        /// <summary>
        /// Both singletons exist only while a network session is running, so this is false in the
        /// main menu.
        /// </summary>
        internal static bool Ready => ZRoutedRpc.instance != null && ZNet.instance != null;

        internal static void ToServer(string method, params object[] args)
        {
            // Does nothing when not ready, so a call made too early is lost silently. The overload
            // without a target peer routes to the server in Valheim's routed RPC system.
            if (Ready) ZRoutedRpc.instance.InvokeRoutedRPC(method, args);
        }

        /// <summary>
        /// Registers server and client handlers together on every peer. Server handlers return
        /// early unless `IsServer`, so one registration works for both roles. It must run after
        /// `ZRoutedRpc.instance` exists, or nothing is registered.
        /// </summary>
        internal static void RegisterAll()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register(RequestState, new Action<long>(TreasureServer.OnRequestState));
            ZRoutedRpc.instance.Register<ZPackage>(Buy, new Action<long, ZPackage>(TreasureServer.OnBuy));
            ZRoutedRpc.instance.Register<ZPackage>(Leave, new Action<long, ZPackage>(TreasureServer.OnLeave));
            ZRoutedRpc.instance.Register<string>(ClaimSpawn, new Action<long, string>(TreasureServer.OnClaimSpawn));
            ZRoutedRpc.instance.Register<ZPackage>(Spawned, new Action<long, ZPackage>(TreasureServer.OnSpawned));
            ZRoutedRpc.instance.Register<string>(Complete, new Action<long, string>(TreasureServer.OnComplete));
            ZRoutedRpc.instance.Register<ZPackage>(Admin, new Action<long, ZPackage>(TreasureServer.OnAdmin));
            ZRoutedRpc.instance.Register<ZPackage>(TurnIn, new Action<long, ZPackage>(TreasureServer.OnTurnIn));
            ZRoutedRpc.instance.Register<string>(State, new Action<long, string>(TreasureHuntManager.OnState));
            ZRoutedRpc.instance.Register<ZPackage>(BuyResult, new Action<long, ZPackage>(TreasureHuntManager.OnBuyResult));
            ZRoutedRpc.instance.Register<string>(SpawnGranted, new Action<long, string>(TreasureHuntManager.OnSpawnGranted));
            ZRoutedRpc.instance.Register<string>(Completed, new Action<long, string>(TreasureHuntManager.OnCompleted));
            ZRoutedRpc.instance.Register<ZPackage>(TurnInResult, new Action<long, ZPackage>(TreasureHuntManager.OnTurnInResult));
            ZRoutedRpc.instance.Register<ZPackage>(TurnedIn, new Action<long, ZPackage>(TreasureHuntManager.OnTurnedIn));
            ZRoutedRpc.instance.Register<ZPackage>(Started, new Action<long, ZPackage>(TreasureHuntManager.OnStarted));
        }
    }

    /// <summary>
    /// The single authority over the shared hunt list. Every mutation happens here and is
    /// followed by a broadcast, so all clients converge. State is also written to disk so
    /// hunts survive a server restart.
    /// </summary>
    internal static class TreasureServer
    {
        /// <summary>
        /// Cached state for the world in `loadedWorld`. It is null until the `State` getter first
        /// runs.
        /// </summary>
        private static SharedState state;
        /// <summary>
        /// Sentinel value that cannot match a real world id, so the first read always loads.
        /// </summary>
        private static long loadedWorld = long.MinValue;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// One file per world UID in a TreasureMaps folder under the BepInEx config path, for
        /// example world_123.txt.
        /// </summary>
        private static string FilePath(long world)
        {
            return System.IO.Path.Combine(
                System.IO.Path.Combine(Paths.ConfigPath, "TreasureMaps"),
                "world_" + world.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        /// <summary>
        /// Reloads from disk whenever the world UID differs from the cached one, so switching
        /// worlds never mixes hunt lists. A missing or unreadable file leaves a fresh empty state.
        /// Reading this requires `ZNet.instance`, because the getter dereferences it.
        /// </summary>
        private static SharedState State
        {
            get
            {
                long world = ZNet.instance.GetWorldUID();
                if (state == null || world != loadedWorld)
                {
                    loadedWorld = world;
                    state = new SharedState();
                    try
                    {
                        string path = FilePath(world);
                        if (System.IO.File.Exists(path))
                        {
                            state = SharedState.Parse(System.IO.File.ReadAllText(path));
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[TreasureMaps] Could not load saved hunts: " + e.Message);
                    }
                }
                return state;
            }
        }

        /// <summary>
        /// Uses the cached `state` and `loadedWorld` directly, so it may only run after the `State`
        /// getter has loaded them. If writing the file fails, only a warning is logged and the
        /// broadcast still happens.
        /// </summary>
        private static void SaveAndBroadcast()
        {
            try
            {
                string path = FilePath(loadedWorld);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, state.ToText());
            }
            catch (Exception e)
            {
                Debug.LogWarning("[TreasureMaps] Could not save hunts: " + e.Message);
            }
            // Target 0 addresses every peer. Each client receives the complete state text, not a
            // diff.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc.State, state.ToText());
        }

        /// <summary>Resets stock counters when the period rolls. Returns true if it did.</summary>
        private static bool RollPeriod(SharedState current)
        {
            bool changed = false;
            int period = TreasureHuntManager.CurrentPeriod();
            if (current.Period != period)
            {
                current.Period = period;
                current.Bought.Clear();
                changed = true;
            }
            int bountyPeriod = TreasureHuntManager.CurrentBountyPeriod();
            if (current.BountyPeriod != bountyPeriod)
            {
                current.BountyPeriod = bountyPeriod;
                current.BountyTaken.Clear();
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Runs the period roll and releases spawn claims that have stalled. It saves only when a
        /// period rolled: claimant fields are not serialized, so clearing one needs no save or
        /// broadcast.
        /// </summary>
        internal static void Tick()
        {
            if (!IsServer || ZRoutedRpc.instance == null) return;
            var current = State;
            bool changed = false;
            if (RollPeriod(current)) changed = true;
            foreach (var hunt in current.Hunts)
            {
                // Same 30-second window as `OnClaimSpawn`. A Pending claim granted at t=100 is
                // released on the first tick after t=130.
                if (hunt.State == HuntState.Pending && hunt.SpawnClaimant != 0L && Time.time - hunt.SpawnClaimTime > 30f)
                {
                    hunt.SpawnClaimant = 0L; // sat unfinished, e.g. the spawner timed out
                }
            }
            if (changed) SaveAndBroadcast();
        }

        /// <summary>
        /// Rolls periods first so the requester does not receive stale counters. The reply goes
        /// only to the asking peer.
        /// </summary>
        internal static void OnRequestState(long sender)
        {
            if (!IsServer) return;
            RollPeriod(State);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc.State, State.ToText());
        }

        /// <summary>
        /// Field order is ok, token, arg, biomeKey, kind, price. The handler registered for
        /// `BuyResult` must read them in that same order.
        /// </summary>
        private static void Reply(long sender, bool ok, string token, string arg, string biomeKey, HuntKind kind, int price)
        {
            var pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(token ?? "");
            pkg.Write(arg ?? "");
            pkg.Write(biomeKey ?? "");
            pkg.Write((int)kind);
            pkg.Write(price);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc.BuyResult, pkg);
        }

        /// <summary>
        /// Checks run in order: biome enabled and offering the kind, stock for this period, the
        /// buyer's active-hunt limit, then placement. Only after all of them pass is a counter
        /// incremented and a hunt added. A rejection at any step consumes no stock.
        /// </summary>
        internal static void OnBuy(long sender, ZPackage package)
        {
            if (!IsServer) return;
            // The reads must follow the order the sender wrote: biome key, kind, owner id, owner
            // name.
            string biomeKey = package.ReadString();
            var kind = (HuntKind)package.ReadInt();
            long owner = package.ReadLong();
            string ownerName = package.ReadString();
            var current = State;
            RollPeriod(current);

            BiomeDef def = null;
            // Keeps scanning after a match, so if two definitions share a key, the last one wins.
            foreach (var candidate in BiomeCatalog.All)
            {
                if (candidate.Key == biomeKey) def = candidate;
            }
            if (def == null || !def.Enabled.Value || !BiomeCatalog.Offers(def, kind))
            {
                Reply(sender, false, "$tm_msg_locked", "", biomeKey, kind, 0);
                return;
            }

            bool bounty = kind == HuntKind.Bounty;
            // Bounties are counted per biome key in `BountyTaken`. Other kinds use a
            // per-biome-and-kind stock id in `Bought`. With a stock of 3 and 3 already bought, the
            // request is refused.
            var counts = bounty ? current.BountyTaken : current.Bought;
            string counterId = bounty ? def.Key : TreasureHuntManager.StockId(def, kind);
            int bought;
            counts.TryGetValue(counterId, out bought);
            if (bought >= BiomeCatalog.StockOf(def, kind))
            {
                Reply(sender, false, bounty ? "$tm_msg_bounty_taken" : "$tm_msg_soldout", "", biomeKey, kind, 0);
                return;
            }

            // Bounties and all non-bounty kinds have separate limits. A chest, a fishing hunt and
            // a shipwreck all count toward the same `MaxActiveMaps`.
            var kindMatcher = bounty ? (Func<Hunt, bool>)(h => h.Bounty) : (Func<Hunt, bool>)(h => !h.Bounty);
            int outstanding = 0;
            foreach (var hunt in current.Hunts)
            {
                // Counts by the owner id sent in the package, across all biomes.
                if (hunt.Owner == owner && kindMatcher(hunt)) outstanding++;
            }
            int limit = bounty ? TreasureMapsPlugin.MaxActiveBounties.Value : TreasureMapsPlugin.MaxActiveMaps.Value;
            if (outstanding >= limit)
            {
                Reply(sender, false, bounty ? "$tm_msg_bounty_max" : "$tm_msg_max", limit.ToString(), biomeKey, kind, 0);
                return;
            }

            Vector3 target;
            bool dungeon;
            if (!Place(def, kind, current, out target, out dungeon))
            {
                Reply(sender, false, "$tm_msg_noloc", def.NameToken, biomeKey, kind, 0);
                return;
            }

            // `bought` is the value read before the checks. No other mutation happens in between,
            // so this is the count plus one.
            counts[counterId] = bought + 1;
            current.Hunts.Add(CreateHunt(def.Biome, target, kind, dungeon, owner, ownerName));
            string notice;
            if (bounty)
            {
                notice = dungeon ? "$tm_msg_bought_bounty" : "$tm_msg_bought_bounty_outdoor";
            }
            else
            {
                switch (kind)
                {
                    case HuntKind.Shipwreck:
                        notice = "$tm_msg_bought_shipwreck";
                        break;
                    case HuntKind.Fishing:
                        notice = "$tm_msg_bought_fishing";
                        break;
                    default:
                        notice = "$tm_msg_bought";
                        break;
                }
            }
            // The price is read from the catalog at reply time. The server itself takes no payment
            // here.
            Reply(sender, true, notice, def.NameToken, biomeKey, kind, BiomeCatalog.PriceOf(def, kind));
            var started = new ZPackage();
            started.Write(owner);
            started.Write(ownerName ?? "");
            started.Write((int)def.Biome);
            started.Write((int)kind);
            // Tells every peer who started which kind of hunt in which biome. It is sent before
            // the state broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc.Started, started);
            SaveAndBroadcast();
        }

        /// <summary>Picks a target for one purchase: a dungeon for a chance-rolled bounty hunt, a regular location otherwise.</summary>
        private static bool Place(BiomeDef def, HuntKind kind, SharedState current, out Vector3 target, out bool dungeon)
        {
            dungeon = false;
            // Short-circuit order matters. The dungeon search runs only for a bounty in a biome
            // with dungeons, and only when the roll passes. With a chance of 25, a `Random.value`
            // below 0.25 passes.
            if (kind == HuntKind.Bounty && BiomeCatalog.HasDungeons(def) && UnityEngine.Random.value * 100f < TreasureMapsPlugin.BountyDungeonChance.Value
                && LocationFinder.TryFindDungeon(def, current.Hunts, out target))
            {
                dungeon = true;
                return true;
            }
            // Reached when the kind is not a bounty, the roll fails, or no dungeon was found. In
            // those cases the bounty falls back to a regular location.
            return LocationFinder.TryFindFor(kind, def.Biome, current.Hunts, out target);
        }

        /// <summary>
        /// Builds a Pending hunt with the owner as its only participant.
        /// </summary>
        private static Hunt CreateHunt(Heightmap.Biome biome, Vector3 target, HuntKind kind, bool dungeon, long owner, string ownerName)
        {
            // Fishing and dungeon hunts pin the exact spot. Other hunts shift the pin by a random
            // point within a circle of radius `MarkerOffset`. With target (500, 800) and offset
            // (10, -25), the pin lands at (510, 775).
            Vector2 offset = (kind == HuntKind.Fishing || dungeon)
                ? Vector2.zero
                : UnityEngine.Random.insideUnitCircle * TreasureMapsPlugin.MarkerOffset.Value;
            return new Hunt
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Biome = biome,
                Kind = kind,
                Dungeon = dungeon,
                Target = new Vector3(target.x, 0f, target.z),
                PinPos = new Vector3(target.x + offset.x, 0f, target.z + offset.y),
                State = HuntState.Pending,
                Owner = owner,
                OwnerName = ownerName ?? "",
                Participants = { owner }
            };
        }

        /// <summary>
        /// Removes a hunt only when the owner id in the package matches the hunt's owner. A missing
        /// hunt or a different owner is ignored, and then nothing is saved or broadcast.
        /// </summary>
        internal static void OnLeave(long sender, ZPackage package)
        {
            if (!IsServer) return;
            var current = State;
            string huntId = package.ReadString();
            long owner = package.ReadLong();
            var hunt = current.Find(huntId);
            if (hunt == null || hunt.Owner != owner) return; // only the buyer's own copy
            current.Hunts.Remove(hunt);
            SaveAndBroadcast();
        }

        /// <summary>
        /// Grants one peer the right to spawn a Pending hunt. A claim held by another peer blocks
        /// requests for 30 seconds. If A claims at t=100, B is ignored at t=120 and granted at
        /// t=131. The current holder can re-claim at any time, which restarts its window.
        /// </summary>
        internal static void OnClaimSpawn(long sender, string huntId)
        {
            if (!IsServer) return;
            var hunt = State.Find(huntId);
            // Hunts that are already Spawned or Killed never grant another spawn, so the chest is
            // created only once.
            if (hunt == null || hunt.State != HuntState.Pending) return;
            if (hunt.SpawnClaimant != 0L && hunt.SpawnClaimant != sender && Time.time - hunt.SpawnClaimTime < 30f)
            {
                return; // someone else is handling it
            }
            hunt.SpawnClaimant = sender;
            hunt.SpawnClaimTime = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc.SpawnGranted, huntId);
        }

        /// <summary>
        /// Records the spawned object's id and marks the hunt Spawned, whoever sends it. Clearing
        /// the claimant ends the claim window.
        /// </summary>
        internal static void OnSpawned(long sender, ZPackage package)
        {
            if (!IsServer) return;
            var current = State;
            string huntId = package.ReadString();
            long zdoUser = package.ReadLong();
            uint zdoId = package.ReadUInt();
            var hunt = current.Find(huntId);
            if (hunt == null) return;
            hunt.State = HuntState.Spawned;
            hunt.ZdoUser = zdoUser;
            hunt.ZdoId = zdoId;
            hunt.SpawnClaimant = 0L;
            SaveAndBroadcast();
        }

        /// <summary>
        /// Bounties move to Killed and stay in the list until turn-in. Every other kind is removed
        /// at once. A repeat completion of a killed bounty returns early and broadcasts nothing.
        /// </summary>
        internal static void OnComplete(long sender, string huntId)
        {
            if (!IsServer) return;
            var current = State;
            var hunt = current.Find(huntId);
            if (hunt == null) return;
            if (hunt.State == HuntState.Killed) return; // already killed, waiting for turn-in
            if (hunt.Bounty)
            {
                hunt.State = HuntState.Killed; // kept for turn-in
                hunt.SpawnClaimant = 0L;
            }
            else
            {
                current.Hunts.Remove(hunt);
            }
            // The message is "id|participant,participant|kindInt". Participants are read from the
            // local reference, so this works even after the hunt has left the list.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc.Completed,
                huntId + "|" + string.Join(",", hunt.Participants.ConvertAll(id => id.ToString(CultureInfo.InvariantCulture)).ToArray())
                + "|" + ((int)hunt.Kind).ToString(CultureInfo.InvariantCulture));
            SaveAndBroadcast();
        }

        /// <summary>
        /// Server-authoritative: one killed bounty means one reward, no matter who asks or how many
        /// are standing there. Removing the hunt before replying is what makes it race-safe — the
        /// second request for the same hunt finds it missing and gets nothing.
        /// </summary>
        internal static void OnTurnIn(long sender, ZPackage package)
        {
            if (!IsServer) return;
            var current = State;
            string huntId = package.ReadString();
            long requester = package.ReadLong();
            // Reads a name only if unread bytes remain. A package that ends after the requester id
            // is accepted, with an empty name.
            string requesterName = package.GetPos() < package.Size() ? package.ReadString() : "";
            var hunt = current.Find(huntId);
            var reply = new ZPackage();
            // Anything other than an existing bounty in Killed state gets a false reply with a
            // reward of 0, and nothing changes.
            if (hunt == null || !hunt.Bounty || hunt.State != HuntState.Killed)
            {
                reply.Write(false);
                reply.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc.TurnInResult, reply);
                return;
            }

            var def = BiomeCatalog.Get(hunt.Biome);
            // A reward missing from the catalog gives 0, and negative config values are clamped to
            // 0.
            int reward = def != null && def.BountyReward != null ? Mathf.Max(0, def.BountyReward.Value) : 0;
            current.Hunts.Remove(hunt); // taken before anything gives, so it can't be handed in twice
            reply.Write(true);
            reply.Write(reward);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc.TurnInResult, reply);

            // Announces the turn-in to every peer. The hunt has already left the list, so the
            // later state broadcast no longer contains it.
            var announcement = new ZPackage();
            announcement.Write(requester);
            announcement.Write(requesterName ?? "");
            announcement.Write((int)hunt.Biome);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc.TurnedIn, announcement);
            SaveAndBroadcast();
        }

        /// <summary>
        /// Handles three admin actions: "restock" clears both counter sets, "give" creates a hunt
        /// with no stock or limit checks, and "clear" drops every hunt. Any other action does
        /// nothing.
        /// </summary>
        internal static void OnAdmin(long sender, ZPackage package)
        {
            if (!IsServer) return;
            // Only the server's own player or an admin may restock, clear or give.
            var peer = ZNet.instance.GetPeer(sender);
            // A request from the server's own UID passes without a peer lookup. Any other sender
            // needs a known peer whose host name `IsAdmin` accepts.
            if (sender != ZNet.instance.GetUID() && (peer == null || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))) return;
            string action = package.ReadString();
            var current = State;
            // Restocking clears the counters but keeps the period numbers, so the next roll does
            // not clear them a second time.
            if (action == "restock")
            {
                current.Bought.Clear();
                current.BountyTaken.Clear();
                SaveAndBroadcast();
            }
            else if (action == "give")
            {
                // "give" reads the same fields as a purchase, in the same order. It skips the
                // enabled, stock and limit checks and creates the hunt only if a biome and a place
                // are found.
                string biomeKey = package.ReadString();
                var kind = (HuntKind)package.ReadInt();
                long owner = package.ReadLong();
                string ownerName = package.ReadString();
                BiomeDef def = null;
                foreach (var candidate in BiomeCatalog.All)
                {
                    if (candidate.Key == biomeKey) def = candidate;
                }
                Vector3 target;
                bool dungeon;
                if (def == null || !Place(def, kind, current, out target, out dungeon)) return;
                current.Hunts.Add(CreateHunt(def.Biome, target, kind, dungeon, owner, ownerName));
                SaveAndBroadcast();
            }
            else if (action == "clear")
            {
                // Removes every hunt in the world, including killed bounties that were never
                // turned in.
                current.Hunts.Clear();
                SaveAndBroadcast();
            }
        }
    }
}
