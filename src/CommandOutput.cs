using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace TreasureMaps
{
    /// <summary>
    ///     Replies to a console command: printed in the console when there is one, written to the log otherwise. Also looks up
    ///     biomes by their key for the commands.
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

        internal static BiomeDef FindBiome(string key)
        {
            foreach (BiomeDef biome in BiomeCatalog.All)
            {
                if (biome.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return biome;
                }
            }

            return null;
        }

        internal static List<string> BiomeKeys()
        {
            List<string> keys = new List<string>();
            foreach (BiomeDef biome in BiomeCatalog.All)
            {
                keys.Add(biome.Key);
            }

            return keys;
        }
    }

    internal class ListMapsCommand : ConsoleCommand
    {
        public override string Name => "treasuremaps_list";
        public override string Help => "Lists every treasure hunt in the world. * marks the ones on your map.";

        public override void Run(string[] args)
        {
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            // Also reports "No treasure hunts." when there is no local player, even if hunts
            // exist.
            if (manager == null || Player.m_localPlayer == null || manager.Hunts.Count == 0)
            {
                CommandOutput.Print("No treasure hunts.");
                return;
            }

            long local = TreasureHuntManager.LocalId;
            // The printed index is the position in manager.Hunts that treasuremaps_map and
            // treasuremaps_abandon expect. It shifts whenever that list changes.
            for (int i = 0; i < manager.Hunts.Count; i++)
            {
                Hunt hunt = manager.Hunts[i];
                CommandOutput.Print(string.Format(CultureInfo.InvariantCulture, "{0}{1}: {2} {3}, {4}, owner {5}",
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
            Hunt hunt = PickHunt(args, Help);
            if (hunt == null)
            {
                return;
            }

            // Toggles the marker: it is added when not yet on the map, otherwise removed.
            bool added = !TreasureHuntManager.Instance.OnMap(hunt);
            TreasureHuntManager.Instance.SetOnMap(hunt, added);
            CommandOutput.Print(added ? "Marker added to your map." : "Marker removed from your map.");
        }

        internal static Hunt PickHunt(string[] args, string help)
        {
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            // Prints the help and returns null for no argument, text that isn't a number, or an
            // index outside 0 to Hunts.Count-1.
            if (manager == null || args.Length == 0 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0 || index >= manager.Hunts.Count)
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
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            if (manager == null)
            {
                return;
            }

            if (args.Length > 0 && args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                long local = TreasureHuntManager.LocalId;
                // Loops over a copy, since abandoning could remove the hunt from manager.Hunts
                // while the loop runs.
                foreach (Hunt hunt in new List<Hunt>(manager.Hunts))
                {
                    if (hunt.Owner == local)
                    {
                        TreasureHuntManager.AbandonHunt(hunt);
                    }
                }

                CommandOutput.Print("Abandoning all your treasure hunts.");
                return;
            }

            Hunt target = JoinMapCommand.PickHunt(args, Help);
            if (target == null)
            {
                return;
            }

            // Only the owner can abandon a hunt, because abandoning removes it for everyone.
            if (target.Owner != TreasureHuntManager.LocalId)
            {
                CommandOutput.Print("You can only abandon maps and bounties you took yourself.");
                return;
            }

            TreasureHuntManager.AbandonHunt(target);
            CommandOutput.Print("Abandoning the hunt.");
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "all" };
        }
    }

    internal class RestockCommand : ConsoleCommand
    {
        public override string Name => "treasuremaps_restock";
        public override string Help => "Refills Hildir's treasure map stock for everyone (cheat).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            ZPackage package = new ZPackage();
            package.Write("restock");
            // The request goes to the admin side. The reply is printed right away, without waiting
            // to hear whether it worked.
            TreasureHuntManager.SendAdmin(package);
            CommandOutput.Print("Treasure map stock refilled.");
        }
    }

    internal class ClearHuntsCommand : ConsoleCommand
    {
        public override string Name => "treasuremaps_clear";
        public override string Help => "Removes every treasure hunt in the world (cheat).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            ZPackage package = new ZPackage();
            package.Write("clear");
            TreasureHuntManager.SendAdmin(package);
            CommandOutput.Print("All treasure hunts removed.");
        }
    }

    /// <summary>
    ///     Gives you a free map for testing: treasuremaps_give &lt;biome&gt; [chest|guardian|fishing|bounty|shipwreck]. Without a
    ///     kind it draws one from that biome's pool; the kind must be one the biome offers.
    /// </summary>
    internal class GiveMapCommand : ConsoleCommand
    {
        public override string Name => "treasuremaps_give";
        public override string Help => "Gives you a free treasure map (cheat): treasuremaps_give <biome> [chest|guardian|fishing|bounty|shipwreck]";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            BiomeDef biome = args.Length > 0 ? CommandOutput.FindBiome(args[0]) : null;
            if (biome == null)
            {
                CommandOutput.Print(Help + "  Biomes: " + string.Join(", ", CommandOutput.BiomeKeys().ToArray()));
                return;
            }

            // A kind is drawn at random first and used when no kind is given. This expects every
            // biome to offer at least one kind, since Range(0, 0) would give index 0 on an empty
            // array.
            HuntKind kind = biome.Kinds[UnityEngine.Random.Range(0, biome.Kinds.Length)];
            if (args.Length > 1)
            {
                // An unknown kind, or a kind the biome doesn't offer, stops the command. Nothing
                // is sent.
                if (!HuntKinds.TryParse(args[1], out kind) || !BiomeCatalog.Offers(biome, kind))
                {
                    CommandOutput.Print(Help + "  Ocean only has shipwreck maps; the other biomes have chest, guardian, fishing and bounty maps.");
                    return;
                }
            }

            // The field order is command, biome key, kind as int, player ID, player name. The
            // receiver has to read them in that same order.
            ZPackage package = new ZPackage();
            package.Write("give");
            package.Write(biome.Key);
            package.Write((int)kind);
            package.Write(player.GetPlayerID());
            package.Write(player.GetPlayerName());
            TreasureHuntManager.SendAdmin(package);
            CommandOutput.Print("Requested a " + biome.Key + " " + kind.ToString().ToLowerInvariant() + " map. Use treasuremaps_list to see it.");
        }

        public override List<string> CommandOptionList()
        {
            return CommandOutput.BiomeKeys();
        }
    }
}
