// Stand-in for the Jatify UI mod's feed host: finds each installed mod's JatifyFeed and reads it back (console command jatify_feed).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;

namespace Jatify.UI
{
    public class ModFeeds : ConsoleCommand
    {
        public override string Name => "jatify_feed";
        public override string Help => "Prints each mod feed: its tab, stats, rows and tracked quests.";

        /// <summary>A feed is a public static class "JatifyFeed" in the namespace of an installed plugin.</summary>
        public static List<Type> Feeds()
        {
            var feeds = new List<Type>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null) continue;
                Type plugin = info.Instance.GetType();
                Type feed = plugin.Assembly.GetType(plugin.Namespace + ".JatifyFeed", false);
                if (feed != null && !feeds.Contains(feed)) feeds.Add(feed);
            }
            return feeds;
        }

        public override void Run(string[] args)
        {
            List<Type> feeds = Feeds();
            if (feeds.Count == 0) Console.instance.Print("No mod feeds.");
            foreach (Type feed in feeds)
            {
                if (!(bool)Get(feed, "Enabled")) continue;
                Print("== " + Get(feed, "Tab") + " (" + Get(feed, "Icon") + ") ==");
                Print(Get(feed, "Title") + ": " + Call(feed, "Count"));
                var labels = (string[])Get(feed, "StatLabels");
                var stats = (int[])Call(feed, "Stats");
                var parts = new List<string>();
                for (int i = 0; i < labels.Length && i < stats.Length; i++) parts.Add(labels[i] + " " + stats[i]);
                Print(string.Join(", ", parts));
                Print(string.Join(" | ", (string[])Get(feed, "Columns")));
                string section = null;
                foreach (object row in (IEnumerable)Call(feed, "Rows"))
                {
                    string s = (string)Field(row, "Section");
                    if (s != section) Print(section = s);
                    if (string.IsNullOrEmpty((string)Field(row, "Key")))
                    {
                        Print("  " + Field(row, "Sub"));
                        continue;
                    }
                    string mark = (bool)Field(row, "Trackable") ? ((bool)Field(row, "Tracked") ? "[x] " : "[ ] ") : "";
                    Print("  " + mark + Field(row, "Name") + " (" + Field(row, "Sub") + ") | " + Field(row, "Status") + " | " + Field(row, "Right") + "  key " + Field(row, "Key"));
                }
                Print(Get(feed, "Foot") as string);
                Print(Get(feed, "TrackerTitle") as string);
                foreach (object quest in (IEnumerable)Call(feed, "Tracker"))
                {
                    Print("  " + Field(quest, "Name") + " | " + Field(quest, "Right"));
                    foreach (string line in (string[])Field(quest, "Lines")) Print("    " + line);
                }
            }
        }

        private static void Print(string text)
        {
            Console.instance.Print(text);
        }

        private static object Get(Type feed, string name)
        {
            return feed.GetProperty(name, BindingFlags.Public | BindingFlags.Static).GetValue(null);
        }

        private static object Call(Type feed, string name)
        {
            return feed.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null).Invoke(null, null);
        }

        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance).GetValue(target);
        }
    }
}
