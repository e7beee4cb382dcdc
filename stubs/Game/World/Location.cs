// Stand-in for the game's Location: a spawned location in the world (its radius, whether it has an interior), and the list of them all.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    /// <summary>Every location now in the scene.</summary>
    public static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 10f;
    public float m_interiorRadius = 10f;
    public bool m_hasInterior;
    public bool m_noBuild = true;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 center = transform.position;
        float dx = point.x - center.x;
        float dz = point.z - center.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_exteriorRadius + radius;
    }

    /// <summary>The location whose area holds the point, if any.</summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.IsInside(point, 0f))
            {
                return location;
            }
        }
        return null;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        Location location = GetLocation(point);
        return location != null && location.m_noBuild;
    }
}
