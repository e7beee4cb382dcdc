// Stand-in for the game's ZNetPeer: one connected peer (its id, player name, character and where it is).
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;
    /// <summary>The peer's connection; the local peer has none.</summary>
    public ISocket m_socket;

    public ZNetPeer(long uid, string playerName, bool server)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_server = server;
    }

    public bool IsReady() => true;

    public Vector3 GetRefPos() => m_refPos;
}
