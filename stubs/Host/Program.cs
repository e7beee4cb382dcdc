// Stand-in only (the start of the game): boots the world with the plugin and the chosen mods, then plays console lines.
// Usage: Host [--mods a,b] [--seed N] [--dir D] [--script F]
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

var pluginTypes = new List<Type> { typeof(TreasureMaps.TreasureMapsPlugin) };
int seed = 1;
string dir = null, script = null;
for (int i = 0; i < args.Length; i += 2)
{
    switch (i + 1 < args.Length ? args[i] : "")
    {
        case "--mods":
            foreach (string name in args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Mods.ModList.ByName.TryGetValue(name, out Type mod))
                {
                    System.Console.Error.WriteLine("Unknown mod " + name + "; known: " + string.Join(", ", Mods.ModList.ByName.Keys));
                    return 1;
                }
                pluginTypes.Add(mod);
            }
            break;
        case "--seed": seed = int.Parse(args[i + 1]); break;
        case "--dir": dir = args[i + 1]; break;
        case "--script": script = args[i + 1]; break;
        default:
            System.Console.Error.WriteLine("Usage: Host [--mods a,b] [--seed N] [--dir D] [--script F]");
            return 1;
    }
}
dir ??= Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));

// Everything the console writes (command echoes, answers, hud messages) goes to stdout.
Console.Output += System.Console.WriteLine;
Boot.Start(seed, dir, pluginTypes);
if (Console.instance == null)
{
    System.Console.Error.WriteLine("The game started without its console.");
    return 1;
}

// One console line at a time; the game runs a frame after each, as it would between two typed lines.
using TextReader input = script != null ? File.OpenText(script) : System.Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.instance.TryRunCommand(line);
    Engine.Step();
}
return 0;
