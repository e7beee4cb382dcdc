// Stand-in for the engine's plain components: renderers, mesh filter, animator, camera, light, particles, audio.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool m_enabled = true;
        public Material m_sharedMaterial;
        public Material[] m_sharedMaterials = new Material[0];

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isVisible => m_enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_sharedMaterial ?? (m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null);
            set { m_sharedMaterial = value; m_sharedMaterials = value != null ? new[] { value } : new Material[0]; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_sharedMaterials.Clone();
            set { m_sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; m_sharedMaterial = m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null; }
        }

        // Reading material gives this renderer its own copy, as in the engine.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared != null && !shared.name.EndsWith(" (Instance)"))
                {
                    Material own = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = own;
                    return own;
                }
                return shared;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        // World box of the mesh (from the MeshFilter on the same object) or a point at the object.
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 h = local.extents;
                Bounds b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh m_sharedMesh;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite m_sprite;
        public Color m_color = Color.white;

        public Sprite sprite { get => m_sprite; set => m_sprite = value; }
        public Color color { get => m_color; set => m_color = value; }
    }

    public class MeshFilter : Component
    {
        public Mesh m_sharedMesh;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
        public Mesh mesh { get => m_sharedMesh; set => m_sharedMesh = value; }
    }

    // Keeps its playback speed and the parameters set on it; there are no clips to play.
    public class Animator : Behaviour
    {
        public float m_speed = 1f;
        public RuntimeAnimatorController m_controller;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();

        public float speed { get => m_speed; set => m_speed = value; }
        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set => m_controller = value; }

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[name] = value;
        public int GetInteger(string name) => ints.TryGetValue(name, out int v) ? v : 0;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    // A camera at its transform; world-to-screen uses a plain perspective over the Screen size.
    public class Camera : Behaviour
    {
        public float m_fieldOfView = 60f;
        public float m_nearClipPlane = 0.3f;
        public float m_farClipPlane = 1000f;
        public Color m_backgroundColor = Color.black;

        public float fieldOfView { get => m_fieldOfView; set => m_fieldOfView = value; }
        public float nearClipPlane { get => m_nearClipPlane; set => m_nearClipPlane = value; }
        public float farClipPlane { get => m_farClipPlane; set => m_farClipPlane = value; }
        public Color backgroundColor { get => m_backgroundColor; set => m_backgroundColor = value; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformDirection(position - transform.position);
            float f = Screen.height / 2f / Mathf.Tan(m_fieldOfView * Mathf.Deg2Rad / 2f);
            float z = local.z;
            if (Mathf.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(Screen.width / 2f + local.x * f / z, Screen.height / 2f + local.y * f / z, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float f = Screen.height / 2f / Mathf.Tan(m_fieldOfView * Mathf.Deg2Rad / 2f);
            Vector3 local = new Vector3((position.x - Screen.width / 2f) * position.z / f, (position.y - Screen.height / 2f) * position.z / f, position.z);
            return transform.position + transform.TransformDirection(local);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType m_type = LightType.Point;
        public Color m_color = Color.white;
        public float m_intensity = 1f;
        public float m_range = 10f;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
    }

    // Keeps whether it plays; there are no particles.
    public class ParticleSystem : Component
    {
        public bool m_playOnAwake = true;
        private bool playing;

        public bool isPlaying => playing;
        public bool isStopped => !playing;

        private void Awake() { playing = m_playOnAwake; }

        public void Play() => playing = true;
        public void Play(bool withChildren) => playing = true;
        public void Stop() => playing = false;
        public void Stop(bool withChildren) => playing = false;
    }

    // Keeps its clip and whether it plays; there is no sound.
    public class AudioSource : Behaviour
    {
        public AudioClip m_clip;
        public float m_volume = 1f;
        public float m_pitch = 1f;
        public bool m_loop;
        public bool m_playOnAwake = true;
        private bool playing;

        public AudioClip clip { get => m_clip; set => m_clip = value; }
        public float volume { get => m_volume; set => m_volume = value; }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public bool isPlaying => playing && enabled;

        private void Awake() { playing = m_playOnAwake && m_clip != null; }

        public void Play() => playing = true;
        public void Stop() => playing = false;
    }
}
