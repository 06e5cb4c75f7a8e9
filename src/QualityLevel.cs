/*
 * Defines a single quality level, with Unknown at -1, and a combinable flags set of the four
 * non-standard levels.
 */
using System;

namespace CommandQueue;

internal enum QualityLevel
{
    Unknown = -1,
    Standard = 0,
    Uncommon = 1,
    Rare = 2,
    Epic = 3,
    Legendary = 4,
}

[Flags]
internal enum QualityLevels
{
    None = 0,
    Uncommon = 1,
    Rare = 2,
    Epic = 4,
    Legendary = 8,
    /// <summary>
    /// All is 15, which is 1|2|4|8, so it sets every individual quality bit.
    /// </summary>
    All = 15,
}
