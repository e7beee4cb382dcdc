// Stand-in for the engine's asset types: textures, sprites, materials, shaders, meshes, fonts, audio clips (data only, no pixels).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int m_width;
        public int m_height;

        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            format = textureFormat;
        }

        public static Texture2D whiteTexture => new Texture2D(4, 4) { name = "UnityWhite" };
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
        public Rect textureRect => m_rect;
        public Vector2 pivot => m_pivot;
        public float pixelsPerUnit => m_pixelsPerUnit;
        public Vector4 border => m_border;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(m_rect.width / m_pixelsPerUnit, m_rect.height / m_pixelsPerUnit, 0f));

        // A blank sprite over part of a texture; the pivot is in normalized (0..1) rect space.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { m_texture = texture, m_rect = rect, m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), m_pixelsPerUnit = pixelsPerUnit };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit);
            s.m_border = border;
            return s;
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        // Shaders are looked up by name; each name gives one shared instance.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out Shader s) || !IsAlive(s)) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader m_shader;
        public Color m_color = Color.white;
        public Texture m_mainTexture;
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { m_shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_color = source.m_color;
            m_mainTexture = source.m_mainTexture;
            name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
        }

        private Material() { }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public Color color { get => m_color; set => m_color = value; }
        public Texture mainTexture { get => m_mainTexture; set => m_mainTexture = value; }

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : (name == "_Color" ? m_color : Color.clear);
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || name == "_Color" || name == "_MainTex";
    }

    // A mesh keeps only its bounds (the box its vertices span).
    public class Mesh : Object
    {
        public Bounds m_bounds;
        public Vector3[] m_vertices = new Vector3[0];

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object
    {
        public int m_fontSize = 16;

        public Font() { }

        public Font(string name) { this.name = name; }

        public int fontSize => m_fontSize;

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { m_fontSize = size };
    }

    public class AudioClip : Object
    {
        public float m_length;

        public float length => m_length;
    }

    public class TextAsset : Object
    {
        public string m_text = "";

        public TextAsset() { }

        public TextAsset(string text) { m_text = text; }

        public string text => m_text;
    }

    public class RuntimeAnimatorController : Object
    {
    }
}
