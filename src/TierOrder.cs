/*
 * Moves Tier1, Tier2 and Tier3, where present, to the front of a tier list in that order, leaving
 * other tiers behind them.
 */
using System.Collections.Generic;
using RoR2;

namespace CommandQueue
{
    internal static class TierOrder
    {
        private static readonly ItemTier[] preferred =
            new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };

        public static void Prioritize(List<ItemTier> tiers)
        {
            int nextPreferredIndex = 0;
            foreach (ItemTier tier in preferred)
            {
                int currentIndex = tiers.IndexOf(tier);
                if (currentIndex < 0) continue;
                tiers.RemoveAt(currentIndex);
                // For example, [Boss, Tier3, Tier1] becomes [Tier1, Tier3, Boss].
                tiers.Insert(nextPreferredIndex++, tier);
            }
        }
    }
}
