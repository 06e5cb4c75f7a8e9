/*
 * Computes the next focus from a current focus and a horizontal or vertical step, using only the
 * section counts, the first visible stack and pick, and the center callback. A positive vertical
 * step moves toward Tabs and a negative one toward Picks, with RemoveStack placed between Stacks
 * and the sections above them. Moves that have no valid target return the focus unchanged. The
 * class also holds focus recovery after the lists change, trigger hysteresis, the repeat delay,
 * tier cycling and the scroll offset needed to reveal a row.
 */
using System;

namespace CommandQueue;

// Single owner of the vertical section order and pointer-equivalent grid motion.
// Keeping this independent of Unity makes the movement rules directly testable.
internal sealed class QueueNavigation
{
    /// <summary>
    /// Across searches only one visible row of this many columns, and Picks also uses PickColumns
    /// as its grid row width.
    /// </summary>
    internal const int StackColumns = 16;
    internal const int PickColumns = 8;
    // Pressed/released points for the trigger axis.
    internal const float TriggerPressPoint = 0.6f;
    private const float TriggerReleasePoint = 0.35f;

    /// <summary>
    /// Gives the horizontal position of an item in a section; Across picks the target item whose
    /// position is nearest.
    /// </summary>
    private readonly Func<QueueSection, int, float> center;

    /// <summary>
    /// The caller sets these before navigating, and the FirstVisible fields limit cross-section
    /// targets to the visible window.
    /// </summary>
    internal int FilterCount;
    internal int TierCount;
    internal int StackCount;
    internal int PickCount;
    internal int FirstVisibleStack;
    internal int FirstVisiblePick;

    internal QueueNavigation(Func<QueueSection, int, float> center) => this.center = center;

    internal QueueFocus Move(QueueFocus focus, int horizontal, int vertical)
    {
        QueueSection section = focus.Section;
        int index = focus.Index;

        if (section == QueueSection.RemoveStack)
        {
            // A negative step from RemoveStack returns to the stack at the same index (clamped), a
            // positive one goes to the nearest item in Tiers or above, and horizontal input does
            // nothing.
            if (vertical < 0) return RecoverStack(index);
            return vertical > 0
                ? Across(QueueSection.Tiers, center(QueueSection.Stacks, index), -1)
                : focus;
        }

        int count = Count(section);
        if (horizontal != 0)
        {
            int next = index + horizontal;
            // Horizontal moves stop at the ends of a section instead of wrapping.
            if (next < 0 || next >= count) return focus;
            // With 8 columns, index 7 moving right to 8 would cross from row 0 into row 1, so
            // focus stays put.
            if (section == QueueSection.Picks && next / PickColumns != index / PickColumns)
                return focus;   // do not wrap between grid rows
            return new QueueFocus(section, next);
        }
        if (vertical == 0) return focus;
        // A positive step from any stack lands on RemoveStack at the same index.
        if (section == QueueSection.Stacks && vertical > 0)
            return new QueueFocus(QueueSection.RemoveStack, index);

        if (section == QueueSection.Picks)
        {
            // Vertical moves inside the pick grid keep the column. For example, index 13 with a
            // step of -1 gives row 2, first 16 and target 21, clamped to count-1 if the last row
            // is short. If the row below has no items the focus stays, and a negative row leaves
            // the grid through Across.
            int row = index / PickColumns - vertical;
            if (row >= 0)
            {
                int first = row * PickColumns;
                return first < count
                    ? new QueueFocus(section, Math.Min(first + index % PickColumns, count - 1))
                    : focus;
            }
        }
        // Otherwise focus moves to the nearest non-empty section in that direction at about the
        // same horizontal position. Stepping down from Picks maps to RemoveStack, which the loop
        // rejects, so focus stays.
        return Across((QueueSection)((int)section - vertical), center(section, index), -vertical, focus);
    }

