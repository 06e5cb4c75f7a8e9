/*
 * Builds and runs a queue editor that sits inside the game's scoreboard. Initialize creates every
 * panel, button, grid and label once, in code. Open and OnDisable bracket each showing of the
 * scoreboard, and Update keeps the item grid, queue grid, icons and description current while the
 * queue tab is visible. Clicking an item tile adds its pickup to plugin.Queues, and clicking a
 * queued stack removes entries from it; changes are noticed by comparing the queue's reference and
 * Version with displayedQueue and queueVersion. Gamepad play goes through UpdateController, called
 * per event system, which reads the last active gamepad and keeps one remembered queueFocus across
 * tabs, filters, tiers, stacks and picks.
 */
using HG;
using RoR2;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using Rewired;

namespace CommandQueue
{
    internal sealed class NativeQueueView : MonoBehaviour
    {
        /// <summary>
        /// Palette shared by boxes, tabs and labels; Surface is also the unselected colour that
        /// SetTabColor gives back to buttons.
        /// </summary>
        private static readonly Color Background = new(0.025f, 0.045f, 0.055f, 0.86f);
        private static readonly Color Surface = new(0.075f, 0.105f, 0.120f, 0.78f);
        private static readonly Color Accent = new(0.45f, 0.84f, 0.86f, 1f);
        private static readonly Color Muted = new(0.65f, 0.73f, 0.74f, 1f);
        /// <summary>
        /// One label per quality level button. Entry i (0 to 3) stands for QualityLevel i + 1, and
        /// the array length also sizes levelButtons and levelLabels.
        /// </summary>
        private static readonly string[] QualityLabels = { "1 Uncommon", "2 Rare", "3 Epic", "4 Legendary" };
        /// <summary>
        /// Reflection handle to a non-public static table on Glyphs; GetField gives null if no such
        /// field exists, and ShortcutGlyph then returns its fallback text.
        /// </summary>
        private static readonly FieldInfo glyphMap =
            typeof(Glyphs).GetField("glyphMap", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Constructor of the nested GlyphKey type taking a device name and an element id; null
        /// when the type or constructor is absent, which ShortcutGlyph also treats as "use the
        /// fallback".
        /// </summary>
        private static readonly ConstructorInfo glyphKey = typeof(Glyphs).GetNestedType("GlyphKey", BindingFlags.NonPublic)
            ?.GetConstructor(new[] { typeof(string), typeof(int) });

        private Plugin plugin;
        private ScoreboardController scoreboard;
        private MPEventSystem eventSystem;
        private RectTransform root;
        private RectTransform panel;
        private RectTransform tierBar;
        private VirtualizedGrid itemGrid;
        private VirtualizedGrid queueGrid;
        private TMP_FontAsset font;
        private TMP_StyleSheet styleSheet;
        private TMP_SpriteAsset spriteAsset;
        private Button playersTab;
        private Button queueTab;
        private Button officialButton;
        private Button allItemsButton;
        private Button qualityButton;
        private Button allLevelsButton;
        private RectTransform qualityControls;
        private TextMeshProUGUI officialLabel;
        private TextMeshProUGUI allItemsLabel;
        private TextMeshProUGUI qualityLabel;
        private TextMeshProUGUI queueTitle;
        private TextMeshProUGUI itemTitle;
        private TextMeshProUGUI detailName;
        private TextMeshProUGUI detailText;
        private TextMeshProUGUI emptyItemsLabel;
        /// <summary>
        /// Queue whose stacks were last copied into queueStacks. It is compared by reference with
        /// plugin.Queues, so a replaced queue object forces a rebuild even if its Version happens
        /// to equal queueVersion.
        /// </summary>
        private TierQueues<QueueGroup, PickupIndex> displayedQueue;
        /// <summary>
        /// True while the COMMAND QUEUE tab is shown and false on the PLAYERS tab; most refresh and
        /// controller paths do nothing while it is false.
        /// </summary>
        private bool queueVisible;
        /// <summary>
        /// Set whenever an icon load is still running or waiting for a retry; Update then calls
        /// RefreshPendingIcons each frame until no tile needs one.
        /// </summary>
        private bool iconsPending;
        /// <summary>
        /// Tile under the mouse pointer, kept so the mouse-hover description can be restored after
        /// a gamepad stops owning the view.
        /// </summary>
        private Tile hoveredTile;
        /// <summary>
        /// Pickup whose name and description fill the details box; null leaves the box showing its
        /// prompt text.
        /// </summary>
        private PickupDef detailedPickup;
        /// <summary>
        /// Unscaled time before which Update won't rebuild the description;
        /// RefreshPickupDescription pushes it 0.25 s ahead each time it runs.
        /// </summary>
        private float nextDetailsRefresh;
        private QueueNavigation navigation;
        private RectTransform tierViewport;
        private ScrollRect tierScroll;
        private Button removeStackButton;
        private Button focusedFilter;
        private TextMeshProUGUI playersTabLabel;
        private TextMeshProUGUI queueTabLabel;
        private TextMeshProUGUI queueHelp;
        private TextMeshProUGUI controllerCloseHint;
        private TextMeshProUGUI controllerShortcutHint;
        private TextMeshProUGUI previousTierHint;
        private TextMeshProUGUI nextTierHint;
        private TextMeshProUGUI cycleSourceHint;
        private TextMeshProUGUI cycleQualityHint;
        private TextMeshProUGUI removeOneHint;
        /// <summary>
        /// UI layer key above the scoreboard, looked up on each open; HasScoreboardOwnership gives
        /// up control while that layer is active and not the top layer.
        /// </summary>
        private UILayerKey scoreboardLayer;
        /// <summary>
        /// Local user cached by HasScoreboardOwnership and looked up again whenever it no longer
        /// belongs to eventSystem.
        /// </summary>
        private LocalUser controllerUser;
        /// <summary>
        /// What controller focus last rested on, kept by identity rather than by index, so
        /// ResolveQueueFocus can find the same pickup, tier or queue entry after lists are rebuilt
        /// and indexes shift.
        /// </summary>
        private PickupDef focusedPickup;
        private ItemTier? focusedTier;
        private TierQueues<QueueGroup, PickupIndex> focusedStackQueue;
        private TierQueues<QueueGroup, PickupIndex>.Entry focusedStackEntry;
        /// <summary>
        /// Scoreboard selectable that had focus before switching to the queue tab;
        /// RestorePlayersFocus returns to it if it is still a valid native selection.
        /// </summary>
        private GameObject playersSelection;
        private GameObject focusBorder;
        /// <summary>
        /// Button that currently carries the focus border; SetFocusHighlight compares against it to
        /// skip redundant reparenting.
        /// </summary>
        private QueueButton highlightedButton;
        /// <summary>
        /// True until UpdateController next takes control; while set, the next call restores focus
        /// rather than trusting the current selection, and RecoverControllerSelection and
        /// SelectControllerButton stay idle.
        /// </summary>
        private bool controllerFocusPending;
        /// <summary>
        /// Whether the previous UpdateController call held control. A change from true to false
        /// runs the one-time cleanup, and a change from false to true retakes focus.
        /// </summary>
        private bool controllerWasActive;
        /// <summary>
        /// False on each open; the first time a gamepad takes control on the players tab, focus
        /// goes to the COMMAND QUEUE tab, and on later takeovers it returns to the scoreboard
        /// instead.
        /// </summary>
        private bool openedWithController;
        /// <summary>
        /// Frame on which BeginControllerOpen ran; UpdateController reads no input on that frame.
        /// </summary>
        private int openFrame;
        /// <summary>
        /// Number of visible tier tabs and the width each gets, set by LayoutTierStrip; tierTabs
        /// may hold more pooled tabs than tierCount.
        /// </summary>
        private int tierCount;
        private float tierWidth;
        /// <summary>
        /// Gamepad whose template feeds the shortcuts and stick or d-pad reading; a change of
        /// device resets the held-trigger and held-direction state.
        /// </summary>
        private Controller shortcutDevice;
        private IGamepadTemplate shortcutGamepad;
        /// <summary>
        /// Whether each trigger was past QueueNavigation.TriggerPressPoint, passed by ref to
        /// QueueNavigation.TriggerPressed each frame.
        /// </summary>
        private bool leftTriggerHeld;
        private bool rightTriggerHeld;
        /// <summary>
        /// Unscaled time after which a direction that is still held may move focus again.
        /// </summary>
        private float nextNavigationMove;
        /// <summary>
        /// Stick choice seen on the last control pass; when plugin.UseRightStick differs, the held
        /// direction is cleared and hints are rebuilt.
        /// </summary>
        private bool rightStickWasSelected;

        /// <summary>
        /// One Addressables load per pickup, shared by every tile that shows it. Handles stay here
        /// until a retry or OnDestroy releases them.
        /// </summary>
        private readonly Dictionary<PickupIndex, AsyncOperationHandle<Sprite>> iconLoads = new();
        /// <summary>
        /// Pickups whose icon has no usable reference, threw while being resolved, or failed twice;
        /// SetIcon never tries to load these again.
        /// </summary>
        private readonly HashSet<PickupIndex> invalidIcons = new();
        /// <summary>
        /// Retry time per failed icon load; positive infinity marks that the single retry has
        /// already been spent.
        /// </summary>
        private readonly Dictionary<PickupIndex, float> iconRetries = new();
        private readonly List<Tile> itemTiles = new();
        private readonly List<Tile> queueTiles = new();
        private readonly List<TierQueues<QueueGroup, PickupIndex>.Stack> queueStacks = new();
        private readonly List<TierTab> tierTabs = new();
        /// <summary>
        /// Maps each tile button's RectTransform, the object VirtualizedGrid passes to binders and
        /// returns from Reveal, back to its Tile.
        /// </summary>
        private readonly Dictionary<RectTransform, Tile> tileLookup = new();
        /// <summary>
        /// Scoreboard graphics switched off while the queue tab shows, with the enabled state each
        /// had before, so RestoreScoreboardGraphics can put back exactly that state.
        /// </summary>
        private readonly Dictionary<Graphic, bool> scoreboardGraphics = new();
        private readonly Button[] levelButtons = new Button[QualityLabels.Length];
        private readonly TextMeshProUGUI[] levelLabels = new TextMeshProUGUI[QualityLabels.Length];

        /// <summary>
        /// Selected tier tab; null means the equipment tab, which lists equipment instead of items.
        /// </summary>
        private ItemTier? tier = ItemTier.Tier1;
        /// <summary>
        /// Version of displayedQueue that queueStacks matches. The -1 start is also the value Bind
        /// stores for tiles that aren't bound to a queue.
        /// </summary>
        private int queueVersion = -1;
        /// <summary>
        /// Frame on which the scoreboard was last seen closing. Starting at -2 keeps
        /// HasJustClosedFor false, since Time.frameCount - (-2) is at least 2 on any frame.
        /// </summary>
        private int scoreboardClosedFrame = -2;
        private IReadOnlyList<ItemDef> visibleItems = Array.Empty<ItemDef>();
        private IReadOnlyList<EquipmentDef> visibleEquipment = Array.Empty<EquipmentDef>();
        private bool itemsDirty = true;
        private readonly List<Button> filterButtons = new();
        private string confirmHint = "CONFIRM";
        private string backHint = "BACK";
        /// <summary>
        /// Last position controller focus had inside the queue tab; tab buttons never overwrite it,
        /// so switching back to the queue restores this spot.
        /// </summary>
        private QueueFocus queueFocus = new(QueueSection.Filters, 0);
        /// <summary>
        /// Frames on which a controller action, a confirm press and a tab hand-off last happened.
        /// The -2 starts keep the "this frame" and "within one frame" checks false until something
        /// is recorded.
        /// </summary>
        private int controllerActionFrame = -2;
        private int confirmFrame = -2;
        private int handoffFrame = -2;
        /// <summary>
        /// Direction read on the previous frame; matching it means the stick or d-pad is still
        /// held, and navigation waits for the repeat delay.
        /// </summary>
        private MoveDirection heldDirection = MoveDirection.None;

        /// <summary>
        /// Builds the whole view once. Font, style sheet and sprite asset come from the first
        /// scoreboard text that has each, and otherwise from the TMP defaults. Every later label
        /// uses them, so they must be set before any Label call.
        /// </summary>
        internal void Initialize(Plugin owner, ScoreboardController controller)
        {
            plugin = owner;
            scoreboard = controller;
            var sourceText = controller.GetComponentsInChildren<TextMeshProUGUI>(true);
            font = sourceText
                .Select(text => text.font)
                .FirstOrDefault(asset => asset) ?? TMP_Settings.defaultFontAsset;
            styleSheet = sourceText
                .Select(text => text.styleSheet)
                .FirstOrDefault(sheet => sheet) ?? TMP_Settings.defaultStyleSheet;
            spriteAsset = sourceText
                .Select(text => text.spriteAsset)
                .FirstOrDefault(asset => asset) ?? TMP_Settings.defaultSpriteAsset;

            // Root is centred on its parent at a fixed 1280x720 design size; UpdateScale shrinks
            // it to fit smaller screens rather than changing this size.
            root = GetComponent<RectTransform>();
            root.pivot = root.anchorMin = root.anchorMax = new(0.5f, 0.5f);
            root.sizeDelta = new(1280, 720);
            // ignoreLayout keeps any layout group on the scoreboard from moving or resizing this
            // view.
            gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // A nested canvas with overrideSorting and order 40 draws the view above its siblings;
            // the GraphicRaycaster is needed for clicks to reach buttons on a nested canvas.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 40;
            gameObject.AddComponent<GraphicRaycaster>();

            // Place and Box take fractions of the parent rectangle: this tab strip covers the full
            // width and the top 5.4% of the root.
            var tabs = Box("View tabs", root, 0, 0.946f, 1, 1, Background);
            playersTab = MakeButton(tabs, "PLAYERS", 0.01f, 0.08f, .15f, .92f, () => SetView(false), out playersTabLabel);
            queueTab = MakeButton(tabs, "COMMAND QUEUE", .155f, .08f, .35f, .92f, () => SetView(true), out queueTabLabel);
            controllerCloseHint = Label(tabs, "", 15, TextAlignmentOptions.MidlineLeft, Muted);
            Place(controllerCloseHint.rectTransform, .38f, 0, .70f, 1, 0);
            var right = Label(tabs, "ARTIFACT OF COMMAND", 17, TextAlignmentOptions.MidlineRight, Muted);
            Place(right.rectTransform, .7f, 0, .985f, 1);

            // Queue panel covers the rest below the tabs and is only active while the queue tab is
            // shown.
            panel = Box("Queue panel", root, 0, 0, 1, 0.936f, Background);
            var accent = Box("Accent", panel, 0, .992f, 1, 1, Accent);
            // The accent stripe is decoration only; turning off raycasts keeps it from blocking
            // pointer events.
            accent.GetComponent<Image>().raycastTarget = false;

            var filterLabel = Label(panel, "SHOW ITEMS", 14, TextAlignmentOptions.MidlineLeft, Color.white);
            Place(filterLabel.rectTransform, .02f, .925f, .130f, .982f);
            officialButton = MakeButton(panel, "", .13f, .925f, .265f, .982f, () => SetSource(ItemSource.Official), out officialLabel);
            allItemsButton = MakeButton(panel, "", .265f, .925f, .44f, .982f, () => SetSource(ItemSource.All), out allItemsLabel);
            qualityButton = MakeButton(panel, "", .44f, .925f, .554f, .982f, () => SetSource(ItemSource.Quality), out qualityLabel);
            // Small glyph hints beside the filter buttons, hidden by MakeShortcutHint until
            // UpdateFilterShortcutHints finds a gamepad with those controls.
            cycleSourceHint = MakeShortcutHint("Y", .554f, .925f, .589f, .982f);
            cycleQualityHint = MakeShortcutHint("R3", .589f, .925f, .625f, .982f);
            // Quality row split into five equal slots: "All levels" takes 0 to 0.2, and level
            // button i takes (i + 1) / 5 to (i + 2) / 5, so i = 0 spans 0.2–0.4 and i = 3 spans
            // 0.8–1.0.
            qualityControls = Rect("Quality levels", panel, .625f, .925f, .980f, .982f);
            allLevelsButton = MakeButton(qualityControls, "All levels", 0, 0, .2f, 1,
                () => SetQualityLevels(QualityLevels.All), out _);
            for (var i = 0; i < levelButtons.Length; i++)
            {
                // Copied into a local so each click handler keeps its own level; the loop variable
                // i is a single variable shared by every lambda in a for loop.
                var levels = Plugin.LevelFlag((QualityLevel)(i + 1));
                levelButtons[i] = MakeButton(qualityControls, QualityLabels[i], (i + 1) / 5f, 0, (i + 2) / 5f, 1,
                    () => SetQualityLevels(levels), out levelLabels[i]);
                levelLabels[i].fontSize = 13;
            }
            // Both start hidden; RefreshItems shows the quality button only when
            // plugin.QualitySupported, and the level row only while the Quality source is active.
            qualityControls.gameObject.SetActive(false);
            qualityButton.gameObject.SetActive(false);

            InitializeTierStrip();

            queueTitle = Label(panel, "QUEUE", 18, TextAlignmentOptions.MidlineLeft, Color.white);
            Place(queueTitle.rectTransform, .02f, .790f, .14f, .830f);
            removeOneHint = Label(panel, "", 13, TextAlignmentOptions.MidlineLeft, Accent);
            Place(removeOneHint.rectTransform, .15f, .790f, .37f, .830f);
            queueHelp = Label(panel, "LEFT-CLICK TO REMOVE ONE  ·  RIGHT-CLICK TO REMOVE STACK", 12,
                TextAlignmentOptions.MidlineRight, Muted);
            Place(queueHelp.rectTransform, .37f, .790f, .98f, .830f);
            // Shown only while controller focus is on a queued stack (see UpdateFocusDetails); its
            // click handler checks that state again before removing anything.
            removeStackButton = MakeButton(panel, "REMOVE STACK", .77f, .790f, .98f, .830f, RemoveFocusedStack, out _);
            removeStackButton.gameObject.SetActive(false);
            var queueViewport = Rect("Queued items", panel, .02f, .675f, .98f, .785f);
            // Queue grid has one row of QueueNavigation.StackColumns columns and the item grid
            // five rows of QueueNavigation.PickColumns; each creates pooled tiles through the
            // factory and fills them through the binder.
            queueGrid = CreateGrid(queueViewport, "Queue scroll", QueueNavigation.StackColumns, 1, CreateQueueTile, BindQueueTile);

            itemTitle = Label(panel, "AVAILABLE ITEMS", 18, TextAlignmentOptions.MidlineLeft, Color.white);
            Place(itemTitle.rectTransform, .02f, .625f, .54f, .670f);
            var itemViewport = Rect("Available items", panel, .02f, .085f, .730f, .620f);
            itemGrid = CreateGrid(itemViewport, "Item scroll", QueueNavigation.PickColumns, 5, CreateItemTile, BindItemTile);
            // Message over the item grid, made visible by RefreshItems only when the current tab
            // has nothing to list.
            emptyItemsLabel = Label(itemViewport, "", 18, TextAlignmentOptions.TopLeft, Muted);
            Place(emptyItemsLabel.rectTransform, 0, 0, 0.96f, 0.98f);

            var details = Box("Item details", panel, .75f, .085f, .98f, .670f, new(.035f, .055f, .065f, .96f));
            var detailsTitle = Label(details, "ITEM DETAILS", 16, TextAlignmentOptions.MidlineLeft, Accent);
            Place(detailsTitle.rectTransform, .055f, .910f, .945f, .980f);
            detailName = Label(details, "", 25, TextAlignmentOptions.TopLeft, Color.white);
            Place(detailName.rectTransform, .055f, .775f, .945f, .900f);
            detailName.enableAutoSizing = true;
            detailName.fontSizeMin = 16;
            detailName.fontSizeMax = 25;
            detailText = Label(details, "Hover over an item to see its description.", 20,
                TextAlignmentOptions.TopLeft, new(.88f, .93f, .94f, 1));
            Place(detailText.rectTransform, .055f, .045f, .945f, .760f, 0);
            detailText.enableAutoSizing = true;
            detailText.fontSizeMin = 13;
            detailText.fontSizeMax = 20;
            controllerShortcutHint = Label(panel, "", 13, TextAlignmentOptions.MidlineLeft, Muted);
            Place(controllerShortcutHint.rectTransform, .02f, .018f, .98f, .070f);
            // Must run after the tab buttons exist, because it casts them to QueueButton and sets
            // their Focus.
            InitializeControllerNavigation();

            // Starts on the players tab with the panel hidden. eventSystem is still null here, so
            // IsGamepad is false and no controller hand-off takes place.
            SetView(false);
        }

        /// <summary>
        /// Called each time the scoreboard shows this view. It finds the player's event system on
        /// the scoreboard's locator first and on this object second, then marks items and queue for
        /// rebuilding. Graphics are hidden again if the queue tab was left visible, because
        /// OnDisable restored them.
        /// </summary>
        internal void Open()
        {
            scoreboardClosedFrame = -2;
            var locator = scoreboard.GetComponent<MPEventSystemLocator>();
            eventSystem = locator ? locator.eventSystem : null;
            if (!eventSystem)
            {
                locator = GetComponent<MPEventSystemLocator>();
                eventSystem = locator ? locator.eventSystem : null;
            }
            BeginControllerOpen();
            itemsDirty = true;
            // Clearing displayedQueue makes RefreshQueue's reference check fail, so the next
            // refresh rebuilds queueStacks even if the queue version didn't change while closed.
            displayedQueue = null;
            if (queueVisible)
            {
                HideScoreboardGraphics();
                RefreshItems();
            }
            UpdateScale();
        }

        internal void MarkItemsDirty() => itemsDirty = true;
        internal void OpenQueueFromController()
        {
            if (!queueVisible) SetView(true);
        }
        internal bool IsQueueTabVisible => queueVisible;
        /// <summary>
        /// True on the frame the scoreboard closed and on the frame after, for the same event
        /// system; closing at frame 100 gives true on frames 100 and 101 only.
        /// </summary>
        internal bool HasJustClosedFor(MPEventSystem playerEventSystem) =>
            eventSystem == playerEventSystem && Time.frameCount - scoreboardClosedFrame <= 1;

        /// <summary>
        /// Per-frame upkeep, skipped while the scoreboard is inactive. Scale is always updated; the
        /// rest runs only on the queue tab. A dirty item list rebuilds first, and RefreshItems
        /// refreshes the queue too.
        /// </summary>
        private void Update()
        {
            if (!scoreboard || !scoreboard.isActiveAndEnabled) return;
            UpdateScale();
            if (!queueVisible) return;
            if (itemsDirty) RefreshItems();
            if (displayedQueue != plugin.Queues || queueVersion != plugin.Queues.Version) RefreshQueue();
            if (iconsPending) RefreshPendingIcons();
            // With extra details available, the description is rebuilt about four times a second
            // so values that depend on the player's character stay current.
            if (detailedPickup != null && plugin.HasLookingGlassDetails && Time.unscaledTime >= nextDetailsRefresh)
                RefreshPickupDescription();
        }

        /// <summary>
        /// Distinguishes the whole scoreboard closing from only this view being disabled. In the
        /// first case the close frame is recorded and any selection under the scoreboard is
        /// cleared; in the second, only selections inside this view.
        /// </summary>
        private void OnDisable()
        {
            var scoreboardClosed = scoreboard && !scoreboard.gameObject.activeInHierarchy;
            if (scoreboardClosed) scoreboardClosedFrame = Time.frameCount;
            hoveredTile = null;
            ClearPickupDetails();
            EndControllerOpen();
            var clearParent = scoreboardClosed ? scoreboard.transform : root;
            ClearSelectionUnder(clearParent);
            RestoreScoreboardGraphics();
        }

        /// <summary>
        /// Clears the selection only if the selected object lies under parent, so a selection
        /// elsewhere in the UI is left alone.
        /// </summary>
        private void ClearSelectionUnder(Transform parent)
        {
            if (!eventSystem || !parent) return;
            var current = eventSystem.currentSelectedGameObject;
            if (current && current.transform.IsChildOf(parent)) eventSystem.SetSelectedGameObject(null);
        }

        private void OnDestroy()
        {
            RestoreScoreboardGraphics();
            // Every handle still held is released once, and the map is emptied so no handle is
            // released a second time.
            foreach (var handle in iconLoads.Values) if (handle.IsValid()) Addressables.Release(handle);
            iconLoads.Clear();
        }

        /// <summary>
        /// Fits the 1280x720 root inside the root canvas with a 20-unit margin, never enlarging it.
        /// A 1000x600 canvas gives min(1, 980/1280, 580/720) = 0.766; a tiny canvas is floored at a
        /// scale of 0.1.
        /// </summary>
        private void UpdateScale()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (!canvas || !canvas.rootCanvas) return;
            var rootCanvas = canvas.rootCanvas.GetComponent<RectTransform>();
            if (!rootCanvas) return;
            var value = Mathf.Min(1f, (rootCanvas.rect.width - 20f) / 1280f, (rootCanvas.rect.height - 20f) / 720f);
            root.localScale = Vector3.one * Mathf.Max(.1f, value);
        }

