// Stand-in for Unity's CanvasRenderer: holds the tint and alpha a Graphic is drawn with (no pixels here).
namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
        private Color color = Color.white;

        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }

        public void SetColor(Color value) { color = value; }
        public Color GetColor() { return color; }
        public void SetAlpha(float value) { color.a = value; }
        public float GetAlpha() { return color.a; }
        public void Clear() { }
    }
}
