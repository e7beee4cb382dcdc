// Stand-in for the game's Minimap: map modes, pins (add, remove, right-click removal), pin icons and explored ground.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Death,
        Bed,
        Boss,
        Player,
        Ping,
        Hildir1,
        Hildir2,
        Hildir3,
        None,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public List<PinData> m_pins = new List<PinData>();
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_exploreInterval = 2f;
    public float m_exploreRadius = 100f;
    /// <summary>How far from a right-click a pin is still taken off (the large map's zoom in world metres).</summary>
    public float m_removeRadius = 64f;
    /// <summary>Side of one explored cell, in metres.</summary>
    public float m_pixelSize = 32f;
    public HashSet<Vector2Int> m_explored = new HashSet<Vector2Int>();

    private float m_exploreTimer;

    private void Awake()
    {
        instance = this;
        m_smallRoot = GameGui.Panel(transform, "small", new Vector2(200f, 200f), new Vector2(Screen.width / 2f - 110f, Screen.height / 2f - 110f)).gameObject;
        m_largeRoot = GameGui.Panel(transform, "large", new Vector2(Screen.width - 200f, Screen.height - 200f), Vector2.zero).gameObject;
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
        {
            // Each pin type gets a blank 32×32 texture here, unlike the game, which has a drawn
            // icon for each type.
            Texture2D texture = new Texture2D(32, 32);
            m_icons.Add(new SpriteData { m_name = type, m_icon = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) });
        }
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        UpdateExplore(Time.deltaTime, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval)
        {
            return;
        }
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    /// <summary>Marks every cell within the radius as explored; true when any was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        bool changed = false;
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        Vector2Int centre = Cell(p);
        for (int x = -reach; x <= reach; x++)
        {
            for (int y = -reach; y <= reach; y++)
            {
                if ((x * x + y * y) * m_pixelSize * m_pixelSize <= radius * radius)
                {
                    changed |= m_explored.Add(new Vector2Int(centre.x + x, centre.y + y));
                }
            }
        }
        return changed;
    }

    public bool IsExplored(Vector3 p)
    {
        return m_explored.Contains(Cell(p));
    }

    private Vector2Int Cell(Vector3 p)
    {
        return new Vector2Int(Mathf.FloorToInt(p.x / m_pixelSize), Mathf.FloorToInt(p.z / m_pixelSize));
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public bool IsOpen()
    {
        return m_mode == MapMode.Large;
    }

    public Sprite GetSprite(PinType type)
    {
        foreach (SpriteData data in m_icons)
        {
            if (data.m_name == type)
            {
                return data.m_icon;
            }
        }
        return null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        PinData pin = new PinData
        {
            m_type = type,
            m_name = name,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_icon = GetSprite(type),
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    /// <summary>Takes off the closest saved pin within the radius (ground distance); false when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (pin.m_save && distance <= best)
            {
                closest = pin;
                best = distance;
            }
        }
        if (closest == null)
        {
            return false;
        }
        RemovePin(closest);
        return true;
    }

    /// <summary>A right-click on the large map at a world position: takes off the pin there.</summary>
    public bool OnMapRightClick(Vector3 pos)
    {
        return RemovePin(pos, m_removeRadius);
    }
}