        /// <summary>
        /// Switches between the players and queue tabs. When a gamepad owns the scoreboard, leaving
        /// the queue records a hand-off frame and entering it stores the native selection, and
        /// focus is then moved onto the newly shown side. The view flag changes before RefreshItems
        /// so the refresh sees the queue tab as visible.
        /// </summary>
        private void SetView(bool showQueue)
        {
            var handingOffFromPlayers = IsGamepad && HasScoreboardOwnership();
            if (handingOffFromPlayers && queueVisible && !showQueue) BeginControllerHandoff();
            if (handingOffFromPlayers && !queueVisible && showQueue) RememberPlayersSelection();
            queueVisible = showQueue;
            // Any selection inside the panel is dropped before the panel is deactivated, so the
            // event system doesn't keep a hidden button selected.
            if (!showQueue) ClearSelectionUnder(panel);
            panel.gameObject.SetActive(showQueue);
            if (showQueue) HideScoreboardGraphics(); else RestoreScoreboardGraphics();
            SetTabColor(playersTab, !showQueue);
            SetTabColor(queueTab, showQueue);
            if (showQueue) RefreshItems();
            if (handingOffFromPlayers)
            {
                if (showQueue) RestoreQueueFocus(); else RestorePlayersFocus();
            }
        }

        /// <summary>
        /// Turns off every scoreboard graphic that is not part of this view. Only the first
        /// recorded state of a graphic is kept, so a second call while hidden doesn't overwrite
        /// "enabled" with the false set by the first call.
        /// </summary>
        private void HideScoreboardGraphics()
        {
            if (!scoreboard || !root) return;
            foreach (var graphic in scoreboard.GetComponentsInChildren<Graphic>(true))
            {
                if (!graphic || graphic.transform.IsChildOf(root)) continue;
                if (!scoreboardGraphics.ContainsKey(graphic)) scoreboardGraphics.Add(graphic, graphic.enabled);
                graphic.enabled = false;
            }
        }

