// Stand-in for Unity's UnityEngine.EventSystems: UIBehaviour, EventSystem, event data, pointer handler interfaces and ExecuteEvents.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;

        public static EventSystem current
        {
            get { return s_Current != null ? s_Current : null; }
            set { s_Current = value; }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        protected virtual void OnEnable() { if (s_Current == null) s_Current = this; }
        /// <summary>
        /// When the current EventSystem is disabled, current becomes null here, whereas Unity falls
        /// back to another enabled EventSystem.
        /// </summary>
        protected virtual void OnDisable() { if (s_Current == this) s_Current = null; }

        /// <summary>
        /// Unlike Unity, which logs an error and returns if this is called again from inside a
        /// select or deselect handler, this has no such guard.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            ExecuteEvents.Execute<IDeselectHandler>(old, new BaseEventData(this), (h, d) => h.OnDeselect(d));
            ExecuteEvents.Execute<ISelectHandler>(selected, new BaseEventData(this), (h, d) => h.OnSelect(d));
        }

        /// <summary>The pointer is the one the UI probe moves; it is over an object while the probe hovers it.</summary>
        public bool IsPointerOverGameObject() { return UnityEngine.UI.UiProbe.Hovered != null; }
        /// <summary>
        /// The pointer id is ignored here, whereas Unity asks the current input module about that
        /// one pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) { return IsPointerOverGameObject(); }
    }

    public abstract class AbstractEventData
    {
        public bool used { get; private set; }
        public void Use() { used = true; }
        public void Reset() { used = false; }
    }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// currentInputModule is always null here, whereas Unity gives the event system's current
        /// input module.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; private set; }
        public object currentInputModule { get; private set; }
        public GameObject selectedObject { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        /// <summary>
        /// pointerId starts at 0 here, whereas Unity's constructor sets it to -1.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerClick { get; set; }
        public GameObject rawPointerPress { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
    }

    /// <summary>Sends an event to every component of one object that handles it; a handler's exception is logged, as in Unity.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<ISubmitHandler> submitHandler = (h, d) => h.OnSubmit(d);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (Component component in target.GetComponents<Component>())
            {
                if (!(component is T handler)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                any = true;
                try { functor(handler, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            if (go == null) return false;
            foreach (Component component in go.GetComponents<Component>())
                if (component is T && (!(component is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }
}
