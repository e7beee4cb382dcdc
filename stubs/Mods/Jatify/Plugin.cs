// Stand-in for the Jatify UI mod's plugin: its theme, settings and feed command; builds its screens once the game's GUI exists.
using BepInEx;
using Jotunn.Managers;

namespace Jatify.UI
{
    [BepInPlugin(Guid, "Jatify UI", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jatify.ui";

        public static Plugin Instance;

        public Theme ThemeData { get; private set; }

        private void Awake()
        {
            Instance = this;
            ThemeData = new Theme();
            Cfg.Bind(Config);
            CommandManager.Instance.AddConsoleCommand(new ModFeeds());
        }

        private void Update()
        {
            Root.Tick();
        }
    }
}
