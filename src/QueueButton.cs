/*
 * A Button that defers to a NativeQueueView: while the view uses controller navigation it ignores
 * pointer input, and under controller input the view decides directional moves and whether submits
 * pass. In tile mode, a click counts only when the same pointer presses and releases the same
 * button, using a TilePointerPress. A right click in tile mode runs the assigned action instead of
 * the normal click. Selection and deselection are forwarded to the view so it can show or hide its
 * highlight.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CommandQueue;

internal sealed class QueueButton : Button
{
    private NativeQueueView view;
    private TilePointerPress pointerPress;
    private System.Action rightClick;
    private bool tracksTile;

    internal QueueFocus Focus { get; set; }

    internal void Initialize(NativeQueueView owner) => view = owner;

    /// <summary>
    /// Turns on tile mode; removeStack runs on a matching right-button release, and onClick is
    /// raised only for other buttons.
    /// </summary>
    internal void SetTilePointerAction(System.Action removeStack)
    {
        tracksTile = true;
        rightClick = removeStack;
    }

    internal void InvalidatePointerPress() => pointerPress.Invalidate();

    protected override void OnDisable()
    {
        // Clearing held presses here means a release after re-enabling cannot complete a press
        // that began before.
        InvalidatePointerPress();
        base.OnDisable();
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        // While the view drives controller navigation, pointer presses on this button do nothing
        // at all, and clicks are dropped in the same way below.
        if (view && view.UsesControllerNavigation) return;
        // Middle presses are never tracked, and left and right are tracked separately by pointer
        // id.
        if (tracksTile && IsInteractable() && eventData.button != PointerEventData.InputButton.Middle)
            pointerPress.Press(
                eventData.pointerId, eventData.button == PointerEventData.InputButton.Right);
        base.OnPointerDown(eventData);
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        if (view && view.UsesControllerNavigation) return;

        if (!tracksTile)
        {
            base.OnPointerClick(eventData);
            return;
        }
        if (!IsInteractable() || eventData.button == PointerEventData.InputButton.Middle) return;
        bool secondary = eventData.button == PointerEventData.InputButton.Right;
        // A release that does not match a press by the same pointer on the same button is
        // discarded.
        if (!pointerPress.Release(eventData.pointerId, secondary)) return;
        if (secondary) rightClick?.Invoke(); else base.OnPointerClick(eventData);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        if (view) view.SelectControllerButton(this);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if (view) view.HideControllerHighlight(this);
    }

    public override void OnMove(AxisEventData eventData)
    {
        // base.OnMove is never called, so Unity's own selectable navigation never moves away from
        // this button. A move acts only under controller input, where the view moves focus unless
        // it already uses controller navigation, and the event is consumed either way.
        if (view && view.IsControllerInput)
        {
            if (!view.UsesControllerNavigation)
                view.MoveControllerFocus(this, eventData.moveDir);
            eventData.Use();
        }
    }

    public override void OnSubmit(BaseEventData eventData)
    {
        if (!view) return;
        if (view.IsControllerInput)
        {
            // Controller submits pass only if the view accepts this button, and each accepted one
            // is recorded before the click fires.
            if (!view.CanSubmitControllerButton(this)) return;
            view.RecordControllerConfirm();
        }
        base.OnSubmit(eventData);
    }
}
