using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TreasureMaps.Tests
{
    /// <summary>
    /// Starts the host (the stand-in game with the plugin loaded by the Chainloader stand-in) in its own process,
    /// plays console lines through the game's console and returns what it printed. A process per run, as the
    /// game is one static world.
    /// </summary>
    internal static class HostRun
    {
        /// <summary>A fresh game folder; <paramref name="config"/> lines ("[Section]", "Key = value") go into the
        /// plugin's config file before the start, so the plugin reads them back.</summary>
        internal static string NewDir(params string[] config)
        {
            string dir = Path.Combine(Path.GetTempPath(), "tm-test-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(cfg);
            if (config.Length > 0)
                File.WriteAllLines(Path.Combine(cfg, TreasureMapsPlugin.Guid + ".cfg"), config);
            return dir;
        }

        /// <summary>Runs the lines in a fresh world.</summary>
        internal static string Run(params string[] lines) => RunIn(NewDir(), "", lines);

        /// <summary>Runs the lines in the world kept in <paramref name="dir"/>, with the named stand-in mods.</summary>
        internal static string RunIn(string dir, string mods, params string[] lines)
        {
            string script = Path.Combine(dir, "script.txt");
            File.WriteAllLines(script, lines);
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--dir", dir, "--script", script })
                start.ArgumentList.Add(arg);
            if (mods.Length > 0) { start.ArgumentList.Add("--mods"); start.ArgumentList.Add(mods); }
            using var process = Process.Start(start);
            var err = new StringBuilder();
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Exceptions the game or the mod logged go with the output, so a test sees them.
            return output + "\n--- log ---\n" + err;
        }

        /// <summary>What the console printed for the line that starts with <paramref name="command"/> (its last run).</summary>
        internal static string After(string output, string command)
        {
            int at = output.LastIndexOf("> " + command, StringComparison.Ordinal);
            Assert.True(at >= 0, "no '" + command + "' in:\n" + output);
            int end = output.IndexOf("\n> ", at + 2, StringComparison.Ordinal);
            if (end < 0) end = output.IndexOf("--- log ---", at, StringComparison.Ordinal);
            return output.Substring(at, end - at);
        }

        /// <summary>What the console printed from the first <paramref name="from"/> line up to the next <paramref name="to"/> line
        /// (for commands that run more than once).</summary>
        internal static string Between(string output, string from, string to)
        {
            int start = output.IndexOf("> " + from, StringComparison.Ordinal);
            Assert.True(start >= 0, "no '" + from + "' in:\n" + output);
            int end = output.IndexOf("> " + to, start + 2, StringComparison.Ordinal);
            Assert.True(end >= 0, "no '" + to + "' after '" + from + "' in:\n" + output);
            return output.Substring(start, end - start);
        }
    }
}
