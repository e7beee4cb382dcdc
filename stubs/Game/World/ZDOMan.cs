// Stand-in for the game's ZDOMan: keeps every ZDO of the world by id and by zone; creates and destroys them.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new Dictionary<Vector2i, List<ZDO>>();
    public uint m_nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(uid, position)
        {
            m_prefab = prefabHash,
            m_owner = s_sessionID
        };
        m_objectsByID[uid] = zdo;
        SectorList(zdo.m_sector).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>Removes the ZDO from the world; the loaded object that carries it is destroyed with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid)
        {
            return;
        }
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        if (m_objectsBySector.TryGetValue(zdo.m_sector, out List<ZDO> list))
        {
            list.Remove(zdo);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.OnZDODestroyed(zdo);
        }
    }

    /// <summary>Adds every ZDO of one zone to the list; ZDOs already in the seen set are skipped (and each one added is put in it).</summary>
    public void FindObjects(Vector2i sector, List<ZDO> objects, HashSet<ZDOID> seen)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            return;
        }
        foreach (ZDO zdo in list)
        {
            if (seen == null || seen.Add(zdo.m_uid))
            {
                objects.Add(zdo);
            }
        }
    }

    /// <summary>Every ZDO of the world made from the named prefab.</summary>
    public void GetAllZDOsWithPrefab(string prefab, List<ZDO> zdos)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.m_prefab == hash)
            {
                zdos.Add(zdo);
            }
        }
    }

    public void MoveSector(ZDO zdo, Vector2i from)
    {
        if (m_objectsBySector.TryGetValue(from, out List<ZDO> old))
        {
            old.Remove(zdo);
        }
        if (zdo.m_valid)
        {
            SectorList(zdo.m_sector).Add(zdo);
        }
    }

    private List<ZDO> SectorList(Vector2i sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list = new List<ZDO>();
            m_objectsBySector[sector] = list;
        }
        return list;
    }
}
