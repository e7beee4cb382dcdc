// Stand-in for Dvergr Redux's captive rescue, as a console command: the local player frees the captive.
using Jotunn.Entities;

namespace DvergrRedux
{
    public class FreeCaptiveCommand : ConsoleCommand
    {
        public override string Name => "dvergrredux_freecaptive";
        public override string Help => "Frees the Dvergr captive in Morkhalla, who rewards you.";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("No player.");
                return;
            }
            CaptiveQuest.Free(Player.m_localPlayer);
        }
    }
}
