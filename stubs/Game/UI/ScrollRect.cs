// Stand-in for Unity's ScrollRect: a viewport over a content rect, scrolled by normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        public float scrollSensitivity = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float horizontalScrollbarSpacing;
        public float verticalScrollbarSpacing;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public Vector2 velocity;

        [SerializeField] private Scrollbar m_HorizontalScrollbar;
        [SerializeField] private Scrollbar m_VerticalScrollbar;

        public Scrollbar horizontalScrollbar { get { return m_HorizontalScrollbar; } set { m_HorizontalScrollbar = value; } }
        public Scrollbar verticalScrollbar { get { return m_VerticalScrollbar; } set { m_VerticalScrollbar = value; } }

        private RectTransform ViewRect { get { return viewport != null ? viewport : (RectTransform)transform; } }

        // How far the content overhangs the view along an axis.
        private float Overhang(int axis)
        {
            if (content == null) return 0f;
            float c = axis == 0 ? content.rect.width : content.rect.height;
            float v = axis == 0 ? ViewRect.rect.width : ViewRect.rect.height;
            return Mathf.Max(0f, c - v);
        }

        /// <summary>0 at the left edge, 1 at the right.</summary>
        public float horizontalNormalizedPosition
        {
            // Reads anchoredPosition directly, which lines up with the content's edges only when
            // its pivot and anchors are at the top-left. Unity compares the content's bounds with
            // the viewport's, whatever the pivot.
            get { float o = Overhang(0); return o <= 0f || content == null ? 0f : Mathf.Clamp01(-content.anchoredPosition.x / o); }
            set { SetNormalized(0, value); }
        }

        /// <summary>1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition
        {
            get { float o = Overhang(1); return o <= 0f || content == null ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / o); }
            set { SetNormalized(1, value); }
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { SetNormalized(0, value.x); SetNormalized(1, value.y); }
        }

        private void SetNormalized(int axis, float value)
        {
            if (content == null) return;
            float o = Overhang(axis);
            Vector2 p = content.anchoredPosition;
            if (axis == 0) p.x = -Mathf.Clamp01(value) * o;
            else p.y = (1f - Mathf.Clamp01(value)) * o;
            content.anchoredPosition = p;
            Scrollbar bar = axis == 0 ? m_HorizontalScrollbar : m_VerticalScrollbar;
            if (bar != null) bar.SetValueWithoutNotify(Mathf.Clamp01(value));
            onValueChanged.Invoke(normalizedPosition);
        }

        public void StopMovement() { velocity = Vector2.zero; }

        public virtual void OnScroll(PointerEventData data)
        {
            if (content == null) return;
            Vector2 p = content.anchoredPosition;
            // Always clamps and moves at once. Unity clamps here only for Clamped movement and
            // lets Elastic content overshoot, then spring back.
            if (vertical) p.y = Mathf.Clamp(p.y - data.scrollDelta.y * scrollSensitivity, 0f, Overhang(1));
            if (horizontal) p.x = Mathf.Clamp(p.x + data.scrollDelta.x * scrollSensitivity, -Overhang(0), 0f);
            content.anchoredPosition = p;
            onValueChanged.Invoke(normalizedPosition);
        }
    }
}
