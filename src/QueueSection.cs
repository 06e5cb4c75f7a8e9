/*
 * Declares the focusable sections and an immutable section and index pair that names one focused
 * item.
 */
namespace CommandQueue;

internal enum QueueSection
{
    /// <summary>
    /// The integer order matters: vertical moves add or subtract 1 across Tabs 0 through Picks 4,
    /// and a default QueueFocus is Tabs index 0.
    /// </summary>
    Tabs,
    Filters,
    Tiers,
    Stacks,
    Picks,
    RemoveStack,
}

internal readonly struct QueueFocus
{
    internal readonly QueueSection Section;
    internal readonly int Index;

    internal QueueFocus(QueueSection section, int index)
    {
        Section = section;
        Index = index;
    }
}
