// Stand-in for the engine's Resources: finds every loaded object of a type, prefabs and inactive ones included.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Engine.AllObjectsOfType(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type) => new List<Object>(Engine.AllObjectsOfType(type)).ToArray();
    }
}
