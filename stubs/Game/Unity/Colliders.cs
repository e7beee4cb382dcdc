// Stand-in for the engine's colliders and Rigidbody: box and capsule shapes in world space, and a body that moves.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool m_enabled = true;
        public bool m_isTrigger;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get => m_isTrigger; set => m_isTrigger = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space box around the shape.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal bool Live => !destroyed && m_enabled && gameObject.activeInHierarchy;

        // Where a ray first meets the shape, if within maxDistance.
        internal virtual bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            return false;
        }

        internal virtual bool Overlaps(Vector3 point, float radius) => (ClosestPoint(point) - point).sqrMagnitude <= radius * radius;

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 m_center = Vector3.zero;
        public Vector3 m_size = Vector3.one;

        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_size; set => m_size = value; }

        public override Bounds bounds
        {
            get
            {
                Vector3 h = m_size * 0.5f;
                Bounds b = new Bounds(transform.TransformPoint(m_center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m_center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }

        // The ray is taken into the box's own space, where the box is axis aligned.
        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 far = transform.InverseTransformPoint(ray.origin + ray.direction * maxDistance);
            Vector3 d = far - o;
            float len = d.magnitude;
            if (len < 1e-8f) return false;
            Bounds local = new Bounds(m_center, m_size);
            if (!local.IntersectRay(new Ray(o, d), out float t) || t > len) return false;
            distance = t / len * maxDistance;
            Vector3 hit = o + d / len * t - m_center;
            Vector3 h = m_size * 0.5f;
            Vector3 ln = Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = Math.Abs(Math.Abs(hit[i]) - h[i]);
                if (gap < best) { best = gap; ln = Vector3.zero; ln[i] = hit[i] >= 0f ? 1f : -1f; }
            }
            normal = transform.TransformDirection(ln).normalized;
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Bounds box = new Bounds(m_center, m_size);
            return transform.TransformPoint(box.ClosestPoint(local));
        }
    }

    // An upright capsule (along local Y).
    public class CapsuleCollider : Collider
    {
        public Vector3 m_center = Vector3.zero;
        public float m_radius = 0.5f;
        public float m_height = 2f;

        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }
        public float height { get => m_height; set => m_height = value; }

        /// <summary>
        /// Only the local Y axis is used; unlike Unity's CapsuleCollider, there is no direction
        /// setting for an X or Z capsule.
        /// </summary>
        private void Segment(out Vector3 a, out Vector3 b)
        {
            float half = Math.Max(0f, m_height / 2f - m_radius);
            a = transform.TransformPoint(m_center - Vector3.up * half);
            b = transform.TransformPoint(m_center + Vector3.up * half);
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b);
                // The radius is used as given in world units, while the axis ends go through
                // TransformPoint and so follow the scale; Unity also scales a capsule's radius by
                // the transform's scale.
                Bounds box = new Bounds(a, Vector3.one * (2f * m_radius));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * m_radius)));
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 c = a + ab * t;
            Vector3 d = position - c;
            return d.sqrMagnitude <= m_radius * m_radius ? position : c + d.normalized * m_radius;
        }

        // Tests the ray against spheres spaced along the capsule's axis.
        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b);
            distance = 0f;
            normal = Vector3.up;
            bool hit = false;
            int steps = Math.Max(2, (int)Math.Ceiling((b - a).magnitude / Math.Max(0.05f, m_radius * 0.25f)));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 c = Vector3.Lerp(a, b, i / (float)steps);
                if (RaySphere(ray, c, m_radius, maxDistance, out float t, out Vector3 n) && (!hit || t < distance))
                {
                    hit = true;
                    distance = t;
                    normal = n;
                }
            }
            return hit;
        }

        private static bool RaySphere(Ray ray, Vector3 c, float r, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float q = oc.sqrMagnitude - r * r;
            if (q > 0f && b > 0f) return false;
            float disc = b * b - q;
            if (disc < 0f) return false;
            // An origin inside a sphere gives a hit at distance 0, so a ray that starts inside the
            // capsule hits it; Unity's raycasts do not detect a collider that contains the ray's
            // origin.
            float t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            if (t > maxDistance) return false;
            distance = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public float m_mass = 1f;
        public Vector3 m_velocity;
        public bool m_isKinematic;
        public bool m_useGravity = true;
        private bool sleeping;
        private Vector3 restPosition;

        public float mass { get => m_mass; set => m_mass = value; }
        public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
        /// <summary>
        /// Stored only: Simulate never turns the body, unlike Unity, which applies angular velocity
        /// each step.
        /// </summary>
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get => m_isKinematic; set => m_isKinematic = value; }
        public bool useGravity { get => m_useGravity; set => m_useGravity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        /// <summary>
        /// The velocity changes at once, so it can be read straight after the call; Unity applies
        /// added forces during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_velocity += force / Math.Max(1e-4f, m_mass) * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: m_velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: m_velocity += force / Math.Max(1e-4f, m_mass); break;
                case ForceMode.VelocityChange: m_velocity += force; break;
            }
        }

        /// <summary>
        /// The body is placed at once; Unity's MovePosition moves it during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        // One physics step: gravity, then movement that stops at the first collider or the ground in the way.
        internal void Simulate(float dt)
        {
            if (m_isKinematic || destroyed) return;
            // A body that came to rest sleeps until it is moved or pushed.
            if (sleeping && m_velocity == Vector3.zero && transform.position == restPosition) return;
            sleeping = false;
            if (m_useGravity) m_velocity += Physics.gravity * dt;
            Vector3 step = m_velocity * dt;
            float length = step.magnitude;
            if (length < 1e-6f) return;
            Vector3 from = transform.position;
            if (Physics.Cast(new Ray(from, step), length, Physics.AllLayers, this, out RaycastHit hit))
            {
                transform.position = hit.point;
                // On any contact the body stops dead and falls asleep, with no sliding, bouncing
                // or friction as Unity's solver would give.
                m_velocity = Vector3.zero;
                Sleep();
                return;
            }
            Vector3 to = from + step;
            if (Physics.GroundHeight != null)
            {
                // Never below the ground (a body that starts under it is put back on top).
                float ground = Physics.GroundHeight(to.x, to.z);
                if (to.y < ground)
                {
                    to.y = ground;
                    m_velocity = Vector3.zero;
                    transform.position = to;
                    Sleep();
                    return;
                }
            }
            transform.position = to;
        }

        private void Sleep()
        {
            sleeping = true;
            restPosition = transform.position;
        }
    }
}
