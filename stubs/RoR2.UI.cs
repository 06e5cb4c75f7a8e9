// Stand-in for the game's UI code (RoR2.UI): the HUD's scoreboard, the per-player event system
// with its pause and cursor, glyphs, dialogs and the Command picker's panel. Not the game's code:
// only what the plug-in and the example host call, written from those callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    /// <summary>
    /// Imitates the game's UI pieces that the plug-in and host touch. The event system's Update
    /// toggles a pause screen on action 25 and shows the cursor indicator while any CursorOpener
    /// counts on it, and a locator finds that event system. A HUD opens the scoreboard panel from
    /// the info action, and there are a glyph lookup and dialog and scoreboard hooks. A picker
    /// panel builds one button per option, and each button submits its own index.
    /// </summary>
    public class MPEventSystem : EventSystem
    {
        public enum InputSource { MouseAndKeyboard, Gamepad }

        public Player player;
        /// <summary>Set by the host from the player's last input.</summary>
        public InputSource currentInputSource;
        public int cursorOpenerCount;
        public int cursorOpenerForGamepadCount;
        public bool isCursorIndicatorEnabled { get; private set; }

        public void SetSelectedObject(GameObject selected) => SetSelectedGameObject(selected);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Update()
        {
            if (player != null && player.GetButtonDown(25)) TogglePauseScreen();
            SetCursorIndicatorEnabled(cursorOpenerCount > 0);
            base.Update();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetCursorIndicatorEnabled(bool enabled) => isCursorIndicatorEnabled = enabled;

        private void TogglePauseScreen()
        {
            LocalUser user = LocalUserManager.FindLocalUser(player);
            if (user == null) return;
            if (user.pauseScreenController)
            {
                Destroy(user.pauseScreenController.gameObject);
                user.pauseScreenController = null;
                return;
            }
            var screen = new GameObject("PauseScreen");
            screen.AddComponent<MPEventSystemLocator>().eventSystem = this;
            user.pauseScreenController = screen.AddComponent<PauseScreenController>();
            screen.AddComponent<CursorOpener>();
        }
    }

    public class PauseScreenController : MonoBehaviour { }

    public class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem eventSystem;
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        private MPEventSystem assigned;
        public MPEventSystem eventSystem
        {
            get
            {
                if (assigned) return assigned;
                MPEventSystemProvider provider = GetComponentInParent<MPEventSystemProvider>();
                return provider ? provider.eventSystem : null;
            }
            set => assigned = value;
        }
    }

    /// <summary>Opens the cursor on its event system while enabled.</summary>
    public class CursorOpener : MonoBehaviour
    {
        private MPEventSystem counted;
        private void OnEnable()
        {
            MPEventSystemLocator locator = GetComponent<MPEventSystemLocator>();
            counted = locator ? locator.eventSystem : null;
            if (counted) counted.cursorOpenerCount++;
        }
        private void OnDisable()
        {
            if (counted) counted.cursorOpenerCount--;
            counted = null;
        }
    }

    public class UILayerKey : MonoBehaviour
    {
        public bool representsTopLayer = true;
    }

    public class MPButton : Button
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Selectable FindSelectableOnUp() => base.FindSelectableOnUp();
    }

    public static class InputBindingDisplayController
    {
        public static event Action onBindingsChanged;
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();
        public GameObject rootObject;
        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }

    public static class Glyphs
    {
        private struct GlyphKey
        {
            private readonly string deviceName;
            private readonly int elementIdentifierId;
            public GlyphKey(string deviceName, int elementIdentifierId)
            {
                this.deviceName = deviceName;
                this.elementIdentifierId = elementIdentifierId;
            }
        }

        private static readonly Dictionary<GlyphKey, string> glyphMap = new Dictionary<GlyphKey, string>();

        /// <summary>The host's glyph for an element of a device.</summary>
        public static void AddGlyph(string deviceName, int elementIdentifierId, string glyph) =>
            glyphMap[new GlyphKey(deviceName, elementIdentifierId)] = glyph;

        // The glyph of the element the action is bound to on the player's gamepad, or "".
        public static string GetGlyphString(MPEventSystem eventSystem, string actionName, AxisRange axisRange,
            MPEventSystem.InputSource inputSource, bool keyboardFallback)
        {
            // axisRange, inputSource and keyboardFallback are ignored here and only a gamepad
            // binding is looked up, so a keyboard player gets an empty string. In the game the
            // input source decides which glyph is shown.
            ActionElementMap map = eventSystem.player?.controllers.maps.GetFirstElementMapWithAction(
                ControllerType.Joystick, ReInput.mapping.GetActionId(actionName), true);
            return map != null && glyphMap.TryGetValue(new GlyphKey(map.controller.name, map.elementIdentifierId), out string glyph) ? glyph : "";
        }
    }

    public class ScoreboardStrip : MonoBehaviour { }

    public class ScoreboardController : MonoBehaviour
    {
        public static event Action onScoreboardOpen;

        private void OnEnable() => onScoreboardOpen?.Invoke();

        public void SelectFirstScoreboardStrip()
        {
            ScoreboardStrip strip = GetComponentInChildren<ScoreboardStrip>();
            MPEventSystemProvider provider = GetComponentInParent<MPEventSystemProvider>();
            if (strip && provider && provider.eventSystem) provider.eventSystem.SetSelectedObject(strip.gameObject);
        }
    }

    public class HUD : MonoBehaviour
    {
        public const string InfoAction = "info";
        public GameObject scoreboardPanel;
        public LocalUser localUserViewer;
        public bool shouldForceScoreboardToggle;
        private bool scoreboardToggled;

        // Held opens the scoreboard; while the toggle is forced, a press toggles it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Player input = localUserViewer?.inputPlayer;
            bool open = input != null && input.GetButton(InfoAction);
            if (shouldForceScoreboardToggle)
            {
                if (input != null && input.GetButtonDown(InfoAction)) scoreboardToggled = !scoreboardToggled;
                open = scoreboardToggled;
            }
            SetScoreboardState(open);
        }

        public void SetScoreboardState(bool open)
        {
            if (scoreboardPanel && scoreboardPanel.activeSelf != open) scoreboardPanel.SetActive(open);
        }
    }

    /// <summary>The Command picker's panel: a button per option.</summary>
    public class PickupPickerPanel : MonoBehaviour
    {
        internal void Initialize(PickupPickerController picker)
        {
            for (int i = 0; i < picker.options.Length; i++)
            {
                int index = i;
                PickupPickerController.Option option = picker.options[i];
                var button = new GameObject("Option", typeof(RectTransform), typeof(Image), typeof(MPButton)).GetComponent<MPButton>();
                button.transform.SetParent(transform, false);
                button.interactable = option.available;
                button.onClick.AddListener(() => picker.SubmitChoice(index));
                var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                label.transform.SetParent(button.transform, false);
                label.text = Language.GetString(PickupCatalog.GetPickupDef(option.pickup.pickupIndex)?.nameToken);
            }
        }
    }
}
