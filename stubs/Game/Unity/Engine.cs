// Stand-in for the engine's player loop: object registry, lifecycle messages, frames, coroutines, Invoke, Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Transform> roots = new List<Transform>();
        private static readonly List<Component> pendingStart = new List<Component>();
        private static readonly List<Updater> updaters = new List<Updater>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Invocation> invocations = new List<Invocation>();
        private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<ScriptableObject> scriptables = new List<ScriptableObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static GameObject prefabRoot;
        private static int frameDepth;
        private static bool pastEndOfFrame;
        private static double clock;
        private static double unscaledClock;

        // A component with frame messages, and the methods found for them.
        private sealed class Updater
        {
            public Component component;
            public MethodInfo fixedUpdate;
            public MethodInfo update;
            public MethodInfo lateUpdate;
        }

        private sealed class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float time;
            public float repeat;
        }

        // ---- Public hooks ----

        // Every live GameObject (scene objects and prefabs), in creation order.
        public static IReadOnlyList<GameObject> AllObjects
        {
            get
            {
                objects.RemoveAll(o => o.destroyed);
                return objects.ToArray();
            }
        }

        // An inactive holder: prefabs made as its children never wake; Instantiate clones them into the scene.
        public static GameObject PrefabRoot
        {
            get
            {
                if (!Object.IsAlive(prefabRoot))
                {
                    prefabRoot = new GameObject("PrefabRoot");
                    prefabRoot.SetActive(false);
                }
                return prefabRoot;
            }
        }

        // Runs one frame: Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, end-of-frame
        // coroutines, then the destroys that are due.
        public static void Step()
        {
            frameDepth++;
            pastEndOfFrame = false;
            try
            {
                Time.frameCount++;
                // Every frame lasts exactly Time.Step of unscaled time here, while Unity's frame
                // length follows real elapsed time.
                Time.unscaledDeltaTime = Time.Step;
                unscaledClock += Time.Step;
                Time.unscaledTime = (float)unscaledClock;
                Time.deltaTime = Time.Step * Time.timeScale;
                clock += (double)Time.Step * Time.timeScale;
                Time.time = (float)clock;

                RunStarts();
                if (Time.timeScale > 0f)
                {
                    // FixedUpdate and the physics step run exactly once per frame here while time
                    // is not frozen. Unity runs as many fixed steps as the elapsed time needs,
                    // which can be none or several in one frame.
                    CallOnUpdaters(0);
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                CallOnUpdaters(1);
                RunCoroutines(false);
                RunInvokes();
                CallOnUpdaters(2);
                pastEndOfFrame = true;
                RunCoroutines(true);
                RunDestroys(false);
                objects.RemoveAll(o => o.destroyed);
                updaters.RemoveAll(u => u.component.destroyed);
                colliders.RemoveAll(c => c.destroyed);
                bodies.RemoveAll(c => c.destroyed);
                coroutines.RemoveAll(c => c.finished);
            }
            finally
            {
                frameDepth--;
            }
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / Time.Step - 1e-4);
            for (int i = 0; i < frames; i++) Step();
        }

        // Destroys every object (OnDisable/OnDestroy run) and sets the clock back to 0.
        public static void Reset()
        {
            for (int pass = 0; pass < 5 && objects.Count > 0; pass++)
            {
                foreach (GameObject go in objects.ToArray())
                    if (!go.destroyed && go.m_transform.m_parent == null) DestroyNow(go);
                objects.RemoveAll(o => o.destroyed);
            }
            foreach (ScriptableObject so in scriptables.ToArray()) DestroyNow(so);
            objects.Clear();
            roots.Clear();
            pendingStart.Clear();
            updaters.Clear();
            colliders.Clear();
            bodies.Clear();
            coroutines.Clear();
            invocations.Clear();
            pendingDestroy.Clear();
            scriptables.Clear();
            prefabRoot = null;
            Physics.Reset();
            clock = 0.0;
            unscaledClock = 0.0;
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.deltaTime = Time.Step;
        }

        internal static bool InFrameBeforeEnd => frameDepth > 0 && !pastEndOfFrame;

        // ---- Registry ----

        internal static void Register(GameObject go)
        {
            objects.Add(go);
            roots.Add(go.m_transform);
        }

        internal static void Register(Component c)
        {
            if (c is Collider collider) colliders.Add(collider);
            if (c is Rigidbody body) bodies.Add(body);
            Type t = c.GetType();
            Updater u = new Updater
            {
                component = c,
                fixedUpdate = FindMessage(t, "FixedUpdate"),
                update = FindMessage(t, "Update"),
                lateUpdate = FindMessage(t, "LateUpdate"),
            };
            if (u.fixedUpdate != null || u.update != null || u.lateUpdate != null) updaters.Add(u);
        }

        internal static Component CreateComponent(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot add component of type {type}");
            return (Component)Activator.CreateInstance(type, true);
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            if (t.m_parent != null) t.m_parent.m_children.Remove(t);
            else roots.Remove(t);
            t.m_parent = parent;
            if (parent != null) parent.m_children.Add(t);
            else roots.Add(t);
        }

        internal static int RootIndex(Transform t) => roots.IndexOf(t);

        internal static void SetRootIndex(Transform t, int index)
        {
            roots.Remove(t);
            roots.Insert(Mathf.Clamp(index, 0, roots.Count), t);
        }

        // Scene objects of a type: components on GameObjects outside PrefabRoot (active ones unless
        // includeInactive), GameObjects, and live ScriptableObjects.
        internal static IEnumerable<Object> SceneObjectsOfType(Type type, bool includeInactive)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (IsPrefab(go)) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
                foreach (ScriptableObject so in scriptables.ToArray())
                    if (!so.destroyed && type.IsInstanceOfType(so)) yield return so;
        }

        // Everything loaded: scene objects, inactive ones and prefabs.
        internal static IEnumerable<Object> AllObjectsOfType(Type type)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (ScriptableObject so in scriptables.ToArray())
                if (!so.destroyed && type.IsInstanceOfType(so)) yield return so;
        }

        internal static bool IsPrefab(GameObject go)
        {
            if (prefabRoot == null) return false;
            Transform r = go.m_transform.root;
            return r == prefabRoot.m_transform;
        }

        // ---- Messages ----

        // The most derived declaration of a message method, private or public, on the type or its bases.
        // Messages that take an argument (a collider, or SendMessage's value) may declare one parameter.
        internal static MethodInfo FindMessage(Type type, string name, bool takesArgument = false)
        {
            if (!takesArgument && name.StartsWith("OnTrigger")) takesArgument = true;
            string key = takesArgument ? name + "(arg)" : name;
            if (messageCache.TryGetValue((type, key), out MethodInfo found)) return found;
            found = null;
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= (takesArgument ? 1 : 0))
                    {
                        if (found == null || m.GetParameters().Length == 0) found = m;
                    }
                }
                if (found != null) break;
            }
            messageCache[(type, key)] = found;
            return found;
        }

        // Calls a message (through its MethodInfo, so patches run); an exception is logged, not thrown.
        internal static void Send(Component c, string name, object arg = null)
        {
            MethodInfo m = FindMessage(c.GetType(), name, arg != null);
            if (m == null) return;
            Call(c, m, arg);
        }

        private static void Call(object target, MethodInfo m, object arg)
        {
            try
            {
                m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal static void SendMessage(Component c, string name, object arg) => Send(c, name, arg);

        internal static void SendToComponents(GameObject go, string name)
        {
            if (go == null) return;
            foreach (Component c in go.components.ToArray())
                if (!c.destroyed && c.awoken) Send(c, name);
        }

        // ---- Lifecycle ----

        // A component on an object that is active in the hierarchy: Awake once, then OnEnable if enabled.
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (!c.destroyed && c.IsEnabledFlag && !c.enableCalled && c.m_gameObject.activeInHierarchy) Enable(c);
        }

        internal static void Enable(Component c)
        {
            c.enableCalled = true;
            Send(c, "OnEnable");
            if (!c.started && !pendingStart.Contains(c)) pendingStart.Add(c);
        }

        internal static void Disable(Component c)
        {
            if (!c.enableCalled) return;
            c.enableCalled = false;
            Send(c, "OnDisable");
        }

        // The object (and its active children) just became active in the hierarchy.
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Wake(c);
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf && !child.destroyed && go.activeInHierarchy) Activate(child.m_gameObject);
        }

        // The object (and its children) just stopped being active in the hierarchy; its coroutines stop.
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                Disable(c);
                if (c is MonoBehaviour mb) StopCoroutines(mb, null);
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf) Deactivate(child.m_gameObject);
        }

        private static void RunStarts()
        {
            foreach (Component c in pendingStart.ToArray())
            {
                if (c.destroyed || c.started) { pendingStart.Remove(c); continue; }
                if (!c.enableCalled) continue;
                pendingStart.Remove(c);
                c.started = true;
                Send(c, "Start");
            }
        }

        // 0 FixedUpdate, 1 Update, 2 LateUpdate: on started components that are enabled and active.
        private static void CallOnUpdaters(int phase)
        {
            foreach (Updater u in updaters.ToArray())
            {
                Component c = u.component;
                if (c.destroyed || !c.started || !c.enableCalled) continue;
                MethodInfo m = phase == 0 ? u.fixedUpdate : phase == 1 ? u.update : u.lateUpdate;
                if (m != null) Call(c, m, null);
            }
        }

        // ---- Coroutines ----

        internal static void AddCoroutine(Coroutine co) => coroutines.Add(co);

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines)
                if (co.owner == (object)owner && !co.finished && (routine == null || co.Runs(routine))) co.Stop();
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.finished) continue;
                if (co.owner.destroyed) { co.Stop(); continue; }
                bool due = endOfFrame
                    ? co.atEndOfFrame && Time.frameCount >= co.resumeFrame
                    : co.Ready();
                if (due) co.Advance();
            }
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            invocations.Add(new Invocation { target = target, method = method, time = Time.time + Math.Max(0f, delay), repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            invocations.RemoveAll(i => i.target == (object)target && (method == null || i.method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method) =>
            invocations.Exists(i => i.target == (object)target && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (Invocation inv in invocations.ToArray())
            {
                if (!invocations.Contains(inv)) continue;
                if (inv.target.destroyed) { invocations.Remove(inv); continue; }
                if (Time.time < inv.time - 1e-4f) continue;
                if (inv.repeat > 0f) inv.time += inv.repeat;
                else invocations.Remove(inv);
                MethodInfo m = FindInvokable(inv.target.GetType(), inv.method);
                if (m == null)
                {
                    Debug.LogError($"Trying to Invoke method: {inv.target.GetType().Name}.{inv.method} couldn't be called.");
                    continue;
                }
                Call(inv.target, m, null);
            }
        }

        private static MethodInfo FindInvokable(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == 0) return m;
            return null;
        }

        // ---- Destroy ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            pendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        private static void RunDestroys(bool all)
        {
            if (pendingDestroy.Count == 0) return;
            List<(Object obj, float time)> due = pendingDestroy.FindAll(d => all || d.time <= Time.time + 1e-4f);
            pendingDestroy.RemoveAll(d => all || d.time <= Time.time + 1e-4f);
            foreach ((Object obj, float _) in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    Transform parent = go.m_transform.m_parent;
                    TearDown(go);
                    if (parent != null) parent.m_children.Remove(go.m_transform);
                    else roots.Remove(go.m_transform);
                    if (parent != null && !parent.destroyed) SendToComponents(parent.m_gameObject, "OnTransformChildrenChanged");
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    EndComponent(c);
                    c.m_gameObject?.components.Remove(c);
                    break;
                case ScriptableObject so:
                    so.destroyed = true;
                    scriptables.Remove(so);
                    // A ScriptableObject gets only OnDestroy here; Unity also sends it OnDisable
                    // when it is destroyed.
                    MethodInfo m = FindMessage(so.GetType(), "OnDestroy");
                    if (m != null) Call(so, m, null);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void TearDown(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) EndComponent(c);
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (!child.m_gameObject.destroyed) TearDown(child.m_gameObject);
            go.destroyed = true;
        }

        private static void EndComponent(Component c)
        {
            if (c.destroyed) return;
            Disable(c);
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, null);
                CancelInvoke(mb, null);
            }
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
        }
    }
}
