/*
 * Keeps the shared treasure-hunt list, shop stock counters and spawn claims on the network server,
 * and answers the RPCs that clients send to change them. The state for the current world is loaded
 * lazily from a per-world text file through State. Each handler first checks IsServer, then
 * usually calls RollPeriod so expired stock windows are cleared before any check. It then changes
 * the state and ends with SaveAndBroadcast, which writes the file and sends the whole state to
 * every peer. Most handlers also send a private reply to the sender and sometimes a separate event
 * to everybody.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TreasureMaps
{
    // Authoritative hunt state, living on whichever peer is the network
    // server. Clients never mutate hunts directly; they send RPC requests
    // (buy, turn in) and every mutation is followed by a full-state broadcast
    // so all clients converge on the same list.
    internal static class TreasureServer
    {
        /// <summary>
        /// Holds the world UID that the cached state belongs to; State reloads when it differs, and
        /// SaveAndBroadcast uses it to choose the file to write.
        /// </summary>
        private static long loadedWorld = long.MinValue;

        // How long a client may hold the right to spawn before the server lets
        // another claim the hunt (covers a client that crashed mid-spawn).
        private const float SpawnClaimTimeoutSeconds = 30f;

        /// <summary>
        /// Hunt ids are the first 12 of the 32 hex digits that a Guid gives in "N" format.
        /// </summary>
        private const int IdLength = 12;

        /// <summary>
        /// Stays null until State is first read, and is replaced whenever the world UID changes.
        /// </summary>
        private static SharedState state;

        /// <summary>
        /// Every RPC handler returns at once when this is false, so on a pure client they do
        /// nothing.
        /// </summary>
        private static bool IsServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Returns null on clients, so callers can tell whether they hold the authoritative copy;
        /// reading it on the server may trigger the file load.
        /// </summary>
        internal static SharedState ServerState => IsServer ? State : null;

        // Per-world file so hunts survive a server restart. Each world keeps
        // its own list.
        private static string FilePath(long world) =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "TreasureMaps"), "world_" + world.ToString(CultureInfo.InvariantCulture) + ".txt");

        /// <summary>
        /// Reads the file only on first use or after a world change; later reads return the cached
        /// object, which the handlers change in place.
        /// </summary>
        private static SharedState State
        {
            get
            {
                // Dereferences ZNet.instance without a null check, so callers must have passed
                // IsServer first.
                long world = ZNet.instance.GetWorldUID();
                if (state == null || world != loadedWorld)
                {
                    loadedWorld = world;
                    // The empty state is assigned before the read, and loadedWorld is already set.
                    // A missing file or a failed parse leaves an empty list for this world, and
                    // the load is not retried until the world changes.
                    state = new SharedState();
                    try
                    {
                        string path = FilePath(world);
                        if (File.Exists(path))
                        {
                            state = SharedState.Parse(File.ReadAllText(path));
                        }
                    }
                    catch (Exception e)
                    {
                        TreasureMapsPlugin.Log.LogWarning("Could not load saved hunts: " + e.Message);
                    }
                }

                return state;
            }
        }

        /// <summary>
        /// Broadcasts even when the write fails, so clients still match the server's in-memory
        /// state.
        /// </summary>
        private static void SaveAndBroadcast()
        {
            try
            {
                string path = FilePath(loadedWorld);
                // Creates the TreasureMaps folder on the first save; the call does nothing if the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, state.ToText());
            }
            catch (Exception e)
            {
                TreasureMapsPlugin.Log.LogWarning("Could not save hunts: " + e.Message);
            }

            // Sends the same serialized text that was written to disk, so clients get the full
            // state rather than a delta.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TreasureMaps_State", state.ToText());
        }

        // Clears every stock whose window rolled over.
        private static bool RollPeriod(SharedState current)
        {
            bool changed = false;

            int period = TreasureHuntManager.CurrentPeriod();
            if (current.Period != period)
            {
                current.Period = period;
                current.Bought.Clear();
                current.MapRolls = 0;
                changed = true;
            }

            int bountyPeriod = TreasureHuntManager.CurrentBountyPeriod();
            if (current.BountyPeriod != bountyPeriod)
            {
                current.BountyPeriod = bountyPeriod;
                current.BountyTaken.Clear();
                changed = true;
            }

            int keyPeriod = TreasureHuntManager.CurrentKeyPeriod();
            if (current.KeyPeriod != keyPeriod)
            {
                current.KeyPeriod = keyPeriod;
                current.KeysTaken.Clear();
                current.KeyRolls = 0;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Releasing a stale claim does not set changed, so only a period rollover causes a save
        /// and broadcast here.
        /// </summary>
        internal static void Tick()
        {
            if (!IsServer || ZRoutedRpc.instance == null)
            {
                return;
            }

            SharedState current = State;
            bool changed = false;

            if (RollPeriod(current))
            {
                changed = true;
            }

            // Release stale spawn claims so a hunt can never get stuck.
            foreach (Hunt hunt in current.Hunts)
            {
                // Example: a hunt claimed at Time.time 100 is freed on the first tick after 130,
                // because the gap must exceed 30 seconds.
                if (hunt.State == HuntState.Pending && hunt.SpawnClaimant != 0
                    && Time.time - hunt.SpawnClaimTime > SpawnClaimTimeoutSeconds)
                {
                    hunt.SpawnClaimant = 0;
                }
            }

            if (changed)
            {
                SaveAndBroadcast();
            }
        }

        /// <summary>
        /// Answers only the asking peer. The period roll makes the reply show cleared stock, but
        /// the roll is not saved or broadcast here.
        /// </summary>
        internal static void OnRequestState(long sender)
        {
            if (!IsServer)
            {
                return;
            }

            RollPeriod(State);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TreasureMaps_State", State.ToText());
        }

        /// <summary>
        /// The field order (ok, token, arg, biomeKey, kind, price) must match what the client reads
        /// for TreasureMaps_BuyResult; null strings are sent as empty.
        /// </summary>
        private static void Reply(long sender, bool ok, string token, string arg,
            string biomeKey, HuntKind kind, int price)
        {
            ZPackage package = new ZPackage();
            package.Write(ok);
            package.Write(token ?? "");
            package.Write(arg ?? "");
            package.Write(biomeKey ?? "");
            package.Write((int)kind);
            package.Write(price);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TreasureMaps_BuyResult", package);
        }

        // ---- Dungeon keys (the locked dungeons) ----

        // Sell one key if that dungeon's weekly stock still has one. Answers
        // compactly ("" on success).
        internal static void OnBuyKey(long sender, string biomeKey)
        {
            if (!IsServer)
            {
                return;
            }

            SharedState current = State;
            RollPeriod(current);

            BiomeDef def = DungeonKeys.Find(biomeKey);
            ZPackage reply = new ZPackage();
            bool ok = false;
            // Starts as the locked message, so an unknown or unoffered dungeon falls through to a
            // refusal.
            string token = "$tm_msg_locked";
            if (DungeonKeys.Offers(def))
            {
                // A dungeon with no entry yet reads as 0 taken. Example: with a stock of 2 and 1
                // taken, the sale succeeds and the count becomes 2; the next request gets sold
                // out.
                current.KeysTaken.TryGetValue(def.Key, out int taken);
                if (taken >= TreasureMapsPlugin.DungeonKeyStock.Value)
                {
                    token = "$tm_msg_soldout";
                }
                else
                {
                    current.KeysTaken[def.Key] = taken + 1;
                    ok = true;
                    token = "";
                }
            }

            // Layout is ok, token and the requested key; the state is saved and broadcast only
            // when a key was actually sold.
            reply.Write(ok);
            reply.Write(token);
            reply.Write(biomeKey ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TreasureMaps_BuyKeyResult", reply);

            if (ok)
            {
                SaveAndBroadcast();
            }
        }

        // A key handed back frees its slot in the stock so another key can
        // be bought.
        internal static void OnReleaseKey(long sender, string biomeKey)
        {
            if (!IsServer || string.IsNullOrEmpty(biomeKey))
            {
                return;
            }

            SharedState current = State;
            // Unknown keys and zero counts are ignored, so the count never goes below zero.
            if (current.KeysTaken.TryGetValue(biomeKey, out int taken) && taken > 0)
            {
                current.KeysTaken[biomeKey] = taken - 1;
                SaveAndBroadcast();
            }
        }

        /// <summary>
        /// Reads biomeKey, kind, owner and ownerName in that order. The checks run as offer, stock,
        /// per-owner cap and placement, and stock is counted only after all of them pass.
        /// </summary>
        internal static void OnBuy(long sender, ZPackage package)
        {
            if (!IsServer)
            {
                return;
            }

            string biomeKey = package.ReadString();
            HuntKind kind = (HuntKind)package.ReadInt();
            long owner = package.ReadLong();
            string ownerName = package.ReadString();

            SharedState current = State;
            RollPeriod(current);

            BiomeDef def = null;
            // Linear search over the catalog; if two entries share a key, the last one wins.
            foreach (BiomeDef candidate in BiomeCatalog.All)
            {
                if (candidate.Key == biomeKey)
                {
                    def = candidate;
                }
            }

            // Answered compactly: the client maps the keys to localized text.
            if (def == null || !def.Enabled.Value || !BiomeCatalog.Offers(def, kind))
            {
                Reply(sender, false, "$tm_msg_locked", "", biomeKey, kind, 0);
                return;
            }

            // Bounties are counted per biome key in BountyTaken; every other kind is counted per
            // StockId in Bought, so kinds in one biome can have separate stock.
            Dictionary<string, int> taken = kind == HuntKind.Bounty ? current.BountyTaken : current.Bought;
            string stockId = kind == HuntKind.Bounty ? def.Key : TreasureHuntManager.StockId(def, kind);
            taken.TryGetValue(stockId, out int count);
            if (count >= BiomeCatalog.StockOf(def, kind))
            {
                Reply(sender, false, kind == HuntKind.Bounty ? "$tm_msg_bounty_taken" : "$tm_msg_soldout", "", biomeKey, kind, 0);
                return;
            }

            // Killed bounties stay in the list until turned in, so they still count toward the
            // owner's bounty cap.
            int activeByOwner = 0;
            foreach (Hunt hunt in current.Hunts)
            {
                if (hunt.Owner == owner && hunt.Bounty == (kind == HuntKind.Bounty))
                {
                    activeByOwner++;
                }
            }

            int max = kind == HuntKind.Bounty ? TreasureMapsPlugin.MaxActiveBounties.Value : TreasureMapsPlugin.MaxActiveMaps.Value;
            // Example: with a cap of 3 and 3 hunts of this category already held, the request is
            // refused and "3" is sent as the argument for the message.
            if (activeByOwner >= max)
            {
                Reply(sender, false, kind == HuntKind.Bounty ? "$tm_msg_bounty_max" : "$tm_msg_max", max.ToString(), biomeKey, kind, 0);
                return;
            }

            // Returning here before the stock increment means a failed location search uses up no
            // stock.
            if (!Place(def, kind, current, out Vector3 target, out bool dungeon))
            {
                Reply(sender, false, "$tm_msg_noloc", def.NameToken, biomeKey, kind, 0);
                return;
            }

            // Count the stock only once a hunt really comes out of it.
            taken[stockId] = count + 1;
            current.Hunts.Add(CreateHunt(def.Biome, target, kind, dungeon, owner, ownerName));

            // Only bounties look at the dungeon flag, because only Place can set it for a bounty.
            string boughtToken =
                kind == HuntKind.Bounty ? (dungeon ? "$tm_msg_bought_bounty" : "$tm_msg_bought_bounty_outdoor")
                : kind == HuntKind.Shipwreck ? "$tm_msg_bought_shipwreck"
                : kind == HuntKind.Fishing ? "$tm_msg_bought_fishing"
                : "$tm_msg_bought";
            Reply(sender, true, boughtToken, def.NameToken, biomeKey, kind,
                BiomeCatalog.PriceOf(def, kind));

            // Layout is owner, owner name, biome as int, kind as int; everyone is told so the
            // purchase can be announced.
            ZPackage started = new ZPackage();
            started.Write(owner);
            started.Write(ownerName ?? "");
            started.Write((int)def.Biome);
            started.Write((int)kind);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TreasureMaps_Started", started);

            SaveAndBroadcast();
        }

        // A bounty may, by chance, be placed at one of the biome's dungeons;
        // otherwise the usual location for the hunt kind is used.
        private static bool Place(BiomeDef def, HuntKind kind, SharedState current,
            out Vector3 target, out bool dungeon)
        {
            // Uses short-circuit order, so the random roll and the dungeon search happen only for
            // bounties in biomes with dungeons. For example, a chance of 25 passes when
            // Random.value is below 0.25. If the dungeon search fails, the normal placement is
            // still tried.
            dungeon = false;
            if (kind == HuntKind.Bounty
                && BiomeCatalog.HasDungeons(def)
                && UnityEngine.Random.value * 100f < TreasureMapsPlugin.BountyDungeonChance.Value
                && LocationFinder.TryFindDungeon(def, current.Hunts, out target))
            {
                dungeon = true;
                return true;
            }

            return LocationFinder.TryFindFor(kind, def.Biome, current.Hunts, out target);
        }

        private static Hunt CreateHunt(Heightmap.Biome biome, Vector3 target,
            HuntKind kind, bool dungeon, long owner, string ownerName)
        {
            // The marker itself is fuzzed so the faint ring on the map is a
            // region rather than a beeline — except for fishing spots and
            // dungeons, which are pinned exactly.
            Vector2 fuzz = kind == HuntKind.Fishing || dungeon
                ? Vector2.zero
                : UnityEngine.Random.insideUnitCircle * TreasureMapsPlugin.MarkerOffset.Value;

            // Both positions drop their height to 0, so only x and z are stored.
            return new Hunt
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, IdLength),
                Biome = biome,
                Kind = kind,
                Dungeon = dungeon,
                Target = new Vector3(target.x, 0f, target.z),
                PinPos = new Vector3(target.x + fuzz.x, 0f, target.z + fuzz.y),
                State = HuntState.Pending,
                Owner = owner,
                OwnerName = ownerName ?? "",
                Participants = { owner }
            };
        }

        internal static void OnLeave(long sender, ZPackage package)
        {
            if (!IsServer)
            {
                return;
            }

            SharedState current = State;
            string huntId = package.ReadString();
            long requester = package.ReadLong();

            Hunt hunt = current.Find(huntId);
            // Uses the requester id from the package, not the RPC sender. Removing the hunt does
            // not return its stock.
            if (hunt == null || hunt.Owner != requester)
            {
                return;
            }

            current.Hunts.Remove(hunt);
            SaveAndBroadcast();
        }

        internal static void OnClaimSpawn(long sender, string huntId)
        {
            if (!IsServer)
            {
                return;
            }

            // Only pending hunts can be claimed. A refused claim gets no reply, and claims are
            // neither saved nor broadcast.
            Hunt hunt = State.Find(huntId);
            if (hunt == null || hunt.State != HuntState.Pending)
            {
                return;
            }

            // The same sender may claim again, which restarts its timer. Here expiry is >= 30
            // seconds, while Tick releases at > 30.
            bool claimAvailable = hunt.SpawnClaimant == 0
                || hunt.SpawnClaimant == sender
                || (Time.time - hunt.SpawnClaimTime) >= SpawnClaimTimeoutSeconds;
            if (!claimAvailable)
            {
                return; // another client is mid-spawn on this hunt
            }

            hunt.SpawnClaimant = sender;
            hunt.SpawnClaimTime = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TreasureMaps_SpawnGranted", huntId);
        }

        internal static void OnSpawned(long sender, ZPackage package)
        {
            if (!IsServer)
            {
                return;
            }

            SharedState current = State;
            string huntId = package.ReadString();
            // The user and id pair identify the spawned world object; both are stored on the hunt.
            long zdoUser = package.ReadLong();
            uint zdoId = package.ReadUInt();

            Hunt hunt = current.Find(huntId);
            if (hunt == null)
            {
                return;
            }

            hunt.State = HuntState.Spawned;
            hunt.ZdoUser = zdoUser;
            hunt.ZdoId = zdoId;
            // Clearing the claimant ends the spawn lock, because the hunt has left Pending.
            hunt.SpawnClaimant = 0;

            SaveAndBroadcast();
        }

        // A kill completes the hunt. A bounty stays, marked killed, until it
        // is turned in. Everything else is removed.
        internal static void OnComplete(long sender, string huntId)
        {
            if (!IsServer)
            {
                return;
            }

            SharedState current = State;
            Hunt hunt = current.Find(huntId);
            // A hunt that is already killed is skipped, so a repeated completion for a bounty
            // sends no second event.
            if (hunt == null || hunt.State == HuntState.Killed)
            {
                return;
            }

            if (hunt.Bounty)
            {
                hunt.State = HuntState.Killed;
                hunt.SpawnClaimant = 0;
            }
            else
            {
                current.Hunts.Remove(hunt);
            }

            // The hunt object is still used after removal to build the message
            // "id|participant,participant|kind", for example "a1b2c3d4e5f6|111,222|0".
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TreasureMaps_Completed",
                huntId + "|" + string.Join(",", hunt.Participants.ConvertAll(
                    delegate (long id) { return id.ToString(CultureInfo.InvariantCulture); }).ToArray())
                + "|" + ((int)hunt.Kind).ToString(CultureInfo.InvariantCulture));

            SaveAndBroadcast();
        }

        internal static void OnTurnIn(long sender, ZPackage package)
        {
            if (!IsServer)
            {
                return;
            }

            SharedState current = State;
            string huntId = package.ReadString();
            long requester = package.ReadLong();
            // The name is optional: it is read only if bytes remain, so a package carrying only
            // the id and requester still works.
            string name = package.GetPos() < package.Size() ? package.ReadString() : "";

            // Only a killed bounty can be turned in; anyone may collect it.
            Hunt hunt = current.Find(huntId);
            ZPackage reply = new ZPackage();
            // Failure replies are (false, 0), the same shape as success, so the client reads one
            // layout either way.
            if (hunt == null || !hunt.Bounty || hunt.State != HuntState.Killed)
            {
                reply.Write(false);
                reply.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TreasureMaps_TurnInResult", reply);
                return;
            }

            BiomeDef def = BiomeCatalog.Get(hunt.Biome);
            // A missing biome definition or a missing reward setting gives 0, and negative
            // settings are clamped to 0.
            int reward = def != null && def.BountyReward != null
                ? Mathf.Max(0, def.BountyReward.Value) : 0;

            current.Hunts.Remove(hunt);

            // The requester learns the outcome privately; everyone else just
            // sees the bounty leave the table (full-state broadcast).
            reply.Write(true);
            reply.Write(reward);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TreasureMaps_TurnInResult", reply);

            // Layout is requester id, name, biome as int.
            ZPackage turnedIn = new ZPackage();
            turnedIn.Write(requester);
            turnedIn.Write(name ?? "");
            turnedIn.Write((int)hunt.Biome);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TreasureMaps_TurnedIn", turnedIn);

            SaveAndBroadcast();
        }

        internal static void OnAdmin(long sender, ZPackage package)
        {
            if (!IsServer)
            {
                return;
            }

            // Only the server's own player or an admin may restock, clear or give.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The sender's own UID lets the host's local player act without being on the admin
            // list.
            if (sender != ZNet.instance.GetUID()
                && (peer == null || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName())))
            {
                return;
            }

            string action = package.ReadString();
            SharedState current = State;

            // Restocks roll periods first, so a window that rolled over resets its counters before
            // MapRolls or KeyRolls are incremented.
            if (action == "restock" || action == "restock_maps"
                || action == "restock_bounties" || action == "restock_keys")
            {
                RollPeriod(current);
                bool all = action == "restock";
                if (all || action == "restock_maps")
                {
                    current.Bought.Clear();
                    current.MapRolls++;
                }
                if (all || action == "restock_bounties")
                {
                    current.BountyTaken.Clear();
                }
                if (all || action == "restock_keys")
                {
                    current.KeysTaken.Clear();
                    current.KeyRolls++;
                }
                SaveAndBroadcast();
            }
            else if (action == "give")
            {
                // Give reads the same fields as a purchase but skips the enabled, offer, stock and
                // cap checks; a failed placement returns silently.
                string biomeKey = package.ReadString();
                HuntKind kind = (HuntKind)package.ReadInt();
                long owner = package.ReadLong();
                string ownerName = package.ReadString();

                BiomeDef def = null;
                foreach (BiomeDef candidate in BiomeCatalog.All)
                {
                    if (candidate.Key == biomeKey)
                    {
                        def = candidate;
                    }
                }

                if (def == null || !Place(def, kind, current, out Vector3 target, out bool dungeon))
                {
                    return;
                }

                current.Hunts.Add(CreateHunt(def.Biome, target, kind, dungeon, owner, ownerName));
                SaveAndBroadcast();
            }
            else if (action == "clear")
            {
                // Clears every hunt but leaves all stock counters as they are.
                current.Hunts.Clear();
                SaveAndBroadcast();
            }
        }
    }
}
