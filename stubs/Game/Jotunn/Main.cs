// Stand-in for Jotunn's plugin: the library's own BepInEx entry, which sets up its managers as it starts.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        // Each start of the loader begins a new game session: the managers start empty, so plugins that wake
        // after this one register their commands, texts, items and event handlers afresh.
        private void Awake()
        {
            CommandManager.Instance = new CommandManager();
            LocalizationManager.Instance = new LocalizationManager();
            PrefabManager.Instance = new PrefabManager();
            ItemManager.Instance = new ItemManager();
            ZoneManager.Instance = new ZoneManager();
            GUIManager.Instance = new GUIManager();
            CommandManager.Instance.AddConsoleCommand(new SettingsCommand());
        }
    }
}
