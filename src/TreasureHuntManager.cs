using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TreasureMaps
{
    // The client half of every hunt, living on the plugin's GameObject for the
    // whole game. It mirrors the server's shared state, sends the player's
    // requests (buy, key, turn in, abandon) and answers the server's replies,
    // keeps the hunts' markers on the minimap and spawns a hunt's reward when
    // the player comes near it. It also drives the per-frame work of the
    // server and of the panels, which nothing else ticks.
    internal sealed class TreasureHuntManager : MonoBehaviour
    {
        internal static TreasureHuntManager Instance;

        // ZDO keys that tie a spawned object to its hunt and biome.
        internal static readonly int HuntKey = "TreasureMaps_Hunt".GetStableHashCode();
        internal static readonly int BiomeKey = "TreasureMaps_Biome".GetStableHashCode();

        // How often the server's own tick runs; it only rolls periods and
        // frees stale spawn claims.
        private const float ServerTickSeconds = 1f;

        // Until the first state arrives, it is asked for again at this pace.
        private const float StateRequestSeconds = 5f;

        // A request the server never answered stops blocking the buttons.
        private const float PendingTimeoutSeconds = 10f;

        // Pause between two claims of the same hunt, and before a retry when
        // a granted spawn could not place anything.
        private const float ClaimRetrySeconds = 5f;

        // The last state the server sent. When hosting, the server's own state
        // is read instead, so counts are never a broadcast behind.
        private static SharedState received;

        // The session the client state belongs to; a new ZNet is a new session
        // (another world, another server, or a relog).
        private static ZNet session;

        internal readonly List<Hunt> Hunts = new List<Hunt>();

        // Hunts whose marker the player wants on the map, and hunts already
        // given their default, so a marker taken off stays off.
        private readonly HashSet<string> marked = new HashSet<string>();
        private readonly HashSet<string> known = new HashSet<string>();

        private readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
        private Minimap pinsMap;

        private bool haveState;
        private float nextStateRequest;
        private float nextServerTick;
        private float pendingSince;

        internal bool BuyPending { get; private set; }

        internal static long LocalId =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        internal static int MapRolls => Current != null ? Current.MapRolls : 0;

        internal static int KeyRolls => Current != null ? Current.KeyRolls : 0;

        private static SharedState Current => TreasureServer.ServerState ?? received;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ---- Periods (synced world time, the same on server and client) ----

        private static double WorldDays()
        {
            if (ZNet.instance == null || EnvMan.instance == null)
            {
                return 0d;
            }

            double dayLength = EnvMan.instance.m_dayLengthSec;
            if (dayLength <= 0d)
            {
                return 0d;
            }

            return Math.Max(0d, ZNet.instance.GetTimeSeconds() / dayLength);
        }

        private static int PeriodOf(int days) =>
            (int)Math.Floor(WorldDays() / Math.Max(1, days));

        // Days left until the next multiple of the period.
        private static double DaysUntil(int days)
        {
            int length = Math.Max(1, days);
            double now = WorldDays();
            return (Math.Floor(now / length) + 1d) * length - now;
        }

        internal static int CurrentPeriod() => PeriodOf(TreasureMapsPlugin.RestockDays.Value);

        internal static int CurrentBountyPeriod() => PeriodOf(TreasureMapsPlugin.BountyRefreshDays.Value);

        internal static int CurrentKeyPeriod() => PeriodOf(TreasureMapsPlugin.DungeonKeyRestockDays.Value);

        internal static double PreciseDaysUntilRestock() => DaysUntil(TreasureMapsPlugin.RestockDays.Value);

        internal static double PreciseDaysUntilBountyRefresh() => DaysUntil(TreasureMapsPlugin.BountyRefreshDays.Value);

        // ---- Stock, counted as TreasureServer counts it ----

        internal static string StockId(BiomeDef def, HuntKind kind) => def.Key + "." + kind;

        internal static int Remaining(BiomeDef def, HuntKind kind)
        {
            SharedState state = Current;
            int taken = 0;
            if (state != null)
            {
                if (kind == HuntKind.Bounty)
                {
                    if (state.BountyPeriod == CurrentBountyPeriod())
                    {
                        state.BountyTaken.TryGetValue(def.Key, out taken);
                    }
                }
                else if (state.Period == CurrentPeriod())
                {
                    state.Bought.TryGetValue(StockId(def, kind), out taken);
                }
            }

            return Mathf.Max(0, BiomeCatalog.StockOf(def, kind) - taken);
        }

        internal static int KeysRemaining(BiomeDef def)
        {
            SharedState state = Current;
            int taken = 0;
            if (state != null && state.KeyPeriod == CurrentKeyPeriod())
            {
                state.KeysTaken.TryGetValue(def.Key, out taken);
            }

            return Mathf.Max(0, TreasureMapsPlugin.DungeonKeyStock.Value - taken);
        }

        internal static string CoinName()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : "$item_coins";
        }

        // ---- The local player's view of the hunts ----

        internal int OwnedCount(bool bounties = false)
        {
            long local = LocalId;
            int count = 0;
            foreach (Hunt hunt in Hunts)
            {
                // The same test as the server's limit.
                if (hunt.Owner == local && hunt.Bounty == bounties)
                {
                    count++;
                }
            }

            return count;
        }

        // A killed bounty of this biome that the local player hunted, ready to
        // be turned in.
        internal Hunt KilledBounty(BiomeDef def)
        {
            long local = LocalId;
            foreach (Hunt hunt in Hunts)
            {
                if (hunt.Bounty && hunt.Biome == def.Biome && hunt.State == HuntState.Killed
                    && hunt.Participants.Contains(local))
                {
                    return hunt;
                }
            }

            return null;
        }

        // The bounty of this biome still being hunted, by anyone.
        internal Hunt ActiveBounty(BiomeDef def)
        {
            foreach (Hunt hunt in Hunts)
            {
                if (hunt.Bounty && hunt.Biome == def.Biome && hunt.State != HuntState.Killed)
                {
                    return hunt;
                }
            }

            return null;
        }

        private Hunt Find(string id)
        {
            foreach (Hunt hunt in Hunts)
            {
                if (hunt.Id == id)
                {
                    return hunt;
                }
            }

            return null;
        }

        private void SetPending(bool pending)
        {
            pendingSince = Time.time;
            if (BuyPending != pending)
            {
                BuyPending = pending;
                HildirMapPanel.MarkDirty();
            }
        }

        // ---- Markers ----

        internal bool OnMap(Hunt hunt) => hunt.State != HuntState.Killed && marked.Contains(hunt.Id);

        internal void SetOnMap(Hunt hunt, bool on)
        {
            known.Add(hunt.Id);
            if (on)
            {
                marked.Add(hunt.Id);
            }
            else
            {
                marked.Remove(hunt.Id);
            }

            UpdatePins();
            HildirMapPanel.MarkDirty();
        }

        // Right-click on the map: takes off the nearest of this mod's markers.
        internal bool RemovePinNear(Vector3 pos, float radius)
        {
            string nearest = null;
            float best = radius;
            foreach (Hunt hunt in Hunts)
            {
                if (!pins.ContainsKey(hunt.Id))
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(pos, hunt.PinPos);
                if (distance <= best)
                {
                    best = distance;
                    nearest = hunt.Id;
                }
            }

            if (nearest == null)
            {
                return false;
            }

            marked.Remove(nearest);
            UpdatePins();
            HildirMapPanel.MarkDirty();
            return true;
        }

        // Own hunts go on the map by default, everyone's when markers are
        // shared. Each hunt gets its default once, when a player is there to
        // tell whose it is.
        private void ApplyDefaults()
        {
            long local = LocalId;
            if (local == 0L)
            {
                return;
            }

            foreach (Hunt hunt in Hunts)
            {
                if (known.Add(hunt.Id)
                    && (hunt.Participants.Contains(local) || TreasureMapsPlugin.SharedMarkers.Value))
                {
                    marked.Add(hunt.Id);
                }
            }
        }

        private static string PinLabel(Hunt hunt)
        {
            string label = Localization.instance.Localize(HuntKinds.PinToken(hunt.Kind), BiomeName(hunt.Biome));
            if (hunt.Owner == LocalId)
            {
                return label;
            }

            string owner = string.IsNullOrEmpty(hunt.OwnerName)
                ? Localization.instance.Localize("$tm_someone")
                : hunt.OwnerName;
            return Localization.instance.Localize("$tm_pin_other", label, owner);
        }

        private void UpdatePins()
        {
            Minimap map = Minimap.instance;
            if (map != pinsMap)
            {
                // A new minimap (a new session) holds none of the old pins.
                pins.Clear();
                pinsMap = map;
            }

            if (map == null)
            {
                return;
            }

            HashSet<string> wanted = new HashSet<string>();
            foreach (Hunt hunt in Hunts)
            {
                if (!OnMap(hunt))
                {
                    continue;
                }

                wanted.Add(hunt.Id);
                if (!pins.ContainsKey(hunt.Id))
                {
                    pins[hunt.Id] = map.AddPin(hunt.PinPos, TreasureMapsPlugin.PinIcon.Value, PinLabel(hunt), false, false);
                }
            }

            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, Minimap.PinData> pin in pins)
            {
                if (!wanted.Contains(pin.Key))
                {
                    stale.Add(pin.Key);
                }
            }

            foreach (string id in stale)
            {
                map.RemovePin(pins[id]);
                pins.Remove(id);
            }
        }

        private void ResetSession()
        {
            received = null;
            haveState = false;
            nextStateRequest = 0f;
            Hunts.Clear();
            marked.Clear();
            known.Clear();
            pins.Clear();
            pinsMap = null;
            BuyPending = false;
        }

        // ---- Frame loop ----

        private void Update()
        {
            if (ZNet.instance != session)
            {
                session = ZNet.instance;
                ResetSession();
            }

            if (Time.time >= nextServerTick)
            {
                nextServerTick = Time.time + ServerTickSeconds;
                TreasureServer.Tick();
            }

            HildirMapPanel.BoardTick();
            BountyTableSpot.Tick();

            if (!Rpc.Ready)
            {
                return;
            }

            if (!haveState && Time.time >= nextStateRequest)
            {
                nextStateRequest = Time.time + StateRequestSeconds;
                Rpc.ToServer(Rpc.RequestState);
            }

            if (BuyPending && Time.time - pendingSince > PendingTimeoutSeconds)
            {
                SetPending(false);
            }

            ApplyDefaults();
            UpdatePins();
            ClaimSpawns();
        }

        // A dungeon bounty spawns in the dungeon around the player, so it is
        // claimed only from inside; anything else once the player is close to
        // the real spot. Fishing hunts complete by fishing, not by spawning.
        private static bool InReach(Hunt hunt, Player player)
        {
            if (hunt.Dungeon && !player.InInterior())
            {
                return false;
            }

            return Utils.DistanceXZ(player.transform.position, hunt.Target) <= TreasureMapsPlugin.SpawnTriggerDistance.Value;
        }

        private void ClaimSpawns()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            // Sent after the loop: the answers may replace Hunts at once.
            List<string> claims = new List<string>();
            foreach (Hunt hunt in Hunts)
            {
                if (hunt.State != HuntState.Pending || hunt.Fishing
                    || Time.time < hunt.NextClaimTime || !InReach(hunt, player))
                {
                    continue;
                }

                hunt.NextClaimTime = Time.time + ClaimRetrySeconds;
                claims.Add(hunt.Id);
            }

            foreach (string id in claims)
            {
                Rpc.ToServer(Rpc.ClaimSpawn, id);
            }
        }

        // ---- Requests to the server ----

        // Refuses at once, with the reason, whatever the panel already shows
        // as unavailable; an empty text refuses silently (a request is
        // already on its way).
        internal static string RequestBuy(BiomeDef def, HuntKind kind)
        {
            TreasureHuntManager manager = Instance;
            Player player = Player.m_localPlayer;
            if (manager == null || player == null || def == null)
            {
                return Localization.instance.Localize("$tm_msg_locked");
            }

            if (manager.BuyPending)
            {
                return "";
            }

            bool bounty = kind == HuntKind.Bounty;
            // Bounties are always available; maps wait for the biome's unlock.
            if (!def.Enabled.Value || !BiomeCatalog.Offers(def, kind)
                || (!bounty && !BiomeCatalog.IsUnlocked(def, player)))
            {
                return Localization.instance.Localize("$tm_msg_locked");
            }

            if (Remaining(def, kind) <= 0)
            {
                return Localization.instance.Localize(bounty ? "$tm_msg_bounty_taken" : "$tm_msg_soldout");
            }

            int max = bounty ? TreasureMapsPlugin.MaxActiveBounties.Value : TreasureMapsPlugin.MaxActiveMaps.Value;
            if (manager.OwnedCount(bounty) >= max)
            {
                return Localization.instance.Localize(bounty ? "$tm_msg_bounty_max" : "$tm_msg_max", max.ToString());
            }

            if (!bounty && !player.NoCostCheat()
                && player.GetInventory().CountItems(CoinName(), -1, true) < BiomeCatalog.PriceOf(def, kind))
            {
                return Localization.instance.Localize("$tm_msg_poor");
            }

            if (kind == HuntKind.Guardian && BiomeCatalog.GetGuardians(def.Biome).Count == 0)
            {
                return Localization.instance.Localize("$tm_msg_noguardian", def.DisplayName);
            }

            ZPackage package = new ZPackage();
            package.Write(def.Key);
            package.Write((int)kind);
            package.Write(player.GetPlayerID());
            package.Write(player.GetPlayerName());
            manager.SetPending(true);
            Rpc.ToServer(Rpc.Buy, package);
            return null;
        }

        internal static void RequestKey(BiomeDef def)
        {
            TreasureHuntManager manager = Instance;
            if (manager == null || def == null || manager.BuyPending)
            {
                return;
            }

            manager.SetPending(true);
            Rpc.ToServer(Rpc.BuyKey, def.Key);
        }

        internal static void RequestTurnIn(Hunt hunt)
        {
            TreasureHuntManager manager = Instance;
            Player player = Player.m_localPlayer;
            if (manager == null || player == null || hunt == null || manager.BuyPending)
            {
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(hunt.Id);
            package.Write(player.GetPlayerID());
            package.Write(player.GetPlayerName());
            manager.SetPending(true);
            Rpc.ToServer(Rpc.TurnIn, package);
        }

        // The server removes it for everyone, if the local player owns it.
        internal static void AbandonHunt(Hunt hunt)
        {
            if (hunt == null)
            {
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(hunt.Id);
            package.Write(LocalId);
            Rpc.ToServer(Rpc.Leave, package);
        }

        internal static void SendComplete(string huntId)
        {
            if (!string.IsNullOrEmpty(huntId))
            {
                Rpc.ToServer(Rpc.Complete, huntId);
            }
        }

        internal static void SendAdmin(ZPackage package)
        {
            Rpc.ToServer(Rpc.Admin, package);
        }

        // ---- Handlers for the server's messages ----

        private static void Show(string text)
        {
            if (Player.m_localPlayer != null && !string.IsNullOrEmpty(text))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }

        private static string BiomeName(Heightmap.Biome biome)
        {
            BiomeDef def = BiomeCatalog.Get(biome);
            return def != null ? def.DisplayName : biome.ToString();
        }

        internal static void OnState(long sender, string text)
        {
            SharedState state = SharedState.Parse(text);
            received = state;

            TreasureHuntManager manager = Instance;
            if (manager != null)
            {
                // The spawn bookkeeping is this peer's own; it follows each
                // hunt across states by id.
                foreach (Hunt hunt in state.Hunts)
                {
                    Hunt old = manager.Find(hunt.Id);
                    if (old != null)
                    {
                        hunt.SpawnFailures = old.SpawnFailures;
                        hunt.NextClaimTime = old.NextClaimTime;
                        hunt.SeenThisSession = old.SeenThisSession;
                        hunt.UnseenNearTime = old.UnseenNearTime;
                    }
                }

                manager.Hunts.Clear();
                manager.Hunts.AddRange(state.Hunts);
                manager.haveState = true;

                HashSet<string> live = new HashSet<string>();
                foreach (Hunt hunt in manager.Hunts)
                {
                    live.Add(hunt.Id);
                }

                manager.known.RemoveWhere(id => !live.Contains(id));
                manager.marked.RemoveWhere(id => !live.Contains(id));
                manager.ApplyDefaults();
                manager.UpdatePins();
            }

            HildirMapPanel.MarkDirty();
        }

        internal static void OnBuyResult(long sender, ZPackage package)
        {
            bool ok = package.ReadBool();
            string token = package.ReadString();
            string arg = package.ReadString();
            string biomeKey = package.ReadString();
            HuntKind kind = (HuntKind)package.ReadInt();
            int price = package.ReadInt();

            if (Instance != null)
            {
                Instance.SetPending(false);
            }

            Player player = Player.m_localPlayer;
            if (ok && player != null)
            {
                if (kind != HuntKind.Bounty && price > 0 && !player.NoCostCheat())
                {
                    player.GetInventory().RemoveItem(CoinName(), price, -1, true);
                }

                HildirMapPanel.OnPurchased();
            }

            Show(Localization.instance.Localize(token, Localization.instance.Localize(arg)));
            HildirMapPanel.MarkDirty();
        }

        internal static void OnBuyKeyResult(long sender, ZPackage package)
        {
            bool ok = package.ReadBool();
            string token = package.ReadString();
            string biomeKey = package.ReadString();

            if (Instance != null)
            {
                Instance.SetPending(false);
            }

            if (ok)
            {
                // The key's coins are taken when it is handed over; a key that
                // cannot be handed over goes back into the stock.
                BiomeDef def = DungeonKeys.Find(biomeKey);
                string refusal = HildirMapPanel.GiveKey(def);
                if (refusal != null)
                {
                    Show(refusal);
                    Rpc.ToServer(Rpc.ReleaseKey, def != null ? def.Key : biomeKey);
                }
            }
            else
            {
                Show(Localization.instance.Localize(token));
            }

            HildirMapPanel.MarkDirty();
        }

        internal static void OnSpawnGranted(long sender, string huntId)
        {
            TreasureHuntManager manager = Instance;
            Player player = Player.m_localPlayer;
            if (manager == null || player == null)
            {
                return;
            }

            Hunt hunt = manager.Find(huntId);
            if (hunt == null || hunt.State != HuntState.Pending || hunt.Fishing || !InReach(hunt, player))
            {
                return;
            }

            if (!TreasureSpawner.Spawn(hunt))
            {
                // Claimed again after the pause.
                hunt.NextClaimTime = Time.time + ClaimRetrySeconds;
                return;
            }

            // Spawned here until the server's next state says so too, so the
            // reward is never placed twice.
            hunt.State = HuntState.Spawned;

            ZPackage package = new ZPackage();
            package.Write(hunt.Id);
            package.Write(hunt.ZdoUser);
            package.Write(hunt.ZdoId);
            Rpc.ToServer(Rpc.Spawned, package);
        }

        // "id|participant,participant|kind"
        internal static void OnCompleted(long sender, string text)
        {
            string[] parts = (text ?? "").Split('|');
            if (parts.Length < 3)
            {
                return;
            }

            long local = LocalId;
            bool mine = false;
            foreach (string part in parts[1].Split(','))
            {
                if (local != 0L && long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id == local)
                {
                    mine = true;
                }
            }

            if (Instance != null)
            {
                Instance.marked.Remove(parts[0]);
                Instance.UpdatePins();
            }

            if (!mine || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kindValue))
            {
                return;
            }

            // A bounty is counted when it is turned in.
            HuntKind kind = (HuntKind)kindValue;
            if (kind != HuntKind.Bounty)
            {
                TreasureStats.Add(kind);
            }

            Show(Localization.instance.Localize(kind == HuntKind.Bounty ? "$tm_msg_bounty_killed" : "$tm_msg_complete"));
            HildirMapPanel.MarkDirty();
        }

        internal static void OnTurnInResult(long sender, ZPackage package)
        {
            bool ok = package.ReadBool();
            int reward = package.ReadInt();

            if (Instance != null)
            {
                Instance.SetPending(false);
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (ok)
            {
                if (reward > 0)
                {
                    Loot.GiveStack(player.GetInventory(), "Coins", reward, player.transform.position);
                }

                TreasureStats.Add(HuntKind.Bounty);
                Show(Localization.instance.Localize("$tm_msg_turnin", reward.ToString()));
                HildirMapPanel.OnTurnedIn();
            }
            else
            {
                Show(Localization.instance.Localize("$tm_msg_turnin_none"));
            }

            HildirMapPanel.MarkDirty();
        }

        internal static void OnTurnedIn(long sender, ZPackage package)
        {
            long requester = package.ReadLong();
            string name = package.ReadString();
            Heightmap.Biome biome = (Heightmap.Biome)package.ReadInt();

            if (requester == LocalId)
            {
                return;
            }

            string who = string.IsNullOrEmpty(name) ? Localization.instance.Localize("$tm_someone") : name;
            Show(Localization.instance.Localize("$tm_msg_turnin_other", who, BiomeName(biome)));
        }

        internal static void OnStarted(long sender, ZPackage package)
        {
            long owner = package.ReadLong();
            string name = package.ReadString();
            Heightmap.Biome biome = (Heightmap.Biome)package.ReadInt();
            HuntKind kind = (HuntKind)package.ReadInt();

            if (owner == LocalId)
            {
                return;
            }

            string who = string.IsNullOrEmpty(name) ? Localization.instance.Localize("$tm_someone") : name;
            string text = kind == HuntKind.Bounty
                ? Localization.instance.Localize("$tm_msg_started_bounty", who, BiomeName(biome))
                : Localization.instance.Localize("$tm_msg_started_map", who, BiomeName(biome),
                    Localization.instance.Localize(HuntKinds.TypeToken(kind)));
            if (TreasureMapsPlugin.SharedMarkers.Value)
            {
                text += "\n" + Localization.instance.Localize("$tm_msg_marked");
            }

            Show(text);
        }
    }
}
