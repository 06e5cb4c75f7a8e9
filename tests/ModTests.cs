/*
 * Checks the plugin's optional mod integrations by running scripted command lines through
 * World.Play or World.PlayWithConfig and searching the text transcript those calls return. Each
 * "show" command writes a screen dump, so splitting the transcript on "--- screen" lets an
 * assertion target one screen. Shared line arrays set up the world and open the queue panel, and
 * Lines joins them in order, so setup always runs before a test's own steps. The xunit "World"
 * collection keeps these tests from running in parallel with the others in that collection.
 */
using System;
using System.Linq;
using RoR2;
using Xunit;

namespace CommandQueue.Tests;

// The optional mods: Quality (job 14), the details mod (job 8, second half), the options mod (job 13).
[Collection("World")]
public sealed class ModTests
{
    /// <summary>
    /// Registers two base equipments, one of them marked nodrop, and then adds quality variants:
    /// Rare and Epic for Syringe, Uncommon for Foam and Rare for the non-droppable Relic.
    /// </summary>
    private static readonly string[] QualityWorld =
    {
        "mod quality", "item RoR2.BaseContent tier1 Syringe | Attack speed",
        "equipment RoR2.BaseContent normal Foam | Foam it", "equipment RoR2.BaseContent normal nodrop Relic | Never drops",
        "quality Rare Syringe", "quality Epic Syringe", "quality Uncommon Foam", "quality Rare Relic",
    };

    /// <summary>
    /// Opens the command queue by holding Tab and letting one frame pass before the button is
    /// clicked.
    /// </summary>
    private static readonly string[] OpenQueue = { "start", "down Tab", "frame", "click COMMAND QUEUE" };

    /// <summary>
    /// Concatenates the line sets in argument order.
    /// </summary>
    private static string[] Lines(params string[][] parts) => parts.SelectMany(part => part).ToArray();

    // Plays the lines on a fresh host whose config folder already holds that file.
    [Fact]
    public void Quality_SourceIsSaved_VariantsQueuePerGroup_AndEquipmentVariantsFollowTheirBase()
    {
        // Queues Syringe Rare and Foam Uncommon, releases Tab, and then cubes four pickups with
        // two frames after each, so only some of the cubes match a queued entry.
        string output = World.Play(Lines(QualityWorld, OpenQueue, new[]
        {
            "click QUALITY ONLY", "config", "show",
            "click grid:Syringe Rare", "click EQUIPMENT", "show", "click grid:Foam Uncommon", "up Tab", "frame",
            "cube Syringe", "frame 2", "cube Syringe Epic", "frame 2", "show",
            "cube Syringe Rare", "frame 2", "cube Foam Uncommon", "frame 2", "show",
        }));
        // shows[0] holds everything printed before the first dump, so shows[1] is the first
        // "show".
        string[] shows = output.Split("--- screen");

        // The config dump after the toggle proves the QUALITY ONLY choice is written as the item
        // source.
        Assert.Contains("ItemSource = Quality", output);
        Assert.Contains("> [ON] QUALITY ONLY", shows[1]);
        // Only the two Syringe variants are listed, and the base Syringe is left out of the grid.
        Assert.Contains("WHITE ITEMS  ·  2\n  grid:Syringe Rare\n  grid:Syringe Epic\n  ITEM DETAILS", shows[1]);
        // The variant of a droppable base shows though it can't drop by itself; a non-droppable base's doesn't.
        Assert.Contains("EQUIPMENT  ·  1\n  grid:Foam Uncommon\n", shows[2]);
        // Cubes of the base item and of another level leave the Rare entry queued.
        Assert.Contains("picker:Syringe Epic\ndropped: \n", shows[3]);
        // Once the matching variants are cubed, both queued entries appear as dropped.
        Assert.Contains("dropped: Syringe Rare, Foam Uncommon\n", shows[4]);
    }

    [Fact]
    public void Quality_LevelButtonFiltersTheGrid_TierTabsStay()
    {
        // Clicks the Rare level button, shows the white tab, switches to equipment and shows
        // again.
        string output = World.Play(Lines(QualityWorld, OpenQueue, new[] { "click QUALITY ONLY", "click 2 Rare", "show", "click EQUIPMENT", "show", "config" }));
        string[] shows = output.Split("--- screen");

        // The level filter leaves one white entry, because Syringe Epic is filtered out.
        Assert.Contains("WHITE ITEMS  ·  1\n  grid:Syringe Rare\n  ITEM DETAILS", shows[1]);
        Assert.Contains("  WHITE\n> EQUIPMENT\n", shows[2]);
        // No equipment variant has the Rare level except Relic's, which is hidden, so the grid
        // shows its empty-filter message.
        Assert.Contains("EQUIPMENT  ·  0\n  grid:No available equipment matches these filters.", shows[2]);
        // The chosen level is saved to config.
        Assert.Contains("QualityLevels = Rare", output);
        // The gamepad's R3 steps through the same levels, from All.
        output = World.Play(Lines(QualityWorld, new[] { "start", "tap Back", "tap Y", "tap Y", "tap RightStickPress", "tap RightStickPress", "show", "config" }));
        // The gamepad route ends with the same grid and the same saved level as the mouse route.
        Assert.Contains("WHITE ITEMS  ·  1\n  grid:Syringe Rare\n  ITEM DETAILS", output);
        Assert.Contains("QualityLevels = Rare", output);
    }

