// Stand-in for the game's ZRoutedRpc: named RPCs routed to the server, to everybody or to one peer; here delivered in-process.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public readonly bool m_server;
    public readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    /// <summary>One registered handler: the delegate and the argument types read back for it.</summary>
    public class RoutedMethod
    {
        public Delegate m_action;
        public Type[] m_argTypes;

        public void Invoke(long sender, ZPackage package)
        {
            object[] args = new object[m_argTypes.Length + 1];
            args[0] = sender;
            for (int i = 0; i < m_argTypes.Length; i++)
            {
                args[i + 1] = package.ReadObject(m_argTypes[i]);
            }
            try
            {
                m_action.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError("RPC handler " + m_action.Method.Name + " failed: " + e.InnerException);
            }
        }
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => Add(name, f);

    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    private void Add(string name, Delegate f, params Type[] types)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod { m_action = f, m_argTypes = types };
    }

    /// <summary>Sends to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    /// <summary>Sends to one peer, or to every peer with Everybody. The arguments travel packed in a ZPackage.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage package = new ZPackage();
        foreach (object parameter in parameters ?? Array.Empty<object>())
        {
            package.WriteObject(parameter);
        }
        byte[] data = package.GetArray();
        long sender = ZNet.instance != null ? ZNet.instance.GetUID() : ZDOMan.GetSessionID();
        List<long> targets = new List<long>();
        if (targetPeerID == Everybody)
        {
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    targets.Add(peer.m_uid);
                }
            }
        }
        else
        {
            targets.Add(targetPeerID);
        }
        foreach (long target in targets)
        {
            Deliver(target, sender, methodName, data);
        }
    }

    /// <summary>Runs the handler on the peer addressed; every peer lives in this process, the local one being the only one with handlers.</summary>
    private void Deliver(long target, long sender, string methodName, byte[] data)
    {
        if (ZNet.instance == null || ZNet.instance.GetPeer(target) == null)
        {
            return;
        }
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethod method))
        {
            method.Invoke(sender, new ZPackage(data));
        }
    }

    public long GetServerPeerID() => ZNet.instance != null ? ZNet.instance.GetServerUID() : ZDOMan.GetSessionID();
}
