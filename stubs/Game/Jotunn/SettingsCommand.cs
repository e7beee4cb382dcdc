// Stand-in for the in-game settings window (the one Jotunn's admin-only flag and ConfigSync's lock act on), as a console command.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn
{
    /// <summary>
    /// Prints a plugin's settings with counts of admin-only, synced and locked ones, or sets one
    /// from "Section/Key = value" unless its ConfigSync refuses changes; the key starts after the
    /// last slash before the first '=', so "a/b/c = 1" gives section "a/b", key "c".
    /// </summary>
    public class SettingsCommand : ConsoleCommand
    {
        public override string Name => "settings";
        public override string Help => "settings <plugin guid> [Section/Key = value]: a plugin's settings (admin only, synced, locked), or changes one as the admin";

        public override void Run(string[] args)
        {
            if (args.Length == 0 || !Chainloader.PluginInfos.TryGetValue(args[0], out var info) || info.Instance == null)
            {
                Console.instance.Print("settings <plugin guid> [Section/Key = value]");
                return;
            }
            ConfigFile config = info.Instance.Config;
            if (args.Length > 1)
            {
                Change(config, string.Join(" ", args.Skip(1)));
                return;
            }
            var entries = config.Entries.Values.ToList();
            int adminOnly = entries.Count(AdminOnly);
            int synced = entries.Count(e => SyncOf(e) != null);
            int locked = entries.Count(e => SyncOf(e) != null && SyncOf(e).IsLocked);
            Console.instance.Print(string.Format(CultureInfo.InvariantCulture, "{0}: {1} settings, {2} admin only, {3} synced, {4} locked",
                args[0], entries.Count, adminOnly, synced, locked));
            foreach (var entry in entries)
            {
                var sync = SyncOf(entry);
                Console.instance.Print("[" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.GetSerializedValue()
                    + (AdminOnly(entry) ? " (admin only)" : "")
                    + (sync != null ? (sync.IsLocked ? " (synced, locked)" : " (synced)") : ""));
            }
        }

        private static void Change(ConfigFile config, string line)
        {
            int eq = line.IndexOf('=');
            int slash = eq > 0 ? line.LastIndexOf('/', eq) : -1;
            if (slash < 0)
            {
                Console.instance.Print("settings <plugin guid> Section/Key = value");
                return;
            }
            var definition = new ConfigDefinition(line.Substring(0, slash).Trim(), line.Substring(slash + 1, eq - slash - 1).Trim());
            if (!config.Entries.TryGetValue(definition, out var entry))
            {
                Console.instance.Print("No setting " + definition + ".");
                return;
            }
            var sync = SyncOf(entry);
            if (sync != null && !sync.CanChangeSettings)
            {
                Console.instance.Print(definition + " is locked.");
                return;
            }
            entry.SetSerializedValue(line.Substring(eq + 1));
            Console.instance.Print(definition + " = " + entry.GetSerializedValue());
        }

        private static bool AdminOnly(ConfigEntryBase entry)
        {
            return entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
        }

        private static ConditionalConfigSync.ConfigSync SyncOf(ConfigEntryBase entry)
        {
            return ConditionalConfigSync.ConfigSync.ConfigSyncs.FirstOrDefault(s => s.Entries.Contains(entry));
        }
    }
}
