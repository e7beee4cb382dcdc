// Stand-in for the game's ZNetScene: the networked prefabs by name and hash, and the live objects of the ZDOs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Collects the prefab lists into the table by name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Keeps objects and ZDOs in step: a ZDO moved from outside moves its object, otherwise the object's place is written into its ZDO.</summary>
    private void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            if (view == null)
            {
                continue;
            }
            if (zdo.m_positionChanged)
            {
                zdo.m_positionChanged = false;
                view.transform.position = zdo.m_position;
            }
            else if (view.transform.position != zdo.m_position)
            {
                zdo.SetPositionSilent(view.transform.position);
            }
            zdo.m_rotation = view.transform.rotation;
        }
    }

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int cut = name.IndexOf('(');
        if (cut > 0)
        {
            name = name.Substring(0, cut);
        }
        return name.Trim();
    }

    public GameObject GetPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public int GetPrefabHash(GameObject go) => GetPrefabName(go).GetStableHashCode();

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view)
        {
            m_instances.Remove(zdo);
        }
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object together with its ZDO (or just the object when it has none).</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null && ZDOMan.instance != null)
        {
            ZDO zdo = view.GetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
            return;
        }
        Object.Destroy(go);
    }

    /// <summary>Called by ZDOMan: the object of a destroyed ZDO goes too.</summary>
    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.m_zdo = null;
                Object.Destroy(view.gameObject);
            }
        }
    }
}
