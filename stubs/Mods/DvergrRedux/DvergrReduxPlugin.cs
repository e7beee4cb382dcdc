// Stand-in for the Dvergr Redux mod's plugin: registers the console command that frees its Morkhalla captive.
using BepInEx;
using Jotunn.Managers;

namespace DvergrRedux
{
    [BepInPlugin(Guid, "Dvergr Redux", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class DvergrReduxPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.examplemodder.dvergrredux";

        private void Awake()
        {
            CommandManager.Instance.AddConsoleCommand(new FreeCaptiveCommand());
        }
    }
}
