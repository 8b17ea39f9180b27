using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Solnorel.Launcher
{
// Button whose highlight follows the pointer rather than the selection a click
// gives a Button. Keyboard focus still shows, because move events mark it.
public sealed class MenuButton : Button
{
    /// <summary>
    /// The pointer flag follows hover, and the focus flag marks selection that came from axis
    /// input.
    /// </summary>
    private bool pointerInside, keyboardFocus;

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        // Selection not reached through the keyboard looks like hover, or normal when the pointer
        // is outside.
        if (state == SelectionState.Selected && !keyboardFocus)
            state = pointerInside ? SelectionState.Highlighted : SelectionState.Normal;
        base.DoStateTransition(state, instant);
    }

    // Mouse and pointer input take ownership; a later click must not inherit the flag
    // that showed a keyboard outline. Hover counts as input and yields to the pointer.
    public override void OnPointerEnter(PointerEventData eventData)
    {
        pointerInside = true;
        keyboardFocus = false;
        base.OnPointerEnter(eventData);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        pointerInside = false;
        base.OnPointerExit(eventData);
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        keyboardFocus = false;
        base.OnPointerDown(eventData);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        // Only axis input is keyboard; a mouse click or tap also
        // delivers OnSelect and must keep yielding to the pointer.
        keyboardFocus = eventData is AxisEventData;
        base.OnSelect(eventData);
    }

    public override void OnMove(AxisEventData eventData)
    {
        // The move may keep the same selection, so the state is redrawn to show the keyboard
        // outline.
        keyboardFocus = true;
        base.OnMove(eventData);
        DoStateTransition(currentSelectionState, false);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        keyboardFocus = false;
        base.OnDeselect(eventData);
    }

    protected override void OnDisable()
    {
        // Both flags are cleared so a re-enabled button does not show a stale hover or outline.
        pointerInside = false;
        keyboardFocus = false;
        base.OnDisable();
    }
}
}
