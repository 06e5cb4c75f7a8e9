/*
 * Identifies which queue a pickup belongs to: items by tier and quality, equipment by lunar, boss
 * or plain kind and quality, with value equality over all three fields so groups work as
 * dictionary keys.
 */
using RoR2;

namespace CommandQueue
{
    internal readonly struct QueueGroup : System.IEquatable<QueueGroup>
    {
        private enum Kind { Item, Equipment, LunarEquipment, BossEquipment }

        internal ItemTier Tier { get; }
        internal QualityLevel Quality { get; }
        private readonly Kind kind;

        internal QueueGroup(ItemTier tier, QualityLevel quality = QualityLevel.Standard) : this(Kind.Item, tier, quality) { }
        /// <summary>
        /// Equipment that is both lunar and boss counts as lunar because isLunar is tested first,
        /// and its tier stays at the default so equipment groups differ only by kind and quality.
        /// </summary>
        internal QueueGroup(EquipmentDef equipment, QualityLevel quality = QualityLevel.Standard)
            : this(equipment.isLunar ? Kind.LunarEquipment : equipment.isBoss ? Kind.BossEquipment : Kind.Equipment, default, quality) { }

        private QueueGroup(Kind kind, ItemTier tier, QualityLevel quality) { this.kind = kind; Tier = tier; Quality = quality; }

        public bool Equals(QueueGroup other) => kind == other.kind && Tier == other.Tier && Quality == other.Quality;
        public override bool Equals(object obj) => obj is QueueGroup other && Equals(other);
        public override int GetHashCode() => (((int)kind * 397) ^ (int)Tier) * 397 ^ (int)Quality;
    }
}
