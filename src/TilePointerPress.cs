/*
 * Remembers which pointer pressed the primary and the secondary button, so that a release counts
 * only when that same pointer ends the press. Each press can be consumed only once.
 */
namespace CommandQueue;

internal struct TilePointerPress
{
    private int? left;
    private int? right;

    internal void Press(int pointer, bool secondary)
    {
        // A new press on the same button replaces the pointer recorded before it.
        if (secondary) right = pointer;
        else left = pointer;
    }

    internal bool Release(int pointer, bool secondary)
    {
        int? held = secondary ? right : left;
        if (held != pointer) return false;
        if (secondary) right = null; else left = null;
        return true;
    }

    internal void Invalidate() => left = right = null;
}
