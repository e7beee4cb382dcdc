// Stand-in for the engine's GameObject: a named node holding components, a transform and an active flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_transform = t;
            components.Add(t);
            Engine.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => m_transform;

        public GameObject gameObject => this;

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as the tag here; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// This is a plain string comparison, so an undefined tag simply gives false; Unity reports
        /// an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    GameObject go = t.m_gameObject;
                    if (!go.m_activeSelf || go.destroyed) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object, SetActive silently does nothing here; Unity throws a
            // MissingReferenceException when a destroyed GameObject is used.
            if (destroyed || m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }

        // ---- Components ----

        public Component AddComponent(Type componentType)
        {
            if (destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(m_transform) ? m_transform : ReplaceTransform(componentType);
            Component c = Engine.CreateComponent(componentType);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            components.Add(c);
            Engine.Register(c);
        }

        // A RectTransform (or any Transform subclass) takes the place of the plain Transform: same pose, parent
        // and children.
        internal Transform ReplaceTransform(Type transformType)
        {
            Transform old = m_transform;
            Transform t = (Transform)Engine.CreateComponent(transformType);
            t.m_gameObject = this;
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                int index = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[index] = t;
            }
            foreach (Transform child in old.m_children)
            {
                child.m_parent = t;
                t.m_children.Add(child);
            }
            old.m_children.Clear();
            old.m_parent = null;
            old.destroyed = true;
            components[components.IndexOf(old)] = t;
            m_transform = t;
            Engine.Register(t);
            if (activeInHierarchy) Engine.Wake(t);
            return t;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
                if (!c.destroyed && c.GetType().Name == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components)
                if (!c.destroyed && c is T t) results.Add(t);
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform child in m_transform.m_children)
            {
                GameObject go = child.m_gameObject;
                if (go.destroyed || (!includeInactive && !go.m_activeSelf)) continue;
                c = go.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            CollectInChildren(type, includeInactive, list);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found);
            results.Clear();
            foreach (Component c in found) results.Add((T)(object)c);
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> list)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            foreach (Transform child in m_transform.m_children)
            {
                if (!includeInactive && !child.m_gameObject.m_activeSelf) continue;
                child.m_gameObject.CollectInChildren(type, includeInactive, list);
            }
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (!c.destroyed && c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        // ---- Searches ----

        // An active object by name, or by a path of names ("Root/Child").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject go in Engine.AllObjects)
            {
                if (!go.activeInHierarchy || go.name != first) continue;
                if (slash < 0)
                {
                    if (!name.StartsWith("/") || go.transform.parent == null) return go;
                    continue;
                }
                Transform found = go.transform.Find(path.Substring(slash + 1));
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that is not defined gives null here; Unity throws for it. Search runs over
        /// Engine.AllObjects in creation order, and only objects active in the hierarchy can match.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Engine.AllObjects)
                if (go.activeInHierarchy && go.tag == tag) return go;
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in Engine.AllObjects)
                if (go.activeInHierarchy && go.tag == tag) list.Add(go);
            return list.ToArray();
        }

        // Calls the named method on every component that has it.
        public void SendMessage(string methodName) => SendMessage(methodName, null);

        /// <summary>
        /// Every component that is not destroyed receives the call here, even on an inactive object
        /// or one that never woke. Unity does not send messages to inactive objects, and by default
        /// it logs an error when no component has the method, where this code stays silent.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in components.ToArray())
                if (!c.destroyed) Engine.SendMessage(c, methodName, value);
        }
    }
}
