// Stand-in for Unity's UI Scrollbar: a value from 0 to 1 with a handle of a given size.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        public RectTransform handleRect;
        public Direction direction = Direction.LeftToRight;
        public int numberOfSteps;
        public ScrollEvent onValueChanged = new ScrollEvent();

        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;

        /// <summary>
        /// Ignores numberOfSteps. Unity rounds the value to a step when numberOfSteps is above 1.
        /// </summary>
        public float value { get { return m_Value; } set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
        public float size { get { return m_Size; } set { m_Size = Mathf.Clamp01(value); } }

        public void SetValueWithoutNotify(float input) { m_Value = Mathf.Clamp01(input); }

        public void SetDirection(Direction newDirection, bool includeRectLayouts) { direction = newDirection; }
    }
}