    /// <summary>
    /// When stacks remain, this picks the clamped stack. Otherwise it takes the first visible pick,
    /// and failing that the item nearest x 0 in Tiers, Filters or Tabs. If all are empty the result
    /// is the default (Tabs, 0).
    /// </summary>
    internal QueueFocus RecoverStack(int index)
        => StackCount > 0 ? new QueueFocus(QueueSection.Stacks, ClampIndex(index, StackCount))
            : (PickCount > 0
                ? new QueueFocus(QueueSection.Picks, ClampIndex(FirstVisiblePick, PickCount))
                : Across(QueueSection.Tiers, 0f, -1));
    internal QueueFocus RecoverPick(int index)
        => PickCount > 0 ? new QueueFocus(QueueSection.Picks, ClampIndex(index, PickCount))
            : Across(QueueSection.Tiers, 0f, -1);
    /// <summary>
    /// A non-negative pickColumn is passed as a pick index, so RecoverPick clamps it to the pick
    /// count; otherwise focus stays on the changed tier.
    /// </summary>
    internal QueueFocus FocusAfterTierChange(int tierIndex, int pickColumn)
        => pickColumn >= 0 && PickCount > 0
            ? RecoverPick(pickColumn)
            : new QueueFocus(QueueSection.Tiers, tierIndex);

    // Cycle a list and wrap at its ends.
    internal static int CycleTierIndex(int current, int count, int direction)
    {
        // A negative current means nothing is selected, so forward starts at 0 and backward at the
        // last item. Otherwise adding count keeps the remainder non-negative: current 0, direction
        // -1, count 5 gives 4.
        if (current < 0) return direction > 0 ? 0 : count - 1;
        return (current + direction + count) % count;
    }
    /// <summary>
    /// The delay scales inversely with sensitivity. At 100 it is 0.175 before repeating starts and
    /// 0.08 between repeats; at 200 these become 0.0875 and 0.04.
    /// </summary>
    internal static float NavigationRepeatDelay(bool repeating, int sensitivity)
        => (repeating ? 0.08f : 0.175f) * (100f / sensitivity);

    // Activate on the press threshold and suppress the same input until it falls to the
    // release point.
    internal static bool TriggerPressed(float value, ref bool held)
    {
        // Once held, a value of 0.5 keeps it held. It clears only at 0.35 or below, and only then
        // can a value of 0.6 or more fire again.
        if (held)
        {
            held = value > TriggerReleasePoint;
            return false;
        }
        held = value >= TriggerPressPoint;
        return held;
    }

    /// <summary>
    /// Tabs always has two entries, and RemoveStack is indexed per stack, so it shares the stack
    /// count.
    /// </summary>
    internal int Count(QueueSection section) => section switch
    {
        QueueSection.Tabs => 2,
        QueueSection.Filters => FilterCount,
        QueueSection.Tiers => TierCount,
        QueueSection.Stacks or QueueSection.RemoveStack => StackCount,
        QueueSection.Picks => PickCount,
        _ => 0,
    };

    /// <summary>
    /// Scans sections from start in steps of step and returns the item in the first non-empty
    /// section whose center is nearest x; on a tie the lower index wins. For Stacks and Picks only
    /// one row from the first visible index is searched, so FirstVisiblePick 16 with 20 picks
    /// searches 16 to 19.
    /// </summary>
    private QueueFocus Across(QueueSection start, float x, int step, QueueFocus fallback = default)
    {
        // Stops at Picks, so RemoveStack is never a target.
        for (int section = (int)start; section >= 0 && section <= (int)QueueSection.Picks; section += step)
        {
            QueueSection target = (QueueSection)section;
            int count = Count(target);
            if (count == 0) continue;
            int first = 0;
            if (target == QueueSection.Stacks)
            {
                first = ClampIndex(FirstVisibleStack, count);
                count = Math.Min(count, first + StackColumns);
            }
            if (target == QueueSection.Picks)
            {
                first = ClampIndex(FirstVisiblePick, count);
                count = Math.Min(count, first + PickColumns);
            }
            int best = first;
            float distance = Math.Abs(center(target, first) - x);
            for (int i = first + 1; i < count; i++)
            {
                float candidate = Math.Abs(center(target, i) - x);
                if (candidate >= distance) continue;
                best = i;
                distance = candidate;
            }
            return new QueueFocus(target, best);
        }
        return fallback;
    }

    /// <summary>
    /// With count 0 this still returns 0, because Max overrides the -1.
    /// </summary>
    private static int ClampIndex(int index, int count)
        => Math.Max(0, Math.Min(index, count - 1));

    // Minimum mutation that exposes this grid slot, without a jarring recenter.
    internal static float RevealRow(float offset, float rowHeight, int visibleRows, int row)
        => Math.Max((row + 1 - visibleRows) * rowHeight, Math.Min(offset, row * rowHeight));
}
