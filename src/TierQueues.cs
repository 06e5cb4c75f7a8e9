/*
 * Keeps a FIFO list per tier alongside one list of entries in overall insertion order. Every add
 * and removal updates both, so each tier's queue matches the order of that tier's entries in
 * allItems. Consumption takes an item only while it heads its tier, and Version rises on each
 * change. Stacks are runs of consecutive entries with equal tier and item.
 */
using System;
using System.Collections.Generic;

namespace CommandQueue
{
    internal sealed class TierQueues<TTier, TItem>
    {
        /// <summary>
        /// Shared result for tiers without a queue, so GetItems returns an empty list instead of
        /// null.
        /// </summary>
        private static readonly TItem[] empty = new TItem[0];
        private readonly Dictionary<TTier, List<TItem>> queues = new Dictionary<TTier, List<TItem>>();
        private readonly List<Entry> allItems = new List<Entry>();
        public int Version { get; private set; }

        public int Add(TTier tier, TItem item)
        {
            if (!queues.TryGetValue(tier, out List<TItem> queue))
            {
                queue = new List<TItem>();
                queues.Add(tier, queue);
            }

            queue.Add(item);
            allItems.Add(new Entry(tier, item));
            Version++;
            // Returns the item's 1-based position in its tier after adding, e.g. 3 when two were
            // already waiting.
            return queue.Count;
        }

        public bool TryPeek(TTier tier, out TItem item)
        {
            if (queues.TryGetValue(tier, out List<TItem> queue) && queue.Count > 0)
            {
                item = queue[0];
                return true;
            }

            item = default(TItem);
            return false;
        }

        /// <summary>
        /// Scans in overall order, so the first entry with this tier is the one matching that
        /// tier's queue head; returns null when the tier has none.
        /// </summary>
        internal Entry PeekEntry(TTier tier)
        {
            foreach (Entry entry in allItems)
            {
                if (EqualityComparer<TTier>.Default.Equals(entry.Tier, tier))
                {
                    return entry;
                }
            }

            return null;
        }

        internal bool ConsumeEntry(Entry entry)
        {
            // The reference check rejects a stale Entry even when an equal item now heads the
            // tier, for example after the original entry was removed.
            return entry != null && ReferenceEquals(PeekEntry(entry.Tier), entry) && Consume(entry.Tier, entry.Item);
        }

        public bool Consume(TTier tier, TItem confirmedItem)
        {
            // The confirmed item must still be at the head of its queue.
            if (!TryPeek(tier, out TItem currentHead) ||
                !EqualityComparer<TItem>.Default.Equals(currentHead, confirmedItem))
            {
                return false;
            }

            // The head of a tier's queue is also that tier's first entry in allItems, so slot 0 is
            // removed from both lists.
            queues[tier].RemoveAt(0);
            RemoveOverallEntry(tier, 0);
            Version++;
            return true;
        }

        public IReadOnlyList<TItem> GetItems(TTier tier)
        {
            return queues.TryGetValue(tier, out List<TItem> queue) ? queue : empty;
        }

        public IReadOnlyList<Entry> GetAllItems()
        {
            return allItems;
        }

        internal readonly struct Stack
        {
            internal TItem Item { get; }
            internal int StartIndex { get; }
            internal int Count { get; }

            internal Stack(TItem item, int startIndex, int count)
            {
                Item = item;
                StartIndex = startIndex;
                Count = count;
            }
        }

        public sealed class Entry
        {
            public TTier Tier { get; }
            public TItem Item { get; }

            internal Entry(TTier tier, TItem item)
            {
                Tier = tier;
                Item = item;
            }
        }

        internal void CopyStacksTo(List<Stack> stacks)
        {
            stacks.Clear();
            for (int start = 0; start < allItems.Count;)
            {
                int end = FindStackEnd(start);
                stacks.Add(new Stack(allItems[start].Item, start, end - start));
                start = end;
            }
        }

        private int FindStackEnd(int start)
        {
            Entry first = allItems[start];
            int end = start + 1;
            // A run stops at the first entry whose tier or item differs; with equal items, tiers
            // A, A, B give runs of 2 and 1.
            while (end < allItems.Count &&
                EqualityComparer<TTier>.Default.Equals(first.Tier, allItems[end].Tier) &&
                EqualityComparer<TItem>.Default.Equals(first.Item, allItems[end].Item))
            {
                end++;
            }
            return end;
        }

        public bool RemoveAtOverall(int index, bool wholeStack = false)
        {
            if (index < 0 || index >= allItems.Count)
            {
                return false;
            }

            TTier tier = allItems[index].Tier;
            // With wholeStack, count covers the run from index onward, which may start mid-stack;
            // all of those entries share one tier.
            int count = wholeStack ? FindStackEnd(index) - index : 1;
            int queueIndex = 0;
            // Counting earlier entries of the same tier turns the overall index into a queue
            // position; a run's consecutive same-tier entries are also consecutive in that queue,
            // so both RemoveRange calls remove the same items.
            for (int i = 0; i < index; i++)
            {
                if (EqualityComparer<TTier>.Default.Equals(allItems[i].Tier, tier))
                {
                    queueIndex++;
                }
            }

            queues[tier].RemoveRange(queueIndex, count);
            allItems.RemoveRange(index, count);
            Version++;
            return true;
        }

        public bool RemoveAt(TTier tier, int index)
        {
            if (!queues.TryGetValue(tier, out List<TItem> queue) || index < 0 || index >= queue.Count)
            {
                return false;
            }

            queue.RemoveAt(index);
            RemoveOverallEntry(tier, index);
            Version++;
            return true;
        }

        /// <summary>
        /// Example: slot 1 of tier B in [A, B, A, B] skips the first B, counting down to zero, and
        /// removes overall index 3.
        /// </summary>
        private void RemoveOverallEntry(TTier tier, int tierIndex)
        {
            // tierIndex is the item's FIFO slot within this tier, not its index
            // in allItems. Count only matching tiers while scanning.
            for (int i = 0; i < allItems.Count; i++)
            {
                if (!EqualityComparer<TTier>.Default.Equals(allItems[i].Tier, tier))
                {
                    continue;
                }

                if (tierIndex-- == 0)
                {
                    allItems.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
