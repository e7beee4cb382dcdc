/*
 * Console commands for treasure hunts: listing them, putting a hunt's marker on or off the local
 * map, abandoning hunts you own, plus cheat commands for restocking, clearing, giving maps and
 * spawning champion gear. The index that treasuremaps_list prints is a position in
 * TreasureHuntManager.Hunts, and the map and abandon commands turn their argument back into a hunt
 * through PickHunt against that same list, so an index only holds while the list stays the same.
 * Restock, clear and give are not carried out here. Each builds a ZPackage whose first string
 * names the action, passes it to TreasureHuntManager.SendAdmin, and prints its confirmation
 * straight after sending. All output goes through CommandOutput.Print.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace TreasureMaps
{
  /// <summary>
  /// Console writing that works serverside too: a dedicated server has no console instance, so the message goes
  /// to the log instead of nowhere.
  /// </summary>
  internal static class CommandOutput
  {
    internal static void Print(string text)
    {
      if (Console.instance != null)
      {
        Console.instance.Print(text);
      }
      else
      {
        Debug.Log("[TreasureMaps] " + text);
      }
    }

    /// <summary>
    /// Matches the key without regard to case and returns the first biome in BiomeCatalog.All that
    /// matches, or null when none does; treasuremaps_give relies on the null to show its help.
    /// </summary>
    internal static BiomeDef FindBiome(string key)
    {
      foreach (var def in BiomeCatalog.All)
      {
        if (def.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
        {
          return def;
        }
      }

      return null;
    }

    /// <summary>
    /// The keys come out in catalog order and serve both as the biome list in the give command's
    /// help and as its completion options.
    /// </summary>
    internal static List<string> BiomeKeys()
    {
      var keys = new List<string>();
      foreach (var def in BiomeCatalog.All)
      {
        keys.Add(def.Key);
      }

      return keys;
    }
  }

  /// <summary>
  /// Lists every treasure hunt in the world, marking the ones on the local player's map.
  /// </summary>
  internal class ListMapsCommand : ConsoleCommand
  {
    public override string Name => "treasuremaps_list";
    public override string Help => "Lists every treasure hunt in the world. * marks the ones on your map.";

    public override void Run(string[] args)
    {
      var manager = TreasureHuntManager.Instance;
      // No manager, no local player and an empty list all give the same single line, so hunts that
      // exist are still not listed while no player is present.
      if (manager == null || Player.m_localPlayer == null || manager.Hunts.Count == 0)
      {
        CommandOutput.Print("No treasure hunts.");
        return;
      }

      // The printed number is the list position i, which is exactly what PickHunt accepts later.
      for (var i = 0; i < manager.Hunts.Count; i++)
      {
        var hunt = manager.Hunts[i];
        CommandOutput.Print(
          string.Format(CultureInfo.InvariantCulture, "{0}{1}: {2} {3}, {4}, owner {5}",
            manager.OnMap(hunt) ? "*" : " ", i, hunt.Biome, hunt.Kind.ToString().ToLowerInvariant(), hunt.State,
            string.IsNullOrEmpty(hunt.OwnerName) ? "?" : hunt.OwnerName));
      }
    }
  }
  internal class JoinMapCommand : ConsoleCommand
  {
    public override string Name => "treasuremaps_map";
    public override string Help => "Adds a treasure hunt's marker to your map, or takes it off: treasuremaps_map <index> (see treasuremaps_list)";

    public override void Run(string[] args)
    {
      var hunt = PickHunt(args, Help);
      if (hunt == null)
      {
        return;
      }

      // This flips the current state: a hunt already on the map is taken off, and one not on it is
      // added.
      var now = !TreasureHuntManager.Instance.OnMap(hunt);
      TreasureHuntManager.Instance.SetOnMap(hunt, now);
      CommandOutput.Print(now ? "Marker added to your map." : "Marker removed from your map.");
    }

    /// <summary>
    /// The first argument must be an invariant-culture integer from 0 to Count - 1. With three
    /// hunts, "2" picks the last one, while "3", "-1" or "x" print the caller's own usage text and
    /// return null, so the caller only has to check for null.
    /// </summary>
    internal static Hunt PickHunt(string[] args, string help)
    {
      var manager = TreasureHuntManager.Instance;
      if (manager == null || args.Length == 0 ||
          !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
          index < 0 || index >= manager.Hunts.Count)
      {
        CommandOutput.Print(help);
        return null;
      }

      return manager.Hunts[index];
    }
  }
  internal class LeaveMapCommand : ConsoleCommand
  {
    public override string Name => "treasuremaps_abandon";
    public override string Help => "Abandons a treasure map or bounty you took, removing it for everyone: treasuremaps_abandon <index|all>";

    public override void Run(string[] args)
    {
      var manager = TreasureHuntManager.Instance;
      if (manager == null)
      {
        return;
      }

      // "all" is matched without regard to case and is checked before any index parsing, so it is
      // never treated as a number.
      if (args.Length > 0 && args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
      {
        var localId = TreasureHuntManager.LocalId;
        // The loop walks a copy, so it isn't disturbed if AbandonHunt changes manager.Hunts while
        // it runs; only hunts whose Owner equals LocalId are touched.
        foreach (var hunt in new List<Hunt>(manager.Hunts))
        {
          if (hunt.Owner == localId)
          {
            TreasureHuntManager.AbandonHunt(hunt);
          }
        }

        // This prints even when the player owns no hunts.
        CommandOutput.Print("Abandoning all your treasure hunts.");
        return;
      }

      var picked = JoinMapCommand.PickHunt(args, Help);
      if (picked == null)
      {
        return;
      }

      // Index lookup accepts any hunt in the world, so ownership is checked separately before
      // abandoning.
      if (picked.Owner != TreasureHuntManager.LocalId)
      {
        CommandOutput.Print("You can only abandon maps and bounties you took yourself.");
        return;
      }

      TreasureHuntManager.AbandonHunt(picked);
      CommandOutput.Print("Abandoning the hunt.");
    }

    /// <summary>
    /// Only "all" is offered for completion; indexes have to be read from treasuremaps_list.
    /// </summary>
    public override List<string> CommandOptionList()
    {
      return new List<string> { "all" };
    }
  }
  /// <summary>
  /// The shared body of the cheat commands that refresh Hildir's shops and the bounty board.
  /// </summary>
  internal abstract class RestockCommandBase : ConsoleCommand
  {
    /// <summary>
    /// Each restock command inherits the cheat flag from here, and the subclasses differ only in
    /// the action string sent and the message printed.
    /// </summary>
    public override bool IsCheat => true;

    protected abstract string AdminCommand { get; }
    protected abstract string Done { get; }

    public override void Run(string[] args)
    {
      // The package carries nothing but the action name.
      var package = new ZPackage();
      package.Write(AdminCommand);
      TreasureHuntManager.SendAdmin(package);

      CommandOutput.Print(Done);
    }
  }

  internal class RestockCommand : RestockCommandBase
  {
    public override string Name => "treasuremaps_restock";
    public override string Help => "Refreshes Hildir's treasure maps, the bounty board and the dungeon keys for everyone (cheat).";
    protected override string AdminCommand => "restock";
    protected override string Done => "Treasure maps, bounties and dungeon keys refreshed.";
  }

  internal class RestockMapsCommand : RestockCommandBase
  {
    public override string Name => "treasuremaps_restock_maps";
    public override string Help => "Refreshes Hildir's treasure map stock and rerolls their prices for everyone (cheat).";
    protected override string AdminCommand => "restock_maps";
    protected override string Done => "Treasure map stock refreshed.";
  }

  internal class RestockBountiesCommand : RestockCommandBase
  {
    public override string Name => "treasuremaps_restock_bounties";
    public override string Help => "Refreshes the bounty board for everyone (cheat).";
    protected override string AdminCommand => "restock_bounties";
    protected override string Done => "Bounty board refreshed.";
  }

  internal class RestockKeysCommand : RestockCommandBase
  {
    public override string Name => "treasuremaps_restock_keys";
    public override string Help => "Refreshes Hildir's dungeon key stock and rerolls their tiers for everyone (cheat).";
    protected override string AdminCommand => "restock_keys";
    protected override string Done => "Dungeon key stock refreshed.";
  }

  internal class ClearHuntsCommand : ConsoleCommand
  {
    public override string Name => "treasuremaps_clear";
    public override string Help => "Removes every treasure hunt in the world (cheat).";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
      var package = new ZPackage();
      package.Write("clear");
      TreasureHuntManager.SendAdmin(package);

      CommandOutput.Print("All treasure hunts removed.");
    }
  }

  /// <summary>
  /// Asks for a free treasure map for the local player, of a given biome and optionally a given kind.
  /// </summary>
  internal class GiveMapCommand : ConsoleCommand
  {
    public override string Name => "treasuremaps_give";
    public override string Help => "Gives you a free treasure map (cheat): treasuremaps_give <biome> [chest|guardian|fishing|bounty|shipwreck]";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
      var player = Player.m_localPlayer;
      if (player == null)
      {
        return;
      }

      var biome = args.Length > 0 ? CommandOutput.FindBiome(args[0]) : null;
      if (biome == null)
      {
        CommandOutput.Print(Help + "  Biomes: " + string.Join(", ", CommandOutput.BiomeKeys().ToArray()));
        return;
      }

      // A random kind from the biome's own list is picked first and is kept when no kind argument
      // is given. Random.Range with ints excludes its upper bound, so every index from 0 to Length
      // - 1 can come up.
      var kind = biome.Kinds[UnityEngine.Random.Range(0, biome.Kinds.Length)];
      if (args.Length > 1)
      {
        // A kind that fails to parse, or one the biome doesn't offer, ends the command with the
        // help text before anything is sent.
        if (!HuntKinds.TryParse(args[1], out kind) || !BiomeCatalog.Offers(biome, kind))
        {
          CommandOutput.Print(Help + "  Ocean only has shipwreck maps; the other biomes have chest, guardian, fishing and bounty maps.");
          return;
        }
      }

      // The fields are written in a fixed order: action, biome key, kind as an int, player ID and
      // player name. Whatever reads the package has to take them in that same order.
      var package = new ZPackage();
      package.Write("give");
      package.Write(biome.Key);
      package.Write((int)kind);
      package.Write(player.GetPlayerID());
      package.Write(player.GetPlayerName());
      TreasureHuntManager.SendAdmin(package);

      CommandOutput.Print("Requested a " + biome.Key + " " + kind.ToString().ToLowerInvariant() +
        " map. Use treasuremaps_list to see it.");
    }

    public override List<string> CommandOptionList()
    {
      return CommandOutput.BiomeKeys();
    }
  }

  /// <summary>
  /// Hands you a handful of champion weapons, shields or armour so their look can be checked quickly. They're
  /// made by the same code as champion gear found in play.
  /// </summary>
  internal class SpawnChampionCommand : ConsoleCommand
  {
    public override string Name => "treasuremaps_spawn";

    public override string Help =>
      "Spawns champion gear (cheat): treasuremaps_spawn <item> [amount] [quality] [key tier 1-3]";

    public override bool IsCheat => true;

    private const int MostAtOnce = 50;
    private const int FirstTier = 1;
    private const int LastTier = 3;
    private const int DefaultQuality = 1;

    public override void Run(string[] args)
    {
      var player = Player.m_localPlayer;
      if (player == null || ObjectDB.instance == null)
      {
        return;
      }

      if (args.Length == 0)
      {
        CommandOutput.Print(Help);
        return;
      }

      // An exact prefab lookup comes first. Failing that, a scan of m_items compares names without
      // regard to case, so "sworddyrnwyn" can still find an item whose exact name differs only in
      // case.
      var prefab = ObjectDB.instance.GetItemPrefab(args[0]);
      if (prefab == null)
      {
        foreach (var candidate in ObjectDB.instance.m_items)
        {
          if (candidate != null && string.Equals(candidate.name, args[0], StringComparison.OrdinalIgnoreCase))
          {
            prefab = candidate;
            break;
          }
        }
      }

      if (prefab == null)
      {
        CommandOutput.Print("No item called '" + args[0] + "'.");
        return;
      }

      if (!DungeonWeapons.CanBeChampion(prefab))
      {
        CommandOutput.Print(prefab.name + " isn't a weapon, shield or armor piece, so it can't be champion gear.");
        return;
      }

      // The amount is kept between 1 and 50 (for example "200" becomes 50, "0" becomes 1, and a
      // non-number gives 1). The tier is kept between 1 and 3 (5 becomes 3). Quality is passed on
      // unclamped, but the final message shows at least 1, so a quality of 0 is reported as 1.
      var amount = args.Length > 1 && int.TryParse(args[1], out var parsed) ?
        Mathf.Clamp(parsed, 1, MostAtOnce) : 1;
      var quality = args.Length > 2 && int.TryParse(args[2], out var q) ? q : DefaultQuality;
      var tier = args.Length > 3 && int.TryParse(args[3], out var t) ? Mathf.Clamp(t, FirstTier, LastTier) : FirstTier;
      // The biome is worked out once from the item prefab and used for every copy made.
      var biome = DungeonWeapons.HomeBiome(prefab);

      for (var i = 0; i < amount; i++)
      {
        var item = DungeonWeapons.Create(prefab, biome, tier, quality);
        // When the inventory can't take an item, it drops one metre ahead of the player and one
        // metre up. A null item is skipped silently but still counts toward the amount in the
        // final message.
        if (item != null && !player.GetInventory().AddItem(item))
        {
          ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward + Vector3.up,
            Quaternion.identity);
        }
      }

      CommandOutput.Print("Spawned " + amount + " champion " + prefab.name + " (quality " +
        Mathf.Max(1, quality) + ", tier " + tier + ").");
    }
  }
}
