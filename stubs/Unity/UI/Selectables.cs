// Stand-in for Unity (UnityEngine.UI Selectable, Button, Slider, Navigation, ColorBlock): written from the game's calls; draws nothing.
using System;
using System.Collections;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { Automatic = 3, Explicit }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        [SerializeField] ColorBlock m_Colors = new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.784f, .784f, .784f),
            selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.784f, .784f, .784f, .5f), colorMultiplier = 1, fadeDuration = .1f
        };
        [NonSerialized] bool isPointerInside, isPointerDown, hasSelection, lastInteractable;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.Of(transform).interactable;

        protected SelectionState currentSelectionState => !IsInteractable() ? SelectionState.Disabled : isPointerDown ? SelectionState.Pressed
            : hasSelection ? SelectionState.Selected : isPointerInside ? SelectionState.Highlighted : SelectionState.Normal;

        void Awake() { if (!m_TargetGraphic) m_TargetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable()
        {
            UiWorld.selectables.Add(this);
            lastInteractable = IsInteractable();
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }
        protected override void OnDisable()
        {
            UiWorld.selectables.Remove(this);
            isPointerInside = isPointerDown = hasSelection = false;
            if (m_TargetGraphic) m_TargetGraphic.CrossFadeColor(Color.white, 0, true, true);
        }

        // A CanvasGroup above may change interactability at any time: the UI loop checks it every frame.
        internal void Recheck()
        {
            if (IsInteractable() == lastInteractable) return;
            lastInteractable = !lastInteractable;
            OnSetProperty();
        }
        void OnSetProperty() => DoStateTransition(currentSelectionState, false);
        void Evaluate() { if (IsActive() && IsInteractable()) DoStateTransition(currentSelectionState, false); }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // Always a colour tint: there is no transition setting, unlike Unity, where a
            // selectable can also swap sprites, run an animator or do nothing.
            if (!gameObject.activeInHierarchy || !m_TargetGraphic) return;
            var c = state == SelectionState.Highlighted ? m_Colors.highlightedColor : state == SelectionState.Pressed ? m_Colors.pressedColor
                : state == SelectionState.Selected ? m_Colors.selectedColor : state == SelectionState.Disabled ? m_Colors.disabledColor : m_Colors.normalColor;
            m_TargetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, instant ? 0 : m_Colors.fadeDuration, true, true);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Any pointer button presses and selects here; Unity's Selectable ignores presses that
            // are not the left button.
            if (IsInteractable() && EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            Evaluate();
        }
        public virtual void OnPointerUp(PointerEventData eventData) { isPointerDown = false; Evaluate(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; Evaluate(); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; Evaluate(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; Evaluate(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; Evaluate(); }

        public virtual void OnMove(AxisEventData eventData)
        {
            var next = eventData.moveDir == MoveDirection.Left ? FindSelectableOnLeft() : eventData.moveDir == MoveDirection.Right ? FindSelectableOnRight()
                : eventData.moveDir == MoveDirection.Up ? FindSelectableOnUp() : eventData.moveDir == MoveDirection.Down ? FindSelectableOnDown() : null;
            if (next && next.IsActive()) eventData.selectedObject = next.gameObject;
        }

        Selectable Find(Selectable explicitTarget, Vector3 dir) => navigation.mode == Navigation.Mode.Explicit ? explicitTarget : FindSelectable(transform.rotation * dir);
        public virtual Selectable FindSelectableOnLeft() => Find(navigation.selectOnLeft, -Vector3.right);
        public virtual Selectable FindSelectableOnRight() => Find(navigation.selectOnRight, Vector3.right);
        public Selectable FindSelectableOnUp() => Find(navigation.selectOnUp, Vector3.up);
        public Selectable FindSelectableOnDown() => Find(navigation.selectOnDown, Vector3.down);

        // Automatic navigation: the interactable selectable whose centre lies most nearly ahead and closest.
        public Selectable FindSelectable(Vector3 dir)
        {
            // The search starts from this selectable's centre; Unity starts from the point on its
            // rect's edge in the move direction, so near neighbours can rank differently.
            Selectable best = null; float bestScore = 0; var from = Centre(this);
            foreach (var s in UiWorld.selectables)
            {
                if (s == this || !s.IsInteractable()) continue;
                var d = Centre(s) - from; float along = Vector3.Dot(dir, d);
                if (along <= 0) continue;
                float score = along / d.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }
        static Vector3 Centre(Selectable s) => s.transform is RectTransform r ? r.TransformPoint(r.rect.center) : s.transform.position;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        /// <summary>
        /// Clicks with any button invoke onClick here; Unity's Button reacts only to the left
        /// button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(SelectionState.Pressed, false);
            StartCoroutine(FinishSubmit());
        }
        IEnumerator FinishSubmit()
        {
            for (float t = 0; t < colors.fadeDuration; t += Time.unscaledDeltaTime) yield return null;
            DoStateTransition(currentSelectionState, false);
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_Value, m_MinValue, m_MaxValue = 1;
        [SerializeField] RectTransform m_FillRect, m_HandleRect;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get; set; }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public virtual float value { get => m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        protected override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect) { m_FillRect.anchorMin = Vector2.zero; m_FillRect.anchorMax = new Vector2(n, 1); }
            if (m_HandleRect) { m_HandleRect.anchorMin = new Vector2(n, 0); m_HandleRect.anchorMax = new Vector2(n, 1); }
        }

        // A press sets the value from where the pointer falls along the handle's (or the fill's) area.
        public override void OnPointerDown(PointerEventData eventData)
        {
            // The value changes only on press: there is no drag handling, and a press on the
            // handle also moves the value to the pointer, whereas Unity leaves the value as it is
            // and drags the handle from its offset.
            base.OnPointerDown(eventData);
            if (!IsActive() || !IsInteractable()) return;
            var area = (m_HandleRect ? m_HandleRect.parent : m_FillRect ? m_FillRect.parent : null) as RectTransform;
            if (area == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, UiWorld.EventCamera(this), out var local);
            var r = area.rect;
            if (r.width <= 0) return;
            normalizedValue = Mathf.Clamp01((local.x - r.x) / r.width);
        }

        public override void OnMove(AxisEventData eventData)
        {
            var d = eventData.moveDir;
            bool along = d == MoveDirection.Left || d == MoveDirection.Right;
            var next = d == MoveDirection.Left ? FindSelectableOnLeft() : d == MoveDirection.Right ? FindSelectableOnRight()
                : d == MoveDirection.Up ? FindSelectableOnUp() : FindSelectableOnDown();
            if (!along || !IsActive() || !IsInteractable() || next) { base.OnMove(eventData); return; }
            float step = (m_MaxValue - m_MinValue) * .1f;
            Set(value + (d == MoveDirection.Right ? step : -step), true);
        }
        public override Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Automatic ? null : base.FindSelectableOnLeft();
        public override Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Automatic ? null : base.FindSelectableOnRight();
    }
}
