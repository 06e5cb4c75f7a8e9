// Stand-in for the Rewired input library (Rewired, Rewired.Integration.UnityUI): actions mapped to
// controller elements whose values the host sets each frame, a gamepad template over those
// elements, and the UI input module that submits and moves the selection. Not Rewired's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Rewired
{
    /// <summary>
    /// Imitates a small part of Rewired. The host registers actions, creates controllers and sets
    /// their element values, and players read buttons through element maps that tie an action id to
    /// a controller element. Each controller keeps the values from the last ReInput.EndFrame call,
    /// so a button counts as just pressed when it is above 0.5 now and was not then. Joystick
    /// controllers get a gamepad template whose elements read the same values, and the UI input
    /// module turns fresh presses into submit and move events on the selected object.
    /// </summary>
    public enum ControllerType { Keyboard, Mouse, Joystick }
    public enum AxisRange { Full }

    public sealed class InputAction
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
    }

    public static class ReInput
    {
        public static bool isReady { get; set; }
        public static MappingHelper mapping { get; } = new MappingHelper();
        internal static readonly List<Controller> controllers = new List<Controller>();

        // What was pressed this frame becomes the previous sample of the next one.
        internal static void EndFrame()
        {
            // Rewired samples input by itself every frame. Here the previous sample changes only
            // when the host calls EndFrame, so without that call GetButtonDown and justPressed
            // stay true while a button is held.
            foreach (Controller controller in controllers) controller.Latch();
        }
    }

    public sealed class MappingHelper
    {
        private readonly List<InputAction> actions = new List<InputAction>();
        public void AddAction(int id, string name) => actions.Add(new InputAction { id = id, name = name });
        public InputAction GetAction(int id) => actions.FirstOrDefault(action => action.id == id);
        public int GetActionId(string name) => actions.FirstOrDefault(action => action.name == name)?.id ?? -1;
        public void Clear() => actions.Clear();
    }

    public class Controller
    {
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly Dictionary<int, float> previous = new Dictionary<int, float>();
        private readonly IControllerTemplate template;

        public Controller(string name, string hardwareName, ControllerType type)
        {
            this.name = name;
            this.hardwareName = hardwareName;
            this.type = type;
            if (type == ControllerType.Joystick) template = new GamepadTemplate(this);
            ReInput.controllers.Add(this);
        }

        public string name { get; }
        public string hardwareName { get; }
        public ControllerType type { get; }

        /// <summary>The host sets an element's value (a button is 1 while pressed).</summary>
        public void SetValue(int elementIdentifierId, float value) => values[elementIdentifierId] = value;
        public float GetValue(int elementIdentifierId) => values.TryGetValue(elementIdentifierId, out float value) ? value : 0f;
        internal float GetPrevious(int elementIdentifierId) => previous.TryGetValue(elementIdentifierId, out float value) ? value : 0f;
        internal void Latch()
        {
            previous.Clear();
            foreach (KeyValuePair<int, float> pair in values) previous[pair.Key] = pair.Value;
        }
        public T GetTemplate<T>() where T : class, IControllerTemplate => template as T;
    }

    /// <summary>The element ids of the host's gamepad.</summary>
    public static class GamepadElement
    {
        public const int A = 0, B = 1, X = 2, Y = 3, Start = 4, Back = 5, DPadUp = 6, DPadDown = 7, DPadLeft = 8, DPadRight = 9,
            LeftStickX = 10, LeftStickY = 11, RightStickX = 12, RightStickY = 13, RightStickPress = 14, LeftTrigger = 15, RightTrigger = 16,
            LeftBumper = 17, RightBumper = 18;
    }

    public sealed class ActionElementMap
    {
        internal ActionElementMap(Controller controller, int actionId, int elementIdentifierId)
        {
            this.controller = controller;
            this.actionId = actionId;
            this.elementIdentifierId = elementIdentifierId;
        }
        internal readonly Controller controller;
        public int actionId { get; }
        public int elementIdentifierId { get; }
        internal bool pressed => controller.GetValue(elementIdentifierId) > .5f;
        internal bool pressedBefore => controller.GetPrevious(elementIdentifierId) > .5f;
    }

    public sealed class Player
    {
        public ControllerHelper controllers { get; } = new ControllerHelper();

        private IEnumerable<ActionElementMap> Maps(int actionId) => controllers.maps.all.Where(map => map.actionId == actionId);
        public bool GetButton(int actionId) => Maps(actionId).Any(map => map.pressed);
        public bool GetButtonDown(int actionId) => GetButton(actionId) && !Maps(actionId).Any(map => map.pressedBefore);
        public bool GetButton(string actionName) => GetButton(ReInput.mapping.GetActionId(actionName));
        public bool GetButtonDown(string actionName) => GetButtonDown(ReInput.mapping.GetActionId(actionName));
        // The action's input comes from a controller of that type this frame.
        public bool IsCurrentInputSource(string actionName, ControllerType controllerType) =>
            Maps(ReInput.mapping.GetActionId(actionName)).Any(map => map.pressed && map.controller.type == controllerType);

        public sealed class ControllerHelper
        {
            internal readonly List<Controller> all = new List<Controller>();
            public MapHelper maps { get; } = new MapHelper();
            /// <summary>The host's last used controller of each type.</summary>
            public Controller lastActive;

            public void AddController(Controller controller) => all.Add(controller);
            /// <summary>
            /// Rewired returns the last used controller of the given type. Here the result is null
            /// whenever the last used controller is of another type.
            /// </summary>
            public Controller GetLastActiveController(ControllerType controllerType) =>
                lastActive != null && lastActive.type == controllerType ? lastActive : null;
            public Controller GetFirstControllerWithTemplate<T>() where T : class, IControllerTemplate =>
                all.FirstOrDefault(controller => controller.GetTemplate<T>() != null);
        }

        public sealed class MapHelper
        {
            internal readonly List<ActionElementMap> all = new List<ActionElementMap>();
            public void Add(Controller controller, int actionId, int elementIdentifierId) =>
                all.Add(new ActionElementMap(controller, actionId, elementIdentifierId));
            /// <summary>
            /// skipDisabledMaps is ignored here, while in Rewired true leaves out disabled maps.
            /// </summary>
            public ActionElementMap GetFirstElementMapWithAction(ControllerType controllerType, int actionId, bool skipDisabledMaps) =>
                all.FirstOrDefault(map => map.actionId == actionId && map.controller.type == controllerType);
        }
    }

    public interface IControllerTemplate { }
    public interface IControllerElementTarget
    {
        bool hasTarget { get; }
        int elementIdentifierId { get; }
    }
    public interface IControllerTemplateButtonSource { IControllerElementTarget target { get; } }
    public interface IControllerTemplateAxisSource
    {
        IControllerElementTarget fullTarget { get; }
        IControllerElementTarget positiveTarget { get; }
        IControllerElementTarget negativeTarget { get; }
    }
    public interface IControllerTemplateButton
    {
        bool value { get; }
        bool justPressed { get; }
        bool exists { get; }
        IControllerTemplateButtonSource source { get; }
    }
    public interface IControllerTemplateAxis
    {
        float value { get; }
        float valuePrev { get; }
        bool exists { get; }
        IControllerTemplateAxisSource source { get; }
    }
    public interface IControllerTemplateDPad
    {
        IControllerTemplateButton up { get; }
        IControllerTemplateButton down { get; }
        IControllerTemplateButton left { get; }
        IControllerTemplateButton right { get; }
    }
    public interface IControllerTemplateThumbStick
    {
        IControllerTemplateAxis horizontal { get; }
        IControllerTemplateAxis vertical { get; }
        IControllerTemplateButton press { get; }
    }
    public interface IGamepadTemplate : IControllerTemplate
    {
        IControllerTemplateDPad dPad { get; }
        IControllerTemplateThumbStick rightStick { get; }
        IControllerTemplateAxis leftTrigger { get; }
        IControllerTemplateAxis rightTrigger { get; }
        IControllerTemplateButton x { get; }
        IControllerTemplateButton y { get; }
    }

    // The gamepad template reads the host's gamepad elements.
    internal sealed class GamepadTemplate : IGamepadTemplate, IControllerTemplateDPad, IControllerTemplateThumbStick
    {
        internal GamepadTemplate(Controller controller)
        {
            Element Make(int id) => new Element(controller, id);
            up = Make(GamepadElement.DPadUp);
            down = Make(GamepadElement.DPadDown);
            left = Make(GamepadElement.DPadLeft);
            right = Make(GamepadElement.DPadRight);
            horizontal = Make(GamepadElement.RightStickX);
            vertical = Make(GamepadElement.RightStickY);
            press = Make(GamepadElement.RightStickPress);
            leftTrigger = Make(GamepadElement.LeftTrigger);
            rightTrigger = Make(GamepadElement.RightTrigger);
            x = Make(GamepadElement.X);
            y = Make(GamepadElement.Y);
        }
        public IControllerTemplateDPad dPad => this;
        public IControllerTemplateThumbStick rightStick => this;
        public IControllerTemplateAxis leftTrigger { get; }
        public IControllerTemplateAxis rightTrigger { get; }
        public IControllerTemplateButton x { get; }
        public IControllerTemplateButton y { get; }
        public IControllerTemplateButton up { get; }
        public IControllerTemplateButton down { get; }
        public IControllerTemplateButton left { get; }
        public IControllerTemplateButton right { get; }
        public IControllerTemplateAxis horizontal { get; }
        public IControllerTemplateAxis vertical { get; }
        public IControllerTemplateButton press { get; }

        private sealed class Element : IControllerTemplateButton, IControllerTemplateAxis, IControllerTemplateButtonSource,
            IControllerTemplateAxisSource, IControllerElementTarget
        {
            private readonly Controller controller;
            internal Element(Controller controller, int id)
            {
                this.controller = controller;
                elementIdentifierId = id;
            }
            public int elementIdentifierId { get; }
            public bool hasTarget => true;
            public bool exists => true;
            bool IControllerTemplateButton.value => controller.GetValue(elementIdentifierId) > .5f;
            public bool justPressed => controller.GetValue(elementIdentifierId) > .5f && controller.GetPrevious(elementIdentifierId) <= .5f;
            float IControllerTemplateAxis.value => controller.GetValue(elementIdentifierId);
            float IControllerTemplateAxis.valuePrev => controller.GetPrevious(elementIdentifierId);
            IControllerTemplateButtonSource IControllerTemplateButton.source => this;
            IControllerTemplateAxisSource IControllerTemplateAxis.source => this;
            public IControllerElementTarget target => this;
            public IControllerElementTarget fullTarget => this;
            public IControllerElementTarget positiveTarget => this;
            public IControllerElementTarget negativeTarget => null;
        }
    }
}

