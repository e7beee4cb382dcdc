// Stand-in for the engine's asset types: textures, sprites, materials, meshes and fonts (data only, no pixels).
namespace UnityEngine
{
    public class Texture : Object
    {
        public int m_width;
        public int m_height;

        public int width => m_width;
        public int height => m_height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            m_width = width;
            m_height = height;
        }

        private Texture2D() { }
    }

    public class Sprite : Object
    {
        public Texture2D m_texture;
        public Rect m_rect;
        public Vector2 m_pivot;
        public float m_pixelsPerUnit = 100f;
        public Vector4 m_border;

        public Texture2D texture => m_texture;
        public Rect rect => m_rect;
        public Vector2 pivot => m_pivot;
        public float pixelsPerUnit => m_pixelsPerUnit;
        public Vector4 border => m_border;

        // A blank sprite over part of a texture; the pivot is given in normalized (0..1) rect space.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { m_texture = texture, m_rect = rect, m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), m_pixelsPerUnit = pixelsPerUnit };
    }

    public class Material : Object
    {
    }

    // A mesh keeps only its bounds (the box its vertices span).
    public class Mesh : Object
    {
        public Bounds m_bounds;

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object
    {
    }
}
