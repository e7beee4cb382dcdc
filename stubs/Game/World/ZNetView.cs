// Stand-in for the game's ZNetView: ties a scene object to its ZDO (made in Awake) and carries per-object RPCs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene while it makes an object for a ZDO that already exists; Awake takes it.</summary>
    public static ZDO m_initZDO;

    public bool m_persistent = true;
    public bool m_distant;
    public bool m_syncInitialScale;

    [NonSerialized]
    public ZDO m_zdo;

    private readonly Dictionary<int, ZRoutedRpc.RoutedMethod> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethod>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.m_persistent = m_persistent;
            m_zdo.m_distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(zdo, this);
        }
        // Nothing unloads in the stand-in world, so an object that goes away takes its ZDO with it.
        if (ZDOMan.instance != null && zdo.m_valid)
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    /// <summary>The prefab name: the object's name without Unity's "(Clone)" and similar suffixes.</summary>
    public string GetPrefabName() => ZNetScene.GetPrefabName(gameObject);

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.m_valid;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void SetPersistent(bool persistent)
    {
        m_persistent = persistent;
        if (m_zdo != null)
        {
            m_zdo.m_persistent = persistent;
        }
    }

    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    // ----- per-object RPCs -----

    public void Register(string name, Action<long> f) => Add(name, f);

    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Delegate f, params Type[] types)
    {
        m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod { m_action = f, m_argTypes = types };
    }

    /// <summary>Calls the object's handler on its owner (the local peer here).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Calls the object's handler on one peer, or on every peer with ZRoutedRpc.Everybody.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        ZPackage package = new ZPackage();
        foreach (object parameter in parameters ?? Array.Empty<object>())
        {
            package.WriteObject(parameter);
        }
        bool local = targetID == ZRoutedRpc.Everybody || targetID == ZDOMan.GetSessionID()
            || (ZNet.instance != null && ZNet.instance.GetPeer(targetID) != null);
        if (local && m_functions.TryGetValue(method.GetStableHashCode(), out ZRoutedRpc.RoutedMethod handler))
        {
            handler.Invoke(ZDOMan.GetSessionID(), new ZPackage(package.GetArray()));
        }
    }
}
