// Stand-in for the Jatify UI mod's root: the "JatifyUI" canvas over the game's GUI, holding its store window, inventory screen and deed tracker.
using Jatify.UI.Deeds;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    public static class Root
    {
        public const string Name = "JatifyUI";

        private static GameObject root;
        private static AchHud ach;

        /// <summary>The deed tracker's hud; null until the screens are built.</summary>
        public static AchHud Ach { get { return ach; } }

        /// <summary>Builds the screens once the game's GUI exists (again after a new world), then shows each with its game screen.</summary>
        internal static void Tick()
        {
            if (root == null)
            {
                if (GameGui.m_root == null) return;
                Build();
            }
            StoreWindow.Tick();
            InventoryScreen.Tick();
        }

        private static void Build()
        {
            root = new GameObject(Name, typeof(RectTransform));
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.scaleFactor = 1f;
            // Drawn over the game's GUI.
            canvas.sortingOrder = 10;
            root.AddComponent<GraphicRaycaster>();
            ((RectTransform)root.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            StoreWindow.Build(root.transform);
            InventoryScreen.Build(root.transform);
            ach = AchHud.Build(root.transform);
        }
    }
}
