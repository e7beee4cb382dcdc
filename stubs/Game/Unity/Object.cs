// Stand-in for the engine's Object: names, ids, destroyed-equals-null, Instantiate, Destroy and the scene searches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextInstanceId = 1;

        private readonly int instanceId = nextInstanceId++;
        private string objectName = "";
        internal bool destroyed;

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";

        /// <summary>
        /// IDs here count up from 1 in creation order, while Unity gives objects created at runtime
        /// negative IDs.
        /// </summary>
        public int GetInstanceID() => instanceId;

        // An object that was destroyed (or never existed) equals null, as in the engine.
        internal static bool IsAlive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            // Two distinct destroyed objects compare equal here; Unity compares two non-null
            // references by instance ID, so they are unequal there.
            if (!aliveA && !aliveB) return true;
            if (!aliveA || !aliveB) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other)
        {
            if (other == null) return !IsAlive(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode() => instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---- Instantiate ----

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Instantiate(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloner.Instantiate(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        // ---- Destroy ----

        // Takes effect at the end of the current (or next) frame.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        /// <summary>
        /// The flag is ignored here, while Unity refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);

        // There is one scene and it never unloads, so every object already survives; nothing to mark.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            if (target is GameObject go && go.transform.parent != null)
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
        }

        // ---- Searches (scene objects: not the prefabs under Engine.PrefabRoot) ----

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in Engine.SceneObjectsOfType(typeof(T), includeInactive)) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Engine.SceneObjectsOfType(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in Engine.SceneObjectsOfType(type, includeInactive)) return o;
            return null;
        }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            new List<Object>(Engine.SceneObjectsOfType(type, includeInactive)).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            T[] found = FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID)
                Array.Sort(found, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
    }
}
