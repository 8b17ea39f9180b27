// Stand-in for Unity (UnityEngine.Events, UnityEngine.EventSystems, the Input System's UI input module): written from the game's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
    public interface IMoveHandler { void OnMove(AxisEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        readonly EventSystem system;
        public BaseEventData(EventSystem eventSystem) => system = eventSystem;
        public GameObject selectedObject { get => system.currentSelectedGameObject; set => system.SetSelectedGameObject(value, this); }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists here, while Unity also has Right and Middle, so events for other
        /// buttons cannot be expressed.
        /// </summary>
        public enum InputButton { Left }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public bool eligibleForClick { get; set; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, e) => h.OnMove((AxisEventData)e);

        static List<T> Handlers<T>(GameObject target) => target ? target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList() : new List<T>();

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            return handlers.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction)
        {
            for (var t = root ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static GameObject GetEventHandler<T>(GameObject root)
        {
            for (var t = root ? root.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
    }

    // Runs its input module before the game's Updates, so hover and IsPointerOverGameObject follow this frame's pointer.
    [DefaultExecutionOrder(-1000)]
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        [NonSerialized] GameObject selected;
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        public GameObject currentSelectedGameObject => selected;
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected override void OnEnable() => systems.Add(this);
        protected override void OnDisable() => systems.Remove(this);
        void Update() { if (current == this && currentInputModule is BaseInputModule m && m.enabled) m.Process(); }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            alreadySelecting = true;
            if (selected != this.selected)
            {
                ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            alreadySelecting = false;
        }

        public bool IsPointerOverGameObject() => currentInputModule is BaseInputModule m && m.IsPointerOverGameObject(-1);
        public void RaycastAll(PointerEventData eventDataCurrentPosition, List<RaycastResult> raycastResults) => UiWorld.Raycast(eventDataCurrentPosition.position, raycastResults);
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Each frame: arrow keys and Enter become move and submit on the selection; the mouse becomes enter/exit,
    // down/up and click on the top-most raycast hit (a press elsewhere than the selection deselects it).
    public class InputSystemUIInputModule : BaseInputModule
    {
        static readonly Vector2[] moves = { Vector2.left, Vector2.up, Vector2.right, Vector2.down };
        [NonSerialized] PointerEventData pointer;
        [NonSerialized] readonly List<RaycastResult> hits = new List<RaycastResult>();

        /// <summary>
        /// The pointerId is ignored. The answer always comes from this module's single mouse
        /// pointer and its latest raycast.
        /// </summary>
        public override bool IsPointerOverGameObject(int pointerId) => pointer != null && pointer.pointerCurrentRaycast.gameObject != null;

        /// <summary>
        /// Only the keyboard arrows, Enter and the left mouse button are read, from fixed devices
        /// rather than from configurable actions. No drag, scroll, cancel or right-click events are
        /// sent, unlike Unity's module.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            var kb = Keyboard.current;
            if (es.currentSelectedGameObject)
            {
                var dir = kb.leftArrowKey.wasPressedThisFrame ? MoveDirection.Left : kb.upArrowKey.wasPressedThisFrame ? MoveDirection.Up
                    : kb.rightArrowKey.wasPressedThisFrame ? MoveDirection.Right : kb.downArrowKey.wasPressedThisFrame ? MoveDirection.Down : MoveDirection.None;
                // A move fires only on the frame an arrow is pressed. Holding the key does not
                // repeat it, as Unity's module does after its repeat delay.
                if (dir != MoveDirection.None)
                    ExecuteEvents.Execute(es.currentSelectedGameObject, new AxisEventData(es) { moveDir = dir, moveVector = moves[(int)dir] }, ExecuteEvents.moveHandler);
                if (kb.enterKey.wasPressedThisFrame) ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.submitHandler);
            }

            var mouse = Mouse.current;
            pointer ??= new PointerEventData(es);
            var pos = mouse.position.ReadValue();
            pointer.position = pos;
            UiWorld.Raycast(pos, hits);
            pointer.pointerCurrentRaycast = hits.Count > 0 ? hits[0] : default;
            var over = pointer.pointerCurrentRaycast.gameObject;
            Hover(over);
            if (mouse.leftButton.wasPressedThisFrame)
            {
                pointer.eligibleForClick = true;
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != es.currentSelectedGameObject) es.SetSelectedGameObject(null, pointer);
                var pressed = ExecuteEvents.ExecuteHierarchy(over, pointer, ExecuteEvents.pointerDownHandler);
                pointer.pointerPress = pressed ? pressed : ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);
                var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (pointer.pointerPress && pointer.pointerPress == click && pointer.eligibleForClick)
                    ExecuteEvents.Execute(click, pointer, ExecuteEvents.pointerClickHandler);
                pointer.eligibleForClick = false;
                pointer.pointerPress = null;
            }
        }

        // Exit goes to the old hover chain (leaf first) and enter to the new one, except their common ancestors.
        void Hover(GameObject over)
        {
            var old = pointer.pointerEnter;
            if (old == over) return;
            List<GameObject> oldChain = Chain(old), newChain = Chain(over);
            foreach (var g in oldChain) if (!newChain.Contains(g)) ExecuteEvents.Execute(g, pointer, ExecuteEvents.pointerExitHandler);
            pointer.pointerEnter = over;
            foreach (var g in newChain) if (!oldChain.Contains(g)) ExecuteEvents.Execute(g, pointer, ExecuteEvents.pointerEnterHandler);
        }

        static List<GameObject> Chain(GameObject g)
        {
            var list = new List<GameObject>();
            for (var t = g ? g.transform : null; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }
    }
}
