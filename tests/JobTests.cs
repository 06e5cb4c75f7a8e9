/*
 * Tests that play scripted sessions through the example host and check the text it prints. Each
 * test joins the shared content lines, which define items and equipment, with command lines and
 * passes them to Play, PlayWithConfig or PlayIn from World. It then reads the output, usually one
 * block per "show" command, separated by "--- screen". The queue tab is reached by starting a run,
 * holding Tab for one frame and clicking the tab. The later tests drive the same screens from a
 * gamepad instead. The Collection attribute puts every test in the "World" collection, so xUnit
 * never runs them in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using static CommandQueue.Tests.World;

namespace CommandQueue.Tests;

// One test a job of the scoreboard queue, played through the example host, then the branches
// those jobs rest on.
[Collection("World")]
public sealed class JobTests
{
    /// <summary>
    /// Each line gives a pack, a tier, optional flags and a name, with a description after "|". The
    /// tests expect the "hidden" item and the "nodrop" equipment never to be listed, and expect the
    /// SomeMod item only when the source filter includes modded items.
    /// </summary>
    private static readonly string[] content =
    {
        "item RoR2.BaseContent Lunar Glass | Glass.",
        "item RoR2.DLC2 VoidTier1 Lenses | Void crits.",
        "item RoR2.BaseContent Tier3 Behemoth | Explodes.",
        "item RoR2.BaseContent Tier1 Syringe | Attack speed.",
        "item RoR2.BaseContent Tier1 Tougher Times | Block damage.",
        "item RoR2.BaseContent Tier1 hidden Hidden Token",
        "item RoR2.DLC1 Tier2 Ukulele | Lightning.",
        "item SomeMod.Items Tier1 Widget | Modded.",
        "equipment RoR2.BaseContent normal Fruit | Heals.",
        "equipment RoR2.BaseContent normal nodrop Locked Fruit",
    };

    /// <summary>
    /// The frame after "down Tab" lets the scoreboard open before the click lands on its COMMAND
    /// QUEUE tab.
    /// </summary>
    private static readonly string[] queueTab = { "start", "down Tab", "frame", "click COMMAND QUEUE" };

    /// <summary>
    /// The content lines come first, so every definition exists before "start".
    /// </summary>
    private static string PlayQueue(params string[] lines) => Play(content.Concat(queueTab).Concat(lines).ToArray());

    [Fact]
    public void PluginLoad_BindsConfigAndAppliesEveryPatchWithoutWarnings()
    {
        // A fresh folder per run means the config file checked below is written by this load, with
        // defaults, and not read from an earlier test.
        string folder = Path.Combine(Path.GetTempPath(), "commandqueue-tests", Guid.NewGuid().ToString("N"));
        string output = PlayIn(folder, "start");
        // The plugin is still loaded here: its patches stay until the next host destroys it.
        int patched = Harmony.GetAllPatchedMethods().Count();
        Assert.Contains("[Info:CommandQueuePlus] CommandQueuePlus loaded.", output);
        Assert.DoesNotContain("[Warning", output);
        Assert.Equal(14, patched);
        // Every key asserted here is a default value, since nothing in this session changes the
        // config.
        string config = File.ReadAllText(Path.Combine(folder, "ror_mods.commandqueue.cfg"));
        foreach (string key in new[] { "OfficialItemsOnly = True", "ItemSource = Official", "QualityLevels = All", "Queue Navigation = DPad", "Sensitivity = 100" })
            Assert.Contains(key, config);
    }

    [Fact]
    public void OfficialIndex_CountsOnlyTheOfficialPacks()
    {
        // Seven official items come from content: Glass, Lenses, Behemoth, Syringe, Tougher Times,
        // Hidden Token and Ukulele. The DLC4 line makes eight, so hidden items count, while the
        // DLC9 line, the SomeMod item and the equipment lines do not.
        string output = Play(content.Append("item RoR2.DLC4 Tier3 Late Item").Append("item RoR2.DLC9 Tier3 Not Official").Append("start").ToArray());
        Assert.Contains("Indexed 8 official item definitions.", output);
    }

    [Fact]
    public void QueueTab_HidesTheNativeScoreboardAndANewRunStartsEmpty()
    {
        // Screens: the queue tab, then PLAYERS, then the queue again after a new run and a
        // reopened scoreboard. The Syringe picked before "newrun" must not survive it.
        string output = PlayQueue("show", "click PLAYERS", "show", "click COMMAND QUEUE", "click grid:Syringe", "up Tab", "frame", "newrun",
            "down Tab", "frame", "show");
        // Skip(1) drops the text before the first screen, so screens[i] is the (i+1)-th "show".
        string[] screens = output.Split("--- screen").Skip(1).ToArray();
        Assert.DoesNotContain("Player One", screens[0]);
        Assert.Contains("QUEUE  ·  0", screens[0]);
        Assert.Contains("Player One", screens[1]);
        Assert.DoesNotContain("SHOW ITEMS", screens[1]);
        Assert.Contains("QUEUE  ·  0", screens[2]);
        Assert.DoesNotContain("Player One", screens[2]);
    }

    [Fact]
    public void Browser_OrdersTiersAndListsAvailableItemsScaledToTheScreen()
    {
        string screen = LastScreen(Play(content.Prepend("screen 1000 600").Concat(queueTab).Append("show").ToArray()));
        string[] tabs = { "WHITE", "GREEN", "RED", "EQUIPMENT", "LUNAR", "VOID WHITE" };
        // Keeping only lines that are exactly tab names checks their order on screen as well as
        // their presence.
        Assert.Equal(tabs, screen.Split('\n').Select(line => line.Trim()).Where(tabs.Contains).ToArray());
        // Two whites: Syringe and Tougher Times. Hidden Token is hidden and Widget comes from a
        // non-official pack under the default Official source.
        Assert.Contains("WHITE ITEMS  ·  2", screen);
        Assert.DoesNotContain("Hidden Token", screen);
        Assert.DoesNotContain("Widget", screen);
        Assert.Contains("view scale 0.766", screen);
        screen = LastScreen(PlayQueue("click EQUIPMENT", "show"));
        Assert.Contains("EQUIPMENT  ·  1", screen);
        Assert.DoesNotContain("Locked Fruit", screen);
    }

    [Fact]
    public void Browser_ScrollingALongListRebindsTheTiles()
    {
        // Fifty tiles, Item 10 to Item 59, more than one screen shows, so the first view has the
        // start of the list and the scrolled view its end.
        string[] items = Enumerable.Range(10, 50).Select(i => "item RoR2.BaseContent Tier1 Item " + i).ToArray();
        string[] screens = Play(items.Concat(queueTab).Append("show").Append("scroll -10 grid:Item 20").Append("show").ToArray())
            .Split("--- screen").Skip(1).ToArray();
        Assert.Contains("grid:Item 10", screens[0]);
        Assert.DoesNotContain("grid:Item 59", screens[0]);
        Assert.DoesNotContain("grid:Item 10", screens[1]);
        Assert.Contains("grid:Item 59", screens[1]);
    }

    [Fact]
    public void SourceFilter_ChangesTheListAndIsSavedForTheNextStart()
    {
        // "config" prints the saved file and "restart" starts a new host. The second screen proves
        // the choice was read back and not just kept in memory.
        string output = PlayQueue("click OFFICIAL + MODDED", "show", "config", "restart", "down Tab", "frame", "click COMMAND QUEUE", "show");
        string[] screens = output.Split("--- screen").Skip(1).ToArray();
        Assert.Contains("[ON] OFFICIAL + MODDED", screens[0]);
        Assert.Contains("  OFFICIAL ONLY", screens[0]);
        Assert.Contains("grid:Widget", screens[0]);
        Assert.Contains("ItemSource = All", output);
        Assert.Contains("[ON] OFFICIAL + MODDED", screens[1]);
    }

    [Theory]
    [InlineData("OfficialItemsOnly = False", "[ON] OFFICIAL + MODDED")]
    [InlineData("OfficialItemsOnly = False\nItemSource = Official", "[ON] OFFICIAL ONLY")]
    public void SourceFilter_ASavedSourceWinsOverTheLegacyFlag(string saved, string shown)
    {
        // With only the legacy flag set to False the browser shows all sources; once ItemSource is
        // present it decides, even against that flag.
        Assert.Contains(shown, LastScreen(PlayWithConfig("ror_mods.commandqueue.cfg", "[Browser]\n" + saved + "\n",
            content.Concat(queueTab).Append("show").ToArray())));
    }

    [Fact]
    public void AddToQueue_StacksAdjacentEqualPicks()
    {
        // Syringe twice makes one stack of 2, Tougher Times one of 1, and a later Syringe a new
        // stack of 1. The right and middle clicks on the grid add nothing, so the total stays 2 +
        // 1 + 1 = 4.
        string screen = LastScreen(PlayQueue("click grid:Syringe", "click grid:Syringe", "click grid:Tougher Times", "click grid:Syringe",
            "rightclick grid:Syringe", "middleclick grid:Syringe", "show"));
        Assert.Contains("QUEUE  ·  4", screen);
        Assert.Contains("queue:Syringe\n  queue:2\n  queue:Tougher Times\n  queue:1\n  queue:Syringe\n  queue:1", screen.Replace("\r", ""));
    }

    [Fact]
    public void RemoveFromQueue_OneOrTheWholeStackAndNothingForAPressElsewhere()
    {
        // Four picks: a click on the Syringe stack removes one (3). A press on Syringe released
        // over Tougher Times removes nothing (still 3). A right click removes the remaining
        // Syringe stack of 2, leaving 1.
        string output = PlayQueue("click grid:Syringe", "click grid:Syringe", "click grid:Syringe", "click grid:Tougher Times",
            "click queue:Syringe", "show", "press queue:Syringe", "release queue:Tougher Times", "show", "rightclick queue:Syringe", "show");
        string[] screens = output.Split("--- screen").Skip(1).ToArray();
        Assert.Contains("QUEUE  ·  3", screens[0]);
        Assert.Contains("QUEUE  ·  3", screens[1]);
        Assert.Contains("QUEUE  ·  1", screens[2]);
        Assert.DoesNotContain("queue:Syringe", screens[2]);
    }

    [Fact]
    public void RemoveFromQueue_APressMadeBeforeTheQueueChangedRemovesNothing()
    {
        // The cube takes the queued Syringe while the button is held, so the pressed tile now shows
        // Tougher Times.
        string screen = LastScreen(PlayQueue("click grid:Syringe", "click grid:Tougher Times", "press queue:Syringe", "cube Syringe", "frame 2",
            "release queue:Tougher Times", "show"));
        // One left: the cube took Syringe and the delayed release removed nothing, so Tougher
        // Times stays.
        Assert.Contains("QUEUE  ·  1", screen);
        Assert.Contains("queue:Tougher Times", screen);
    }

    [Fact]
    public void ItemDetails_ShowTheHoveredItem()
    {
        string screen = LastScreen(PlayQueue("hover grid:Tougher Times", "show"));
        Assert.Contains("ITEM DETAILS\n  Tougher Times\n  Block damage.", screen.Replace("\r", ""));
    }

    [Fact]
    public void RunChange_RebuildsTheList()
    {
        // Removing an item from the run and letting one frame pass is enough for the open list to
        // drop it: whites fall from 2 to 1.
        string screen = LastScreen(PlayQueue("remove Tougher Times", "frame", "show"));
        Assert.Contains("WHITE ITEMS  ·  1", screen);
        Assert.DoesNotContain("Tougher Times", screen);
    }

    [Fact]
    public void Icons_ShowTheNameUntilLoadedAndRetryAFailedLoadOnce()
    {
        // The stub's Addressables finish a load two frames after it starts, from the asset table
        // as it is then. So the first screen still shows names, and after three frames Syringe has
        // its icon.
        string[] icons = { "icon later Syringe", "icon fail Tougher Times", "icon fail Ukulele" };
        string output = Play(content.Concat(icons).Concat(queueTab).Append("show").Append("frame 3").Append("show")
            .Append("icon fix Tougher Times").Append("wait 0.6").Append("show").ToArray());
        string[] screens = output.Split("--- screen").Skip(1).ToArray();
        Assert.Contains("grid:Syringe", screens[0]);
        Assert.Contains("grid:icon Syringe", screens[1]);
        Assert.Contains("grid:Tougher Times", screens[1]);
        // The retry finds the icon that the first load missed; after it, a failure is final.
        Assert.Contains("grid:icon Tougher Times", screens[2]);
        // Ukulele is fixed only after both its first load and its one retry could have failed, so
        // its icon never appears.
        Assert.DoesNotContain("icon Ukulele", Play(content.Concat(icons).Concat(queueTab).Append("click GREEN").Append("wait 1")
            .Append("icon fix Ukulele").Append("wait 1").Append("show").ToArray()));
    }

    [Fact]
    public void Gamepad_NavigatesAddsRemovesAndGoesBack()
    {
        string output = Play(content.Concat(new[]
        {
            "start", "tap Back", "show", "tap DPadDown", "tap DPadDown", "tap A", "tap A", "tap A", "tap A", "tap X", "show",
            "tap DPadUp", "tap A", "show", "tap DPadUp", "show", "tap A", "show",
            "tap Y", "axis RightTrigger 1", "frame", "axis RightTrigger 0", "frame", "show", "axis LeftTrigger 1", "frame", "axis LeftTrigger 0", "frame", "show",
            "tap B", "show",
        }).ToArray());
        // Y switches the source, the right trigger moves to the next tier tab (GREEN), the left
        // trigger back to WHITE, and B goes to PLAYERS without pausing.
        string[] screens = output.Split("--- screen").Skip(1).ToArray();
        Assert.Contains(">* [ON] OFFICIAL ONLY", screens[0]);
        Assert.Contains("[D-PAD]  MOVE  ·  (A)  SELECT  ·  (B)  PLAYERS", screens[0]);
        // A adds one on a tile; X and then A on the queued stack each remove one.
        Assert.Contains("QUEUE  ·  3", screens[1]);
        Assert.Contains("QUEUE  ·  2", screens[2]);
        Assert.Contains(">* REMOVE STACK", screens[3]);
        Assert.Contains("QUEUE  ·  0", screens[4]);
        Assert.Contains("[ON] OFFICIAL + MODDED", screens[5]);
        Assert.Contains("GREEN ITEMS", screens[5]);
        Assert.Contains("WHITE ITEMS", screens[6]);
        Assert.Contains("> Player One", screens[7]);
        Assert.DoesNotContain("paused", screens[7]);
    }

    [Fact]
    public void Gamepad_FocusOnAStackFollowsAQueueThatACubeHasJustChanged()
    {
        // The cube takes Syringe after the frame's input; the next press finds Ukulele's stack first.
        Assert.Contains(">* queue:Ukulele", LastScreen(Play(content.Concat(new[]
        {
            "start", "tap Back", "tap DPadDown", "tap DPadDown", "tap A", "tap RightTrigger", "tap A", "tap DPadUp", "tap DPadRight",
            "tap Back", "down Tab", "frame", "cube Syringe", "frame", "tap DPadLeft", "show",
        }).ToArray())));
    }

    [Fact]
    public void Gamepad_TheFirstPressAfterEachMouseOpenFocusesTheQueueTab()
    {
        string output = Play(content.Concat(new[]
            { "start", "down Tab", "frame", "tap DPadRight", "show", "up Tab", "frame 2", "down Tab", "frame", "tap DPadRight", "show" }).ToArray());
        // Splitting on the marker and subtracting one counts its occurrences. Two means each mouse
        // open resets gamepad focus to the queue tab.
        Assert.Equal(2, output.Split(">* (RightBumper)  COMMAND QUEUE").Length - 1);
    }

    // From Item 12, a press moves at once; at Sensitivity 100 the first repeat waits 0.175 s (10.5
    // frames) and later ones 0.08 s, at 200 half as long.
    internal static readonly string[] ItemRow = Enumerable.Range(10, 8).Select(i => "item RoR2.BaseContent Tier1 Item " + i).ToArray();
    /// <summary>
    /// Back opens the queue, two downs reach the grid, three lefts reach Item 12, and the right
    /// direction is then held for 12 frames.
    /// </summary>
    internal static readonly string[] HoldRight =
        { "tap Back", "tap DPadDown", "tap DPadDown", "tap DPadLeft", "tap DPadLeft", "tap DPadLeft", "down DPadRight", "frame 12", "show" };

    [Fact]
    public void Gamepad_AHeldDirectionRepeatsAfterADelayScaledBySensitivity()
    {
        // Doubling Sensitivity halves both repeat delays, so within the same 12-frame hold focus
        // reaches Item 15.
        Assert.Contains(">* grid:Item 15", LastScreen(PlayWithConfig("ror_mods.commandqueue.cfg", "[Controller]\nSensitivity = 200\n",
            ItemRow.Append("start").Concat(HoldRight).ToArray())));
    }

    [Fact]
    public void Gameplay_MovesWhileTheQueueSuppressesAttacks()
    {
        // Screens: keyboard and mouse held with the scoreboard open, the same after the queue tab
        // is clicked, the gamepad with stick, triggers and A held, and finally B and DPadUp.
        string output = Play(content.Concat(new[]
        {
            "start", "down Tab", "down W", "down Mouse0", "down Mouse1", "frame 2", "show", "click COMMAND QUEUE", "frame", "show",
            "up Tab", "up W", "up Mouse0", "up Mouse1", "frame 2",
            "tap Back", "down LeftStickY", "down RightTrigger", "down LeftTrigger", "down A", "frame 2", "show",
            "up LeftStickY", "up RightTrigger", "up LeftTrigger", "up A",
            "tap B", "tap DPadUp", "show",
        }).ToArray());
        string[] screens = output.Split("--- screen").Skip(1).ToArray();
        // With the scoreboard open, movement and the secondary attack still reach the game; only
        // the camera is stopped.
        Assert.Contains("cursor shown, moving, secondary attack, camera look off", screens[0]);
        // On the queue tab the attack is suppressed while movement continues.
        Assert.Contains("cursor shown, moving, camera look off", screens[1]);
        Assert.Contains("cursor hidden, moving, camera look on", screens[2]);
        Assert.Contains(">* (LeftBumper)  PLAYERS", screens[3]);
        Assert.DoesNotContain("paused", screens[3]);
    }

    [Fact]
    public void Gameplay_RightStickModeStopsCameraLook()
    {
        // In RightStick mode the stick moves queue focus (here to the WHITE tab) and camera look
        // is turned off in its place.
        string screen = LastScreen(PlayWithConfig("ror_mods.commandqueue.cfg", "[Controller]\nQueue Navigation = RightStick\n", content.Concat(new[] { "start", "tap Back", "axis RightStickY -1", "frame", "show" }).ToArray()));
        Assert.Contains("[RS]  MOVE", screen);
        Assert.Contains(">* WHITE", screen);
        Assert.Contains("camera look off", screen);
    }

    [Theory]
    [InlineData("dialog open")]
    [InlineData("cube Syringe")] // nothing queued: the cube's picker shows
    public void Gameplay_APromptOrDialogOfThePlayerKeepsNativeInput(string opened)
    {
        // With a dialog or the cube's picker open, DPadDown and B reach the game: focus is shown
        // without "*", nothing is selected and the game reports paused.
        string screen = LastScreen(Play(content.Concat(new[] { "start", "tap Back", opened, "frame", "tap DPadDown", "tap B", "show" }).ToArray()));
        Assert.Contains("> [ON] OFFICIAL ONLY", screen);
        Assert.DoesNotContain(">*", screen);
        Assert.Contains("paused", screen);
    }
}
