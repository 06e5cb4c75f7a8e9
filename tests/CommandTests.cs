using System.Linq;
using Xunit;

namespace CommandQueue.Tests;

// Jobs 9 and 10: a Command cube's picker takes the queued choice, as host and as a guest.
[Collection("World")]
public sealed class CommandTests
{
    // Opens the scoreboard, prints the screen, closes it again.
    private static readonly string[] Look = { "down Tab", "frame", "show", "up Tab", "frame" };

    // Two White items and a Green one; the queue gets the clicks, then the scoreboard closes.
    private static string[] Session(bool guest, string[] queue, params string[] then) => new[]
    {
        "item RoR2.BaseContent Tier1 Syringe | attack speed",
        "item RoR2.BaseContent Tier1 Tooth | heal",
        "item RoR2.BaseContent Tier2 Ukulele | chain",
        "start", guest ? "network guest" : "", "down Tab", "frame", "click COMMAND QUEUE",
    }.Concat(queue).Concat(new[] { "up Tab", "frame" }).Concat(then).ToArray();

    // What each show printed.
    private static string[] Screens(string[] lines) => World.Play(lines).Split("--- screen").Skip(1).ToArray();

    private static string Line(string screen, string name)
        => screen.Split('\n').Select(line => line.TrimEnd('\r')).Single(line => line.StartsWith(name));

    [Fact]
    public void Host_TakesTheHeadOfTheCubesGroupOnTheNextFrame_WithoutThePicker()
    {
        string[] screens = Screens(Session(false,
            new[] { "click GREEN", "click grid:Ukulele", "click WHITE", "click grid:Tooth", "click grid:Syringe" },
            new[] { "cube Syringe", "show", "frame" }.Concat(Look)
                .Concat(new[] { "cube Ukulele grant", "frame" }).Concat(Look).ToArray()));

        // Nothing happens before the next frame.
        Assert.Equal("dropped: ", Line(screens[0], "dropped:"));
        // The White cube drops the White head (Tooth, not its own Syringe); the Green entry stays.
        Assert.Equal("dropped: Tooth", Line(screens[1], "dropped:"));
        Assert.Contains("QUEUE  ·  2", screens[1]);
        Assert.DoesNotContain("queue:Tooth", screens[1]);
        Assert.Contains("queue:Ukulele", screens[1]);
        Assert.Contains("queue:Syringe", screens[1]);
        // A grant cube's own listener gives the Green entry to the inventory.
        Assert.Equal("inventory: Ukulele x1", Line(screens[2], "inventory:"));
        Assert.Equal("dropped: Tooth", Line(screens[2], "dropped:"));
        Assert.Contains("QUEUE  ·  1", screens[2]);
        Assert.DoesNotContain("queue:Ukulele", screens[2]);
        Assert.DoesNotContain(screens, screen => screen.Contains("picker:"));
    }

    [Theory]
    [InlineData("GREEN", "Ukulele", "", "cube Tooth")]                  // no entry for the cube's group
    [InlineData("WHITE", "Syringe", "remove Syringe", "cube Tooth")]    // the queued option is not available
    [InlineData("WHITE", "Syringe", "", "cube Tooth delusion")]
    [InlineData("WHITE", "Syringe", "", "cube Tooth rebirth")]
    public void Host_WithoutAUsableEntry_ShowsThePickerAndKeepsTheQueue(string tab, string queued, string setup, string cube)
    {
        string screen = Screens(Session(false, new[] { "click " + tab, "click grid:" + queued },
            new[] { setup, cube, "frame", "frame" }.Concat(Look).ToArray())).Single();

        Assert.Contains("picker:Tooth", screen);
        Assert.Contains("QUEUE  ·  1", screen);
        Assert.Contains("queue:" + queued, screen);
        Assert.Equal("dropped: ", Line(screen, "dropped:"));
        Assert.Equal("inventory: ", Line(screen, "inventory:"));
    }

    [Fact]
    public void Guest_SendsTheOptionIndex_AndConsumesTheEntryOnlyAfterTheServersAck()
    {
        string[] lines = Session(true, new[] { "click grid:Tooth" },
            new[] { "cube Syringe", "frame" }.Concat(Look).Concat(new[] { "server ack", "frame" }).Concat(Look).ToArray());
        string output = World.Play(lines);
        string[] screens = output.Split("--- screen").Skip(1).ToArray();

        // Options are Syringe, Tooth: the queued Tooth is option 1.
        Assert.Contains("[host] the server got option 1: Tooth", output);
        Assert.Contains("QUEUE  ·  1", screens[0]);
        Assert.Contains("QUEUE  ·  0", screens[1]);
        Assert.DoesNotContain("picker:", output);
    }

    [Theory]
    [InlineData("cube Syringe", "drop", "dropped: Tooth")]             // a matching drop at the picker
    [InlineData("cube Syringe grant", "grant", "inventory: Tooth x1")] // a direct grant from a grant cube
    public void Guest_ServersResult_ConfirmsTheChoice(string cube, string answer, string result)
    {
        string screen = Screens(Session(true, new[] { "click grid:Tooth" },
            new[] { cube, "frame", "server " + answer, "frame" }.Concat(Look).ToArray())).Single();

        Assert.Contains(result, screen);
        Assert.Contains("QUEUE  ·  0", screen);
        Assert.DoesNotContain("picker:", screen);
    }

    [Theory]
    [InlineData("none", true)]   // no answer: after 5 s the picker shows
    [InlineData("grant", false)] // a grant to a cube that drops proves nothing; the cube is gone
    public void Guest_WithoutConfirmation_KeepsTheEntry(string answer, bool pickerAfterTimeout)
    {
        string[] screens = Screens(Session(true, new[] { "click grid:Tooth" },
            new[] { "cube Syringe", "frame", "server " + answer, "frame" }.Concat(Look).Append("wait 5.1").Concat(Look).ToArray()));

        Assert.Contains("QUEUE  ·  1", screens[0]);
        Assert.DoesNotContain("picker:", screens[0]);
        Assert.Contains("QUEUE  ·  1", screens[1]);
        Assert.Contains("queue:Tooth", screens[1]);
        Assert.Equal(pickerAfterTimeout, screens[1].Contains("picker:Tooth"));
    }
}
