// Stand-in for the engine's physics queries: rays and overlaps against colliders and the ground, layers, triggers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 m_Point;
        public Vector3 m_Normal;
        public float m_Distance;
        public Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Unity's RaycastHit.transform gives the attached Rigidbody's transform when there is one,
        /// and the collider's only otherwise; this stub always gives the collider's.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        // Layer names by index; the first ones are the engine's, the rest are the ones the game's code names.
        private static readonly string[] names = new string[32];

        static LayerMask()
        {
            string[] known =
            {
                "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
                "character", "piece", "terrain", "item", "static_solid", "Default_small", "vehicle", "character_trigger",
            };
            for (int i = 0; i < known.Length; i++) names[i] = known[i];
        }

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Unknown names get the next free layer, so every name the content uses has one.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < names.Length; i++) if (names[i] == layerName) return i;
            // Unity's NameToLayer gives -1 for any name not set in the project, while this stub
            // claims the first empty slot from layer 16 up and gives -1 only once all sixteen are
            // taken.
            for (int i = 16; i < names.Length; i++)
                if (string.IsNullOrEmpty(names[i])) { names[i] = layerName; return i; }
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 1 << 2;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Ground height at (x, z), set by the world; a ray meets it when the mask holds the "terrain" layer.
        public static Func<float, float, float> GroundHeight;

        private static IEnumerable<Collider> LiveColliders()
        {
            foreach (Collider c in Engine.colliders.ToArray())
                if (c.Live) yield return c;
        }

        private static bool InMask(Collider c, int layerMask) => (layerMask & (1 << c.gameObject.layer)) != 0;

        // The nearest hit of a ray on the ground or on a collider in the mask (skipping one body's own).
        internal static bool Cast(Ray ray, float maxDistance, int layerMask, Rigidbody ignore, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in LiveColliders())
            {
                // Triggers are always skipped here, while Unity's rays hit triggers under the
                // default Physics.queriesHitTriggers setting.
                if (c.isTrigger || !InMask(c, layerMask)) continue;
                if (ignore != null && c.attachedRigidbody == ignore) continue;
                if (c.RaycastShape(ray, best, out float d, out Vector3 n) && d <= best)
                {
                    best = d;
                    found = true;
                    hit = new RaycastHit { m_Point = ray.GetPoint(d), m_Normal = n, m_Distance = d, m_Collider = c };
                }
            }
            if (GroundHeight != null && (layerMask & (1 << LayerMask.NameToLayer("terrain"))) != 0
                && RayGround(ray, best, out float g))
            {
                found = true;
                // A ground hit carries no collider and a straight-up normal, so hit.collider and
                // hit.transform are null; in Unity a terrain hit has its TerrainCollider and the
                // surface normal.
                hit = new RaycastHit { m_Point = ray.GetPoint(g), m_Normal = Vector3.up, m_Distance = g, m_Collider = null };
            }
            return found;
        }

        // Steps along the ray until it passes below the ground, then refines the crossing.
        private static bool RayGround(Ray ray, float maxDistance, out float distance)
        {
            distance = 0f;
            if (ray.origin.y < GroundHeight(ray.origin.x, ray.origin.z) - 1e-3f) return false;
            Vector3 d = ray.direction;
            if (Math.Abs(d.x) < 1e-6f && Math.Abs(d.z) < 1e-6f)
            {
                if (d.y >= 0f) return false;
                float drop = ray.origin.y - GroundHeight(ray.origin.x, ray.origin.z);
                if (drop > maxDistance) return false;
                distance = Math.Max(0f, drop);
                return true;
            }
            float step = 1f, prev = 0f;
            for (float t = 0f; t <= maxDistance + step; t += step)
            {
                float at = Math.Min(t, maxDistance);
                Vector3 p = ray.GetPoint(at);
                if (p.y <= GroundHeight(p.x, p.z))
                {
                    float lo = prev, hi = at;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) / 2f;
                        Vector3 m = ray.GetPoint(mid);
                        if (m.y <= GroundHeight(m.x, m.z)) hi = mid; else lo = mid;
                    }
                    distance = hi;
                    return true;
                }
                prev = at;
                if (at >= maxDistance) break;
            }
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) =>
            Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) =>
            Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) =>
            Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers);

        // Rays pass through trigger colliders (the content keeps its triggers on the Default layer).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (direction.sqrMagnitude < 1e-12f) { hitInfo = default; return false; }
            // Unity casts an infinite ray without a limit; this stub stops at 100000 units.
            if (float.IsInfinity(maxDistance)) maxDistance = 100000f;
            return Cast(new Ray(origin, direction), maxDistance, layerMask, null, out hitInfo);
        }

        // Colliders of live objects that reach within radius of the position (triggers too).
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in LiveColliders())
                if (InMask(c, layerMask) && c.Overlaps(position, radius)) list.Add(c);
            return list.ToArray();
        }

        // ---- Simulation, called by the frame loop after FixedUpdate ----

        private static readonly HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in Engine.bodies.ToArray())
                if (!body.destroyed && body.gameObject.activeInHierarchy) body.Simulate(dt);
            UpdateTriggers();
        }

        // A trigger reports OnTriggerEnter/Exit for non-trigger colliders that have a Rigidbody, on both sides.
        private static void UpdateTriggers()
        {
            // Only non-trigger colliders with their own Rigidbody count as the other side here;
            // Unity also reports a trigger that carries a Rigidbody against static colliders.
            List<Collider> bodies = new List<Collider>();
            foreach (Rigidbody body in Engine.bodies.ToArray())
            {
                if (body.destroyed || !body.gameObject.activeInHierarchy) continue;
                foreach (Collider c in body.GetComponentsInChildren<Collider>())
                    if (!c.isTrigger && c.Live && c.attachedRigidbody == body) bodies.Add(c);
            }
            List<Collider> triggers = new List<Collider>();
            if (bodies.Count > 0)
                foreach (Collider c in Engine.colliders.ToArray())
                    if (c.isTrigger && c.Live) triggers.Add(c);
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            foreach (Collider t in triggers)
            {
                Bounds tb = t.bounds;
                foreach (Collider b in bodies)
                {
                    if (b.gameObject == t.gameObject) continue;
                    if (Touch(t, tb, b)) now.Add((t, b));
                }
            }
            // No OnTriggerStay is sent here, while Unity sends it on every physics step for each
            // touching pair.
            foreach ((Collider t, Collider b) in now)
            {
                if (touching.Contains((t, b))) continue;
                Notify(t, "OnTriggerEnter", b);
                if (Object.IsAlive(b) && Object.IsAlive(t)) Notify(b, "OnTriggerEnter", t);
            }
            foreach ((Collider t, Collider b) in touching)
            {
                if (now.Contains((t, b))) continue;
                if (Object.IsAlive(t) && Object.IsAlive(b))
                {
                    Notify(t, "OnTriggerExit", b);
                    Notify(b, "OnTriggerExit", t);
                }
            }
            touching.Clear();
            foreach (var pair in now) touching.Add(pair);
        }

        // Shapes touch when their boxes meet and the nearest point of one (towards the other's centre) lies in the other.
        private static bool Touch(Collider t, Bounds tb, Collider b)
        {
            Bounds bb = b.bounds;
            if (!tb.Intersects(bb)) return false;
            return t.Overlaps(b.ClosestPoint(tb.center), 1e-3f) || b.Overlaps(t.ClosestPoint(bb.center), 1e-3f);
        }

        private static void Notify(Collider on, string message, Collider other)
        {
            if (!Object.IsAlive(on)) return;
            foreach (Component c in on.gameObject.components.ToArray())
                if (!c.destroyed && c.enableCalled) Engine.Send(c, message, other);
        }

        internal static void Reset() => touching.Clear();
    }
}