namespace Rewired.Integration.UnityUI
{
    /// <summary>
    /// The UI input module: the confirm action (14) submits the selected object, and the UI
    /// direction actions send it a move.
    /// </summary>
    public class RewiredStandaloneInputModule : BaseInputModule
    {
        public const int SubmitAction = 14;
        public Player player;

        /// <summary>
        /// Only submit and one move per fresh press are handled, with no repeat while held and no
        /// pointer events. Rewired's module reads its configured axes with a repeat delay and also
        /// processes mouse and touch input.
        /// </summary>
        public override void Process()
        {
            if (player == null) return;
            if (player.GetButtonDown(SubmitAction)) SendSubmitEventToSelectedObject();
            MoveDirection direction = player.GetButtonDown("UILeft") ? MoveDirection.Left
                : player.GetButtonDown("UIRight") ? MoveDirection.Right
                : player.GetButtonDown("UIUp") ? MoveDirection.Up
                : player.GetButtonDown("UIDown") ? MoveDirection.Down : MoveDirection.None;
            GameObject selected = GetComponent<EventSystem>().currentSelectedGameObject;
            if (direction == MoveDirection.None || !selected) return;
            foreach (IMoveHandler handler in selected.GetComponents<IMoveHandler>())
                handler.OnMove(new AxisEventData(GetComponent<EventSystem>()) { moveDir = direction });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendSubmitEventToSelectedObject()
        {
            EventSystem eventSystem = GetComponent<EventSystem>();
            GameObject selected = eventSystem.currentSelectedGameObject;
            if (!selected) return;
            foreach (ISubmitHandler handler in selected.GetComponents<ISubmitHandler>()) handler.OnSubmit(new BaseEventData(eventSystem));
        }
    }
}
