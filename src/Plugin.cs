/*
 * Adds a per-group pickup queue to the in-run scoreboard. When a Command cube picker opens for a
 * local player, the plugin submits the front queued choice instead of showing the picker. Awake
 * binds config, probes three optional plugins by reflection, subscribes to content-pack, run and
 * scoreboard events, and installs two Harmony sets. The picker set defers the prompt display and
 * watches for confirmations; the input set reroutes focus, buttons, cursor and pause while the
 * queue view owns the scoreboard. Per-tier item and equipment lists are built lazily for the
 * current run and dropped when available pickups change or content packs are reassigned. The
 * static active field is how the static Harmony callbacks reach this instance, and OnDestroy
 * undoes every hook and subscription.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using HG;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Artifacts;
using RoR2.UI;
using Rewired;
using Rewired.Integration.UnityUI;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace CommandQueue;

/// <summary>
/// The soft dependencies only order loading. Each optional plugin is looked up at runtime, and if
/// it is absent only the related feature is turned off.
/// </summary>
[BepInPlugin(PluginId, PluginName, "0.5.9")]
[BepInDependency("___riskofthunder.RoR2BepInExPack")]
[BepInDependency(QualityPluginId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(RiskOfOptionsId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(LookingGlassId, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
    private const string PluginId = "ror_mods.commandqueue";
    private const string PluginName = "CommandQueuePlus";
    private const string RiskOfOptionsId = "com.rune580.riskofoptions";
    /// <summary>
    /// Stored in config. With RightStick, CameraIsFocused reports the UI as focused while the
    /// controller queue is open, so the stick stops driving the camera.
    /// </summary>
    private enum QueueControl {
        DPad,
        RightStick
    }
    /// <summary>
    /// These bounds are shared by the config's AcceptableValueRange and the Risk of Options slider,
    /// so both limit the value to 50 through 200 percent.
    /// </summary>
    private const int MinimumSensitivity = 50;
    private const int MaximumSensitivity = 200;
    private ConfigEntry<QueueControl> controllerNavigation;
    private ConfigEntry<int> controllerSensitivity;
    /// <summary>
    /// A shared empty result returned when there is no run or a tier has no entries. Callers get it
    /// as IReadOnlyList, so it is not mutated.
    /// </summary>
    private static readonly ItemDef[] empty = Array.Empty<ItemDef>();
    /// <summary>
    /// Filled from the base game and DLC content packs in IndexOfficialItems. IndexRun intersects
    /// these sets with what the current run allows.
    /// </summary>
    private readonly HashSet<ItemDef> officialItems = new HashSet<ItemDef>();
    private readonly HashSet<EquipmentDef> officialEquipment = new HashSet<EquipmentDef>();
    /// <summary>
    /// These three equipment lists are rebuilt together by IndexRun, and one equipment can appear
    /// in several of them.
    /// </summary>
    private readonly List<EquipmentDef> availableEquipment = new List<EquipmentDef>();
    private readonly List<EquipmentDef> availableOfficialEquipment = new List<EquipmentDef>();
    private readonly List<EquipmentDef> availableQualityEquipment = new List<EquipmentDef>();
    /// <summary>
    /// Keyed by ItemDef.tier. IndexRun rebuilds this dictionary and the next one, and a tier with
    /// no available items has no key.
    /// </summary>
    private readonly Dictionary<ItemTier, List<ItemDef>> allByTier = new Dictionary<ItemTier, List<ItemDef>>();
    private readonly Dictionary<ItemTier, List<ItemDef>> officialByTier = new Dictionary<ItemTier, List<ItemDef>>();
    /// <summary>
    /// The run the cached lists were built for. A null value or a different run makes the next
    /// query call IndexRun.
    /// </summary>
    private Run indexedRun;
    private const string QualityPluginId = "com.Gorakh.ItemQualities";
    /// <summary>
    /// These reflection handles into the Quality plugin's catalog are set only when
    /// FindQualityPlugin accepts the catalog's enum layout. They are nulled again if reading the
    /// catalog throws.
    /// </summary>
    private FieldInfo qualityAvailability;
    private MethodInfo getQualityTier;
    private MethodInfo getEquipmentQualityTier;
    private MethodInfo getEquipmentIndexOfQuality;
    private readonly HashSet<ItemDef> qualityPackItems = new HashSet<ItemDef>();
    private readonly HashSet<EquipmentDef> qualityPackEquipment = new HashSet<EquipmentDef>();
    /// <summary>
    /// Holds only items whose quality maps into the Uncommon to Legendary range, so standard items
    /// have no entry here.
    /// </summary>
    private readonly Dictionary<ItemIndex, QualityLevel> qualityByItem = new Dictionary<ItemIndex, QualityLevel>();
    private readonly Dictionary<EquipmentIndex, QualityLevel> qualityByEquipment = new Dictionary<EquipmentIndex, QualityLevel>();
    /// <summary>
    /// Maps a quality variant's equipment index to its no-quality base definition. This lets
    /// variants share the base's canDrop flag and queue group.
    /// </summary>
    private readonly Dictionary<EquipmentIndex, EquipmentDef> baseEquipmentByVariant = new Dictionary<EquipmentIndex, EquipmentDef>();
    private readonly Dictionary<ItemTier, List<ItemDef>> qualityByTier = new Dictionary<ItemTier, List<ItemDef>>();
    /// <summary>
    /// Set after the Quality catalog has been read successfully once. From then on QualitySupported
    /// returns true without reading it again.
    /// </summary>
    private bool qualityIndexed;
    private const string LookingGlassId = "droppod.lookingglass";
    /// <summary>
    /// Delegates bound directly to LookingGlass static methods. Each stays null if that method is
    /// missing or has a different signature.
    /// </summary>
    private Func<ItemDef, int, CharacterMaster, bool, bool, string> lookingGlassItemDescription;
    private Func<CharacterMaster, EquipmentIndex, string> lookingGlassEquipmentExtras;
    private ConfigEntry<bool> lookingGlassFullDescriptions;
    /// <summary>
    /// Makes description failures log a single warning instead of one per tooltip.
    /// </summary>
    private bool loggedLookingGlassDescriptionFailure;
    private ScoreboardController scoreboard;
    private NativeQueueView queueView;
    private Run queueRun;
    /// <summary>
    /// Replaced by a fresh instance the first time the browser opens in a new run, so queued
    /// entries never carry across runs. Coroutines compare against the instance they captured to
    /// notice the swap.
    /// </summary>
    private TierQueues<QueueGroup, PickupIndex> queues = new TierQueues<QueueGroup, PickupIndex>();
    private readonly Harmony pickerHarmony = new Harmony("ror_mods.commandqueue.picker");
    /// <summary>
    /// The instance the static Harmony callbacks use. It is set when the picker hook is installed
    /// and cleared on removal, so every callback checks it first.
    /// </summary>
    private static Plugin active;
    /// <summary>
    /// Pickers whose display is held back while a queued choice is submitted, each with the camera
    /// that asked for it. A repeat display request is swallowed only when it comes from that same
    /// camera.
    /// </summary>
    private readonly Dictionary<PickupPickerController, CameraRigController> pendingPickers = new Dictionary<PickupPickerController, CameraRigController>();
    /// <summary>
    /// Selections a client has sent to the host and is still waiting to see confirmed, with at most
    /// one per queue group.
    /// </summary>
    private readonly Dictionary<QueueGroup, GuestSelection> guestSelections = new Dictionary<QueueGroup, GuestSelection>();
    /// <summary>
    /// Records a choice a client sent to the host, plus the evidence that it took effect. That
    /// evidence is an RPC acknowledgement, a matching dropped pickup, or a matching item grant.
    /// </summary>
    private sealed class GuestSelection {
        internal readonly PickupPickerController Picker;
        internal readonly int Index;
        internal readonly TierQueues<QueueGroup, PickupIndex>.Entry Entry;
        internal readonly CharacterMaster Master;
        private readonly NetworkUIPromptController prompt;
        private readonly Run run;
        private readonly Stage stage;
        private readonly Vector3 position;
        private readonly float deadline;
        private readonly UniquePickup expectedPickup;
        internal readonly bool DirectGrant;
        internal bool Acknowledged;
        internal bool SawResult;
        internal GuestSelection(PickupPickerController picker, NetworkUIPromptController prompt, LocalUser user, int index,
            TierQueues<QueueGroup, PickupIndex>.Entry entry, Run run, Stage stage) {
            Picker = picker;
            Index = index;
            Entry = entry;
            Master = user.cachedMaster;
            this.prompt = prompt;
            this.run = run;
            this.stage = stage;
            position = picker.transform.position;
            expectedPickup = picker.options[index].pickup;
            // The deadline is measured in unscaled time, so pausing or time scaling does not
            // change the 5-second wait. Once it passes, CanWait is false and the native picker is
            // shown.
            deadline = Time.unscaledTime + 5f;
            // When a persistent listener named AttemptGrantPickupDirectly is wired up, DirectGrant
            // lets OnNativePickupReceived count an item grant to this master as the result.
            PickupPickerController.UniquePickupUnityEvent selected = picker.onUniquePickupSelected;
            if (selected == null) return;
            for (int i = 0; i < selected.GetPersistentEventCount(); i++)
                if (selected.GetPersistentMethodName(i) == "AttemptGrantPickupDirectly") DirectGrant = true;
        }
        /// <summary>
        /// Waiting stops on disconnect, on a run or stage change, after the deadline, or when the
        /// prompt's participant becomes a different master. A destroyed picker or prompt does not
        /// stop it by itself.
        /// </summary>
        internal bool CanWait => NetworkClient.active && Run.instance == run && Stage.instance == stage && Time.unscaledTime < deadline &&
            (!Picker || !prompt || !prompt.currentParticipantMaster || prompt.currentParticipantMaster == Master);
        /// <summary>
        /// A drop or grant counts as confirmation only once the picker object is gone, while an RPC
        /// acknowledgement confirms immediately.
        /// </summary>
        internal bool IsConfirmed => Acknowledged || (!Picker && SawResult);
        /// <summary>
        /// A drop matches when it is the queued pickup with the same rental flag and upgrade value
        /// and spawns within 0.25 units of the picker. The limit is written as a squared distance,
        /// 0.0625.
        /// </summary>
        internal bool MatchesDrop(UniquePickup pickup, Vector3 origin) => CanWait && pickup.pickupIndex == Entry.Item &&
            pickup.isRental == expectedPickup.isRental && pickup.upgradeValue == expectedPickup.upgradeValue &&
            (origin - position).sqrMagnitude <= .0625f;
    }
    /// <summary>
    /// These are non-public members found by reflection. TryDeferPickerDisplay refuses to act if
    /// either getter could not be found.
    /// </summary>
    private static readonly MethodInfo localParticipantGetter = AccessTools.PropertyGetter(typeof(NetworkUIPromptController), "currentLocalParticipant");
    private static readonly MethodInfo promptCameraGetter = AccessTools.PropertyGetter(typeof(NetworkUIPromptController), "currentCamera");
    private static readonly MethodInfo nativeServerSelection = AccessTools.Method(typeof(PickupPickerController),
        "HandlePickupSelected", new[] { typeof(int) });
    /// <summary>
    /// The Rewired action name checked for joystick scoreboard presses.
    /// </summary>
    internal const string ScoreboardAction = "info";
    /// <summary>
    /// Delegates emitted by CreateButtonSuppressor while the input hooks are installed. They are
    /// nulled when the hooks are removed.
    /// </summary>
    private static Action<PlayerCharacterMasterController> suppressPrimary;
    private static Action<PlayerCharacterMasterController> suppressSecondary;
    private static Action<PlayerCharacterMasterController> suppressControllerActions;
    private readonly Harmony inputHarmony = new Harmony("ror_mods.commandqueue.input");
    /// <summary>
    /// Prompts currently controlled by a local user, maintained by the OnControlBegin and
    /// OnControlEnd postfixes. HasBlockingControllerPrompt reads it.
    /// </summary>
    private readonly Dictionary<NetworkUIPromptController, LocalUser> controllerPrompts = new Dictionary<NetworkUIPromptController, LocalUser>();
    internal bool UseRightStick => controllerNavigation.Value == QueueControl.RightStick;
    internal int ControllerSensitivity => controllerSensitivity.Value;
    internal ConfigEntry<ItemSource> BrowserSource { get; private set; }
    internal ConfigEntry<QualityLevels> BrowserQualityLevels { get; private set; }
    /// <summary>
    /// Falls back to Official when Quality is selected but the Quality catalog cannot be read.
    /// </summary>
    internal ItemSource ActiveSource => BrowserSource.Value == ItemSource.Quality && !QualitySupported
        ? ItemSource.Official
        : BrowserSource.Value;
    /// <summary>
    /// Reads QualitySupported before the cache check because its first success clears indexedRun,
    /// so the rebuild below then includes quality items. With one level chosen, say Rare, it
    /// returns a new list of only the items whose level flag equals Rare. includeAllQualityLevels
    /// skips that filter.
    /// </summary>
    internal IReadOnlyList<ItemDef> GetAvailableItems(ItemTier tier, bool includeAllQualityLevels = false) {
        if (!Run.instance) return empty;
        bool qualitySupported = QualitySupported;
        if (indexedRun != Run.instance) IndexRun(Run.instance);
        if (BrowserSource.Value == ItemSource.All)
            return allByTier.TryGetValue(tier, out List<ItemDef> all) ? all : empty;
        if (BrowserSource.Value != ItemSource.Quality || !qualitySupported)
            return officialByTier.TryGetValue(tier, out List<ItemDef> official) ? official : empty;
        if (!qualityByTier.TryGetValue(tier, out List<ItemDef> quality)) return empty;
        QualityLevels levels = SingleQualityLevelOrAll(BrowserQualityLevels.Value);
        return includeAllQualityLevels || levels == QualityLevels.All
            ? quality
            : quality.FindAll(item => levels == LevelFlag(qualityByItem[item.itemIndex]));
    }
    /// <summary>
    /// Keeps only items that are non-null, not hidden and available in this run. One item can land
    /// in the all, official and quality groupings at once.
    /// </summary>
    private void IndexRun(Run run) {
        allByTier.Clear();
        officialByTier.Clear();
        qualityByTier.Clear();
        foreach (ItemDef item in ItemCatalog.allItemDefs) {
            if (!item || item.hidden || !run.IsItemAvailable(item.itemIndex)) continue;
            AddToTier(allByTier, item);
            if (officialItems.Contains(item)) AddToTier(officialByTier, item);
            if (qualityByItem.ContainsKey(item.itemIndex)) AddToTier(qualityByTier, item);
        }
        availableEquipment.Clear();
        availableOfficialEquipment.Clear();
        availableQualityEquipment.Clear();
        foreach (EquipmentIndex index in EquipmentCatalog.allEquipment) {
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(index);
            // Equipment is filtered by the base definition's canDrop, so a quality variant drops
            // out exactly when its base would.
            if (!equipment || !GetBaseEquipment(equipment).canDrop || !run.IsEquipmentAvailable(index)) continue;
            availableEquipment.Add(equipment);
            if (officialEquipment.Contains(equipment)) availableOfficialEquipment.Add(equipment);
            if (qualityByEquipment.ContainsKey(index)) availableQualityEquipment.Add(equipment);
        }
        // This is assigned last, so the cache is not marked built for this run until both passes
        // have finished.
        indexedRun = run;
    }
    /// <summary>
    /// Works like GetAvailableItems but over flat equipment lists. The single-level filter also
    /// allocates a new list on each call.
    /// </summary>
    internal IReadOnlyList<EquipmentDef> GetAvailableEquipment(bool includeAllQualityLevels = false) {
        if (!Run.instance) return Array.Empty<EquipmentDef>();
        bool qualitySupported = QualitySupported;
        ItemSource source = BrowserSource.Value;
        if (indexedRun != Run.instance) IndexRun(Run.instance);
        if (source == ItemSource.All) return availableEquipment;
        if (source != ItemSource.Quality || !qualitySupported) return availableOfficialEquipment;
        QualityLevels levels = SingleQualityLevelOrAll(BrowserQualityLevels.Value);
        return includeAllQualityLevels || levels == QualityLevels.All
            ? availableQualityEquipment
            : availableQualityEquipment.FindAll(equipment => levels == LevelFlag(qualityByEquipment[equipment.equipmentIndex]));
    }
    /// <summary>
    /// Drops the cache only if it belongs to the run whose pickups changed, and asks the view to
    /// refresh its item lists.
    /// </summary>
    private void InvalidateRun(Run run) {
        if (indexedRun == run) indexedRun = null;
        if (queueView) queueView.MarkItemsDirty();
    }
    /// <summary>
    /// Creates a tier's list the first time an item of that tier arrives.
    /// </summary>
    private static void AddToTier<T>(Dictionary<ItemTier, List<T>> groups, T item) where T : ItemDef {
        if (!groups.TryGetValue(item.tier, out List<T> group)) groups.Add(item.tier, group = new List<T>());
        group.Add(item);
    }
    /// <summary>
    /// Config entries are bound before RegisterControllerOptions hands them to Risk of Options. The
    /// plugin probes run before any event that could read their results.
    /// </summary>
    private void Awake() {
        // This legacy entry only seeds the default of ItemSource, with true giving Official and
        // false giving All. Once ItemSource is saved in the file, its stored value wins.
        ConfigEntry<bool> legacyOfficial = Config.Bind("Browser", "OfficialItemsOnly", true, "Legacy source preference.");
        BrowserSource = Config.Bind("Browser", "ItemSource", legacyOfficial.Value ? ItemSource.Official : ItemSource.All,
            "Which items the browser shows.");
        BrowserQualityLevels = Config.Bind("Browser", "QualityLevels", QualityLevels.All,
            "Quality level selected in the Quality Only browser, or All.");
        // Turns a saved combination of flags, or any other value, into All, so the browser only
        // ever holds a single level or All.
        BrowserQualityLevels.Value = SingleQualityLevelOrAll(BrowserQualityLevels.Value);
        controllerNavigation = Config.Bind("Controller", "Queue Navigation", QueueControl.DPad,
            "Choose the D-pad or right stick to move through the Command Queue. Right stick navigation takes over camera control while the queue is open.");
        controllerSensitivity = Config.Bind("Controller", "Sensitivity", 100, new ConfigDescription(
            "Navigation repeat speed as a percentage of the default. Applies when holding the D-pad or right stick.",
            new AcceptableValueRange<int>(MinimumSensitivity, MaximumSensitivity)));
        RegisterControllerOptions();
        FindQualityPlugin();
        FindLookingGlassPlugin();
        ContentManager.onContentPacksAssigned += IndexOfficialItems;
        Run.onAvailablePickupsModified += InvalidateRun;
        ScoreboardController.onScoreboardOpen += OpenBrowser;
        InstallPickerHook();
        // If any input patch throws, every patch already applied by inputHarmony is removed, so
        // input is never left partly hooked.
        try { InstallInputHooks(); }
        catch (Exception exception) {
            RemoveInputHooks();
            Logger.LogWarning("Using native input because the queue input hooks could not be installed. " + exception.Message);
        }
        Logger.LogInfo("CommandQueuePlus loaded.");
    }
    /// <summary>
    /// Works entirely through reflection, so the plugin loads without Risk of Options. The choice
    /// option wraps the navigation enum, and the int slider gets the same 50 to 200 bounds. Any
    /// failure only logs a warning, and the settings still come from the config file.
    /// </summary>
    private void RegisterControllerOptions() {
        if (!Chainloader.PluginInfos.TryGetValue(RiskOfOptionsId, out PluginInfo optionsPlugin) || !optionsPlugin.Instance) return;
        try {
            Assembly optionsAssembly = optionsPlugin.Instance.GetType().Assembly;
            Type choiceType = optionsAssembly.GetType("RiskOfOptions.Options.ChoiceOption", true);
            Type baseOptionType = optionsAssembly.GetType("RiskOfOptions.Options.BaseOption", true);
            Type settingsType = optionsAssembly.GetType("RiskOfOptions.ModSettingsManager", true);
            ConstructorInfo optionConstructor = choiceType.GetConstructor(new[] { typeof(ConfigEntryBase) });
            MethodInfo addOption = settingsType.GetMethod("AddOption", new[] { baseOptionType, typeof(string), typeof(string) });
            object option = optionConstructor.Invoke(new object[] { controllerNavigation });
            addOption.Invoke(null, new[] { option, PluginId, PluginName });
            Type sliderOptionType = optionsAssembly.GetType("RiskOfOptions.Options.IntSliderOption", true);
            Type sliderConfigType = optionsAssembly.GetType("RiskOfOptions.OptionConfigs.IntSliderConfig", true);
            object sliderConfig = Activator.CreateInstance(sliderConfigType);
            sliderConfigType.GetField("min").SetValue(sliderConfig, MinimumSensitivity);
            sliderConfigType.GetField("max").SetValue(sliderConfig, MaximumSensitivity);
            ConstructorInfo sliderConstructor = sliderOptionType.GetConstructor(new[] { typeof(ConfigEntry<int>), sliderConfigType });
            option = sliderConstructor.Invoke(new object[] { controllerSensitivity, sliderConfig });
            addOption.Invoke(null, new[] { option, PluginId, PluginName });
        }
        catch (Exception exception) { Logger.LogWarning("Could not register controller settings with Risk of Options. " + exception.GetBaseException().Message); }
    }
    /// <summary>
    /// Runs whenever content packs are assigned and resets every catalog-derived set, quality data
    /// included, because catalog indices may change. Packs are sorted by identifier: base and DLC
    /// packs count as official, and the Quality pack is tracked separately.
    /// </summary>
    private void IndexOfficialItems(ReadOnlyArray<ReadOnlyContentPack> packs) {
        officialItems.Clear();
        officialEquipment.Clear();
        qualityPackItems.Clear();
        qualityPackEquipment.Clear();
        qualityByItem.Clear();
        qualityByEquipment.Clear();
        baseEquipmentByVariant.Clear();
        qualityIndexed = false;
        indexedRun = null;
        foreach (ReadOnlyContentPack pack in packs) {
            switch (pack.identifier) {
                case "RoR2.BaseContent":
                case "RoR2.DLC1":
                case "RoR2.DLC2":
                case "RoR2.DLC3":
                case "RoR2.DLC4":
                    foreach (ItemDef item in pack.itemDefs) officialItems.Add(item);
                    foreach (EquipmentDef equipment in pack.equipmentDefs) officialEquipment.Add(equipment);
                    break;
                case QualityPluginId:
                    foreach (ItemDef item in pack.itemDefs) qualityPackItems.Add(item);
                    foreach (EquipmentDef equipment in pack.equipmentDefs) qualityPackEquipment.Add(equipment);
                    break;
            }
        }
        Logger.LogInfo($"Indexed {officialItems.Count} official item definitions.");
    }
    /// <summary>
    /// Unsubscribes from all three events and removes both Harmony sets so no static callback
    /// reaches a destroyed instance.
    /// </summary>
    private void OnDestroy() {
        ContentManager.onContentPacksAssigned -= IndexOfficialItems;
        Run.onAvailablePickupsModified -= InvalidateRun;
        ScoreboardController.onScoreboardOpen -= OpenBrowser;
        RemovePickerHook();
        RemoveInputHooks();
        if (queueView) Destroy(queueView.gameObject);
    }
    /// <summary>
    /// Succeeds only once the Quality catalog reports its resources available, and each earlier
    /// access returns false and tries again. Each tier is shifted up by one before the cast, so the
    /// plugin's None of -1 becomes 0. Only results between Uncommon and Legendary are stored.
    /// </summary>
    internal bool QualitySupported {
        get {
            if (qualityIndexed) return true;
            if (getQualityTier == null) return false;
            try {
                object availability = qualityAvailability.GetValue(null);
                if (availability is not ResourceAvailability resources || !resources.available) return false;
                foreach (ItemDef item in ItemCatalog.allItemDefs) {
                    if (!item) continue;
                    QualityLevel level = (QualityLevel)(Convert.ToInt32(getQualityTier.Invoke(null, new object[] { item.itemIndex })) + 1);
                    if (level >= QualityLevel.Uncommon && level <= QualityLevel.Legendary) qualityByItem[item.itemIndex] = level;
                }
                IndexEquipmentQuality();
                qualityIndexed = true;
                // Forces the next list query to rebuild now that qualityByItem is filled.
                indexedRun = null;
                return true;
            }
            catch (Exception exception) {
                qualityByItem.Clear();
                getQualityTier = null;
                Logger.LogWarning("Could not read the Quality catalog. Quality-specific filtering and selection are unavailable. " + exception.Message);
                return false;
            }
        }
    }
    /// <summary>
    /// noQuality is the plugin enum's -1 value. Passing it to GetEquipmentIndexOfQuality finds each
    /// variant's base equipment. A failure here turns off only equipment quality, and item quality
    /// stays.
    /// </summary>
    private void IndexEquipmentQuality() {
        if (getEquipmentQualityTier == null) return;
        try {
            object noQuality = Enum.ToObject(getEquipmentQualityTier.ReturnType, -1);
            foreach (EquipmentIndex index in EquipmentCatalog.allEquipment) {
                QualityLevel level = (QualityLevel)(Convert.ToInt32(getEquipmentQualityTier.Invoke(null, new object[] { index })) + 1);
                if (level < QualityLevel.Uncommon || level > QualityLevel.Legendary) continue;
                qualityByEquipment[index] = level;
                if (getEquipmentIndexOfQuality != null &&
                    getEquipmentIndexOfQuality.Invoke(null, new object[] { index, noQuality }) is EquipmentIndex baseIndex &&
                    EquipmentCatalog.GetEquipmentDef(baseIndex) is EquipmentDef baseEquipment)
                    baseEquipmentByVariant[index] = baseEquipment;
            }
        }
        catch (Exception exception) {
            qualityByEquipment.Clear();
            baseEquipmentByVariant.Clear();
            getEquipmentQualityTier = null;
            Logger.LogWarning("Could not read the Quality equipment catalog. " + exception.Message);
        }
    }
    /// <summary>
    /// Accepts the Quality plugin only when its tier enum defines None, Uncommon, Rare, Epic and
    /// Legendary as -1 through 3, because QualitySupported depends on that numbering. The equipment
    /// methods are optional and are checked separately.
    /// </summary>
    private void FindQualityPlugin() {
        if (!Chainloader.PluginInfos.TryGetValue(QualityPluginId, out PluginInfo info) || !info.Instance) return;
        Type catalog = info.Instance.GetType().Assembly.GetType("ItemQualities.QualityCatalog");
        qualityAvailability = catalog?.GetField("Availability");
        MethodInfo tier = catalog?.GetMethod("GetQualityTier", new[] { typeof(ItemIndex) });
        if (qualityAvailability?.FieldType == typeof(ResourceAvailability) && tier != null && tier.ReturnType.IsEnum &&
            HasQualityValue(tier.ReturnType, "None", -1) && HasQualityValue(tier.ReturnType, "Uncommon", 0) &&
            HasQualityValue(tier.ReturnType, "Rare", 1) && HasQualityValue(tier.ReturnType, "Epic", 2) &&
            HasQualityValue(tier.ReturnType, "Legendary", 3)) {
            getQualityTier = tier;
            MethodInfo equipmentTier = catalog.GetMethod("GetQualityTier", new[] { typeof(EquipmentIndex) });
            if (equipmentTier?.ReturnType == tier.ReturnType) getEquipmentQualityTier = equipmentTier;
            MethodInfo baseEquipment = catalog.GetMethod("GetEquipmentIndexOfQuality", new[] { typeof(EquipmentIndex), tier.ReturnType });
            if (baseEquipment?.ReturnType == typeof(EquipmentIndex)) getEquipmentIndexOfQuality = baseEquipment;
        }
        else Logger.LogWarning("This version of Quality does not expose the expected item catalog.");
    }
    /// <summary>
    /// Checks both that the name exists and that it has the exact numeric value, so renamed or
    /// renumbered members are rejected.
    /// </summary>
    private static bool HasQualityValue(Type enumType, string name, int value) =>
        Enum.IsDefined(enumType, name) && Convert.ToInt32(Enum.Parse(enumType, name)) == value;
    /// <summary>
    /// A quality item groups under its tier and level. A Quality-pack item seen before quality data
    /// is read gets Unknown, which TryGetPickupGroup rejects, so it is never picked automatically.
    /// Any other item is Standard.
    /// </summary>
    internal QueueGroup GetQueueGroup(ItemDef item) {
        if (QualitySupported && qualityByItem.TryGetValue(item.itemIndex, out QualityLevel level))
            return new QueueGroup(item.tier, level);
        return new QueueGroup(item.tier, qualityPackItems.Contains(item) && !qualityIndexed ? QualityLevel.Unknown : QualityLevel.Standard);
    }
    /// <summary>
    /// Variants group under their base equipment definition and their level. Quality-pack equipment
    /// stays Unknown until both the catalog and equipment tier lookup are available.
    /// </summary>
    internal QueueGroup GetQueueGroup(EquipmentDef equipment) {
        if (QualitySupported && qualityByEquipment.TryGetValue(equipment.equipmentIndex, out QualityLevel level))
            return new QueueGroup(GetBaseEquipment(equipment), level);
        return new QueueGroup(equipment, qualityPackEquipment.Contains(equipment) && (!qualityIndexed || getEquipmentQualityTier == null)
            ? QualityLevel.Unknown : QualityLevel.Standard);
    }
    private EquipmentDef GetBaseEquipment(EquipmentDef equipment) =>
        baseEquipmentByVariant.TryGetValue(equipment.equipmentIndex, out EquipmentDef baseEquipment) ? baseEquipment : equipment;
    /// <summary>
    /// Lets through only a single named level, so a combination such as Rare plus Epic, or None,
    /// becomes All.
    /// </summary>
    private static QualityLevels SingleQualityLevelOrAll(QualityLevels levels) =>
        levels is QualityLevels.Uncommon or QualityLevels.Rare or QualityLevels.Epic or QualityLevels.Legendary ? levels : QualityLevels.All;
    /// <summary>
    /// Maps a level value n to bit n-1. For example, levels 1, 2 and 3 become flags 1, 2 and 4.
    /// </summary>
    internal static QualityLevels LevelFlag(QualityLevel level) => (QualityLevels)(1 << ((int)level - 1));
    internal bool HasLookingGlassDetails => lookingGlassItemDescription != null || lookingGlassEquipmentExtras != null;
    /// <summary>
    /// Reads the LookingGlass full-description setting and binds the two static helpers when their
    /// signatures match. Any missing piece leaves that field null.
    /// </summary>
    private void FindLookingGlassPlugin() {
        if (!Chainloader.PluginInfos.TryGetValue(LookingGlassId, out PluginInfo info) || !info.Instance) return;
        try {
            Type itemStats = info.Instance.GetType().Assembly.GetType("LookingGlass.ItemStatsNameSpace.ItemStats");
            lookingGlassFullDescriptions = itemStats?.GetField("fullDescInHud")?.GetValue(null) as ConfigEntry<bool>;
            MethodInfo itemDescription = itemStats?.GetMethod("GetItemDescription", new[] { typeof(ItemDef), typeof(int), typeof(CharacterMaster), typeof(bool), typeof(bool) });
            if (itemDescription?.ReturnType == typeof(string) && itemDescription.IsStatic)
                lookingGlassItemDescription = (Func<ItemDef, int, CharacterMaster, bool, bool, string>)
                    itemDescription.CreateDelegate(typeof(Func<ItemDef, int, CharacterMaster, bool, bool, string>));
            MethodInfo equipmentExtras = itemStats?.GetMethod("GetEquipmentExtras", new[] { typeof(CharacterMaster), typeof(EquipmentIndex) });
            if (equipmentExtras?.ReturnType == typeof(string) && equipmentExtras.IsStatic)
                lookingGlassEquipmentExtras = (Func<CharacterMaster, EquipmentIndex, string>)
                    equipmentExtras.CreateDelegate(typeof(Func<CharacterMaster, EquipmentIndex, string>));
        }
        catch (Exception exception) {
            Logger.LogWarning("Could not initialize LookingGlass item details. " + exception.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Used only when LookingGlass's full-description setting is on. Item text replaces the whole
    /// description, with the fourth argument true when the master holds none of the item. Equipment
    /// extras are appended after a blank line. A failure logs once and returns the original text.
    /// </summary>
    internal string GetLookingGlassDescription(ItemDef item, EquipmentDef equipment, CharacterMaster master, string description) {
        if (!master || !master.inventory || lookingGlassFullDescriptions?.Value != true) return description;
        try {
            if (item && lookingGlassItemDescription != null) {
                int count = master.inventory.GetItemCountEffective(item.itemIndex);
                string details = lookingGlassItemDescription(item, count, master, count == 0, false);
                if (!string.IsNullOrEmpty(details)) return details;
            }
            else if (equipment && lookingGlassEquipmentExtras != null) {
                string extras = lookingGlassEquipmentExtras(master, equipment.equipmentIndex);
                if (!string.IsNullOrWhiteSpace(extras)) return description + "\n\n" + extras.TrimStart();
            }
        }
        catch (Exception exception) {
            if (!loggedLookingGlassDescriptionFailure) {
                loggedLookingGlassDescriptionFailure = true;
                Logger.LogWarning("Could not format a LookingGlass description. " + exception.GetBaseException().Message);
            }
        }
        return description;
    }
    internal TierQueues<QueueGroup, PickupIndex> Queues => queues;
    /// <summary>
    /// Runs each time the scoreboard opens. The scoreboard is cached and looked up again only when
    /// it is missing or disabled.
    /// </summary>
    private void OpenBrowser() {
        if (!scoreboard || !scoreboard.isActiveAndEnabled) scoreboard = FindObjectOfType<ScoreboardController>();
        if (!scoreboard || !Run.instance) return;
        // The first open in a new run starts an empty queue set. Coroutines still holding the old
        // one then stop acting on it.
        if (queueRun != Run.instance) {
            queueRun = Run.instance;
            queues = new TierQueues<QueueGroup, PickupIndex>();
        }
        if (!queueView) {
            // Created inactive, so Unity runs the view's Awake and OnEnable only at
            // SetActive(true), which happens after Initialize and the cursor components are in
            // place.
            GameObject viewObject = new GameObject("CommandQueueView", typeof(RectTransform));
            viewObject.SetActive(false);
            viewObject.layer = scoreboard.gameObject.layer;
            viewObject.transform.SetParent(scoreboard.transform, false);
            try {
                NativeQueueView view = viewObject.AddComponent<NativeQueueView>();
                view.Initialize(this, scoreboard);
                // The cursor components are added only when the scoreboard sits under an
                // MPEventSystemProvider.
                if (scoreboard.GetComponentInParent<MPEventSystemProvider>()) {
                    viewObject.AddComponent<MPEventSystemLocator>();
                    viewObject.AddComponent<CursorOpener>();
                }
                else Logger.LogWarning("Could not find the scoreboard's event system for the queue cursor.");
                viewObject.SetActive(true);
                queueView = view;
            }
            catch (Exception exception) {
                Logger.LogError("Could not create the Command Queue scoreboard view: " + exception);
                Destroy(viewObject);
                return;
            }
        }
        // If opening throws, the view is discarded, and the next scoreboard open builds a new one.
        try { queueView.Open(); }
        catch (Exception exception) {
            Logger.LogError("Could not open the Command Queue scoreboard view: " + exception);
            queueView.gameObject.SetActive(false);
            Destroy(queueView.gameObject);
            queueView = null;
        }
    }
    /// <summary>
    /// The setter transpiler sends prompt display through DispatchPickerDisplay. The RPC postfix,
    /// the OnStartClient postfix and the pickup event gather the client-side evidence a
    /// GuestSelection needs.
    /// </summary>
    private void InstallPickerHook() {
        active = this;
        pickerHarmony.Patch(AccessTools.PropertySetter(typeof(NetworkUIPromptController), "currentCamera"),
            transpiler: new HarmonyMethod(typeof(Plugin), nameof(DeferCommandPickerDisplay)));
        pickerHarmony.Patch(AccessTools.Method(typeof(PickupPickerController), "RpcHandlePickupSelected"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(OnNativeSelectionAcknowledged)));
        pickerHarmony.Patch(AccessTools.Method(typeof(GenericPickupController), "OnStartClient"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(OnNativePickupSpawned)));
        GlobalEventManager.onCharacterPickupItem += OnNativePickupReceived;
    }
    private void RemovePickerHook() {
        pickerHarmony.UnpatchAll(pickerHarmony.Id);
        GlobalEventManager.onCharacterPickupItem -= OnNativePickupReceived;
        pendingPickers.Clear();
        guestSelections.Clear();
        active = null;
    }
    /// <summary>
    /// Finds the first load of onDisplayBegin and the next Invoke of that delegate type. It patches
    /// only when that Invoke is the last one in the method, and otherwise returns the code
    /// unchanged and logs.
    /// </summary>
    private static IEnumerable<CodeInstruction> DeferCommandPickerDisplay(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        FieldInfo displayBegin = AccessTools.Field(typeof(NetworkUIPromptController), "onDisplayBegin");
        MethodInfo invoke = AccessTools.Method(typeof(Action<NetworkUIPromptController, LocalUser, CameraRigController>), "Invoke");
        int branch = displayBegin == null ? -1 : code.FindIndex(instruction => instruction.LoadsField(displayBegin));
        int call = branch < 0 ? -1 : code.FindIndex(branch + 1, instruction => instruction.Calls(invoke));
        if (call < 0 || code.FindLastIndex(instruction => instruction.Calls(invoke)) != call) {
            if (active) active.Logger.LogWarning("Using the manual Command picker because the prompt display hook changed.");
            return code;
        }
        // The delegate instance and its three arguments are already on the stack, matching
        // DispatchPickerDisplay's parameters in order.
        code[call].opcode = OpCodes.Call;
        code[call].operand = AccessTools.Method(typeof(Plugin), nameof(DispatchPickerDisplay));
        return code;
    }
    /// <summary>
    /// Runs the native display unless a queued choice takes over, so with no active plugin the
    /// behaviour is unchanged.
    /// </summary>
    private static void DispatchPickerDisplay(Action<NetworkUIPromptController, LocalUser, CameraRigController> display,
        NetworkUIPromptController prompt, LocalUser user, CameraRigController camera) {
        if (!active || !active.TryDeferPickerDisplay(display, prompt, user, camera))
            display(prompt, user, camera);
    }
    /// <summary>
    /// Returns true to suppress the display. Qualifying prompts show a Command cube picker that is
    /// neither a delusion nor a rebirth choice, in the run the queues belong to. The group must
    /// have no guest selection in flight, and its front entry must be an available option.
    /// </summary>
    private bool TryDeferPickerDisplay(Action<NetworkUIPromptController, LocalUser, CameraRigController> display,
        NetworkUIPromptController prompt, LocalUser user, CameraRigController camera) {
        Run run = Run.instance;
        if (queueRun != run || !prompt || user == null || !camera || localParticipantGetter == null || promptCameraGetter == null ||
            (!NetworkServer.active && !NetworkClient.active)) return false;
        if (!prompt.TryGetComponent(out PickupPickerController picker) || picker.isDelusionChoice || picker.isRebirthChoice ||
            picker.options == null) return false;
        if (pendingPickers.TryGetValue(picker, out CameraRigController pendingCamera)) return pendingCamera == camera;
        GameObject cube = CommandArtifactManager.commandCubePrefab;
        PickupPickerController cubePrefab = cube && cube.TryGetComponent(out PickupPickerController prefab) ? prefab : null;
        if (!cubePrefab || !IsCommandPicker(picker, cubePrefab) || !TryGetPickerGroup(picker, picker.options, out QueueGroup group) ||
            guestSelections.ContainsKey(group) || queues.PeekEntry(group) is not { } entry || FindAvailableOption(picker.options, entry.Item) < 0) return false;
        // Registered before the coroutine starts, so a repeat display request during the one-frame
        // wait is swallowed instead of showing the picker.
        pendingPickers.Add(picker, camera);
        try {
            StartCoroutine(SubmitQueuedChoice(picker, prompt, user, camera, display, entry, queues, run, Stage.instance));
            return true;
        }
        catch (Exception exception) {
            pendingPickers.Remove(picker);
            Logger.LogWarning("Could not start the queued Command selection. " + exception.GetBaseException().Message);
            return false;
        }
    }
    /// <summary>
    /// Matches on the shared panel prefab first, then on a valid network asset id equal to the
    /// Command cube prefab's.
    /// </summary>
    private static bool IsCommandPicker(PickupPickerController picker, PickupPickerController cubePrefab) {
        if (cubePrefab.panelPrefab != null && picker.panelPrefab == cubePrefab.panelPrefab) return true;
        NetworkIdentity prefabIdentity = cubePrefab.GetComponent<NetworkIdentity>();
        NetworkIdentity identity = picker.GetComponent<NetworkIdentity>();
        return prefabIdentity && identity && prefabIdentity.assetId.IsValid() && prefabIdentity.assetId.Equals(identity.assetId);
    }
    /// <summary>
    /// Fails for unknown pickups and for Unknown-quality groups, so only groups the queue can key
    /// reliably are used.
    /// </summary>
    internal bool TryGetPickupGroup(PickupIndex pickupIndex, out QueueGroup group) {
        group = default;
        PickupDef definition = PickupCatalog.GetPickupDef(pickupIndex);
        if (definition == null) return false;
        ItemDef item = ItemCatalog.GetItemDef(definition.itemIndex);
        if (item) group = GetQueueGroup(item);
        else {
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(definition.equipmentIndex);
            if (!equipment) return false;
            group = GetQueueGroup(equipment);
        }
        return group.Quality != QualityLevel.Unknown;
    }
    /// <summary>
    /// Uses the picker's own pickup index, or on clients the networked pickup state. Otherwise
    /// every option must map to the same group. Options from two tiers return false, and so does an
    /// empty option list.
    /// </summary>
    private bool TryGetPickerGroup(PickupPickerController picker, PickupPickerController.Option[] options, out QueueGroup group) {
        group = default;
        PickupIndex pickupIndex = picker.GetPickupIndex();
        if (!pickupIndex.isValid && picker.TryGetComponent(out PickupIndexNetworker networker))
            pickupIndex = networker.pickupState.pickupIndex;
        if (pickupIndex.isValid) return TryGetPickupGroup(pickupIndex, out group);
        bool found = false;
        foreach (PickupPickerController.Option option in options) {
            if (!TryGetPickupGroup(option.pickup.pickupIndex, out QueueGroup currentGroup) || found && !group.Equals(currentGroup))
                return false;
            group = currentGroup;
            found = true;
        }
        return found;
    }
    /// <summary>
    /// Returns the first option that is available and matches the pickup, or -1.
    /// </summary>
    private static int FindAvailableOption(PickupPickerController.Option[] options, PickupIndex pickup) {
        if (options == null) return -1;
        for (int i = 0; i < options.Length; i++) if (options[i].available && options[i].pickup.pickupIndex == pickup) return i;
        return -1;
    }
    /// <summary>
    /// Waits one frame, then checks again that the prompt, user, camera, run, stage, queue set and
    /// front entry are all unchanged. The host selects through HandlePickupSelected. A client sends
    /// the selection message and polls every frame until it is confirmed or can no longer wait.
    /// </summary>
    private IEnumerator SubmitQueuedChoice(PickupPickerController picker, NetworkUIPromptController prompt, LocalUser user, CameraRigController camera,
        Action<NetworkUIPromptController, LocalUser, CameraRigController> display, TierQueues<QueueGroup, PickupIndex>.Entry entry,
        TierQueues<QueueGroup, PickupIndex> queue, Run run, Stage stage) {
        yield return null;
        GuestSelection guest = null;
        bool confirmed = false;
        try {
        QueueGroup group = entry.Tier;
        if (!IsCurrentDisplay(picker, prompt, user, camera, run, stage) || queues != queue || picker.options == null ||
            !TryGetPickerGroup(picker, picker.options, out QueueGroup currentGroup) || !group.Equals(currentGroup) || queue.PeekEntry(group) != entry) yield break;
        int index = FindAvailableOption(picker.options, entry.Item);
        if (index < 0) yield break;
        if (!NetworkServer.active) {
            if (!NetworkClient.active || guestSelections.ContainsKey(group)) yield break;
            guest = new GuestSelection(picker, prompt, user, index, entry, run, stage);
            guestSelections.Add(group, guest);
            // If sending fails, the coroutine ends unconfirmed and the finally restores the
            // picker.
            if (!TrySendNativeSelection(prompt, index)) yield break;
            // The loop also stops when the queue set has been replaced by a new run's queues.
            while (guest.CanWait && queues == queue) {
                if (guest.IsConfirmed) {
                    confirmed = true;
                    // Consumes exactly the entry that was submitted, not whatever is now at the
                    // front.
                    queue.ConsumeEntry(entry);
                    yield break;
                }
                yield return null;
            }
            yield break;
        }
        PickupPickerController.UniquePickupUnityEvent selected = picker.onUniquePickupSelected;
        if (selected == null || nativeServerSelection == null) yield break;
        // The temporary listener consumes the entry only if the pickup actually selected is the
        // queued one.
        UnityAction<UniquePickup> confirm = value => {
            if (value.pickupIndex != entry.Item) return;
            confirmed = true;
            queue.ConsumeEntry(entry);
        };
        selected.AddListener(confirm);
        // HandlePickupSelected is reached by reflection, and the listener is removed even if the
        // call throws.
        try { nativeServerSelection.Invoke(picker, new object[] { index }); }
        catch (Exception exception) {
            Logger.LogWarning("Could not finish the queued Command selection. " + exception.GetBaseException().Message);
        }
        finally { selected.RemoveListener(confirm); }
        } finally {
            // Cleanup always runs. When no confirmation came and the prompt is still this user's,
            // the deferred native display is shown instead.
            if (guest != null) guestSelections.Remove(entry.Tier);
            pendingPickers.Remove(picker);
            if (!confirmed && IsCurrentDisplay(picker, prompt, user, camera, run, stage)) display(prompt, user, camera);
        }
    }
    /// <summary>
    /// Checks that the prompt's participant and camera are still the ones that asked for the
    /// display, through the reflected getters.
    /// </summary>
    private static bool IsCurrentDisplay(PickupPickerController picker, NetworkUIPromptController prompt, LocalUser user, CameraRigController camera, Run run, Stage stage) =>
        picker && prompt && camera && (NetworkServer.active || NetworkClient.active) && Stage.instance == stage && Run.instance == run &&
        localParticipantGetter.Invoke(prompt, null) == user && promptCameraGetter.Invoke(prompt, null) == camera;
    /// <summary>
    /// Writes a UniquePickup message type byte followed by the option index through the prompt's
    /// message channel to the server.
    /// </summary>
    private bool TrySendNativeSelection(NetworkUIPromptController prompt, int index) {
        try {
            NetworkWriter writer = prompt.BeginMessageToServer();
            writer.Write((byte)PickupPickerController.MessageType.UniquePickup);
            writer.Write(index);
            prompt.FinishMessageToServer(writer);
            return true;
        }
        catch (Exception exception) {
            Logger.LogWarning("Could not send the queued Command selection. " + exception.GetBaseException().Message);
            return false;
        }
    }
    /// <summary>
    /// A client-only postfix where __0 is the option index the host acted on. The first guest
    /// matching this picker and index decides the result, and it is acknowledged only if that
    /// option still holds the queued pickup.
    /// </summary>
    private static void OnNativeSelectionAcknowledged(PickupPickerController __instance, int __0) {
        if (!active || NetworkServer.active) return;
        foreach (GuestSelection guest in active.guestSelections.Values) {
            if (!guest.CanWait || guest.Picker != __instance || guest.Index != __0) continue;
            PickupPickerController.Option[] options = __instance.options;
            if (options != null && __0 < options.Length && options[__0].pickup.pickupIndex == guest.Entry.Item) guest.Acknowledged = true;
            return;
        }
    }
    /// <summary>
    /// If two waiting guests both match the same drop, neither is marked, so an ambiguous drop
    /// confirms nothing.
    /// </summary>
    private static void OnNativePickupSpawned(GenericPickupController __instance) {
        if (!active || NetworkServer.active || active.guestSelections.Count == 0) return;
        GuestSelection match = null;
        foreach (GuestSelection guest in active.guestSelections.Values) {
            if (!guest.MatchesDrop(__instance.pickup, __instance.transform.position)) continue;
            if (match != null) return;
            match = guest;
        }
        if (match != null) match.SawResult = true;
    }
    /// <summary>
    /// Counts only grants to direct-grant guests for the same master and pickup. As with drops, two
    /// matches leave both unmarked.
    /// </summary>
    private void OnNativePickupReceived(CharacterBody body, PickupIndex pickup, int count) {
        if (NetworkServer.active || !body || count <= 0) return;
        GuestSelection match = null;
        foreach (GuestSelection guest in guestSelections.Values) {
            if (!guest.CanWait || !guest.DirectGrant || guest.Entry.Item != pickup || guest.Master != body.master) continue;
            if (match != null) return;
            match = guest;
        }
        if (match != null) match.SawResult = true;
    }
    /// <summary>
    /// Input pipeline: focus checks are rewritten, buttons are suppressed after polling, controller
    /// focus and pause are filtered in MPEventSystem.Update, the cursor indicator is hidden, upward
    /// navigation is redirected, submit is skipped, prompts are tracked, and the HUD scoreboard
    /// toggle is extended.
    /// </summary>
    private void InstallInputHooks() {
        Type masterType = typeof(PlayerCharacterMasterController);
        suppressPrimary = CreateButtonSuppressor("skill1");
        suppressSecondary = CreateButtonSuppressor("skill2");
        // The controller suppressor clears every gameplay button listed, while the mouse-mode
        // delegates clear only one button each.
        suppressControllerActions = CreateButtonSuppressor("skill1", "skill2", "skill3", "skill4",
            "jump", "interact", "activateEquipment", "activateKeyItem", "ping", "keyItemNextElement", "keyItemPrevElement");
        HarmonyMethod focused = new HarmonyMethod(typeof(Plugin), nameof(AllowScoreboardMovement));
        inputHarmony.Patch(AccessTools.Method(masterType, "Update"), transpiler: focused);
        inputHarmony.Patch(AccessTools.Method(masterType, "CanSendBodyInput"), transpiler: focused);
        inputHarmony.Patch(AccessTools.Method(typeof(CameraRigController), "GenerateCameraModeContext"), transpiler: focused);
        inputHarmony.Patch(AccessTools.Method(masterType, "PollInputToButtonBuffers"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(BlockQueueAttacks)));
        inputHarmony.Patch(AccessTools.Method(typeof(MPEventSystem), "Update"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(UpdateControllerFocus)),
            transpiler: new HarmonyMethod(typeof(Plugin), nameof(PreventPauseAfterControllerAction)));
        inputHarmony.Patch(AccessTools.Method(typeof(MPEventSystem), "SetCursorIndicatorEnabled"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(HideControllerQueueCursor)));
        inputHarmony.Patch(AccessTools.Method(typeof(MPButton), nameof(MPButton.FindSelectableOnUp)),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(NavigateFromScoreboard)));
        inputHarmony.Patch(AccessTools.Method(typeof(RewiredStandaloneInputModule), "SendSubmitEventToSelectedObject"),
            new HarmonyMethod(typeof(Plugin), nameof(AllowNativeSubmit)));
        inputHarmony.Patch(AccessTools.Method(typeof(NetworkUIPromptController), "OnControlBegin"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(TrackControllerPrompt)));
        inputHarmony.Patch(AccessTools.Method(typeof(NetworkUIPromptController), "OnControlEnd"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(UntrackControllerPrompt)));
        inputHarmony.Patch(AccessTools.Method(typeof(HUD), "Update"), transpiler: new HarmonyMethod(typeof(Plugin), nameof(ToggleControllerScoreboard)));
    }
    /// <summary>
    /// Replaces the single load of shouldForceScoreboardToggle and the single SetScoreboardState
    /// call, and only when the load comes before the call. Any other layout keeps native controls.
    /// </summary>
    private static IEnumerable<CodeInstruction> ToggleControllerScoreboard(IEnumerable<CodeInstruction> instructions) {
        FieldInfo forceToggle = AccessTools.Field(typeof(HUD), "shouldForceScoreboardToggle");
        MethodInfo setState = AccessTools.Method(typeof(HUD), "SetScoreboardState");
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        int toggle = code.FindIndex(instruction => instruction.LoadsField(forceToggle));
        int stateCall = code.FindIndex(instruction => instruction.Calls(setState));
        if (toggle < 0 || stateCall <= toggle || code.FindLastIndex(instruction => instruction.LoadsField(forceToggle)) != toggle ||
            code.FindLastIndex(instruction => instruction.Calls(setState)) != stateCall) {
            if (active) active.Logger.LogWarning("Using native scoreboard controls because the controller toggle hook changed.");
            return code;
        }
        // The HUD reference that ldfld would consume becomes the static method's argument, and the
        // call site keeps its stack shape.
        code[toggle].opcode = OpCodes.Call;
        code[toggle].operand = AccessTools.Method(typeof(Plugin), nameof(ShouldToggleScoreboard));
        code[stateCall].opcode = OpCodes.Call;
        code[stateCall].operand = AccessTools.Method(typeof(Plugin), nameof(SetScoreboardFromBinding));
        return code;
    }
    private static bool ShouldToggleScoreboard(HUD hud) => hud.shouldForceScoreboardToggle || IsControllerScoreboardPress(hud);
    /// <summary>
    /// True only for a joystick press of the scoreboard action during a run, while this user has no
    /// blocking prompt or dialog.
    /// </summary>
    private static bool IsControllerScoreboardPress(HUD hud) {
        LocalUser user = hud.localUserViewer;
        Player input = user?.inputPlayer;
        return active && Run.instance != null && input != null && input.GetButtonDown(ScoreboardAction) &&
            input.IsCurrentInputSource(ScoreboardAction, ControllerType.Joystick) && !active.HasBlockingControllerPrompt(user);
    }
    /// <summary>
    /// After a controller press opens the panel, it sets the force-toggle flag, which
    /// ShouldToggleScoreboard reports on later updates. It also opens the queue tab if the view
    /// lives under this HUD's panel.
    /// </summary>
    private static void SetScoreboardFromBinding(HUD hud, bool open) {
        bool controllerOpen = open && IsControllerScoreboardPress(hud);
        hud.SetScoreboardState(open);
        if (!controllerOpen || !hud.scoreboardPanel.activeSelf) return;
        hud.shouldForceScoreboardToggle = true;
        if (active && active.queueView && active.queueView.transform.IsChildOf(hud.scoreboardPanel.transform))
            active.queueView.OpenQueueFromController();
    }
    /// <summary>
    /// Emits a method that, for each named field of buttonBuffers, loads the field's address and
    /// calls SuppressUntilReleased on it in place. skipVisibility allows the non-public field
    /// access.
    /// </summary>
    private static Action<PlayerCharacterMasterController> CreateButtonSuppressor(params string[] buttonNames) {
        Type masterType = typeof(PlayerCharacterMasterController);
        FieldInfo buffers = AccessTools.Field(masterType, "buttonBuffers");
        DynamicMethod method = new DynamicMethod("CommandQueueSuppress_" + buttonNames[0], typeof(void), new[] { masterType }, typeof(Plugin), true);
        ILGenerator il = method.GetILGenerator();
        foreach (string name in buttonNames) {
            FieldInfo button = AccessTools.Field(buffers.FieldType, name);
            MethodInfo suppress = AccessTools.Method(button.FieldType, "SuppressUntilReleased");
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, buffers);
            il.Emit(OpCodes.Ldflda, button);
            il.Emit(OpCodes.Call, suppress);
        }
        il.Emit(OpCodes.Ret);
        return (Action<PlayerCharacterMasterController>)method.CreateDelegate(typeof(Action<PlayerCharacterMasterController>));
    }
    /// <summary>
    /// Nulls the suppressors with the patches, so nothing calls them while unhooked.
    /// </summary>
    private void RemoveInputHooks() {
        inputHarmony.UnpatchAll(inputHarmony.Id);
        suppressPrimary = null;
        suppressSecondary = null;
        suppressControllerActions = null;
        controllerPrompts.Clear();
    }
    /// <summary>
    /// Replaces the single isUIFocused call with a static method taking the same LocalUser already
    /// on the stack. The camera method gets CameraIsFocused, and the others get GameplayIsFocused.
    /// </summary>
    private static IEnumerable<CodeInstruction> AllowScoreboardMovement(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        MethodInfo getter = AccessTools.PropertyGetter(typeof(LocalUser), nameof(LocalUser.isUIFocused));
        MethodInfo replacement = AccessTools.Method(typeof(Plugin),
            original.DeclaringType == typeof(CameraRigController) ? nameof(CameraIsFocused) : nameof(GameplayIsFocused));
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        if (code.FindAll(instruction => instruction.Calls(getter)).Count != 1) {
            if (active) active.Logger.LogWarning("Using native input focus for " + original.Name + " because its input hook changed.");
            return code;
        }
        foreach (CodeInstruction instruction in code) {
            if (!instruction.Calls(getter)) continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
            break;
        }
        return code;
    }
    /// <summary>
    /// Reports the UI as unfocused while the queue owns the scoreboard, or just after it closed, so
    /// the character keeps moving.
    /// </summary>
    private static bool GameplayIsFocused(LocalUser user) {
        return user.isUIFocused && !IsQueueInput(user) && !HasStaleQueueFocus(user);
    }
    /// <summary>
    /// For the controller queue, the camera counts as UI-focused only when right-stick navigation
    /// is chosen.
    /// </summary>
    private static bool CameraIsFocused(LocalUser user) => IsControllerQueue(user.eventSystem) ? active.UseRightStick : user.isUIFocused;
    private static bool IsControllerQueue(MPEventSystem owner) => active && active.queueView && active.queueView.EventSystem == owner &&
        active.queueView.UsesControllerNavigation && active.queueView.HasScoreboardOwnership();
    /// <summary>
    /// A prefix that rewrites the enable argument to false, so the controller queue never shows a
    /// cursor indicator.
    /// </summary>
    private static void HideControllerQueueCursor(MPEventSystem __instance, ref bool __0) {
        if (__0 && IsControllerQueue(__instance)) __0 = false;
    }
    /// <summary>
    /// Focus counts as stale right after the queue closed for this event system with no cursor
    /// opener or selection left. It never counts while paused or while a prompt or dialog blocks.
    /// </summary>
    private static bool HasStaleQueueFocus(LocalUser user) {
        if (!active || !active.queueView || user.pauseScreenController || active.HasBlockingControllerPrompt(user)) return false;
        MPEventSystem owner = user.eventSystem;
        return owner && active.queueView.HasJustClosedFor(owner) &&
            owner.cursorOpenerCount == 0 && owner.cursorOpenerForGamepadCount == 0 && !owner.currentSelectedGameObject;
    }
    private static bool IsQueueInput(LocalUser user) {
        return active && active.queueView && user != null && user.eventSystem &&
            active.queueView.EventSystem == user.eventSystem && active.queueView.HasScoreboardOwnership();
    }
    /// <summary>
    /// Runs after buffer polling. In controller mode every gameplay button is suppressed. Otherwise
    /// queue input blocks the primary skill, and also the secondary skill while the queue tab
    /// shows.
    /// </summary>
    private static void BlockQueueAttacks(PlayerCharacterMasterController __instance) {
        NetworkUser network = __instance.networkUser;
        if (!network || network.localUser == null) return;
        if (active && active.queueView && active.queueView.ShouldBlockControllerGameplay(network.localUser.eventSystem)) {
            suppressControllerActions(__instance);
            return;
        }
        if (!IsQueueInput(network.localUser)) return;
        suppressPrimary(__instance);
        if (active.queueView.IsQueueTabVisible) suppressSecondary(__instance);
    }
    /// <summary>
    /// Lets the view update its controller state before the event system processes input each
    /// frame.
    /// </summary>
    private static void UpdateControllerFocus(MPEventSystem __instance) {
        if (active && active.queueView) active.queueView.UpdateController(__instance);
    }
    private static void NavigateFromScoreboard(MPButton __instance, ref Selectable __result) {
        if (active && active.queueView) __result = active.queueView.NavigateUpFromPlayers(__instance, __result);
    }
    /// <summary>
    /// Returning false skips the native submit when the view already used this controller action on
    /// its own input module.
    /// </summary>
    private static bool AllowNativeSubmit(RewiredStandaloneInputModule __instance) {
        return !active || !active.queueView || !active.queueView.ConsumedControllerAction ||
            !active.queueView.EventSystem || active.queueView.EventSystem.currentInputModule != __instance;
    }
    /// <summary>
    /// After each GetButtonDown(int) call whose argument is the constant 25, it inserts the event
    /// system and a call to AllowNativePause, which filters the pressed result.
    /// </summary>
    private static IEnumerable<CodeInstruction> PreventPauseAfterControllerAction(IEnumerable<CodeInstruction> instructions) {
        MethodInfo getButtonDown = AccessTools.Method(typeof(Player), nameof(Player.GetButtonDown), new[] { typeof(int) });
        MethodInfo allowPause = AccessTools.Method(typeof(Plugin), nameof(AllowNativePause));
        CodeInstruction previous = null;
        foreach (CodeInstruction instruction in instructions) {
            yield return instruction;
            if (previous != null && previous.LoadsConstant(25L) && instruction.Calls(getButtonDown)) {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, allowPause);
            }
            previous = instruction;
        }
    }
    /// <summary>
    /// Keeps a press unless the queue view, on this event system, has already used the pause
    /// binding.
    /// </summary>
    private static bool AllowNativePause(bool pressed, MPEventSystem owner) {
        return pressed && (!active || !active.queueView || active.queueView.EventSystem != owner ||
            !active.queueView.ConsumedControllerPauseBinding);
    }
    /// <summary>
    /// Records only prompts whose local participant resolves to a LocalUser.
    /// </summary>
    private static void TrackControllerPrompt(NetworkUIPromptController __instance) {
        if (active && localParticipantGetter.Invoke(__instance, null) is LocalUser user) active.controllerPrompts[__instance] = user;
    }
    private static void UntrackControllerPrompt(NetworkUIPromptController __instance) {
        if (active) active.controllerPrompts.Remove(__instance);
    }
    /// <summary>
    /// True when this user controls a prompt that is displaying. An active dialog also blocks if it
    /// has no event system locator, or its locator has no event system or uses this user's.
    /// </summary>
    internal bool HasBlockingControllerPrompt(LocalUser user) {
        foreach (KeyValuePair<NetworkUIPromptController, LocalUser> entry in controllerPrompts)
            if (entry.Value == user && entry.Key && entry.Key.isDisplaying) return true;
        foreach (SimpleDialogBox dialog in SimpleDialogBox.instancesList) {
            if (!dialog || !dialog.rootObject || !dialog.rootObject.activeInHierarchy) continue;
            MPEventSystemLocator locator = dialog.rootObject.GetComponentInChildren<MPEventSystemLocator>();
            if (!locator || !locator.eventSystem || locator.eventSystem == user.eventSystem) return true;
        }
        return false;
    }
}
