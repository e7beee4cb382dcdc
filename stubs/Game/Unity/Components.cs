// Stand-in for the engine's plain components: renderers, mesh filter, animator, camera and light (no drawing).
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool m_enabled = true;
        public Material m_sharedMaterial;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public Material sharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }

        // World box of the mesh (from the MeshFilter on the same object), or a point at the object.
        public Bounds bounds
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

    public class MeshFilter : Component
    {
        public Mesh m_sharedMesh;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
    }

    // Keeps its playback speed; there are no clips to play.
    public class Animator : Behaviour
    {
        public float m_speed = 1f;

        public float speed { get => m_speed; set => m_speed = value; }
    }

    public class Camera : Behaviour
    {
    }

    public class Light : Behaviour
    {
    }
}
