// Stand-in for Unity's UI RawImage: a texture drawn in a rect.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture { get { return m_Texture; } }
    }
}
