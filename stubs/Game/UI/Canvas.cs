// Stand-in for Unity's Canvas and RenderMode: the root of a UI tree; a root canvas covers the screen.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public bool overrideSorting;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        public int sortingLayerID;
        public bool pixelPerfect;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public float referencePixelsPerUnit = 100f;
        public float scaleFactor = 1f;

        /// <summary>True when no canvas sits above this one.</summary>
        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>(true) == null;
            }
        }

        /// <summary>The topmost canvas above (or at) this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        public static void ForceUpdateCanvases()
        {
            UnityEngine.UI.LayoutRebuilder.RebuildAll();
        }
    }
}
