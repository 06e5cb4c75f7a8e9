// Stand-in for Unity's UI and event system (UnityEngine.UI, UnityEngine.EventSystems): selection,
// pointer and navigation events, buttons and a clamped scroll view, with only the members the
// plug-in and the example host use. Not Unity's code.
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
        public EventSystem eventSystem { get; }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button;
        public int pointerId = -1;
        public Vector2 scrollDelta;
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir;
    }

    public abstract class BaseInputModule : MonoBehaviour
    {
        public abstract void Process();
    }

    public class EventSystem : MonoBehaviour
    {
        public GameObject currentSelectedGameObject { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous)
                foreach (IDeselectHandler handler in previous.GetComponents<IDeselectHandler>()) handler.OnDeselect(new BaseEventData(this));
            if (selected)
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>()) handler.OnSelect(new BaseEventData(this));
        }

        protected virtual void Update() => currentInputModule?.Process();
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public sealed class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public sealed class RectMask2D : MonoBehaviour { }

    public sealed class GraphicRaycaster : MonoBehaviour { }

    public sealed class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic, Explicit }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown;
    }

    public class Selectable : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler, IMoveHandler
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Graphic targetGraphic;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };

        /// <summary>
        /// In Unity, IsInteractable reads the interactable flag and any CanvasGroup rules but not
        /// whether the object is active; this stub also returns false for an inactive or disabled
        /// Selectable.
        /// </summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;
        public virtual bool IsActive() => isActiveAndEnabled;

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Unity selects on pointer down only when the navigation mode is not None; this stub
            // selects a left-pressed, interactable object whatever its mode.
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable())
                eventData.eventSystem?.SetSelectedGameObject(gameObject);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        public virtual void OnMove(AxisEventData eventData)
        {
            // Left and Right give no target here, unlike Unity, where they follow the left and
            // right navigation.
            Selectable target = eventData.moveDir switch
            {
                MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Down => FindSelectableOnDown(),
                _ => null,
            };
            if (target && target.IsInteractable()) eventData.eventSystem?.SetSelectedGameObject(target.gameObject);
        }

        // Only explicit up and down navigation has targets here.
        public virtual Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : null;
        public virtual Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : null;

        protected virtual void OnDisable() { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }
        public RectTransform handleRect;
        public Direction direction;
    }

    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public Vector2 velocity;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        public void StopMovement() => velocity = Vector2.zero;

        // A wheel step down (negative y) moves the content up, within the range that keeps it
        // covering the viewport.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!isActiveAndEnabled || !content || !viewport) return;
            Vector2 position = content.anchoredPosition;
            if (vertical)
            {
                position.y -= data.scrollDelta.y * scrollSensitivity;
                // This clamp applies whatever movementType is set, unlike Unity, which clamps a
                // scroll only for Clamped and lets Elastic content spring back later.
                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, content.rect.height - viewport.rect.height));
            }
            if (horizontal)
            {
                position.x += (vertical ? data.scrollDelta.x : data.scrollDelta.y) * scrollSensitivity;
                position.x = Mathf.Clamp(position.x, Mathf.Min(0f, viewport.rect.width - content.rect.width), 0f);
            }
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            // Unity's onValueChanged passes the normalized scroll position, not the anchored
            // position, and raises it later in the frame.
            onValueChanged.Invoke(position);
        }
    }
}
