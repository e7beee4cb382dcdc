// Stand-in for Unity's Selectable (+ColorBlock, Navigation, SpriteState): interactable state and the colour tint of its target graphic.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                ColorBlock c;
                c.normalColor = new Color(1f, 1f, 1f, 1f);
                c.highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f);
                c.pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f);
                c.selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f);
                c.disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f);
                c.colorMultiplier = 1f;
                c.fadeDuration = 0.1f;
                return c;
            }
        }
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite;
        public Sprite pressedSprite;
        public Sprite selectedSprite;
        public Sprite disabledSprite;
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode;
        public bool wrapAround;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
        public Selectable selectOnLeft;
        public Selectable selectOnRight;

        public static Navigation defaultNavigation { get { var n = new Navigation(); n.mode = Mode.Automatic; return n; } }
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private SpriteState m_SpriteState;

        [NonSerialized] private bool hovered;
        [NonSerialized] private bool pressed;
        [NonSerialized] private bool selected;

        /// <summary>
        /// Only the tint is redone here. Unity also clears the event system's selection when this
        /// becomes non-interactable while selected.
        /// </summary>
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; Apply(); } }
        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; Apply(); } }
        public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; Apply(); } }
        public Transition transition { get { return m_Transition; } set { m_Transition = value; Apply(); } }
        public Navigation navigation { get { return m_Navigation; } set { m_Navigation = value; } }
        public SpriteState spriteState { get { return m_SpriteState; } set { m_SpriteState = value; } }
        public Image image { get { return m_TargetGraphic as Image; } set { m_TargetGraphic = value; } }

        /// <summary>Interactable itself and not switched off by a CanvasGroup above it.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (pressed) return SelectionState.Pressed;
                if (selected) return SelectionState.Selected;
                if (hovered) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected virtual void OnEnable() { Apply(); }

        // The colour tint of the current state, applied at once (no fades here).
        private void Apply()
        {
            // Only ColorTint does anything here. In Unity, SpriteSwap sets the image's sprite from
            // spriteState and Animation sets animator triggers.
            if (m_Transition != Transition.ColorTint || m_TargetGraphic == null) return;
            Color tint;
            switch (currentSelectionState)
            {
                case SelectionState.Disabled: tint = m_Colors.disabledColor; break;
                case SelectionState.Pressed: tint = m_Colors.pressedColor; break;
                case SelectionState.Selected: tint = m_Colors.selectedColor; break;
                case SelectionState.Highlighted: tint = m_Colors.highlightedColor; break;
                default: tint = m_Colors.normalColor; break;
            }
            m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, 0f, true, true);
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { hovered = true; Apply(); }
        public virtual void OnPointerExit(PointerEventData eventData) { hovered = false; Apply(); }
        /// <summary>
        /// Any button counts and nothing gets selected. Unity reacts only to the left button and,
        /// when interactable with a navigation mode other than None, also makes this the selected
        /// object.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { pressed = true; Apply(); }
        public virtual void OnPointerUp(PointerEventData eventData) { pressed = false; Apply(); }
        public virtual void OnSelect(BaseEventData eventData) { selected = true; Apply(); }
        public virtual void OnDeselect(BaseEventData eventData) { selected = false; Apply(); }
    }
}