        private void RestoreScoreboardGraphics()
        {
            // Entries whose graphic was destroyed are skipped; the map is cleared afterwards so a
            // later hide records fresh states.
            foreach (var pair in scoreboardGraphics) if (pair.Key) pair.Key.enabled = pair.Value;
            scoreboardGraphics.Clear();
        }

        /// <summary>
        /// Stores the new source in the plugin's setting and rebuilds from the first row; choosing
        /// the active source again does nothing.
        /// </summary>
        private void SetSource(ItemSource source)
        {
            if (plugin.BrowserSource.Value == source) return;
            plugin.BrowserSource.Value = source;
            RefreshItems(true);
        }

        /// <summary>
        /// Same pattern for quality levels: no-op when unchanged, otherwise store the setting and
        /// rebuild with the scroll reset.
        /// </summary>
        private void SetQualityLevels(QualityLevels levels)
        {
            if (plugin.BrowserQualityLevels.Value == levels) return;
            plugin.BrowserQualityLevels.Value = levels;
            RefreshItems(true);
        }

        /// <summary>
        /// Rebuilds everything that depends on the source and level filters: button labels and
        /// colours, which tier tabs exist, the selected tier, the item list and its count, then the
        /// queue and the controller selection. resetScroll is forced on when the selected tier
        /// disappears.
        /// </summary>
        private void RefreshItems(bool resetScroll = false)
        {
            itemsDirty = false;
            var source = plugin.ActiveSource;
            SetSourceButton(officialButton, officialLabel, "OFFICIAL ONLY", source == ItemSource.Official);
            SetSourceButton(allItemsButton, allItemsLabel, "OFFICIAL + MODDED", source == ItemSource.All);
            SetSourceButton(qualityButton, qualityLabel, "QUALITY ONLY", source == ItemSource.Quality);
            // Set after the labels so a source the plugin reports as unsupported can't be picked
            // from a visible button.
            qualityButton.gameObject.SetActive(plugin.QualitySupported);
            qualityControls.gameObject.SetActive(source == ItemSource.Quality);
            UpdateFilterShortcutHints();
            var levels = plugin.BrowserQualityLevels.Value;
            SetTabColor(allLevelsButton, levels == QualityLevels.All);
            for (var i = 0; i < levelButtons.Length; i++)
            {
                var selected = levels == Plugin.LevelFlag((QualityLevel)(i + 1));
                SetTabColor(levelButtons[i], selected);
                levelLabels[i].color = selected ? Color.white : Muted;
            }
            // ItemTierCatalog can list several definitions for the same tier; the Contains check
            // adds each tier once, and null definitions are skipped.
            var visibleTiers = new List<ItemTier>();
            foreach (var definition in ItemTierCatalog.allItemTierDefs)
            {
                if (!definition || visibleTiers.Contains(definition.tier)) continue;
                // Tabs are decided with every quality level included, so a tier stays listed even
                // when the level filter leaves it empty. The grid content below is filtered.
                if (plugin.GetAvailableItems(definition.tier, includeAllQualityLevels: true).Count > 0)
                    visibleTiers.Add(definition.tier);
            }
            // The visible tiers are put in display order first; the equipment tab's position below
            // is chosen from this ordered list.
            TierOrder.Prioritize(visibleTiers);
            var tiers = new List<ItemTier?>(visibleTiers.Count + 1);
            foreach (var value in visibleTiers) tiers.Add(value);
            if (plugin.GetAvailableEquipment(includeAllQualityLevels: true).Count > 0)
            {
                // Equipment goes just before the first tier that isn't white, green or red. For an
                // ordered list [Tier1, Tier2, Tier3, Lunar] the index is 3, giving [Tier1, Tier2,
                // Tier3, equipment, Lunar]; if every tier is one of the three, FindIndex returns
                // -1 and equipment goes last.
                var insert = visibleTiers.FindIndex(value => value is not (ItemTier.Tier1 or ItemTier.Tier2 or ItemTier.Tier3));
                tiers.Insert(insert < 0 ? tiers.Count : insert, null);
            }
            // If the selected tier is no longer listed, the first tab is selected and the scroll
            // reset. With no tabs at all, tier keeps its old value.
            if (tiers.Count > 0 && !tiers.Contains(tier))
            {
                tier = tiers[0];
                resetScroll = true;
            }
            BuildTierTabs(tiers);
            // A tier shows only items and the equipment tab (tier null) only equipment, so one of
            // the two lists is always empty and GetPick can index the other directly.
            visibleItems = tier.HasValue ? plugin.GetAvailableItems(tier.Value, includeAllQualityLevels: false)
                                         : Array.Empty<ItemDef>();
            visibleEquipment = tier.HasValue ? Array.Empty<EquipmentDef>()
                                             : plugin.GetAvailableEquipment(includeAllQualityLevels: false);
            var availableCount = visibleItems.Count + visibleEquipment.Count;
            var noun = tier.HasValue ? TierName(tier.Value).ToUpperInvariant() + " ITEMS" : "EQUIPMENT";
            itemTitle.text = noun + "  ·  " + availableCount;
            emptyItemsLabel.gameObject.SetActive(availableCount == 0);
            emptyItemsLabel.text = tier.HasValue ? "No available items match these filters."
                                                : "No available equipment matches these filters.";
            // The grid gets the combined count; binders ask GetPick for each index they display.
            itemGrid.SetCount(availableCount, resetScroll);
            RefreshQueue();
            RecoverControllerSelection();
        }

        /// <summary>
        /// The selected source is marked with an "[ON] " prefix as well as the selected colour.
        /// </summary>
        private static void SetSourceButton(Button button, TextMeshProUGUI label, string name, bool selected)
        {
            label.text = selected ? "[ON] " + name : name;
            SetTabColor(button, selected);
        }

        /// <summary>
        /// Tab buttons are pooled: the pool only grows, and tabs beyond the current count are
        /// hidden rather than destroyed. Each click handler captures its TierTab object, so it
        /// selects whatever tier that tab holds at click time.
        /// </summary>
        private void BuildTierTabs(List<ItemTier?> tiers)
        {
            while (tierTabs.Count < tiers.Count)
            {
                var tab = new TierTab();
                tab.button = MakeButton(tierBar, "", 0, 0, 1, 1, () => SelectTier(tab.tier), out tab.label);
                tierTabs.Add(tab);
            }
            for (var i = 0; i < tierTabs.Count; i++)
            {
                var tab = tierTabs[i];
                tab.button.gameObject.SetActive(i < tiers.Count);
                if (i >= tiers.Count) continue;
                tab.tier = tiers[i];
                tab.label.text = tab.tier.HasValue ? TierName(tab.tier.Value).ToUpperInvariant() : "EQUIPMENT";
                tab.label.enableAutoSizing = true;
                tab.label.fontSizeMin = 12;
                tab.label.fontSizeMax = 15;
                SetTabColor(tab.button, tab.tier == tier);
            }
            LayoutTierStrip(tiers.Count);
        }

        /// <summary>
        /// Changing tier always returns the item grid to its first row.
        /// </summary>
        private void SelectTier(ItemTier? selected)
        {
            tier = selected;
            RefreshItems(resetScroll: true);
        }

        /// <summary>
        /// Rebuilds the cached stacks only when the plugin's queue object or its Version differs
        /// from what was copied last. A RemoveStack focus falls back to the stack at the same
        /// index, because the stack it pointed to may have moved or gone.
        /// </summary>
        private void RefreshQueue()
        {
            if (displayedQueue == plugin.Queues && queueVersion == displayedQueue.Version) return;
            displayedQueue = plugin.Queues;
            queueVersion = displayedQueue.Version;
            displayedQueue.CopyStacksTo(queueStacks);
            // The title counts individual queued entries, not stacks.
            queueTitle.text = "QUEUE  ·  " + displayedQueue.GetAllItems().Count;
            queueGrid.SetCount(queueStacks.Count, false);
            if (queueFocus.Section == QueueSection.RemoveStack)
                queueFocus = new(QueueSection.Stacks, queueFocus.Index);
            RecoverControllerSelection();
        }

        /// <summary>
        /// Adds the tile's pickup to the queue under the group the plugin assigns it; tiles without
        /// a pickup, or whose pickup has no group, do nothing.
        /// </summary>
        private void AddItem(Tile tile)
        {
            if (tile.pickup == null || !plugin.TryGetPickupGroup(tile.pickup.pickupIndex, out var group)) return;
            plugin.Queues.Add(group, tile.pickup.pickupIndex);
            RefreshQueue();
        }

        /// <summary>
        /// tile.index is an overall queue position copied from queueStacks, so it is used only
        /// while the queue is still the same object at the same version as that copy; otherwise the
        /// click just refreshes the queue.
        /// </summary>
        private void RemoveQueued(Tile tile, bool wholeStack)
        {
            if (displayedQueue == plugin.Queues && queueVersion == displayedQueue.Version && tile.pickup != null)
                displayedQueue.RemoveAtOverall(tile.index, wholeStack);
            RefreshQueue();
        }

