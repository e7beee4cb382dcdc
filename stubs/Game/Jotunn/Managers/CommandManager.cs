// Stand-in for Jotunn's CommandManager: keeps the console commands mods add, for the game's console to run.
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager instance;

        public static CommandManager Instance
        {
            get => instance ??= new CommandManager();
            internal set => instance = value;
        }

        /// <summary>The commands added so far; the game's console looks names up here.</summary>
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            foreach (var existing in CustomCommands)
            {
                if (existing.Name == cmd.Name)
                {
                    Logger.CreateLogSource("Jotunn").LogWarning("A console command named " + cmd.Name + " already exists");
                    return;
                }
            }
            CustomCommands.Add(cmd);
        }
    }
}
