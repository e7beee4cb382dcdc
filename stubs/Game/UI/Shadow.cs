// Stand-in for Unity's UI Shadow and Outline effects: settings only, nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Shadow : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
    }

    public class Outline : Shadow { }
}