        /// <summary>
        /// The grid's object is created inactive so its component doesn't get Unity's enable
        /// callbacks before Initialize has given it a parent, columns, rows, factory and binder; it
        /// is switched on afterwards.
        /// </summary>
        private static VirtualizedGrid CreateGrid(RectTransform parent, string name, int columns, int rows,
            Func<RectTransform, RectTransform> factory, Action<RectTransform, int> binder)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.SetActive(false);
            gameObject.layer = parent.gameObject.layer;
            var grid = gameObject.AddComponent<VirtualizedGrid>();
            grid.Initialize(parent, columns, rows, factory, binder);
            gameObject.SetActive(true);
            return grid;
        }

        /// <summary>
        /// Factory for item grid tiles. Each tile is recorded in itemTiles for icon polling and in
        /// tileLookup so the binder can find it from the RectTransform the grid hands back.
        /// </summary>
        private RectTransform CreateItemTile(RectTransform parent)
        {
            var tile = MakeTile(parent, false);
            tile.button.onClick.AddListener(() => AddItem(tile));
            itemTiles.Add(tile);
            var rect = tile.button.GetComponent<RectTransform>();
            tileLookup.Add(rect, tile);
            return rect;
        }

        /// <summary>
        /// Factory for queue grid tiles; left-click removes one entry, and the secondary pointer
        /// action set in MakeTile removes the whole stack.
        /// </summary>
        private RectTransform CreateQueueTile(RectTransform parent)
        {
            var tile = MakeTile(parent, true);
            tile.button.onClick.AddListener(() => RemoveQueued(tile, false));
            queueTiles.Add(tile);
            var rect = tile.button.GetComponent<RectTransform>();
            tileLookup.Add(rect, tile);
            return rect;
        }

        /// <summary>
        /// Pooled tiles are reused for different rows while scrolling, so the focus index is
        /// rewritten on every bind. Index -1 and count 0 leave the tile unbound from any queue and
        /// without a badge.
        /// </summary>
        private void BindItemTile(RectTransform rect, int index)
        {
            var tile = tileLookup[rect];
            ((QueueButton)tile.button).Focus = new(QueueSection.Picks, index);
            Bind(tile, GetPick(index), -1, 0);
        }

        /// <summary>
        /// Binds the stack at this grid position, passing its first overall queue position and its
        /// size, which becomes the badge.
        /// </summary>
        private void BindQueueTile(RectTransform rect, int index)
        {
            var stack = queueStacks[index];
            var tile = tileLookup[rect];
            ((QueueButton)tile.button).Focus = new(QueueSection.Stacks, index);
            Bind(tile, PickupCatalog.GetPickupDef(stack.Item), stack.StartIndex, stack.Count);
        }

        /// <summary>
        /// Tracks what the tile represents: pickup, queue position, queue object and version. If
        /// any of these changed, the button's pending pointer press is invalidated. A null pickup
        /// (a grid slot past the end of the list) hides the tile.
        /// </summary>
        private void Bind(Tile tile, PickupDef pickup, int index, int count)
        {
            var boundQueue = index >= 0 ? displayedQueue : null;
            var boundQueueVersion = boundQueue != null ? queueVersion : -1;
            if (tile.pickup != pickup || tile.index != index ||
                tile.boundQueue != boundQueue || tile.queueVersion != boundQueueVersion)
                ((QueueButton)tile.button).InvalidatePointerPress();
            tile.pickup = pickup;
            tile.index = index;
            tile.boundQueue = boundQueue;
            tile.queueVersion = boundQueueVersion;
            tile.button.gameObject.SetActive(pickup != null);
            if (pickup == null) return;
            // Badges show only for counts above zero, which only queued stacks have.
            tile.badge.text = count > 0 ? count.ToString() : "";
            // The localized name is kept as fallback text and shown whenever no icon sprite is
            // available.
            tile.fallback.text = Language.GetString(pickup.nameToken);
            SetIcon(tile);
        }

        /// <summary>
        /// Uses the pickup's loaded icon if it has one. Otherwise an Addressables load is started
        /// once per pickup and shared through iconLoads; a bad reference or an exception marks the
        /// pickup invalid for good. While the load runs the tile shows its name, and
        /// RefreshPendingIcons calls this method again later.
        /// </summary>
        private void SetIcon(Tile tile)
        {
            var pickup = tile.pickup;
            var sprite = pickup.GetIcon();
            if (!sprite && !invalidIcons.Contains(pickup.pickupIndex))
            {
                if (!iconLoads.TryGetValue(pickup.pickupIndex, out var handle))
                {
                    try
                    {
                        var reference = pickup.GetIconReference();
                        if (reference == null || !reference.RuntimeKeyIsValid())
                            invalidIcons.Add(pickup.pickupIndex);
                        else
                        {
                            handle = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
                            iconLoads.Add(pickup.pickupIndex, handle);
                        }
                    }
                    catch (Exception)
                    {
                        invalidIcons.Add(pickup.pickupIndex);
                    }
                }
                // A handle that was never created is the default struct and isn't valid, so
                // invalid pickups skip straight to the fallback.
                if (handle.IsValid())
                {
                    if (!handle.IsDone) iconsPending = true;
                    else if (handle.Status == AsyncOperationStatus.Succeeded) sprite = handle.Result;
                    else HandleIconFailure(pickup.pickupIndex, handle);
                }
            }
            tile.icon.sprite = sprite;
            tile.icon.enabled = sprite;
            tile.fallback.gameObject.SetActive(!sprite);
        }

        /// <summary>
        /// Allows one retry per pickup. Failing at t = 10 schedules 10.5. Polls before then keep
        /// waiting with the failed handle in place. The first poll after 10.5 releases the handle,
        /// removes it and marks the retry spent, so the next SetIcon starts a new load. If that
        /// load fails as well, the pickup is marked invalid and its handle released.
        /// </summary>
        private void HandleIconFailure(PickupIndex index, AsyncOperationHandle<Sprite> handle)
        {
            if (!iconRetries.TryGetValue(index, out var retryAt))
            {
                iconRetries[index] = Time.unscaledTime + 0.5f;
                iconsPending = true;
            }
            else if (float.IsPositiveInfinity(retryAt))
            {
                invalidIcons.Add(index);
                Addressables.Release(handle);
                iconLoads.Remove(index);
            }
            else if (Time.unscaledTime < retryAt)
            {
                iconsPending = true;
            }
            else
            {
                Addressables.Release(handle);
                iconLoads.Remove(index);
                iconRetries[index] = float.PositiveInfinity;
                iconsPending = true;
            }
        }

        /// <summary>
        /// Clears the flag first; each SetIcon call still waiting sets it again, so polling stops
        /// once no visible tile lacks an icon.
        /// </summary>
        private void RefreshPendingIcons()
        {
            iconsPending = false;
            foreach (var tile in itemTiles) if (tile.pickup != null && tile.button.gameObject.activeSelf && !tile.icon.sprite) SetIcon(tile);
            foreach (var tile in queueTiles) if (tile.pickup != null && tile.button.gameObject.activeSelf && !tile.icon.sprite) SetIcon(tile);
        }

        private void ShowItem(Tile tile)
        {
            ShowPickup(tile.pickup);
        }

        /// <summary>
        /// Null pickups are ignored, so the details box keeps its last content.
        /// </summary>
        private void ShowPickup(PickupDef pickup)
        {
            if (pickup == null) return;
            detailedPickup = pickup;
            detailName.text = Language.GetString(pickup.nameToken);
            RefreshPickupDescription();
        }

        private void ClearPickupDetails()
        {
            detailedPickup = null;
            // The label check matters because this also runs from OnDisable, which can happen
            // before Initialize has built the labels.
            if (!detailName || !detailText) return;
            detailName.text = "";
            detailText.text = IsGamepad ? "Select an item to see its description."
                : "Hover over an item to see its description.";
        }

        /// <summary>
        /// Prefers the item description, then equipment, then the pickup token. When the plugin
        /// offers extra detail and the player's local user is found, the text is passed through the
        /// plugin together with that user's master. The text is reassigned only when it differs, so
        /// unchanged text isn't rebuilt on each timed refresh.
        /// </summary>
        private void RefreshPickupDescription()
        {
            nextDetailsRefresh = Time.unscaledTime + .25f;
            var item = ItemCatalog.GetItemDef(detailedPickup.itemIndex);
            var equipment = EquipmentCatalog.GetEquipmentDef(detailedPickup.equipmentIndex);
            var description = Language.GetString(item ? item.descriptionToken
                : equipment ? equipment.descriptionToken : detailedPickup.pickupToken);
            if (plugin.HasLookingGlassDetails && eventSystem && eventSystem.player != null)
            {
                var localUser = LocalUserManager.FindLocalUser(eventSystem.player);
                var character = localUser?.cachedMaster;
                description = plugin.GetLookingGlassDescription(item, equipment, character, description);
            }
            if (detailText.text != description) detailText.text = description;
        }

        /// <summary>
        /// Creates one grid tile: a button whose label is the fallback name, an icon image on top,
        /// and a count badge. Queued tiles have a clear background and tint their icon instead. The
        /// icon and badge don't take raycasts, so clicks land on the button.
        /// </summary>
        private Tile MakeTile(Transform parent, bool queued)
        {
            var tile = new Tile();
            tile.button = MakeButton(parent, "", 0, 0, 1, 1, null, out tile.fallback);
            tile.fallback.fontSize = 12;
            tile.fallback.enableAutoSizing = true;
            tile.fallback.fontSizeMin = 8;
            tile.fallback.fontSizeMax = 12;
            tile.icon = Box("Icon", tile.button.transform, .08f, .08f, .92f, .92f, Color.white).GetComponent<Image>();
            tile.icon.preserveAspect = true;
            tile.icon.raycastTarget = false;
            tile.icon.rectTransform.localScale = new(.9f, .9f, 1);
            if (queued)
            {
                tile.button.GetComponent<Image>().color = Color.clear;
                tile.button.targetGraphic = tile.icon;
            }
            tile.badge = Label(tile.button.transform, "", 14, TextAlignmentOptions.BottomRight, Color.white);
            Place(tile.badge.rectTransform, .04f, .03f, .94f, .35f);

            // Mouse hover shows details only when the current input isn't a gamepad, because
            // gamepad details follow focus; hoveredTile is recorded either way and cleared on exit
            // only if it still points to this tile.
            var pointer = tile.button.gameObject.AddComponent<QueueItemPointer>();
            pointer.onEnter = () =>
            {
                hoveredTile = tile;
                if (!IsGamepad) ShowItem(tile);
            };
            pointer.onExit = () =>
            {
                if (hoveredTile == tile) hoveredTile = null;
            };
            ((QueueButton)tile.button).SetTilePointerAction(queued ? () => RemoveQueued(tile, true) : null);
            return tile;
        }

        /// <summary>
        /// Every button is a QueueButton tied to this view, inset 2 units from its anchor box.
        /// Explicit navigation with no targets stops Unity's automatic navigation, so focus moves
        /// only when this view sets it. Only non-null click actions are attached.
        /// </summary>
        private Button MakeButton(Transform parent, string text, float xMin, float yMin, float xMax, float yMax,
            Action clicked, out TextMeshProUGUI label)
        {
            var rect = Box(text, parent, xMin, yMin, xMax, yMax, Surface);
            Place(rect, xMin, yMin, xMax, yMax, 2);
            var button = rect.gameObject.AddComponent<QueueButton>();
            button.Initialize(this);
            button.navigation = new() { mode = Navigation.Mode.Explicit };
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new(.65f, .95f, .96f);
            colors.pressedColor = new(.40f, .80f, .83f);
            colors.disabledColor = new(.45f, .45f, .45f, .7f);
            button.colors = colors;
            if (clicked != null) button.onClick.AddListener(() => clicked());
            label = Label(rect, text, 15, TextAlignmentOptions.Center, Color.white);
            Place(label.rectTransform, .03f, .03f, .97f, .97f);
            return button;
        }

