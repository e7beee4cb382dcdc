// Stand-in for the game's Game: the running session (its player profile, world level, spawning the local player).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool m_noMap;

    public PlayerProfile m_playerProfile;
    public GameObject m_playerPrefab;
    public bool m_firstSpawn = true;

    private void Awake()
    {
        instance = this;
        if (m_playerProfile == null)
        {
            m_playerProfile = new PlayerProfile("Viking", 1L);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>The session begins: the routed RPCs are up (mods register theirs here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (ZRoutedRpc.instance == null && ZNet.instance != null)
        {
            new ZRoutedRpc(ZNet.instance.IsServer());
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>The stand-in's spawn: the local player appears at the point with what the profile kept, then OnSpawned runs.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance.GetPrefab("Player");
        GameObject created = Instantiate(prefab, spawnPoint, Quaternion.identity);
        created.name = prefab.name;
        Player player = created.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        if (ZoneSystem.instance != null)
        {
            ZoneSystem.instance.LoadAround(spawnPoint);
        }
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        return player;
    }

    /// <summary>The local player leaves the world: the profile keeps what the character has, and the character goes.</summary>
    public void Logout()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        m_playerProfile.SavePlayerData(player);
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(player.gameObject);
        }
        else
        {
            Destroy(player.gameObject);
        }
    }
}