    [Theory]
    [InlineData("Syringe Rare", "Rare")]
    [InlineData("Foam Uncommon", "Uncommon")]
    public void Quality_BeforeTheCatalogIsAvailable_AVariantHasNoGroup(string name, string level)
    {
        // Only "start" is played, so the catalog lookups below happen before any further frame.
        World.Play(Lines(QualityWorld, new[] { "start" }));
        var plugin = UnityEngine.Object.FindObjectOfType<Plugin>();
        // Finds the pickup by its name token among all pickup indices, and First throws if no
        // pickup matches.
        PickupIndex pickup = Enumerable.Range(0, PickupCatalog.pickupCount).Select(index => new PickupIndex(index))
            .First(index => PickupCatalog.GetPickupDef(index).nameToken == name);

        // Before the next frame the lookup fails and the out group reports Unknown quality.
        Assert.False(plugin.TryGetPickupGroup(pickup, out QueueGroup before));
        Assert.Equal(QualityLevel.Unknown, before.Quality);
        // One engine frame is enough for the same lookup to succeed with the variant's level.
        UnityEngine.Engine.Frame();
        Assert.True(plugin.TryGetPickupGroup(pickup, out QueueGroup after));
        Assert.Equal(level, after.Quality.ToString());
    }

    [Theory]
    [InlineData("Rare, Epic", "All", 2)]
    [InlineData("Rare", "Rare", 1)]
    public void Quality_StoredLevel_OnlyASingleLevelSurvivesLoading(string stored, string loaded, int shown)
    {
        // The config file is written before the world starts, so the stored levels are what the
        // plugin loads.
        string output = World.PlayWithConfig("ror_mods.commandqueue.cfg", "[Browser]\nItemSource = Quality\nQualityLevels = " + stored + "\n",
            Lines(QualityWorld, OpenQueue, new[] { "config", "show" }));

        // A list of several levels loads back as All and shows both Syringe variants, while a
        // single level is kept and filters the grid to one entry.
        Assert.Contains("QualityLevels = " + loaded + "\n", output);
        Assert.Contains("WHITE ITEMS  ·  " + shown + "\n", output);
    }

    /// <summary>
    /// Unlike QualityWorld, these lines also start the run and open the queue.
    /// </summary>
    private static readonly string[] DetailsWorld =
    {
        "mod lookingglass", "item RoR2.BaseContent tier1 Syringe | Attack speed", "equipment RoR2.BaseContent normal Foam | Foam it",
        "start", "down Tab", "frame", "click COMMAND QUEUE",
    };

    [Fact]
    public void Details_ShowTheModsTextForItems_AndAppendItsExtrasForEquipment()
    {
        string output = World.Play(Lines(DetailsWorld, new[] { "hover grid:Syringe", "show", "click EQUIPMENT", "hover grid:Foam", "show" }));

        // With the details mod present, an item's description is followed by a held-count line.
        Assert.Contains("  Syringe\n  Attack speed\nHeld: 0 (stats shown for 1)\ndropped:", output);
        // For equipment, a blank line and the equipped state follow the description.
        Assert.Contains("  Foam\n  Foam it\n\nEquipped: no\ndropped:", output);
    }

    [Fact]
    public void Details_WithTheModsSettingOff_ShowThePlainDescription()
    {
        // Turning off the details mod's own HUD setting removes the held-count line.
        string output = World.PlayWithConfig("droppod.lookingglass.cfg", "[Settings]\nFull Item Description In HUD = false\n",
            Lines(DetailsWorld, new[] { "hover grid:Syringe", "show" }));

        Assert.Contains("  Syringe\n  Attack speed\ndropped:", output);
    }

    [Fact]
    public void Options_ControllerSettingsAreRegistered_AndChangingThemChangesThePlugin()
    {
        // Sets Sensitivity to 500 and switches navigation after the held direction is released.
        string output = World.Play(Lines(new[] { "mod options" }, JobTests.ItemRow, new[] { "start", "option Sensitivity = 500" }, JobTests.HoldRight,
            new[] { "up DPadRight", "option Queue Navigation = RightStick", "config", "frame", "show" }));
        string[] shows = output.Split("--- screen");

        // The options mod reports each registered setting with its current value and allowed
        // choices.
        Assert.Contains("[options] CommandQueuePlus (ror_mods.commandqueue): Queue Navigation: RightStick [DPad, RightStick]", output);
        // The requested 500 is reported as 200, the top of the 50–200 range.
        Assert.Contains("[options] CommandQueuePlus (ror_mods.commandqueue): Sensitivity: 200 [50-200]", output);
        Assert.Contains("Queue Navigation = RightStick\nSensitivity = 200\n", output);
        // The held direction repeats as often as Sensitivity 200 allows.
        Assert.Contains(">* grid:Item 15", shows[1]);
        // After the switch, the hint bar advertises the right stick for movement.
        Assert.Contains("  [RS]  MOVE", shows[2]);
    }
}
