// Stand-in for Unity's GraphicRaycaster: marks a canvas as taking pointer input (the UI probe finds targets itself).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        public bool ignoreReversedGraphics = true;
        public BlockingObjects blockingObjects = BlockingObjects.None;
    }
}
