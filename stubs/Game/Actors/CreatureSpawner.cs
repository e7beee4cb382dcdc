// Stand-in for the game's CreatureSpawner: a point that spawns its creature (with a rolled level) when a player comes near, and again after its respawn time once the creature is gone.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public bool m_setPatrolSpawnPoint;

    public ZNetView m_nview;
    public ZNetView m_spawned;
    public float m_checkTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        m_checkTimer -= Time.deltaTime;
        if (m_checkTimer > 0f)
        {
            return;
        }
        m_checkTimer = 2f;
        UpdateSpawner();
    }

    /// <summary>Spawns when nothing it spawned is alive, a player is near and (after the first) the respawn time has passed.</summary>
    public void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefab == null)
        {
            return;
        }
        if (m_spawned != null && m_spawned.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        long aliveTime = zdo.GetLong("alive_time", 0L);
        if (aliveTime != 0L)
        {
            if (m_respawnTimeMinuts <= 0f)
            {
                return;
            }
            zdo.Set("alive_time", 0L);
            zdo.Set("spawn_time", (long)now);
            return;
        }
        long spawnTime = zdo.GetLong("spawn_time", 0L);
        if (spawnTime != 0L && now - spawnTime < m_respawnTimeMinuts * 60f)
        {
            return;
        }
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance))
        {
            return;
        }
        Spawn();
    }

    /// <summary>Creates the creature here, at a level rolled from the spawner's range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null)
        {
            return null;
        }
        GameObject created = Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        ZNetView view = created.GetComponent<ZNetView>();
        Character character = created.GetComponent<Character>();
        if (character != null)
        {
            int level = m_minLevel;
            while (level < m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance)
            {
                level++;
            }
            if (level > 1)
            {
                character.SetLevel(level);
            }
        }
        m_spawned = view;
        if (m_nview != null && m_nview.IsValid())
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            m_nview.GetZDO().Set("alive_time", (long)now);
            m_nview.GetZDO().Set("spawn_time", (long)now);
        }
        return view;
    }
}
