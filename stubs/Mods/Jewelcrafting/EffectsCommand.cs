// Stand-in for Jewelcrafting's effect overview, as a console command: the gem effects the local player has now.
using Jewelcrafting.GemEffects;
using Jotunn.Entities;

namespace Jewelcrafting
{
    public class EffectsCommand : ConsoleCommand
    {
        public override string Name => "jc_effects";
        public override string Help => "Lists the gem effects of what you wear and hold.";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            var effects = TrackEquipmentChanges.EffectsOf(Player.m_localPlayer);
            if (effects.Count == 0) Console.instance.Print("No gem effects.");
            foreach (var pair in effects)
            {
                Console.instance.Print(pair.Key + ": " + pair.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