        /// <summary>
        /// Labels fill their parent and never take raycasts, so they don't block the buttons they
        /// sit on; the copied font, style sheet and sprite asset are applied only if one was found.
        /// </summary>
        private TextMeshProUGUI Label(Transform parent, string text, float size,
            TextAlignmentOptions alignment, Color color)
        {
            var rect = Rect("Label", parent, 0, 0, 1, 1);
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font) label.font = font;
            if (styleSheet) label.styleSheet = styleSheet;
            if (spriteAsset) label.spriteAsset = spriteAsset;
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = color;
            label.raycastTarget = false;
            label.enableWordWrapping = true;
            return label;
        }

        private static RectTransform Box(string name, Transform parent, float xMin, float yMin, float xMax, float yMax,
            Color color)
        {
            var rect = Rect(name, parent, xMin, yMin, xMax, yMax);
            rect.gameObject.AddComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// The new object takes its parent's layer, and SetParent with false keeps local values, so
        /// Place's anchors decide the final rectangle.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, float xMin, float yMin, float xMax, float yMax)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.layer = parent.gameObject.layer;
            var rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            Place(rect, xMin, yMin, xMax, yMax);
            return rect;
        }

        /// <summary>
        /// Anchors are fractions of the parent, and the offsets pull each edge inward by padding.
        /// Anchors 0.1 to 0.3 on a 1000-wide parent with padding 2 span 102 to 298.
        /// </summary>
        private static void Place(RectTransform rect, float xMin, float yMin, float xMax, float yMax, float padding = 0)
        {
            rect.anchorMin = new(xMin, yMin);
            rect.anchorMax = new(xMax, yMax);
            rect.offsetMin = new(padding, padding);
            rect.offsetMax = new(-padding, -padding);
        }

        private static void SetTabColor(Button button, bool selected) =>
            button.GetComponent<Image>().color = selected ? new(.13f, .38f, .40f, .9f) : Surface;

        /// <summary>
        /// Readable names for the built-in tiers; any other tier, including added ones, shows its
        /// enum name.
        /// </summary>
        private static string TierName(ItemTier value) => value switch
        {
            ItemTier.Tier1 => "White",
            ItemTier.Tier2 => "Green",
            ItemTier.Tier3 => "Red",
            ItemTier.VoidTier1 => "Void White",
            ItemTier.VoidTier2 => "Void Green",
            ItemTier.VoidTier3 => "Void Red",
            ItemTier.VoidBoss => "Void Boss",
            _ => value.ToString(),
        };

        internal MPEventSystem EventSystem => eventSystem;
        private bool IsGamepad => eventSystem && eventSystem.currentInputSource == MPEventSystem.InputSource.Gamepad;
        internal bool UsesControllerNavigation => queueVisible && IsGamepad;
        /// <summary>
        /// True only during the frame on which a controller action was recorded; the pause-binding
        /// check also counts a confirm recorded this frame.
        /// </summary>
        internal bool ConsumedControllerAction => controllerActionFrame == Time.frameCount;
        internal bool ConsumedControllerPauseBinding =>
            ConsumedControllerAction || confirmFrame == Time.frameCount;

        /// <summary>
        /// Navigation measures horizontal positions through GetFocusCenter. The focus border is
        /// made once and moved from button to button, and the two tab buttons get fixed Tabs focus
        /// indexes 0 and 1.
        /// </summary>
        private void InitializeControllerNavigation()
        {
            navigation = new(GetFocusCenter);
            focusBorder = MakeFocusBorder(root);
            ((QueueButton)playersTab).Focus = new(QueueSection.Tabs, 0);
            ((QueueButton)queueTab).Focus = new(QueueSection.Tabs, 1);
        }

        /// <summary>
        /// Prepares controller handling for a new opening: focus must be retaken, the players-tab
        /// first focus rule is reset, and hints are rebuilt. The unsubscribe before subscribing
        /// keeps repeated opens from adding the hint handler twice.
        /// </summary>
        private void BeginControllerOpen()
        {
            scoreboardLayer = scoreboard.GetComponentInParent<UILayerKey>();
            controllerUser = null;
            controllerFocusPending = true;
            openedWithController = false;
            openFrame = Time.frameCount;
            UpdateControllerHints();
            InputBindingDisplayController.onBindingsChanged -= UpdateControllerHints;
            InputBindingDisplayController.onBindingsChanged += UpdateControllerHints;
        }

        /// <summary>
        /// Undoes BeginControllerOpen when the view is disabled. An active controller on the queue
        /// tab records a hand-off, so gameplay input stays blocked for that frame and the next.
        /// </summary>
        private void EndControllerOpen()
        {
            if (controllerWasActive && queueVisible) BeginControllerHandoff();
            InputBindingDisplayController.onBindingsChanged -= UpdateControllerHints;
            SetFocusHighlight(null);
            ResetQueueShortcuts();
            controllerWasActive = false;
            controllerFocusPending = true;
        }

        /// <summary>
        /// Rebuilds every text that shows a button glyph. The same action ids are read in
        /// UpdateController, so the glyphs match the buttons that work.
        /// </summary>
        private void UpdateControllerHints()
        {
            playersTabLabel.text = TabText("PLAYERS", 29);
            queueTabLabel.text = TabText("COMMAND QUEUE", 30);
            controllerCloseHint.text = IsGamepad
                ? ControllerGlyph(Plugin.ScoreboardAction, "SCOREBOARD") + "  CLOSE" : "";
            confirmHint = ControllerGlyph(14, "CONFIRM");
            backHint = ControllerGlyph(15, "BACK");
            UpdateShortcutHint();
            UpdateQueueHelp(queueFocus.Section);
        }

        /// <summary>
        /// A tab shows its glyph before the label when one is found and the plain label otherwise.
        /// </summary>
        private string TabText(string label, int actionId)
        {
            var glyph = ControllerGlyph(actionId, "");
            return glyph.Length == 0 ? label : glyph + "  " + label;
        }

        private string ControllerGlyph(int actionId, string fallback) => ControllerGlyph(
            ReInput.isReady ? ReInput.mapping.GetAction(actionId)?.name : null, fallback);

        /// <summary>
        /// Returns the glyph for an action only when a gamepad is the current input, the player
        /// exists, Rewired is ready, and a joystick map binds that action; in every other case the
        /// fallback is returned.
        /// </summary>
        private string ControllerGlyph(string actionName, string fallback)
        {
            if (!IsGamepad || eventSystem.player == null || !ReInput.isReady || string.IsNullOrEmpty(actionName))
                return fallback;
            var actionId = ReInput.mapping.GetActionId(actionName);
            if (eventSystem.player.controllers.maps.GetFirstElementMapWithAction(
                ControllerType.Joystick, actionId, true) == null)
                return fallback;
            var glyph = Glyphs.GetGlyphString(eventSystem, actionName, AxisRange.Full, MPEventSystem.InputSource.Gamepad, false);
            return string.IsNullOrEmpty(glyph) ? fallback : glyph;
        }

        /// <summary>
        /// Looks up the glyph of one physical control in the reflected glyph table, keyed by device
        /// name and element id. It tries the device's name, then its hardware name, then the
        /// fallback; missing reflection members or a target without a control also give the
        /// fallback.
        /// </summary>
        private string ShortcutGlyph(IControllerElementTarget target, string fallback)
        {
            IDictionary glyphs;
            if (shortcutDevice == null || target?.hasTarget != true || glyphKey == null ||
                (glyphs = glyphMap?.GetValue(null) as IDictionary) == null) return fallback;

            string Lookup(string deviceName)
            {
                if (string.IsNullOrEmpty(deviceName)) return null;
                var key = glyphKey.Invoke(new object[] { deviceName, target.elementIdentifierId });
                return glyphs[key] as string;
            }
            return Lookup(shortcutDevice.name) ?? Lookup(shortcutDevice.hardwareName) ?? fallback;
        }

        /// <summary>
        /// Triggers may be mapped as a full axis or only as one half; the full target is preferred,
        /// then the positive half if it has a control, then the negative half.
        /// </summary>
        private string TriggerGlyph(IControllerTemplateAxis trigger, string fallback)
        {
            var source = trigger?.source;
            var target = source?.fullTarget;
            if (target?.hasTarget != true)
                target = source?.positiveTarget?.hasTarget == true ? source.positiveTarget : source?.negativeTarget;
            return ShortcutGlyph(target, fallback);
        }

        /// <summary>
        /// Decides whether this view may act on controller input. This requires an active view and
        /// scoreboard, an event system with a player, the scoreboard's layer on top if a layer key
        /// is active, a matching local user with no pause screen and no prompt the plugin reports
        /// as blocking, and a selection that is empty, inactive or inside the scoreboard.
        /// </summary>
        internal bool HasScoreboardOwnership()
        {
            if (!isActiveAndEnabled || !scoreboard || !scoreboard.isActiveAndEnabled || !eventSystem || eventSystem.player == null ||
                (scoreboardLayer && scoreboardLayer.isActiveAndEnabled && !scoreboardLayer.representsTopLayer))
                return false;
            if (controllerUser == null || controllerUser.eventSystem != eventSystem)
                controllerUser = LocalUserManager.FindLocalUser(eventSystem.player);
            if (controllerUser == null || controllerUser.eventSystem != eventSystem ||
                controllerUser.pauseScreenController || plugin.HasBlockingControllerPrompt(controllerUser))
                return false;
            var selection = eventSystem.currentSelectedGameObject;
            return !selection || !selection.activeInHierarchy || selection.transform.IsChildOf(scoreboard.transform);
        }

        /// <summary>
        /// Per-frame controller entry point, called for each event system; calls for other players'
        /// event systems are ignored.
        /// </summary>
        internal void UpdateController(MPEventSystem owner)
        {
            if (owner != eventSystem) return;
            // Losing control runs cleanup once: a RemoveStack focus falls back to its stack, the
            // border is hidden, details show the mouse hover again, and shortcut state and hints
            // are reset. The pending flag makes the next takeover restore focus.
            if (!IsGamepad || !HasScoreboardOwnership())
            {
                if (controllerWasActive)
                {
                    if (queueFocus.Section == QueueSection.RemoveStack)
                        queueFocus = new(QueueSection.Stacks, queueFocus.Index);
                    SetFocusHighlight(null);
                    UpdateFocusDetails(new(QueueSection.Tabs, 0));
                    if (!IsGamepad && hoveredTile != null && hoveredTile.button.gameObject.activeInHierarchy)
                        ShowItem(hoveredTile);
                    ResetQueueShortcuts();
                    UpdateControllerHints();
                }
                controllerWasActive = false;
                controllerFocusPending = true;
                return;
            }
            // Nothing is read on the frame BeginControllerOpen ran; focus is taken from the next
            // frame on.
            if (Time.frameCount == openFrame) return;
            // This can run before the view's Update, so a queue that a cube has just changed is
            // shown before focus is put on its stacks.
            if (queueVisible) RefreshQueue();
            // Taking control covers both a fresh open, where focus is still pending, and a gamepad
            // becoming active again after mouse or keyboard use.
            var takingControl = controllerFocusPending || !controllerWasActive;
            if (!controllerWasActive || rightStickWasSelected != plugin.UseRightStick)
            {
                rightStickWasSelected = plugin.UseRightStick;
                heldDirection = MoveDirection.None;
                UpdateControllerHints();
            }
            controllerWasActive = true;
            controllerFocusPending = false;
            // On a takeover, the queue tab restores its remembered focus. The players tab sends
            // focus to the COMMAND QUEUE tab the first time after an open and back to the
            // scoreboard on later takeovers. While already in control, a lost queue selection is
            // recovered; on the players tab the native selection is remembered.
            if (takingControl)
            {
                if (queueVisible) RestoreQueueFocus();
                else if (!openedWithController) SetControllerFocus(new(QueueSection.Tabs, 1));
                else RestorePlayersFocus();
                openedWithController = true;
            }
            else if (queueVisible && !HasCurrentQueueSelection()) RecoverControllerSelection();
            else RememberPlayersSelection();
            var player = owner.player;
            // Read every frame, even when another input wins below, so trigger held-state keeps
            // tracking the hardware.
            var shortcut = ReadQueueShortcut(player);
            // Input priority: the back action returns to players; then queue shortcuts; then the
            // two tab actions. Only when none of these fired does stick or d-pad navigation run.
            // Each handled input records the frame so other handlers see it as used.
            if (queueVisible && player.GetButtonDown(15))
            {
                controllerActionFrame = Time.frameCount;
                SetView(false);
            }
            else if (queueVisible && shortcut != QueueShortcut.None)
            {
                controllerActionFrame = Time.frameCount;
                switch (shortcut)
                {
                    case QueueShortcut.NextSource: CycleItemSource(); break;
                    case QueueShortcut.NextQualityLevel: CycleQualityLevel(); break;
                    case QueueShortcut.RemoveOne: RemoveOneWithController(); break;
                    // Only the two tier shortcuts reach the default case: NextTier steps +1 and
                    // PreviousTier -1.
                    default: CycleTier(shortcut == QueueShortcut.NextTier ? 1 : -1); break;
                }
            }
            else if (player.GetButtonDown(29))
            {
                controllerActionFrame = Time.frameCount;
                if (queueVisible) SetView(false);
            }
            else if (player.GetButtonDown(30))
            {
                controllerActionFrame = Time.frameCount;
                if (!queueVisible) SetView(true);
            }
            else if (queueVisible) MoveWithNavigationInput();
        }

        /// <summary>
        /// The first frame of a new direction moves at once and sets the next allowed time. While
        /// the same direction is held, another move happens only after the delay QueueNavigation
        /// gives for repeats at the plugin's sensitivity. Nothing moves unless a QueueButton is
        /// selected.
        /// </summary>
        private void MoveWithNavigationInput()
        {
            var current = ReadNavigationDirection();
            var previous = heldDirection;
            heldDirection = current;
            var repeating = current == previous;
            if (current == MoveDirection.None || repeating && Time.unscaledTime < nextNavigationMove) return;
            nextNavigationMove = Time.unscaledTime +
                QueueNavigation.NavigationRepeatDelay(repeating, plugin.ControllerSensitivity);
            var selectedObject = eventSystem.currentSelectedGameObject;
            var selected = selectedObject ? selectedObject.GetComponent<QueueButton>() : null;
            if (!selected) return;
            MoveControllerFocus(selected, current);
            controllerActionFrame = Time.frameCount;
        }

        /// <summary>
        /// With the right stick, input below 0.6 on both axes is ignored, and the larger axis
        /// decides, with ties going horizontal: (0.7, -0.65) gives Right and (0.3, 0.8) gives Up.
        /// The d-pad checks left, right, up, then down, and the first pressed one wins.
        /// </summary>
        private MoveDirection ReadNavigationDirection()
        {
            if (plugin.UseRightStick)
            {
                var stick = shortcutGamepad?.rightStick;
                var horizontal = stick?.horizontal?.value ?? 0;
                var vertical = stick?.vertical?.value ?? 0;
                if (Mathf.Max(Mathf.Abs(horizontal), Mathf.Abs(vertical)) < 0.6f) return MoveDirection.None;
                return Mathf.Abs(horizontal) >= Mathf.Abs(vertical)
                    ? horizontal > 0 ? MoveDirection.Right : MoveDirection.Left
                    : vertical > 0 ? MoveDirection.Up : MoveDirection.Down;
            }
            var dPad = shortcutGamepad?.dPad;
            return dPad?.left?.value == true ? MoveDirection.Left
                : dPad?.right?.value == true ? MoveDirection.Right
                : dPad?.up?.value == true ? MoveDirection.Up
                : dPad?.down?.value == true ? MoveDirection.Down : MoveDirection.None;
        }

        /// <summary>
        /// Uses the last active joystick, or the first gamepad-template controller if none was
        /// active. When the device changes, held-trigger flags are seeded from the previous frame's
        /// values, so a trigger already down on the new device isn't read as a fresh press.
        /// Priority is Y, then stick click (only with the Quality source), then X, then triggers;
        /// both triggers or neither give None.
        /// </summary>
        private QueueShortcut ReadQueueShortcut(Player player)
        {
            var device = player.controllers.GetLastActiveController(ControllerType.Joystick)
                      ?? player.controllers.GetFirstControllerWithTemplate<IGamepadTemplate>();
            if (device != shortcutDevice)
            {
                shortcutDevice = device;
                shortcutGamepad = device?.GetTemplate<IGamepadTemplate>();
                heldDirection = MoveDirection.None;
                leftTriggerHeld = shortcutGamepad?.leftTrigger?.valuePrev >= QueueNavigation.TriggerPressPoint;
                rightTriggerHeld = shortcutGamepad?.rightTrigger?.valuePrev >= QueueNavigation.TriggerPressPoint;
                UpdateControllerHints();
            }
            if (shortcutGamepad == null) return QueueShortcut.None;
            var left = QueueNavigation.TriggerPressed(shortcutGamepad.leftTrigger?.value ?? 0, ref leftTriggerHeld);
            var right = QueueNavigation.TriggerPressed(shortcutGamepad.rightTrigger?.value ?? 0, ref rightTriggerHeld);
            if (shortcutGamepad.y?.justPressed == true) return QueueShortcut.NextSource;
            if (plugin.ActiveSource == ItemSource.Quality && shortcutGamepad.rightStick?.press?.justPressed == true) return QueueShortcut.NextQualityLevel;
            if (shortcutGamepad.x?.justPressed == true) return QueueShortcut.RemoveOne;
            if (left == right) return QueueShortcut.None;
            return right ? QueueShortcut.NextTier : QueueShortcut.PreviousTier;
        }

        /// <summary>
        /// Forgetting the device makes the next ReadQueueShortcut treat its gamepad as new and
        /// reseed trigger state.
        /// </summary>
        private void ResetQueueShortcuts()
        {
            shortcutDevice = null;
            shortcutGamepad = null;
            leftTriggerHeld = rightTriggerHeld = false;
            heldDirection = MoveDirection.None;
        }

        /// <summary>
        /// Cycles Official → All → Quality → Official. When quality isn't supported, All goes
        /// straight back to Official.
        /// </summary>
        private void CycleItemSource()
        {
            switch (plugin.ActiveSource)
            {
                case ItemSource.Official: SetSource(ItemSource.All); break;
                case ItemSource.All when plugin.QualitySupported: SetSource(ItemSource.Quality); break;
                default: SetSource(ItemSource.Official); break;
            }
        }

        /// <summary>
        /// Steps from All to Uncommon, then moves the single flag one bit left for each level, and
        /// goes from Legendary back to All.
        /// </summary>
        private void CycleQualityLevel()
        {
            var current = plugin.BrowserQualityLevels.Value;
            var next = current == QualityLevels.All ? QualityLevels.Uncommon
                : current == QualityLevels.Legendary ? QualityLevels.All : (QualityLevels)((int)current << 1);
            SetQualityLevels(next);
        }

        /// <summary>
        /// Removes the last queued entry by default; the index is -1 on an empty queue. If the
        /// selected button matches queueFocus on a stack, it removes the first entry of that stack
        /// instead, and does nothing when that stack no longer holds the remembered entry. The
        /// queue is refreshed only when RemoveAtOverall reports a removal.
        /// </summary>
        private void RemoveOneWithController()
        {
            var queue = plugin.Queues;
            var index = queue.GetAllItems().Count - 1;
            if (queueFocus.Section == QueueSection.Stacks || queueFocus.Section == QueueSection.RemoveStack)
            {
                var selectedObject = eventSystem.currentSelectedGameObject;
                var selected = selectedObject ? selectedObject.GetComponent<QueueButton>() : null;
                if (selected && selected.Focus.Section == queueFocus.Section && selected.Focus.Index == queueFocus.Index)
                {
                    if (!HasCurrentStack(queueFocus.Index)) return;
                    index = queueStacks[queueFocus.Index].StartIndex;
                }
            }
            if (queue.RemoveAtOverall(index, false)) RefreshQueue();
        }

        /// <summary>
        /// Hints appear only for a gamepad whose template reports the control; the stick-click hint
        /// also needs the quality level row to be visible.
        /// </summary>
        private void UpdateFilterShortcutHints()
        {
            cycleSourceHint.gameObject.SetActive(IsGamepad && shortcutGamepad?.y?.exists == true);
            cycleQualityHint.gameObject.SetActive(IsGamepad &&
                qualityControls.gameObject.activeSelf && shortcutGamepad?.rightStick?.press?.exists == true);
        }

        /// <summary>
        /// When the trigger hints appear or disappear, the tier viewport narrows from .02–.98 to
        /// .068–.932 to make room (or widens back), the strip is laid out again and the selected
        /// tab is scrolled into view. Filter and remove-one hints and the bottom help line are
        /// rebuilt every time.
        /// </summary>
        private void UpdateShortcutHint()
        {
            var show = IsGamepad && shortcutGamepad?.leftTrigger?.exists == true &&
                shortcutGamepad.rightTrigger?.exists == true;
            if (previousTierHint.gameObject.activeSelf != show)
            {
                previousTierHint.gameObject.SetActive(show);
                nextTierHint.gameObject.SetActive(show);
                Place(tierViewport, show ? .068f : .020f, .838f, show ? .932f : .980f, .915f);
                LayoutTierStrip(tierCount);
                var currentTier = tierTabs.FindIndex(0, tierCount, tab => tab.tier == tier);
                if (currentTier >= 0) RevealTier(currentTier);
            }
            if (show)
            {
                previousTierHint.text = TriggerGlyph(shortcutGamepad.leftTrigger, "LT");
                nextTierHint.text = TriggerGlyph(shortcutGamepad.rightTrigger, "RT");
            }
            cycleSourceHint.text = ShortcutGlyph(shortcutGamepad?.y?.source?.target, "Y");
            cycleQualityHint.text = ShortcutGlyph(shortcutGamepad?.rightStick?.press?.source?.target, "R3");
            UpdateFilterShortcutHints();
            removeOneHint.text = IsGamepad && shortcutGamepad?.x?.exists == true
                ? ShortcutGlyph(shortcutGamepad.x.source?.target, "[X]") + "  REMOVE ONE" : "";
            var stickHint = plugin.UseRightStick ? "[RS]" : "[D-PAD]";
            controllerShortcutHint.text = IsGamepad
                ? stickHint + "  MOVE  ·  " + confirmHint + "  SELECT  ·  " + backHint + "  PLAYERS"
                : "";
        }

        /// <summary>
        /// Moves to the neighbouring tier tab from a trigger press; needs at least two visible
        /// tabs. If a pick is focused, its column is kept, so index 19 in an 8-column grid gives
        /// column 3, and the focus lands on that column in the new tier. Clearing focusedPickup
        /// stops ResolveQueueFocus from searching the new tier for the old pickup.
        /// </summary>
        private void CycleTier(int direction)
        {
            if (itemsDirty) RefreshItems();
            if (tierCount < 2) return;
            var current = tierTabs.FindIndex(0, tierCount, tab => tab.tier == tier);
            var next = QueueNavigation.CycleTierIndex(current, tierCount, direction);
            var currentSelection = eventSystem.currentSelectedGameObject;
            var selected = currentSelection ? currentSelection.GetComponent<QueueButton>() : null;
            var pickIndex = selected && selected.Focus.Section == QueueSection.Picks
                ? selected.Focus.Index % QueueNavigation.PickColumns : -1;
            if (pickIndex >= 0)
            {
                queueFocus = new(QueueSection.Picks, pickIndex);
                focusedPickup = null;
            }
            SelectTier(tierTabs[next].tier);
            UpdateNavigationRows();
            RevealTier(next);
            SetControllerFocus(navigation.FocusAfterTierChange(next, pickIndex));
        }

        /// <summary>
        /// Records the hand-off frame for ShouldBlockControllerGameplay, drops any held direction,
        /// and turns a RemoveStack focus back into its stack, since that button is hidden while the
        /// players tab shows.
        /// </summary>
        private void BeginControllerHandoff()
        {
            handoffFrame = Time.frameCount;
            heldDirection = MoveDirection.None;
            if (queueFocus.Section == QueueSection.RemoveStack)
                queueFocus = new(QueueSection.Stacks, queueFocus.Index);
        }

        /// <summary>
        /// Blocks gameplay controller input for this player during the hand-off frame and the next,
        /// and for as long as the queue tab is shown with a gamepad owning the scoreboard.
        /// </summary>
        internal bool ShouldBlockControllerGameplay(MPEventSystem owner) =>
            owner == eventSystem && (Time.frameCount - handoffFrame <= 1 ||
            queueVisible && IsGamepad && HasScoreboardOwnership());

        /// <summary>
        /// A native selection is an active object inside the scoreboard but outside this view.
        /// </summary>
        private bool IsNativeSelection(GameObject selection) => selection && selection.activeInHierarchy &&
            selection.transform.IsChildOf(scoreboard.transform) && !selection.transform.IsChildOf(root);

        private void RememberPlayersSelection()
        {
            var selection = eventSystem.currentSelectedGameObject;
            if (IsValidPlayersSelection(selection)) playersSelection = selection;
        }

        /// <summary>
        /// Focus goes back to the remembered scoreboard selection, else the first scoreboard strip
        /// if one exists, else the PLAYERS tab.
        /// </summary>
        private void RestorePlayersFocus()
        {
            if (IsValidPlayersSelection(playersSelection)) eventSystem.SetSelectedObject(playersSelection);
            else if (scoreboard.GetComponentInChildren<ScoreboardStrip>()) scoreboard.SelectFirstScoreboardStrip();
            else SetControllerFocus(new(QueueSection.Tabs, 0));
        }

        /// <summary>
        /// A native object without a Selectable counts as valid; one with a Selectable must be
        /// active and interactable.
        /// </summary>
        private bool IsValidPlayersSelection(GameObject selection)
        {
            if (!IsNativeSelection(selection)) return false;
            var selectable = selection.GetComponent<Selectable>();
            return !selectable || selectable.IsActive() && selectable.IsInteractable();
        }

        /// <summary>
        /// Lets "up" from a scoreboard strip button reach the PLAYERS tab when the native target is
        /// missing or lies outside the scoreboard; in every other case, including the queue tab or
        /// no gamepad ownership, the native target is kept.
        /// </summary>
        internal Selectable NavigateUpFromPlayers(MPButton button, Selectable nativeTarget)
        {
            if (queueVisible || !IsGamepad || !HasScoreboardOwnership() ||
                eventSystem.currentSelectedGameObject != button.gameObject ||
                !IsNativeSelection(button.gameObject)) return nativeTarget;
            var strip = scoreboard.GetComponentInChildren<ScoreboardStrip>();
            return strip && button.transform.IsChildOf(strip.transform) &&
                (!nativeTarget || !IsNativeSelection(nativeTarget.gameObject)) ? playersTab : nativeTarget;
        }

        /// <summary>
        /// Checks that a controller confirm acts on what focus actually points at. Tabs always
        /// pass. A pick passes only if the same pickup still sits at that index, and a stack only
        /// if it still starts with the remembered entry; nothing passes if an action was already
        /// used this frame.
        /// </summary>
        internal bool CanSubmitControllerButton(QueueButton button)
        {
            if (ConsumedControllerAction || !HasScoreboardOwnership() ||
                eventSystem.currentSelectedGameObject != button.gameObject) return false;
            var focus = button.Focus;
            if (focus.Section == QueueSection.Tabs) return true;
            if (!queueVisible || focus.Section != queueFocus.Section || focus.Index != queueFocus.Index) return false;
            if (focus.Section == QueueSection.Picks) return GetPick(focus.Index) == focusedPickup;
            if (focus.Section == QueueSection.Stacks || focus.Section == QueueSection.RemoveStack)
                return HasCurrentStack(focus.Index);
            return true;
        }
        internal void RecordControllerConfirm() => confirmFrame = Time.frameCount;

        /// <summary>
        /// A selection counts as current if it is an active tab button or matches queueFocus's
        /// section and index.
        /// </summary>
        private bool HasCurrentQueueSelection()
        {
            var selectedObject = eventSystem.currentSelectedGameObject;
            var selected = selectedObject && selectedObject.activeInHierarchy
                ? selectedObject.GetComponent<QueueButton>() : null;
            if (!selected) return false;
            return selected.Focus.Section == QueueSection.Tabs ||
                selected.Focus.Section == queueFocus.Section && selected.Focus.Index == queueFocus.Index;
        }

        /// <summary>
        /// True only while queueStacks matches the live queue and the stack at index still begins
        /// with the remembered entry, compared with ==. An index out of range gives false.
        /// </summary>
        private bool HasCurrentStack(int index)
        {
            if (displayedQueue != plugin.Queues || focusedStackQueue != displayedQueue ||
                displayedQueue.Version != queueVersion || index < 0 || index >= queueStacks.Count) return false;
            var entries = displayedQueue.GetAllItems();
            return entries[queueStacks[index].StartIndex] == focusedStackEntry;
        }

        /// <summary>
        /// Moves focus from button one step in direction. Right and Up are +1 and Left and Down are
        /// -1 on their axes. On the players tab, down hands focus back to the scoreboard instead.
        /// </summary>
        internal void MoveControllerFocus(QueueButton button, MoveDirection direction)
        {
            if (!IsGamepad || ConsumedControllerAction || !HasScoreboardOwnership() ||
                eventSystem.currentSelectedGameObject != button.gameObject) return;
            if (!queueVisible && direction == MoveDirection.Down)
            {
                RestorePlayersFocus();
                return;
            }
            UpdateNavigationRows();
            var columnStep = direction == MoveDirection.Left ? -1 : direction == MoveDirection.Right ? 1 : 0;
            var rowStep = direction == MoveDirection.Down ? -1 : direction == MoveDirection.Up ? 1 : 0;
            SetControllerFocus(navigation.Move(button.Focus, columnStep, rowStep));
        }

        /// <summary>
        /// Only tab buttons are handled here: they get the border and the tab help text. Other
        /// sections set their highlight through SetControllerFocus.
        /// </summary>
        internal void SelectControllerButton(QueueButton button)
        {
            if (!IsGamepad || controllerFocusPending || !HasScoreboardOwnership()) return;
            if (button.Focus.Section == QueueSection.Tabs)
            {
                SetFocusHighlight(button);
                UpdateFocusDetails(button.Focus);
            }
        }

        internal bool IsControllerInput => IsGamepad;

        /// <summary>
        /// Navigation counts are refreshed before resolving, so the chosen index is checked against
        /// the current lists.
        /// </summary>
        private void RestoreQueueFocus()
        {
            UpdateNavigationRows();
            SetControllerFocus(ResolveQueueFocus());
        }

        /// <summary>
        /// Leaves a selected tab alone; any other selection that isn't a QueueButton, or a missing
        /// one, is replaced with the resolved queue focus.
        /// </summary>
        private void RecoverControllerSelection()
        {
            if (!queueVisible || controllerFocusPending || !IsGamepad || !HasScoreboardOwnership()) return;
            var selection = eventSystem.currentSelectedGameObject;
            var selected = selection ? selection.GetComponent<QueueButton>() : null;
            if (selected && selected.Focus.Section == QueueSection.Tabs) return;
            RestoreQueueFocus();
        }

        /// <summary>
        /// Turns the remembered focus into one valid now. Stacks try the same index, then any stack
        /// holding the remembered entry, then navigation's recovery. Picks try the same index, then
        /// a search for the same pickup, then recovery. Tiers search for the remembered tier, then
        /// clamp the index. Filters use the remembered button. Anything left over goes to the
        /// active source button.
        /// </summary>
        private QueueFocus ResolveQueueFocus()
        {
            switch (queueFocus.Section)
            {
                case QueueSection.Stacks:
                case QueueSection.RemoveStack:
                {
                    if (HasCurrentStack(queueFocus.Index)) return queueFocus;
                    var index = FindFocusedStack();
                    if (index >= 0) return new(QueueSection.Stacks, index);
                    return navigation.RecoverStack(queueFocus.Index);
                }
                case QueueSection.Picks:
                    if (focusedPickup != null && GetPick(queueFocus.Index) == focusedPickup) return queueFocus;
                    if (focusedPickup != null)
                        for (var i = 0; i < navigation.PickCount; i++)
                            if (GetPick(i) == focusedPickup) return new(QueueSection.Picks, i);
                    return navigation.RecoverPick(queueFocus.Index);
                case QueueSection.Tiers:
                    for (var i = 0; i < navigation.TierCount; i++)
                        if (tierTabs[i].tier == focusedTier) return new(QueueSection.Tiers, i);
                    if (navigation.TierCount > 0)
                        return new(QueueSection.Tiers, Mathf.Clamp(queueFocus.Index, 0, navigation.TierCount - 1));
                    break;
                case QueueSection.Filters when focusedFilter && filterButtons.Contains(focusedFilter):
                    return new(QueueSection.Filters, filterButtons.IndexOf(focusedFilter));
            }
            return ActiveSourceFocus();
        }

        /// <summary>
        /// Math.Max turns a missing button's -1 into index 0, the first filter.
        /// </summary>
        private QueueFocus ActiveSourceFocus()
        {
            var active = plugin.ActiveSource switch
            {
                ItemSource.All => allItemsButton,
                ItemSource.Quality => qualityButton,
                _ => officialButton,
            };
            return new(QueueSection.Filters, Math.Max(0, filterButtons.IndexOf(active)));
        }

        /// <summary>
        /// The single place that moves controller focus. The RemoveStack button is made visible
        /// before resolving, because hidden buttons are rejected. An unusable pick falls back to
        /// the first filter. Only non-tab focus updates queueFocus and the remembered pickup, tier,
        /// filter or stack.
        /// </summary>
        private void SetControllerFocus(QueueFocus focus)
        {
            if (!HasScoreboardOwnership()) return;
            if (focus.Section == QueueSection.RemoveStack)
            {
                ((QueueButton)removeStackButton).Focus = focus;
                removeStackButton.gameObject.SetActive(true);
            }
            var button = ResolveButton(focus, true);
            if (!button || !button.gameObject.activeInHierarchy || !button.IsInteractable())
            {
                if (focus.Section == QueueSection.Picks) SetControllerFocus(new(QueueSection.Filters, 0));
                return;
            }
            if (focus.Section != QueueSection.Tabs)
            {
                queueFocus = focus;
                if (focus.Section == QueueSection.Picks) focusedPickup = GetPick(focus.Index);
                if (focus.Section == QueueSection.Tiers) focusedTier = tierTabs[focus.Index].tier;
                if (focus.Section == QueueSection.Filters) focusedFilter = button;
                if (focus.Section == QueueSection.Stacks || focus.Section == QueueSection.RemoveStack)
                    RememberStack(focus.Index);
            }
            // An already-selected border must follow keyboard/controller moves too.
            if (eventSystem.currentSelectedGameObject != button.gameObject)
                eventSystem.SetSelectedObject(button.gameObject);
            SetFocusHighlight((QueueButton)button);
            UpdateFocusDetails(focus);
        }

        /// <summary>
        /// Stores the stack's first entry so later refreshes can find the same stack by identity
        /// rather than by index.
        /// </summary>
        private void RememberStack(int index)
        {
            focusedStackQueue = displayedQueue;
            focusedStackEntry = displayedQueue.GetAllItems()[queueStacks[index].StartIndex];
        }

        /// <summary>
        /// Searches every entry of every stack, so the remembered entry is still found when it is
        /// no longer the first entry of its stack. Returns -1 when nothing is remembered or the
        /// copy is out of date.
        /// </summary>
        private int FindFocusedStack()
        {
            if (focusedStackEntry == null || focusedStackQueue != displayedQueue) return -1;
            var entries = displayedQueue.GetAllItems();
            if (displayedQueue.Version != queueVersion) return -1;
            for (var stackIndex = 0; stackIndex < queueStacks.Count; stackIndex++)
            {
                var stack = queueStacks[stackIndex];
                for (var offset = 0; offset < stack.Count; offset++)
                    if (entries[stack.StartIndex + offset] == focusedStackEntry) return stackIndex;
            }
            return -1;
        }

        /// <summary>
        /// Removes the whole focused stack only for a gamepad whose focus is on the RemoveStack
        /// button and whose stack still passes CanSubmitControllerButton.
        /// </summary>
        private void RemoveFocusedStack()
        {
            if (!IsGamepad || queueFocus.Section != QueueSection.RemoveStack ||
                !CanSubmitControllerButton((QueueButton)removeStackButton)) return;
            displayedQueue.RemoveAtOverall(queueStacks[queueFocus.Index].StartIndex, true);
            RefreshQueue();
        }

        /// <summary>
        /// Moves the one focus border under the button and makes it the last sibling so it draws
        /// above the tile; passing null hides it.
        /// </summary>
        private void SetFocusHighlight(QueueButton button)
        {
            if (!focusBorder || highlightedButton == button) return;
            highlightedButton = button;
            focusBorder.SetActive(button);
            if (button)
            {
                focusBorder.transform.SetParent(button.transform, false);
                focusBorder.transform.SetAsLastSibling();
            }
        }

        internal void HideControllerHighlight(QueueButton button)
        {
            if (highlightedButton == button) SetFocusHighlight(null);
        }

        /// <summary>
        /// Shows the REMOVE STACK button only for stack sections, updates the help text, and fills
        /// the details box from the focused stack or pick, clearing it for tabs, filters and tiers.
        /// </summary>
        private void UpdateFocusDetails(QueueFocus focus)
        {
            if (!removeStackButton || !detailText) return;
            var showsStack = focus.Section == QueueSection.Stacks || focus.Section == QueueSection.RemoveStack;
            removeStackButton.gameObject.SetActive(showsStack);
            UpdateQueueHelp(focus.Section);
            var pickup = showsStack ? PickupCatalog.GetPickupDef(queueStacks[focus.Index].Item)
                : focus.Section == QueueSection.Picks ? GetPick(focus.Index) : null;
            if (pickup != null) ShowPickup(pickup);
            else ClearPickupDetails();
        }

        /// <summary>
        /// For a gamepad on a stack, the help text narrows to end at .75 so it doesn't overlap the
        /// REMOVE STACK button at .77–.98; mouse users get the click help at full width.
        /// </summary>
        private void UpdateQueueHelp(QueueSection section)
        {
            var controllerStack = IsGamepad &&
                (section == QueueSection.Stacks || section == QueueSection.RemoveStack);
            Place(queueHelp.rectTransform, .37f, .790f, controllerStack ? .75f : .98f, .830f);
            queueHelp.text = !IsGamepad ? "LEFT-CLICK TO REMOVE ONE  ·  RIGHT-CLICK TO REMOVE STACK"
                : section == QueueSection.RemoveStack ? confirmHint + "  REMOVE STACK"
                : controllerStack ? confirmHint + "  REMOVE ONE  ·  UP  REMOVE STACK"
                : section == QueueSection.Picks ? confirmHint + "  ADD ONE" : "";
        }

        /// <summary>
        /// Maps a pick index to a pickup through the item list on a tier tab or the equipment list
        /// on the equipment tab; indexes outside the combined count give null.
        /// </summary>
        private PickupDef GetPick(int index)
        {
            if (index < 0 || index >= visibleItems.Count + visibleEquipment.Count) return null;
            var pickup = tier.HasValue
                ? PickupCatalog.FindPickupIndex(visibleItems[index].itemIndex)
                : PickupCatalog.FindPickupIndex(visibleEquipment[index].equipmentIndex);
            return PickupCatalog.GetPickupDef(pickup);
        }

        /// <summary>
        /// Gives navigation the current section sizes. The filter list is rebuilt in on-screen
        /// order and each button's Focus index reset to its position; with quality and its level
        /// row visible, Official is 0, All 1, Quality 2, All levels 3 and the four levels 4–7. On
        /// the players tab every count is zero.
        /// </summary>
        private void UpdateNavigationRows()
        {
            if (!queueVisible)
            {
                navigation.PickCount = navigation.StackCount = navigation.TierCount = navigation.FilterCount = 0;
                return;
            }
            filterButtons.Clear();
            filterButtons.Add(officialButton);
            filterButtons.Add(allItemsButton);
            if (qualityButton.gameObject.activeInHierarchy) filterButtons.Add(qualityButton);
            if (qualityControls.gameObject.activeInHierarchy)
            {
                filterButtons.Add(allLevelsButton);
                filterButtons.AddRange(levelButtons);
            }
            navigation.FilterCount = filterButtons.Count;
            for (var i = 0; i < filterButtons.Count; i++) ((QueueButton)filterButtons[i]).Focus = new(QueueSection.Filters, i);
            navigation.TierCount = tierCount;
            navigation.StackCount = queueStacks.Count;
            navigation.PickCount = visibleItems.Count + visibleEquipment.Count;
            navigation.FirstVisibleStack = queueGrid.FirstVisibleIndex;
            navigation.FirstVisiblePick = itemGrid.FirstVisibleIndex;
        }

        /// <summary>
        /// Finds the button for a focus. With reveal set, the tier strip or grid scrolls so the
        /// target exists and shows; a grid tile that can't be revealed gives null.
        /// </summary>
        private Button ResolveButton(QueueFocus focus, bool reveal)
        {
            switch (focus.Section)
            {
                case QueueSection.Tabs:
                    return focus.Index == 0 ? playersTab : queueTab;
                case QueueSection.Filters:
                    return filterButtons[focus.Index];
                case QueueSection.Tiers:
                    if (reveal) RevealTier(focus.Index);
                    return tierTabs[focus.Index].button;
                case QueueSection.RemoveStack:
                    return removeStackButton;
                case QueueSection.Stacks:
                case QueueSection.Picks:
                    var tile = (focus.Section == QueueSection.Picks ? itemGrid : queueGrid).Reveal(focus.Index);
                    return tile ? tileLookup[tile].button : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Horizontal centre in root space, used by navigation to pick the nearest item when moving
        /// between sections: grid sections give a column centre, other sections the centre of their
        /// button.
        /// </summary>
        private float GetFocusCenter(QueueSection section, int index)
        {
            if (section == QueueSection.Stacks || section == QueueSection.Picks)
                return root.InverseTransformPoint((section == QueueSection.Stacks ? queueGrid : itemGrid).ColumnCenter(index)).x;
            var rect = (RectTransform)ResolveButton(new(section, index), false).transform;
            return root.InverseTransformPoint(rect.TransformPoint(rect.rect.center)).x;
        }

        /// <summary>
        /// The tier strip is a clipped viewport with horizontal, clamped scrolling. The bar starts
        /// with zero width, anchored and pivoted on the left, and LayoutTierStrip later sizes it to
        /// fit the tabs.
        /// </summary>
        private void InitializeTierStrip()
        {
            tierViewport = Box("Rarity scroll", panel, .02f, .838f, .98f, .915f, Color.clear);
            tierViewport.gameObject.AddComponent<RectMask2D>();
            tierBar = Rect("Item tiers", tierViewport, 0, 0, 0, 1);
            tierBar.pivot = new(0, .5f);
            tierScroll = tierViewport.gameObject.AddComponent<ScrollRect>();
            tierScroll.viewport = tierViewport;
            tierScroll.content = tierBar;
            tierScroll.horizontal = true;
            tierScroll.vertical = false;
            tierScroll.movementType = ScrollRect.MovementType.Clamped;
            previousTierHint = MakeShortcutHint("LT", .02f, .838f, .063f, .915f);
            nextTierHint = MakeShortcutHint("RT", .937f, .838f, .98f, .915f);
        }

        /// <summary>
        /// Glyph hints auto-size between 16 and 28 on one line and start hidden until a matching
        /// gamepad is found.
        /// </summary>
        private TextMeshProUGUI MakeShortcutHint(string fallback, float left, float bottom, float right, float top)
        {
            var label = Label(panel, fallback, 28, TextAlignmentOptions.Center, Color.white);
            Place(label.rectTransform, left, bottom, right, top);
            label.enableWordWrapping = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = 16;
            label.fontSizeMax = 28;
            label.gameObject.SetActive(false);
            return label;
        }

        /// <summary>
        /// Each tab is at least 114 units wide. With a 1000-wide viewport, 6 tabs get 166.7 each
        /// and fit; 10 tabs get 114 each, a 1140-wide bar, and the position is clamped between -140
        /// and 0.
        /// </summary>
        private void LayoutTierStrip(int count)
        {
            tierCount = count;
            var viewportWidth = tierViewport.rect.width;
            tierWidth = Mathf.Max(114, viewportWidth / Math.Max(1, count));
            tierBar.sizeDelta = new(tierWidth * count, 0);
            tierBar.anchoredPosition = new(
                Mathf.Clamp(tierBar.anchoredPosition.x, Mathf.Min(0, viewportWidth - tierBar.sizeDelta.x), 0), 0);
            for (var i = 0; i < count; i++)
            {
                ((QueueButton)tierTabs[i].button).Focus = new(QueueSection.Tiers, i);
                Place((RectTransform)tierTabs[i].button.transform, (float)i / count, 0, (float)(i + 1) / count, 1, 2);
            }
        }

        /// <summary>
        /// Scrolls as little as needed to show the whole tab. With 114-wide tabs, a 1000-wide
        /// viewport and index 9 while at the start, the target is max(10 × 114 − 1000, min(0,
        /// 1026)) = 140, so the bar moves to -140. Stopping movement keeps scroll inertia from
        /// undoing the jump.
        /// </summary>
        private void RevealTier(int index)
        {
            var viewportWidth = tierViewport.rect.width;
            var left = -tierBar.anchoredPosition.x;
            var target = Mathf.Max((index + 1) * tierWidth - viewportWidth,
                Mathf.Min(left, index * tierWidth));
            if (Mathf.Approximately(target, left)) return;
            tierScroll.StopMovement();
            tierBar.anchoredPosition = new(-target, 0);
        }

        /// <summary>
        /// Four 3-unit strips along the bottom, top, left and right edges of whatever button the
        /// border is moved under; it starts hidden.
        /// </summary>
        private static GameObject MakeFocusBorder(RectTransform parent)
        {
            var border = Rect("Controller focus", parent, 0, 0, 1, 1);
            AddFocusEdge(border, Vector2.zero, Vector2.right, Vector2.zero, new(0, 3));
            AddFocusEdge(border, Vector2.up, Vector2.one, new(0, -3), Vector2.zero);
            AddFocusEdge(border, Vector2.zero, Vector2.up, Vector2.zero, new(3, 0));
            AddFocusEdge(border, Vector2.right, Vector2.one, new(-3, 0), Vector2.zero);
            border.gameObject.SetActive(false);
            return border.gameObject;
        }

        private static void AddFocusEdge(RectTransform border, Vector2 min, Vector2 max,
            Vector2 offsetMin, Vector2 offsetMax)
        {
            var edge = Box("Edge", border, min.x, min.y, max.x, max.y, Accent);
            edge.offsetMin = offsetMin;
            edge.offsetMax = offsetMax;
            edge.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// One pooled grid tile. index is -1 for item tiles and a stack's first overall queue
        /// position for queued tiles; boundQueue and queueVersion record which queue state the tile
        /// was bound against.
        /// </summary>
        private sealed class Tile
        {
            public Button button;
            public Image icon;
            public TextMeshProUGUI fallback;
            public TextMeshProUGUI badge;
            public PickupDef pickup;
            public int index;
            public int queueVersion;
            public TierQueues<QueueGroup, PickupIndex> boundQueue;
        }

        /// <summary>
        /// A pooled tier tab; a null tier marks the equipment tab.
        /// </summary>
        private sealed class TierTab
        {
            public Button button;
            public TextMeshProUGUI label;
            public ItemTier? tier;
        }

        /// <summary>
        /// Result of ReadQueueShortcut for one frame; None means no shortcut fired, so navigation
        /// input may run.
        /// </summary>
        private enum QueueShortcut
        {
            None = 0,
            PreviousTier = 1,
            NextTier = 2,
            NextSource = 3,
            NextQualityLevel = 4,
            RemoveOne = 5,
        }
    }
}
