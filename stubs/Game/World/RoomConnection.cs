// Stand-in for the game's RoomConnection: a doorway of a dungeon room (its forward points out of the room).
using UnityEngine;

public class RoomConnection : MonoBehaviour
{
    public string m_type = "door";
    public bool m_entrance;
    public RoomConnection m_connectedTo;

    public bool IsConnected() => m_connectedTo != null;
}
