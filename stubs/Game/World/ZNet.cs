// Stand-in for the game's ZNet: the session (server role, peers, world id and name) and the synced world time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public double m_netTime;
    public long m_worldUID;
    public string m_worldName = "World";
    public bool m_isServer = true;
    public bool m_dedicated;
    public ZNetPeer m_localPeer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>The host names of the players who are admins on this server.</summary>
    public readonly List<string> m_adminList = new List<string>();

    /// <summary>The world time a new world starts at: the morning of day 1.</summary>
    public const double StartTime = 2160.0;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Starts the session as the server of the given world; the local peer is its only peer.</summary>
    public void StartServer(string worldName, long worldUID, long uid, string playerName)
    {
        m_isServer = true;
        m_worldName = worldName;
        m_worldUID = worldUID;
        m_netTime = StartTime;
        m_peers.Clear();
        m_localPeer = new ZNetPeer(uid, playerName, true);
        m_peers.Add(m_localPeer);
        new ZDOMan(uid);
        new ZRoutedRpc(true);
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null && m_localPeer != null)
        {
            m_localPeer.m_refPos = Player.m_localPlayer.transform.position;
            m_localPeer.m_characterID = Player.m_localPlayer.GetZDOID();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_dedicated;

    public long GetUID() => m_localPeer != null ? m_localPeer.m_uid : ZDOMan.GetSessionID();

    public long GetServerUID() => GetUID();

    public long GetWorldUID() => m_worldUID;

    public string GetWorldName() => m_worldName;

    /// <summary>The synced world time in seconds.</summary>
    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    /// <summary>The stand-in's way to let time pass at once (the console's skipdays, tests): world time moves on by this many seconds.</summary>
    public void SkipTime(double seconds)
    {
        m_netTime += seconds;
    }

    /// <summary>The console's skipdays: world time moves on by whole days.</summary>
    public void SkipDays(int days)
    {
        SkipTime(days * (double)(EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L));
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    /// <summary>A peer leaves the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }
}
