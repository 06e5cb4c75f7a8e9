/*
 * Unit tests for the plugin's rule types, mostly without a game world: TierQueues with its
 * per-tier and overall order, version counter and stacks; QueueNavigation focus movement, repeat
 * timing, trigger hysteresis and scrolling; TierOrder; TilePointerPress; and QueueGroup equality.
 * Small helpers build string-keyed queues and navigators with a fake coordinate function, so each
 * case can be traced by hand.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace CommandQueue.Tests;

[Collection("World")]
public sealed class RuleTests
{
    /// <summary>
    /// Adds the entries in order, so the resulting Version equals the entry count, because each Add
    /// raises it by one.
    /// </summary>
    private static TierQueues<string, string> Queue(params (string Tier, string Item)[] entries)
    {
        TierQueues<string, string> queue = new TierQueues<string, string>();
        foreach ((string tier, string item) in entries) queue.Add(tier, item);
        return queue;
    }

    /// <summary>
    /// Renders the overall order as tier plus item, for example "1a,2b".
    /// </summary>
    private static string All(TierQueues<string, string> queue)
        => string.Join(",", queue.GetAllItems().Select(entry => entry.Tier + entry.Item));

    /// <summary>
    /// Renders one tier's items in queue order.
    /// </summary>
    private static string Tier(TierQueues<string, string> queue, string tier)
        => string.Join(",", queue.GetItems(tier));

    [Fact]
    public void Removals_OutOfRange_ChangeNothing()
    {
        TierQueues<string, string> queue = Queue(("1", "a"));

        // Both an index of -1 and one past the last entry fail, even when a whole stack is
        // requested.
        Assert.False(queue.RemoveAtOverall(-1));
        Assert.False(queue.RemoveAtOverall(1, true));

        // A failed removal leaves Version unchanged at the value from the single Add.
        Assert.Equal(1, queue.Version);
        Assert.Equal("1a", All(queue));
    }

    [Fact]
    public void CopyStacksTo_GroupsAdjacentEntriesOfTheSameTierAndItem()
    {
        // The first two "1a" entries are adjacent, "1b" breaks the run, and the final "a" belongs
        // to tier 2, so it forms its own stack.
        TierQueues<string, string> queue = Queue(("1", "a"), ("1", "a"), ("1", "b"), ("1", "a"), ("2", "a"));
        // The list is pre-filled with a stale stack to show that the copy replaces the list's
        // contents.
        List<TierQueues<string, string>.Stack> stacks = new List<TierQueues<string, string>.Stack>
        {
            new TierQueues<string, string>.Stack("old", 0, 9),
        };

        // The result "a02 b21 a31 a41" reads as item, start index and count: a at 0 with 2, b at 2
        // with 1, a at 3 with 1 and a at 4 with 1.
        queue.CopyStacksTo(stacks);

        Assert.Equal("a02 b21 a31 a41", string.Join(" ", stacks.Select(stack => $"{stack.Item}{stack.StartIndex}{stack.Count}")));
    }

    [Theory]
    [InlineData(false, "a,c,e", "1a,2b,1c,1e,2d")]
    [InlineData(true, "a,e", "1a,2b,1e,2d")]
    public void RemoveAtOverall_RemovesFromTheMatchingTierSlot(bool wholeStack, string tier1, string all)
    {
        // Overall index 2 is the first of the two adjacent "1c" entries.
        TierQueues<string, string> queue = Queue(("1", "a"), ("2", "b"), ("1", "c"), ("1", "c"), ("1", "e"), ("2", "d"));

        // Without wholeStack only that entry goes, and with it both adjacent c entries go.
        Assert.True(queue.RemoveAtOverall(2, wholeStack));

        // Six adds and one removal give 7 in both cases, so a removal raises Version once however
        // many entries it drops.
        Assert.Equal(7, queue.Version);
        Assert.Equal(tier1, Tier(queue, "1"));
        Assert.Equal("b,d", Tier(queue, "2"));
        Assert.Equal(all, All(queue));
    }

    [Fact]
    public void ConsumeEntry_TakesOnlyTheCurrentHeadByReference()
    {
        TierQueues<string, string> queue = Queue(("2", "b"), ("1", "a"), ("1", "a"));
        // The head of tier 1 is overall entry 1, because tier 2's entry comes first in the overall
        // order.
        TierQueues<string, string>.Entry head = queue.PeekEntry("1");
        TierQueues<string, string>.Entry second = queue.GetAllItems()[2];

        Assert.Same(queue.GetAllItems()[1], head);
        // Peeking a tier with no entries returns null.
        Assert.Null(queue.PeekEntry("3"));
        Assert.False(queue.ConsumeEntry(null));
        // Null and the second, not-yet-head entry are both refused, and neither raises Version.
        Assert.False(queue.ConsumeEntry(second));
        Assert.Equal(3, queue.Version);
        Assert.True(queue.ConsumeEntry(head));
        // The stale head has the same values as the new head, but must not take it.
        Assert.False(queue.ConsumeEntry(head));

        Assert.Equal(4, queue.Version);
        // After the head is consumed, the former second entry becomes tier 1's head.
        Assert.Same(second, queue.PeekEntry("1"));
        Assert.Equal("2b,1a", All(queue));
    }

    // Picks sit in rows of PickColumns, so their centre is the column. Tabs are twice as wide as
    // filters, so filter 1 lies halfway between the two tabs. Tests that take a QueueSection are
    // internal, as the enum is; xunit runs them all the same.
    private static QueueNavigation Navigation(int filters, int tiers, int stacks, int picks, int firstStack = 0, int firstPick = 0)
        => new QueueNavigation((section, index) => section switch
        {
            QueueSection.Picks => index % QueueNavigation.PickColumns,
            QueueSection.Tabs => index * 2,
            _ => index,
        })
        {
            // FirstVisibleStack and FirstVisiblePick give the scrolled start of those lists, and
            // entering a section uses them to choose a visible item.
            FilterCount = filters,
            TierCount = tiers,
            StackCount = stacks,
            PickCount = picks,
            FirstVisibleStack = firstStack,
            FirstVisiblePick = firstPick,
        };

    /// <summary>
    /// Checks both the section and the index of the returned focus.
    /// </summary>
    private static void AssertFocus(QueueSection section, int index, QueueFocus focus)
    {
        Assert.Equal(section, focus.Section);
        Assert.Equal(index, focus.Index);
    }

    /// <summary>
    /// Picks 0–7 share a row, so pick 7 cannot move right but pick 8 can, and Tiers 0 cannot move
    /// left.
    /// </summary>
    [Theory]
    [InlineData(QueueSection.Picks, 8, 1, 9)]
    [InlineData(QueueSection.Tiers, 0, -1, 0)]
    [InlineData(QueueSection.Picks, 7, 1, 7)]
    internal void Move_Horizontal_StaysInsideTheSectionAndPickRow(QueueSection section, int index, int horizontal, int expected)
        => AssertFocus(section, expected, Navigation(3, 5, 5, 12).Move(new QueueFocus(section, index), horizontal, 0));

    /// <summary>
    /// A positive vertical step moves up a row, from pick 10 to pick 2. Moving down from pick 5
    /// would reach 13, which is clamped to the last pick, 11. Pick 9 has no row below it, so it
    /// stays.
    /// </summary>
    [Theory]
    [InlineData(10, 1, 2)]
    [InlineData(5, -1, 11)]
    [InlineData(9, -1, 9)]
    public void Move_BetweenPickRows_KeepsTheColumnClampedToTheLastPick(int index, int vertical, int expected)
        => AssertFocus(QueueSection.Picks, expected, Navigation(3, 5, 5, 12).Move(new QueueFocus(QueueSection.Picks, index), 0, vertical));

    /// <summary>
    /// RemoveStack keeps index 3 from the stack it was entered from, and a horizontal move leaves
    /// it where it is.
    /// </summary>
    [Theory]
    [InlineData(QueueSection.Stacks, 0, 1, QueueSection.RemoveStack)]
    [InlineData(QueueSection.RemoveStack, 0, -1, QueueSection.Stacks)]
    [InlineData(QueueSection.RemoveStack, 0, 1, QueueSection.Tiers)]
    [InlineData(QueueSection.RemoveStack, 1, 0, QueueSection.RemoveStack)]
    internal void Move_RemoveStack_IsReachedOnlyFromItsStack(QueueSection section, int horizontal, int vertical, QueueSection expected)
        => AssertFocus(expected, 3, Navigation(3, 5, 5, 12).Move(new QueueFocus(section, 3), horizontal, vertical));

    /// <summary>
    /// From stack 5, picks start at 16, so column 5 of that row gives pick 21. Filter 1 is equally
    /// far from tabs 0 and 1, and the tie goes to tab 0.
    /// </summary>
    [Theory]
    [InlineData(QueueSection.Tiers, 30, -1, QueueSection.Stacks, 25)]
    [InlineData(QueueSection.Stacks, 5, -1, QueueSection.Picks, 21)]
    [InlineData(QueueSection.Filters, 1, 1, QueueSection.Tabs, 0)]
    internal void Move_IntoAnotherSection_ChoosesTheNearestVisibleItem(QueueSection section, int index, int vertical, QueueSection expected, int expectedIndex)
        => AssertFocus(expected, expectedIndex, Navigation(3, 40, 40, 40, 10, 16).Move(new QueueFocus(section, index), 0, vertical));

    /// <summary>
    /// With no tiers or stacks, Filters and Picks become neighbours, and the top section, Tabs,
    /// keeps its focus.
    /// </summary>
    [Theory]
    [InlineData(QueueSection.Filters, 2, -1, QueueSection.Picks)]
    [InlineData(QueueSection.Picks, 2, 1, QueueSection.Filters)]
    [InlineData(QueueSection.Tabs, 1, 1, QueueSection.Tabs)]
    internal void Move_Vertical_SkipsEmptySectionsOrKeepsFocusAtTheEdge(QueueSection section, int index, int vertical, QueueSection expected)
        => AssertFocus(expected, index, Navigation(3, 0, 0, 12).Move(new QueueFocus(section, index), 0, vertical));

    /// <summary>
    /// Index 7 is clamped to the last stack, 4; with no stacks the first visible pick, 9, is
    /// chosen; with neither, tier 0 is chosen.
    /// </summary>
    [Theory]
    [InlineData(5, 12, QueueSection.Stacks, 4)]
    [InlineData(0, 12, QueueSection.Picks, 9)]
    [InlineData(0, 0, QueueSection.Tiers, 0)]
    internal void RecoverStack_FallsBackToPicksThenTiers(int stacks, int picks, QueueSection expected, int expectedIndex)
        => AssertFocus(expected, expectedIndex, Navigation(3, 5, stacks, picks, 0, 9).RecoverStack(7));

    /// <summary>
    /// A pick column of -1 means none, so focus goes to the new tier index, 2, as it also does when
    /// there are no picks.
    /// </summary>
    [Theory]
    [InlineData(3, 12, QueueSection.Picks, 3)]
    [InlineData(-1, 12, QueueSection.Tiers, 2)]
    [InlineData(3, 0, QueueSection.Tiers, 2)]
    internal void FocusAfterTierChange_KeepsThePickColumnOnlyWhenThereArePicks(int pickColumn, int picks, QueueSection expected, int expectedIndex)
        => AssertFocus(expected, expectedIndex, Navigation(3, 5, 5, picks).FocusAfterTierChange(2, pickColumn));

    /// <summary>
    /// With five tiers, index 4 wraps forward to 0 and index 0 wraps back to 4; with no selection,
    /// forward starts at 0 and backward at 4.
    /// </summary>
    [Theory]
    [InlineData(4, 1, 0)]
    [InlineData(0, -1, 4)]
    [InlineData(-1, 1, 0)]
    [InlineData(-1, -1, 4)]
    public void CycleTierIndex_WrapsAndStartsAtAnEndWhenNothingIsSelected(int current, int direction, int expected)
        => Assert.Equal(expected, QueueNavigation.CycleTierIndex(current, 5, direction));

    /// <summary>
    /// A first step at sensitivity 50 waits 0.35 s and a repeat at 200 waits 0.04 s, compared to
    /// five decimal places.
    /// </summary>
    [Theory]
    [InlineData(false, 50, 0.35f)]
    [InlineData(true, 200, 0.04f)]
    public void NavigationRepeatDelay_ScalesInverselyWithSensitivity(bool repeating, int sensitivity, float expected)
        => Assert.Equal(expected, QueueNavigation.NavigationRepeatDelay(repeating, sensitivity), 5);

    [Fact]
    public void TriggerPressed_FiresOnceUntilReleasedBelowTheReleasePoint()
    {
        // Carries the pressed state between calls, the way a caller would keep it across frames.
        bool held = false;
        // Firing needs at least 0.6, and the trigger rearms only at 0.35 or below: 0.9, 0.36 and a
        // return to 0.6 do nothing until 0.35 is reached, and then 0.6 fires again.
        float[] values = { 0.59f, 0.6f, 0.9f, 0.36f, 0.6f, 0.35f, 0.5f, 0.6f };
        bool[] expected = { false, true, false, false, false, false, false, true };

        bool[] fired = values.Select(value => QueueNavigation.TriggerPressed(value, ref held)).ToArray();

        Assert.Equal(expected, fired);
    }

    /// <summary>
    /// Row 3 is already in view, so the scroll stays at 20. Row 1 needs a scroll of 10 to sit at
    /// the top, and row 6 needs 40 to sit at the bottom edge.
    /// </summary>
    [Theory]
    [InlineData(3, 20f)]
    [InlineData(1, 10f)]
    [InlineData(6, 40f)]
    public void RevealRow_ScrollsOnlyAsFarAsNeeded(int row, float expected)
        => Assert.Equal(expected, QueueNavigation.RevealRow(20f, 10f, 3, row));

    [Fact]
    public void Prioritize_MovesStandardTiersFirstAndKeepsTheRestInOrder()
    {
        List<ItemTier> tiers = new List<ItemTier> { ItemTier.Lunar, ItemTier.Tier3, ItemTier.Boss, ItemTier.Tier1 };

        // The list is sorted in place: Tier1 comes before Tier3 even though Tier3 came first,
        // while Lunar and Boss keep their relative order.
        TierOrder.Prioritize(tiers);

        Assert.Equal(new[] { ItemTier.Tier1, ItemTier.Tier3, ItemTier.Lunar, ItemTier.Boss }, tiers);
    }

    [Fact]
    public void Release_CountsOnlyTheSamePointerAndButton()
    {
        // A default press holds nothing until Press records pointer 1 with the non-alternate
        // button.
        TilePointerPress press = default;
        press.Press(1, false);

        Assert.False(press.Release(2, false));
        Assert.False(press.Release(1, true));
        Assert.True(press.Release(1, false));
        // A matched release uses up the press, so a second release fails.
        Assert.False(press.Release(1, false));
    }

    [Fact]
    public void Invalidate_DropsBothPresses()
    {
        TilePointerPress press = default;
        press.Press(1, false);
        // The two buttons' presses are tracked separately for the same pointer.
        press.Press(1, true);

        press.Invalidate();

        Assert.False(press.Release(1, false));
        Assert.False(press.Release(1, true));
    }

    private static EquipmentDef Equipment(bool isLunar, bool isBoss)
    {
        // Creates a bare EquipmentDef with only the two flags set.
        EquipmentDef equipment = ScriptableObject.CreateInstance<EquipmentDef>();
        equipment.isLunar = isLunar;
        equipment.isBoss = isBoss;
        return equipment;
    }

    [Fact]
    public void QueueGroup_EquipmentMatchesOnKindAndQuality()
    {
        QueueGroup plain = new QueueGroup(Equipment(false, false));
        QueueGroup boss = new QueueGroup(Equipment(false, true));
        QueueGroup lunar = new QueueGroup(Equipment(true, false));

        // Separate instances with the same flags compare equal, so equality depends on kind and
        // not on the instance.
        Assert.Equal(plain, new QueueGroup(Equipment(false, false)));
        // Lunar wins over boss.
        Assert.Equal(lunar, new QueueGroup(Equipment(true, true)));
        Assert.NotEqual(boss, lunar);
        Assert.NotEqual(plain, boss);
        // A plain equipment group never equals an item-tier group, even the default tier's.
        Assert.NotEqual(plain, new QueueGroup(default(ItemTier)));
        // The quality level takes part in equality.
        Assert.NotEqual(plain, new QueueGroup(Equipment(false, false), QualityLevel.Rare));
    }
}
