// Stand-in for the game's start-up: boots the world in the game's order (plugins, scene, prefabs, world, server, game, player).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public static class Boot
{
    public const string WorldName = "World";
    public const string PlayerName = "Viking";
    public const int StartCoins = 300;

    public static int Seed { get; private set; }

    /// <summary>Boots a fresh world from the seed with the game folder at dir (a fresh temporary one when null), loading the given plugin types through the mod loader.</summary>
    public static void Start(int seed, string dir, IEnumerable<Type> pluginTypes)
    {
        Seed = seed;
        Engine.Reset();
        // What the previous world left in static fields goes with it.
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        Game.instance = null;
        Location.s_allLocations.Clear();
        if (!string.IsNullOrEmpty(dir))
        {
            Paths.SetRoot(dir);
        }

        // The mod loader loads the plugins (their Awake runs).
        Chainloader.LoadPlugins(pluginTypes ?? Array.Empty<Type>());

        // The scene wakes: the networked prefabs and the object database, the world's systems.
        GameContent content = GameContent.Build();
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(content.Prefabs);
        scene.m_prefabs.AddRange(WorldContent.BuildPieces());
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(content.Items);
        db.m_recipes.AddRange(content.Recipes);
        ZoneSystem zones = main.AddComponent<ZoneSystem>();
        zones.m_zoneCtrlPrefab = content.ZoneCtrlPrefab;
        zones.m_locations.AddRange(WorldContent.BuildLocations(content.Find));
        main.AddComponent<EnvMan>();
        ZNet net = main.AddComponent<ZNet>();
        main.SetActive(true);
        GameGui.Create();

        // Mods hear that the game's prefabs and locations are there.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ZoneManager.RaiseVanillaLocationsAvailable();

        // The world from the seed, its locations placed.
        new WorldGenerator(seed);
        zones.GenerateLocations(seed);

        // The session starts as the server; then the game (Game.Start runs on the next frame).
        long uid = 1000000L + (seed & 0xFFFFFF);
        net.StartServer(WorldName, 0x5EED0000L + seed, uid, PlayerName);
        Game game = main.AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(PlayerName, 0x9E3779B1L);
        game.m_playerPrefab = content.PlayerPrefab;
        GameObject coins = db.GetItemPrefab("Coins");
        if (coins != null)
        {
            ItemDrop.ItemData item = coins.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = StartCoins;
            game.m_playerProfile.m_items.Add(item);
        }
        Engine.Step();

        // The local player spawns at Hildir's camp.
        Vector3 spawn = SpawnPoint(zones);
        game.m_playerProfile.SetHomePoint(spawn);
        game.SpawnPlayer(spawn);
        for (int i = 0; i < 10; i++)
        {
            Engine.Step();
        }
    }

    /// <summary>The console's relog: the character logs out and back in where it stood, keeping what it had.</summary>
    public static void Relog()
    {
        Game game = Game.instance;
        if (game == null || Player.m_localPlayer == null)
        {
            return;
        }
        game.Logout();
        Engine.Step();
        PlayerProfile profile = game.GetPlayerProfile();
        game.SpawnPlayer(profile.HaveLogoutPoint() ? profile.GetLogoutPoint() : profile.GetHomePoint());
        Engine.Step();
    }

    /// <summary>A few metres in front of Hildir's fire, on the ground.</summary>
    public static Vector3 SpawnPoint(ZoneSystem zones)
    {
        Vector3 spawn = Vector3.zero;
        if (zones.FindClosestLocation("Hildir_camp", Vector3.zero, out ZoneSystem.LocationInstance camp))
        {
            spawn = camp.m_position + new Vector3(0f, 0f, -6f);
        }
        spawn.y = zones.GetGroundHeight(spawn);
        return spawn;
    }
}
