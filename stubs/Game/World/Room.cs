// Stand-in for the game's Room: one room of a generated dungeon (its size, doorways and whether it is the entrance).
using UnityEngine;

public class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(16f, 6f, 16f);
    public bool m_entrance;
    public RoomConnection[] m_connections = new RoomConnection[0];

    /// <summary>The doorway that leads out of the dungeon, on the entrance room.</summary>
    public RoomConnection GetEntrance()
    {
        foreach (RoomConnection connection in GetComponentsInChildren<RoomConnection>(true))
        {
            if (connection.m_entrance)
            {
                return connection;
            }
        }
        return null;
    }

    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
}
