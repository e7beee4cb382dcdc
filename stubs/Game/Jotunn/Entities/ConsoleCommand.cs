// Stand-in for Jotunn's ConsoleCommand: a mod's console command (name, help, cheat flag, what it runs).
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>A cheat runs only once the game's cheats are on.</summary>
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        /// <summary>Words the console offers to complete the first argument; null for none.</summary>
        public virtual List<string> CommandOptionList()
        {
            return null;
        }
    }
}
