// Stand-in for Jotunn's ZoneManager: tells mods when the game's locations are loaded and finds one by name.
using System;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager instance;

        public static ZoneManager Instance
        {
            get => instance ??= new ZoneManager();
            internal set
            {
                instance = value;
                OnVanillaLocationsAvailable = null;
            }
        }

        /// <summary>Raised once ZoneSystem holds the game's locations.</summary>
        public static event Action OnVanillaLocationsAvailable;

        /// <summary>Stand-in only: the boot calls this once ZoneSystem's locations are set up.</summary>
        public static void RaiseVanillaLocationsAvailable()
        {
            OnVanillaLocationsAvailable?.Invoke();
        }

        /// <summary>The game's location with that prefab name, or null.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            if (ZoneSystem.instance == null) return null;
            foreach (var location in ZoneSystem.instance.m_locations)
            {
                if (location.m_prefabName == name) return location;
            }
            return null;
        }
    }
}
