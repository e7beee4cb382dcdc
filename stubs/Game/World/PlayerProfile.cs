// Stand-in for the game's PlayerProfile: the character's name and id, spawn and home points, and what the character keeps across logins.
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public string m_playerName = "Viking";
    public long m_playerID;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;
    public Vector3 m_homePoint;
    public bool m_haveLogoutPoint;
    public Vector3 m_logoutPoint;
    /// <summary>The character's custom data, kept while logged out.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The character's items, kept while logged out.</summary>
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public PlayerProfile(string name, long id)
    {
        m_playerName = name;
        m_playerID = id;
    }

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;

    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;

    public Vector3 GetHomePoint() => m_homePoint;

    public void SetHomePoint(Vector3 point) => m_homePoint = point;

    public bool HaveLogoutPoint() => m_haveLogoutPoint;

    public Vector3 GetLogoutPoint() => m_logoutPoint;

    /// <summary>Keeps what the character carries and knows, and where it stood.</summary>
    public void SavePlayerData(Player player)
    {
        m_customData = new Dictionary<string, string>(player.m_customData);
        m_items.Clear();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            m_items.Add(item.Clone());
        }
        m_haveLogoutPoint = true;
        m_logoutPoint = player.transform.position;
    }

    /// <summary>Gives a newly spawned character what was kept.</summary>
    public void LoadPlayerData(Player player)
    {
        player.m_customData.Clear();
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            player.m_customData[pair.Key] = pair.Value;
        }
        foreach (ItemDrop.ItemData item in m_items)
        {
            player.GetInventory().AddItem(item.Clone());
        }
    }
}
