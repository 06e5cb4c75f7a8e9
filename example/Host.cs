/*
 * Runs the plugin from a script of text lines. Run splits each line into words and picks the
 * command by the first word. Item, equipment, quality, icon and mod lines fill the definitions,
 * packs and mod list, which Start later hands to the loader and ContentManager, so those lines
 * must come before start. Start builds the Rewired input, the player, the HUD and the Command cube
 * prefab, loads the mods and Plugin, registers the content and begins a run. Input lines either
 * set controller values that the following frames read, or send pointer events to the handler
 * found above a visible text. Show prints the strings that click, hover and scroll then take as
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ItemQualities;
using Rewired;
using Rewired.Integration.UnityUI;
using RiskOfOptions;
using RoR2;
using RoR2.Artifacts;
using RoR2.ContentManagement;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace CommandQueue.Example;

/// <summary>
/// Plays the plugin's host: builds the game world that the lines describe, loads the plugin as
/// the mod loader does, and plays the frames and the player's input. Each line is one command,
/// chosen by its first word; README lists them.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Start makes this the plugins' config folder, and the config line reads the command queue's
    /// file from it, so settings saved there outlast a restart.
    /// </summary>
    private readonly string configFolder;
    /// <summary>
    /// One pack per identifier, made by Pack on first use and given to ContentManager at every
    /// start.
    /// </summary>
    private readonly List<ContentPack> packs = new List<ContentPack>();
    /// <summary>
    /// Keyed by display name, including quality variants, so a later definition with the same name
    /// replaces the earlier one here while the earlier one stays in its pack. FindPickup, cube and
    /// icon lines look names up here, and an unknown name throws.
    /// </summary>
    private readonly Dictionary<string, ScriptableObject> definitions = new Dictionary<string, ScriptableObject>();
    /// <summary>
    /// Kept in the order of the mod lines; Start adds Plugin after them.
    /// </summary>
    private readonly List<Type> mods = new List<Type>();
    /// <summary>
    /// The controllers and player are made by CreateInput, so they are null until start, and input
    /// lines before it fail.
    /// </summary>
    private Controller keyboard;
    private Controller mouse;
    private Controller gamepad;
    private Player player;
    private MPEventSystem eventSystem;
    private LocalUser user;
    private PlayerCharacterMasterController character;
    private HUD hud;
    /// <summary>
    /// Read only by CreateHud, so a screen line changes the HUD size only at the next start or
    /// restart.
    /// </summary>
    private Vector2 screen = new Vector2(1920f, 1080f);
    /// <summary>
    /// The cube opened last; the server line reads its prompt's messages.
    /// </summary>
    private PickupPickerController cube;
    /// <summary>
    /// Set by Press and cleared by Release, which sends the pointer-up to this object even when the
    /// release target differs.
    /// </summary>
    private GameObject pressed;
    /// <summary>
    /// The previous hover target, which receives the exit events on the next hover line.
    /// </summary>
    private GameObject hovered;
    /// <summary>
    /// At most one dialog exists; a second open line does nothing while it lives.
    /// </summary>
    private SimpleDialogBox dialog;

    public Host(string configFolder)
    {
        this.configFolder = configFolder;
        // The registries below are static, so clearing them keeps a new Host from seeing the
        // strings, assets, actions, variants and options of an earlier one.
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        LocalUserManager.localUsers.Clear();
        Language.strings.Clear();
        Addressables.table.Clear();
        ReInput.mapping.Clear();
        QualityCatalog.Clear();
        ModSettingsManager.options.Clear();
        // Both flags on means one process acts as server and client at once; the network line can
        // turn the server side off.
        NetworkServer.active = NetworkClient.active = true;
    }

    public void Run(string line)
    {
        // Runs of spaces count as one separator, so "click  grid:Syringe" and "click grid:Syringe"
        // are the same line.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line, or one whose first word starts with #, does nothing.
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        // Everything after the command, joined again with single spaces, so names that contain
        // spaces survive the split.
        string rest = string.Join(" ", words.Skip(1));
        switch (words[0])
        {
            case "item": AddItem(words); break;
            case "equipment": AddEquipment(words); break;
            case "quality": AddQualityVariant(words); break;
            case "icon": SetIcon(words[1], Rest(words, 2)); break;
            case "mod": AddMod(words[1]); break;
            case "screen": screen = new Vector2(float.Parse(words[1]), float.Parse(words[2])); break;
            case "start": Start(); break;
            case "restart": Restart(); break;
            case "newrun": NewRun(); break;
            // Needs a run from start or newrun; the pickup is disabled only in the current run,
            // and the next newrun makes a fresh Run object.
            case "remove": RoR2.Run.instance.DisablePickup(FindPickup(rest)); break;
            // Any word other than host turns the server off while the client stays on, so the
            // local player's choices go out as messages that a later server line answers.
            case "network": NetworkServer.active = words[1] == "host"; break;
            case "down": SetElement(words[1], 1f); break;
            case "up": SetElement(words[1], 0f); break;
            case "axis": SetElement(words[1], float.Parse(words[2], CultureInfo.InvariantCulture)); break;
            // One frame pressed and one released, so code polling each frame sees both the press
            // and the release.
            case "tap": SetElement(words[1], 1f); Frames(1); SetElement(words[1], 0f); Frames(1); break;
            case "frame": Frames(words.Length > 1 ? int.Parse(words[1]) : 1); break;
            // Seconds become whole frames by dividing by the frame step; Math.Round rounds halves
            // to even, so a quotient of 2.5 gives 2 frames and 3.5 gives 4.
            case "wait": Frames((int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / Engine.FrameStep)); break;
            case "click": Click(rest, PointerEventData.InputButton.Left); break;
            case "rightclick": Click(rest, PointerEventData.InputButton.Right); break;
            case "middleclick": Click(rest, PointerEventData.InputButton.Middle); break;
            case "press": Press(rest, PointerEventData.InputButton.Left); break;
            case "release": Release(rest, PointerEventData.InputButton.Left); break;
            case "hover": Hover(rest); break;
            case "scroll": Scroll(Rest(words, 2), float.Parse(words[1], CultureInfo.InvariantCulture)); break;
            case "cube": OpenCube(words); break;
            case "server": AnswerAsServer(words[1]); break;
            // The name is the text before the first '=' and the value the text between it and the
            // next one; a line without '=' throws.
            case "option": SetOption(rest.Split('=')[0].Trim(), rest.Split('=')[1].Trim()); break;
            case "dialog": ShowDialog(words[1] == "open"); break;
            // Throws if no plugin has written the file yet, as before start.
            case "config": Console.Write(File.ReadAllText(Path.Combine(configFolder, "ror_mods.commandqueue.cfg"))); break;
            case "show": Show(); break;
            // Unknown commands are reported and the script goes on.
            default: Console.WriteLine("[host] unknown line: " + line); break;
        }
    }

    /// <summary>
    /// A start index past the last word gives an empty string.
    /// </summary>
    private static string Rest(string[] words, int from) => string.Join(" ", words.Skip(from));

    // item <pack> <tier> [hidden] <name> [| description]
    private void AddItem(string[] words)
    {
        // The tier parses case-insensitively, so "item base tier1 Syringe | Faster attacks" gives
        // a Tier1 item named Syringe with that description; with "hidden" as the fourth word the
        // name starts one word later.
        var item = ScriptableObject.CreateInstance<ItemDef>();
        item.tier = Enum.Parse<ItemTier>(words[2], true);
        item.hidden = words[3] == "hidden";
        Define(item, words[1], Rest(words, item.hidden ? 4 : 3));
        // The tokens must match the ones Define just filled in Language.strings, or the game would
        // show the raw token.
        item.nameToken = "ITEM_" + item.name;
        item.descriptionToken = "ITEM_" + item.name + "_DESC";
        Pack(words[1]).itemDefs.Add(item);
    }

    // equipment <pack> <normal|lunar|boss> [nodrop] <name> [| description]
    private void AddEquipment(string[] words)
    {
        var equipment = ScriptableObject.CreateInstance<EquipmentDef>();
        // Any kind word other than lunar or boss gives a normal equipment.
        equipment.isLunar = words[2] == "lunar";
        equipment.isBoss = words[2] == "boss";
        equipment.canDrop = words[3] != "nodrop";
        // The name starts at the fourth word, or the fifth when that word is nodrop.
        Define(equipment, words[1], Rest(words, equipment.canDrop ? 3 : 4));
        equipment.nameToken = "EQUIPMENT_" + equipment.name;
        equipment.descriptionToken = "EQUIPMENT_" + equipment.name + "_DESC";
        Pack(words[1]).equipmentDefs.Add(equipment);
    }

    private void Define(ScriptableObject definition, string pack, string text)
    {
        // Text before the first '|' is the name and text after it the description; anything after
        // a second '|' is dropped, and no '|' gives an empty description.
        string[] parts = text.Split('|');
        definition.name = parts[0].Trim();
        // The same prefix rule as the callers' nameToken, so the name string is found under that
        // token.
        string token = (definition is ItemDef ? "ITEM_" : "EQUIPMENT_") + definition.name;
        Language.strings[token] = definition.name;
        Language.strings[token + "_DESC"] = parts.Length > 1 ? parts[1].Trim() : "";
        definitions[definition.name] = definition;
    }

    // quality <Uncommon|Rare|Epic|Legendary> <base name>: the Quality mod's variant of an item or equipment.
    private void AddQualityVariant(string[] words)
    {
        var tier = Enum.Parse<QualityTier>(words[1], true);
        // The base is looked up by its name, so the quality line must follow the item or equipment
        // line it names.
        ScriptableObject variant = definitions[Rest(words, 2)] switch
        {
            ItemDef item => QualityCatalog.AddVariant(item, tier),
            EquipmentDef equipment => QualityCatalog.AddVariant(equipment, tier),
            _ => null,
        };
        // Registering the variant under its own name lets later icon, cube and remove lines name
        // it.
        Language.strings[variant.name] = variant.name;
        definitions[variant.name] = variant;
    }

    // icon <ready|later|fail|fix> <name>: loaded already, loading on a later frame, failing, or
    // found by the next load.
    private void SetIcon(string state, string name)
    {
        ScriptableObject definition = definitions[name];
        var sprite = new Sprite(name);
        var reference = new AssetReference("icons/" + name);
        // Only "ready" puts the sprite on the definition; the other states leave only the
        // reference for the game to load.
        if (state == "ready") SetIcon(definition, sprite, null);
        else SetIcon(definition, null, reference);
        // "fail" puts nothing under the reference's key, so loading it finds no asset; the sprite
        // is named after the definition, so Show prints it as "icon <name>".
        if (state is "later" or "fix") Addressables.table[reference.RuntimeKey] = sprite;
    }

    private static void SetIcon(ScriptableObject definition, Sprite sprite, AssetReference reference)
    {
        // Both fields are set as a pair, so the sprite or the reference is always null.
        if (definition is ItemDef item) (item.pickupIconSprite, item.pickupIconReference) = (sprite, reference);
        else if (definition is EquipmentDef equipment) (equipment.pickupIconSprite, equipment.pickupIconReference) = (sprite, reference);
    }

    private ContentPack Pack(string identifier)
    {
        ContentPack pack = packs.FirstOrDefault(value => value.identifier == identifier);
        // A new identifier appends a pack, so packs keep the order of their first mention.
        if (pack == null) packs.Add(pack = new ContentPack { identifier = identifier });
        return pack;
    }

    /// <summary>
    /// An unknown name throws, and Run does not catch it, so the script stops there.
    /// </summary>
    private void AddMod(string name) => mods.Add(name switch
    {
        "quality" => typeof(ItemQualitiesPlugin),
        "lookingglass" => typeof(LookingGlass.LookingGlassPlugin),
        "options" => typeof(RiskOfOptionsPlugin),
        _ => throw new ArgumentException("unknown mod " + name),
    });

    private void Start()
    {
        // Must precede LoadPlugins, because each plugin's constructor makes its ConfigFile under
        // Paths.ConfigPath.
        Paths.ConfigPath = configFolder;
        // Input comes first because the player's event system takes the Rewired player, and the
        // player comes before the HUD, which takes the event system and the local user.
        CreateInput();
        CreatePlayer();
        CreateHud();
        var prefab = new GameObject("CommandCube", typeof(PickupPickerController), typeof(NetworkIdentity));
        // The prefab stays inactive; OpenCube copies its panel prefab and uses the same
        // "command-cube" asset id for each cube it makes.
        prefab.SetActive(false);
        prefab.GetComponent<PickupPickerController>().panelPrefab = new GameObject("CommandPickerPanel");
        prefab.GetComponent<NetworkIdentity>().assetId = new NetworkHash128("command-cube");
        CommandArtifactManager.commandCubePrefab = prefab;
        // The loader's step, then the game's: content, then a run.
        Chainloader.LoadPlugins(mods.Append(typeof(Plugin)).ToArray());
        // The Quality mod's content pack joins the game's content only when a quality mod line was
        // given.
        ContentManager.SetContentPacks(mods.Contains(typeof(ItemQualitiesPlugin))
            ? packs.Append(QualityCatalog.contentPack).ToArray() : packs.ToArray());
        NewRun();
    }

    // The next start of the game: a fresh world that reads the same config folder.
    private void Restart()
    {
        // Language strings, Addressables, quality variants, packs and mod lines are kept, so the
        // same content and mods load again; only the world, plugins, local users and options start
        // over.
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        LocalUserManager.localUsers.Clear();
        ModSettingsManager.options.Clear();
        Start();
    }

    private void NewRun()
    {
        // Destroying the old Run and Stage first leaves exactly one of each for code that reads
        // Run.instance or Stage.instance.
        if (RoR2.Run.instance) Engine.DestroyImmediate(RoR2.Run.instance.gameObject);
        if (Stage.instance) Engine.DestroyImmediate(Stage.instance.gameObject);
        new GameObject("Run", typeof(RoR2.Run));
        new GameObject("Stage", typeof(Stage));
    }

    private static readonly (int id, string name)[] actions =
    {
        (14, "UISubmit"), (15, "UICancel"), (25, "Pause"), (29, "UITabLeft"), (30, "UITabRight"), (40, HUD.InfoAction),
        (41, "UIUp"), (42, "UIDown"), (43, "UILeft"), (44, "UIRight"), (50, "Move"), (51, "PrimarySkill"), (52, "SecondarySkill"),
        (53, "UtilitySkill"), (54, "SpecialSkill"), (55, "Jump"), (56, "Interact"), (57, "Equipment"), (58, "Ping"),
    };

    // Keyboard and mouse keys by name; the gamepad's elements by GamepadElement's names.
    private static readonly Dictionary<string, int> keys = new Dictionary<string, int>
    {
        ["Enter"] = 0, ["Escape"] = 1, ["Tab"] = 2, ["W"] = 3, ["ArrowUp"] = 4, ["ArrowDown"] = 5, ["ArrowLeft"] = 6, ["ArrowRight"] = 7,
        ["Space"] = 8, ["E"] = 9, ["Q"] = 10, ["Mouse0"] = 100, ["Mouse1"] = 101,
    };

    private void CreateInput()
    {
        ReInput.isReady = true;
        ReInput.mapping.Clear();
        // Each name gets the id paired with it, and Map finds actions by those names, so an action
        // missing here cannot be bound.
        foreach ((int id, string name) in actions) ReInput.mapping.AddAction(id, name);
        keyboard = new Controller("Keyboard", "Keyboard", ControllerType.Keyboard);
        mouse = new Controller("Mouse", "Mouse", ControllerType.Mouse);
        gamepad = new Controller("Gamepad", "Generic Gamepad", ControllerType.Joystick);
        player = new Player();
        player.controllers.AddController(keyboard);
        player.controllers.AddController(mouse);
        player.controllers.AddController(gamepad);
        // Binds an element of one controller to the action found by name.
        void Map(Controller controller, string action, int element) =>
            player.controllers.maps.Add(controller, ReInput.mapping.GetActionId(action), element);
        Map(keyboard, "UISubmit", keys["Enter"]);
        Map(keyboard, "UICancel", keys["Escape"]);
        // Escape is bound to both UICancel and Pause, so one key press reaches both actions.
        Map(keyboard, "Pause", keys["Escape"]);
        Map(keyboard, HUD.InfoAction, keys["Tab"]);
        Map(keyboard, "Move", keys["W"]);
        Map(keyboard, "UIUp", keys["ArrowUp"]);
        Map(keyboard, "UIDown", keys["ArrowDown"]);
        Map(keyboard, "UILeft", keys["ArrowLeft"]);
        Map(keyboard, "UIRight", keys["ArrowRight"]);
        Map(keyboard, "Jump", keys["Space"]);
        Map(keyboard, "Interact", keys["E"]);
        Map(keyboard, "UtilitySkill", keys["Q"]);
        Map(mouse, "PrimarySkill", keys["Mouse0"]);
        Map(mouse, "SecondarySkill", keys["Mouse1"]);
        // B backs out of menus and, in play, opens the pause screen, as Start does.
        Map(gamepad, "UISubmit", GamepadElement.A);
        Map(gamepad, "Jump", GamepadElement.A);
        Map(gamepad, "UICancel", GamepadElement.B);
        Map(gamepad, "Pause", GamepadElement.B);
        Map(gamepad, "Pause", GamepadElement.Start);
        Map(gamepad, HUD.InfoAction, GamepadElement.Back);
        Map(gamepad, "UITabLeft", GamepadElement.LeftBumper);
        Map(gamepad, "UITabRight", GamepadElement.RightBumper);
        Map(gamepad, "UIUp", GamepadElement.DPadUp);
        Map(gamepad, "UIDown", GamepadElement.DPadDown);
        Map(gamepad, "UILeft", GamepadElement.DPadLeft);
        Map(gamepad, "UIRight", GamepadElement.DPadRight);
        Map(gamepad, "Move", GamepadElement.LeftStickY);
        Map(gamepad, "PrimarySkill", GamepadElement.RightTrigger);
        Map(gamepad, "SecondarySkill", GamepadElement.LeftTrigger);
        Map(gamepad, "Interact", GamepadElement.X);
        Map(gamepad, "Equipment", GamepadElement.Y);
        // Every public field of GamepadElement is read as a static element id and given the glyph
        // "(FieldName)", so the A button shows as "(A)".
        foreach (var field in typeof(GamepadElement).GetFields())
            Glyphs.AddGlyph(gamepad.name, (int)field.GetValue(null), "(" + field.Name + ")");
    }

    private void CreatePlayer()
    {
        // The event system and the input module share the same Rewired player, so the input lines
        // drive the UI.
        var events = new GameObject("MPEventSystem", typeof(MPEventSystem), typeof(RewiredStandaloneInputModule));
        eventSystem = events.GetComponent<MPEventSystem>();
        eventSystem.player = player;
        events.GetComponent<RewiredStandaloneInputModule>().player = player;
        var master = new GameObject("PlayerMaster", typeof(CharacterMaster), typeof(Inventory), typeof(NetworkUser), typeof(PlayerCharacterMasterController));
        var body = new GameObject("PlayerBody", typeof(CharacterBody)).GetComponent<CharacterBody>();
        // Body and master point to each other, and the inventory is the master's own component.
        body.master = master.GetComponent<CharacterMaster>();
        body.master.inventory = master.GetComponent<Inventory>();
        body.master.body = body;
        var camera = new GameObject("CameraRig", typeof(CameraRigController)).GetComponent<CameraRigController>();
        // One local user ties together the event system, the input player, the master and the
        // camera; registering it in LocalUserManager lets code that walks the local users find the
        // player.
        user = new LocalUser { eventSystem = eventSystem, inputPlayer = player, cachedMaster = body.master, cameraRigController = camera };
        camera.localUser = user;
        LocalUserManager.localUsers.Add(user);
        // The network user, the master controller and the camera all point back to the same local
        // user.
        master.GetComponent<NetworkUser>().localUser = user;
        character = master.GetComponent<PlayerCharacterMasterController>();
        character.networkUser = master.GetComponent<NetworkUser>();
    }

    // The HUD canvas with its scoreboard: two player rows, closed until the scoreboard key.
    private void CreateHud()
    {
        var root = new GameObject("HUD", typeof(RectTransform), typeof(Canvas), typeof(MPEventSystemProvider), typeof(UILayerKey), typeof(HUD));
        ((RectTransform)root.transform).sizeDelta = screen;
        root.GetComponent<MPEventSystemProvider>().eventSystem = eventSystem;
        hud = root.GetComponent<HUD>();
        hud.localUserViewer = user;
        var panel = new GameObject("ScoreboardPanel", typeof(RectTransform));
        panel.SetActive(false);
        panel.transform.SetParent(root.transform, false);
        Stretch(panel.transform);
        panel.AddComponent<Image>();
        panel.AddComponent<ScoreboardController>();
        MPButton previous = null;
        foreach (string name in new[] { "Player One", "Player Two" })
        {
            var strip = new GameObject("ScoreboardStrip", typeof(RectTransform), typeof(Image), typeof(MPButton), typeof(ScoreboardStrip));
            strip.transform.SetParent(panel.transform, false);
            var button = strip.GetComponent<MPButton>();
            // Each strip's up goes to the strip before it, and that strip's down is rewritten to
            // the new one with its up kept: Player One gets up none and down Player Two, and
            // Player Two gets up Player One and no down.
            button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = previous };
            if (previous) previous.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = previous.navigation.selectOnUp, selectOnDown = button };
            previous = button;
            var label = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(strip.transform, false);
            label.GetComponent<TextMeshProUGUI>().text = name;
        }
        hud.scoreboardPanel = panel;
    }

    /// <summary>
    /// Zero offsets between the full anchors make the rect fill its parent exactly.
    /// </summary>
    private static void Stretch(Transform transform)
    {
        var rect = (RectTransform)transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private void SetElement(string name, float value)
    {
        Controller controller;
        int element;
        // Names in keys go to the keyboard, or to the mouse for ids of 100 and over; any other
        // name is read as a GamepadElement field, and a name that is neither gives no field and
        // throws.
        if (keys.TryGetValue(name, out element)) controller = element >= 100 ? mouse : keyboard;
        else
        {
            controller = gamepad;
            element = (int)typeof(GamepadElement).GetField(name).GetValue(null);
        }
        controller.SetValue(element, value);
        // The last input decides the event system's input source.
        if (value == 0f) return;
        player.controllers.lastActive = controller;
        eventSystem.currentInputSource = controller == gamepad ? MPEventSystem.InputSource.Gamepad : MPEventSystem.InputSource.MouseAndKeyboard;
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    /// <summary>
    /// A definition that is neither an item nor equipment gives PickupIndex.none; an unknown name
    /// throws.
    /// </summary>
    private PickupIndex FindPickup(string name) => definitions[name] switch
    {
        ItemDef item => PickupCatalog.FindPickupIndex(item.itemIndex),
        EquipmentDef equipment => PickupCatalog.FindPickupIndex(equipment.equipmentIndex),
        _ => PickupIndex.none,
    };

    // What the screen shows: each visible text or icon, with the region of the queue view it is in.
    private IEnumerable<(Graphic graphic, string text)> Visible()
    {
        foreach (GameObject root in Engine.Roots.ToArray())
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>())
            {
                // Disabled graphics are skipped, and so are graphics with no text and no sprite.
                if (!graphic.enabled) continue;
                string text = graphic is TMP_Text label ? label.text : graphic is Image { sprite: Sprite sprite } ? "icon " + sprite.name : "";
                if (text.Length == 0) continue;
                // Regions are tested in order queue, grid, picker, so a graphic inside both a
                // queue and a picker gets "queue:".
                string region = InRegion(graphic.transform, "Queued items") ? "queue:" : InRegion(graphic.transform, "Available items") ? "grid:"
                    : InRegion(graphic.transform, "PickupPickerPanel") ? "picker:" : "";
                yield return (graphic, region + text);
            }
    }

    private static bool InRegion(Transform transform, string name)
    {
        for (; transform is not null; transform = transform.parent) if (transform.name == name) return true;
        return false;
    }

    // A target is what show prints: "COMMAND QUEUE", "grid:Syringe", "queue:icon Syringe".
    private GameObject Find<T>(string target)
    {
        foreach ((Graphic graphic, string text) in Visible())
        {
            // The second test lets "queue:Syringe" also match the icon "queue:icon Syringe"; a
            // target without a colon must match exactly.
            if (text != target && text != target.Replace(":", ":icon ")) continue;
            // The first visible match wins, and the object returned is its nearest ancestor,
            // itself included, that has a T component.
            for (Transform node = graphic.transform; node is not null; node = node.parent)
                if (node.GetComponent<T>() != null) return node.gameObject;
        }
        Console.WriteLine("[host] nothing on screen: " + target);
        return null;
    }

    private PointerEventData Pointer(PointerEventData.InputButton button)
    {
        // A pointer event switches the input source to mouse and keyboard, as a real mouse would.
        eventSystem.currentInputSource = MPEventSystem.InputSource.MouseAndKeyboard;
        player.controllers.lastActive = mouse;
        // Ids follow Unity's mouse pointers: Left gives -1, Right -2 and Middle -3.
        return new PointerEventData(eventSystem) { button = button, pointerId = -1 - (int)button };
    }

    private void Click(string target, PointerEventData.InputButton button)
    {
        Press(target, button);
        Release(target, button);
    }

    private void Press(string target, PointerEventData.InputButton button)
    {
        pressed = Find<IPointerDownHandler>(target);
        // Every down handler on the object gets the press, each with a new event; nothing found
        // still runs the frame.
        if (pressed) foreach (IPointerDownHandler handler in pressed.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(Pointer(button));
        Frames(1);
    }

    // As in Unity: the pressed object gets the release, and a click only if the release is on it.
    private void Release(string target, PointerEventData.InputButton button)
    {
        // The release target is searched by click handler, so it can be a different object from
        // the pressed one, and then no click is sent.
        GameObject released = Find<IPointerClickHandler>(target);
        if (pressed) foreach (IPointerUpHandler handler in pressed.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(Pointer(button));
        if (released && released == pressed)
            foreach (IPointerClickHandler handler in released.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(Pointer(button));
        // The press ends even when no release target was found.
        pressed = null;
        Frames(1);
    }

    private void Hover(string target)
    {
        // Enter and exit reach the object under the pointer and every object above it.
        for (Transform node = hovered ? hovered.transform : null; node is not null; node = node.parent)
            foreach (IPointerExitHandler handler in node.gameObject.GetComponents<IPointerExitHandler>())
                handler.OnPointerExit(Pointer(PointerEventData.InputButton.Left));
        hovered = Find<IPointerEnterHandler>(target);
        // With no new target, hovered becomes null and no enter is sent; hovering the same target
        // again sends exit and then enter.
        for (Transform node = hovered ? hovered.transform : null; node is not null; node = node.parent)
            foreach (IPointerEnterHandler handler in node.gameObject.GetComponents<IPointerEnterHandler>())
                handler.OnPointerEnter(Pointer(PointerEventData.InputButton.Left));
        Frames(1);
    }

    private void Scroll(string target, float delta)
    {
        GameObject scrolled = Find<IScrollHandler>(target);
        // Only the first scroll handler on the object gets a vertical delta, and the input source
        // stays as it was; "scroll -1 queue:icon Syringe" scrolls by -1 over that icon.
        if (scrolled) scrolled.GetComponent<IScrollHandler>().OnScroll(new PointerEventData(eventSystem) { scrollDelta = new Vector2(0f, delta) });
        Frames(1);
    }

    // cube <name> [grant] [delusion] [rebirth]: a Command cube of that pickup opens for the local
    // player; its options are every pickup of the same group, available as the run says.
    private void OpenCube(string[] words)
    {
        string[] flags = { "grant", "delusion", "rebirth" };
        // The flag words are dropped wherever they stand, and the remaining words form the pickup
        // name.
        string name = string.Join(" ", words.Skip(1).Where(word => !flags.Contains(word)));
        PickupIndex pickup = FindPickup(name);
        var gameObject = new GameObject("CommandCube(Clone)", typeof(PickupPickerController), typeof(NetworkUIPromptController), typeof(NetworkIdentity));
        gameObject.transform.position = new Vector3(10f, 0f, 5f);
        gameObject.GetComponent<NetworkIdentity>().assetId = new NetworkHash128("command-cube");
        cube = gameObject.GetComponent<PickupPickerController>();
        // Needs start, which makes the prefab whose panel this cube shares.
        cube.panelPrefab = CommandArtifactManager.commandCubePrefab.GetComponent<PickupPickerController>().panelPrefab;
        cube.pickupIndex = pickup;
        cube.isDelusionChoice = words.Contains("delusion");
        cube.isRebirthChoice = words.Contains("rebirth");
        // The options are every definition in the named one's group, in the dictionary's order,
        // and each is marked available as the current run reports.
        cube.options = definitions.Values.Where(definition => SameGroup(definition, definitions[name])).Select(definition =>
        {
            PickupIndex option = FindPickup(definition.name);
            bool available = definition is ItemDef item ? RoR2.Run.instance.IsItemAvailable(item.itemIndex)
                : RoR2.Run.instance.IsEquipmentAvailable(((EquipmentDef)definition).equipmentIndex);
            return new PickupPickerController.Option { pickup = new UniquePickup(option), available = available };
        }).ToArray();
        // The listener is registered by method name on the cube, so choosing an option grants the
        // pickup with "grant" and drops it otherwise.
        cube.onUniquePickupSelected.AddPersistentListener(cube, words.Contains("grant") ? "AttemptGrantPickupDirectly" : "DropPickup");
        // Making the local player's master the participant is what opens the panel for that
        // player.
        gameObject.GetComponent<NetworkUIPromptController>().SetParticipantMaster(user.cachedMaster);
    }

    /// <summary>
    /// Items match by tier, leaving out hidden ones; equipment matches when both the lunar and boss
    /// flags are equal, so two normal equipment are one group.
    /// </summary>
    private static bool SameGroup(ScriptableObject a, ScriptableObject b) => (a, b) switch
    {
        (ItemDef x, ItemDef y) => x.tier == y.tier && !x.hidden,
        (EquipmentDef x, EquipmentDef y) => x.isLunar == y.isLunar && x.isBoss == y.isBoss,
        _ => false,
    };

    // The server's answer to the guest's message: ack, drop, grant or none.
    private void AnswerAsServer(string answer)
    {
        NetworkUIPromptController prompt = cube ? cube.GetComponent<NetworkUIPromptController>() : null;
        // Only the last message sent to the server counts; no cube, prompt or message, or one that
        // does not read as a choice, ends the line without a frame.
        byte[] message = prompt ? prompt.messagesToServer.LastOrDefault() : null;
        if (message == null || !PickupPickerController.ReadClientMessage(message, out int index))
        {
            Console.WriteLine("[host] the server got no choice");
            return;
        }
        Console.WriteLine("[host] the server got option " + index + ": " + Name(cube.options[index].pickup.pickupIndex));
        UniquePickup pickup = cube.options[index].pickup;
        // "none" or any other word only reports the choice, as a server that ignores it would.
        switch (answer)
        {
            case "ack":
                // The server took the choice: the panel closes and the cube lets the player go.
                cube.RpcHandlePickupSelected(index);
                prompt.SetParticipantMaster(null);
                break;
            case "drop":
                cube.DropPickup(pickup);
                break;
            case "grant":
                cube.AttemptGrantPickupDirectly(pickup);
                break;
        }
        Frames(1);
    }

    private void SetOption(string name, string value)
    {
        // Every option with that name is set, so the same name in two mods sets both, and an
        // unknown name prints nothing.
        foreach ((RiskOfOptions.Options.BaseOption option, string guid, string mod) in ModSettingsManager.options)
        {
            if (option.Name != name) continue;
            option.SetValue(value);
            Console.WriteLine("[options] " + mod + " (" + guid + "): " + option.Describe());
        }
    }

    private void ShowDialog(bool open)
    {
        if (open && !dialog)
        {
            dialog = new GameObject("SimpleDialogBox", typeof(RectTransform), typeof(MPEventSystemLocator), typeof(SimpleDialogBox))
                .GetComponent<SimpleDialogBox>();
            dialog.GetComponent<MPEventSystemLocator>().eventSystem = eventSystem;
            // The dialog's own object is its root, so closing it removes the whole object.
            dialog.rootObject = dialog.gameObject;
            // Added once the event system is set, so the dialog opens that player's cursor.
            dialog.gameObject.AddComponent<CursorOpener>();
        }
        else if (!open && dialog) Engine.DestroyImmediate(dialog.gameObject);
    }

    private static string Name(PickupIndex pickup) => Language.GetString(PickupCatalog.GetPickupDef(pickup)?.nameToken);

    private void Show()
    {
        Console.WriteLine("--- screen, frame " + Time.frameCount + " ---");
        foreach (Transform root in Engine.Roots.Select(value => value.transform))
            foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>())
                if (canvas.rootCanvas != canvas) Console.WriteLine("view scale " + canvas.transform.localScale.x.ToString("0.###", CultureInfo.InvariantCulture));
        GameObject selected = eventSystem.currentSelectedGameObject;
        foreach ((Graphic graphic, string text) in Visible())
        {
            // ">" marks graphics inside the selected object.
            bool isSelected = selected && graphic.transform.IsChildOf(selected.transform);
            Transform owner = graphic.GetComponentInParent<Selectable>()?.transform;
            // "*" marks graphics whose nearest Selectable has an active direct child named
            // "Controller focus"; a selected and focused icon prints as ">* grid:icon Syringe",
            // and unmarked lines are indented by two spaces.
            bool focused = owner is not null && Enumerable.Range(0, owner.childCount).Select(owner.GetChild)
                .Any(child => child.name == "Controller focus" && child.gameObject.activeSelf);
            string marks = (isSelected ? ">" : "") + (focused ? "*" : "");
            Console.WriteLine((marks.Length > 0 ? marks + " " : "  ") + text);
        }
        // Only pickups on root objects are listed.
        var drops = Engine.Roots.SelectMany(value => value.GetComponents<GenericPickupController>()).Select(drop => Name(drop.pickup.pickupIndex));
        Console.WriteLine("dropped: " + string.Join(", ", drops));
        Inventory inventory = user.cachedMaster.inventory;
        // Items with an effective count above zero show as "Name xCount", followed by the current
        // equipment's name if there is one.
        var held = ItemCatalog.allItemDefs.Where(item => inventory.GetItemCountEffective(item.itemIndex) > 0)
            .Select(item => Language.GetString(item.nameToken) + " x" + inventory.GetItemCountEffective(item.itemIndex));
        if (inventory.currentEquipment != EquipmentIndex.None)
            held = held.Append(Language.GetString(EquipmentCatalog.GetEquipmentDef(inventory.currentEquipment).nameToken));
        Console.WriteLine("inventory: " + string.Join(", ", held));
        Console.WriteLine("player: scoreboard " + (hud.scoreboardPanel.activeSelf ? "open" : "closed") +
            ", cursor " + (eventSystem.isCursorIndicatorEnabled ? "shown" : "hidden") +
            (user.pauseScreenController ? ", paused" : "") +
            (character.isMoving ? ", moving" : "") + (character.primaryDown ? ", primary attack" : "") +
            (character.secondaryDown ? ", secondary attack" : "") + (character.jumpDown ? ", jump" : "") +
            ", camera look " + (user.cameraRigController.lookEnabled ? "on" : "off"));
    }
}
