// Stand-in for the game's Ship: a boat; it floats at the water level.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public string m_name = "ship";

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Snaps the boat's height to the water level. The game's ship floats by physics forces.
    /// </summary>
    private void FixedUpdate()
    {
        if (ZoneSystem.instance == null || m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        float water = ZoneSystem.instance.m_waterLevel;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        Vector3 position = transform.position;
        if (ground < water && Mathf.Abs(position.y - water) > 0.01f)
        {
            position.y = water;
            transform.position = position;
        }
    }
}
