// Stand-in for the three optional mods the plug-in looks for (ItemQualities, LookingGlass,
// RiskOfOptions): a plugin with each one's id, and the small working part of each that the
// plug-in reflects into. Not those mods' code: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace ItemQualities
{
    /// <summary>
    /// Imitates the three optional mods as plugins under their ids. ItemQualities' AddVariant makes
    /// a named quality variant of an item or equipment, adds it to one shared content pack and
    /// records its base and tier, which GetQualityTier and GetEquipmentIndexOfQuality look up. The
    /// catalog is made available on the first Update after content packs are assigned, and Clear
    /// empties it all. LookingGlass binds one setting and builds a short description text, and
    /// RiskOfOptions keeps a list of options that can describe themselves and take a value parsed
    /// from text.
    /// </summary>
    public enum QualityTier { None = -1, Uncommon = 0, Rare = 1, Epic = 2, Legendary = 3 }

    [BepInPlugin(Id, "ItemQualities", "1.0.0")]
    public sealed class ItemQualitiesPlugin : BaseUnityPlugin
    {
        public const string Id = "com.Gorakh.ItemQualities";
        private bool indexing;
        private void Awake() => ContentManager.onContentPacksAssigned += OnContentPacksAssigned;
        private void OnDestroy() => ContentManager.onContentPacksAssigned -= OnContentPacksAssigned;
        private void OnContentPacksAssigned(HG.ReadOnlyArray<ReadOnlyContentPack> packs) => indexing = true;
        // The catalog becomes available on the frame after the content is assigned.
        private void Update()
        {
            if (!indexing) return;
            indexing = false;
            QualityCatalog.Availability.MakeAvailable();
        }
    }

    public static class QualityCatalog
    {
        public static ResourceAvailability Availability;
        /// <summary>The mod's content pack: the quality variants the host asked for.</summary>
        public static readonly ContentPack contentPack = new ContentPack { identifier = ItemQualitiesPlugin.Id };
        private static readonly Dictionary<ItemDef, (ItemDef baseItem, QualityTier tier)> items = new Dictionary<ItemDef, (ItemDef, QualityTier)>();
        private static readonly Dictionary<EquipmentDef, (EquipmentDef baseEquipment, QualityTier tier)> equipment =
            new Dictionary<EquipmentDef, (EquipmentDef, QualityTier)>();

        /// <summary>The host asks for a variant of an item; it is named after its base and level.</summary>
        public static ItemDef AddVariant(ItemDef baseItem, QualityTier tier)
        {
            var variant = ScriptableObject.CreateInstance<ItemDef>();
            variant.name = baseItem.name + " " + tier;
            variant.tier = baseItem.tier;
            variant.nameToken = variant.name;
            variant.descriptionToken = baseItem.descriptionToken;
            contentPack.itemDefs.Add(variant);
            items[variant] = (baseItem, tier);
            return variant;
        }

        /// <summary>An equipment variant cannot drop by itself: its base equipment's rule decides.</summary>
        public static EquipmentDef AddVariant(EquipmentDef baseEquipment, QualityTier tier)
        {
            var variant = ScriptableObject.CreateInstance<EquipmentDef>();
            variant.name = baseEquipment.name + " " + tier;
            variant.canDrop = false;
            variant.isLunar = baseEquipment.isLunar;
            variant.isBoss = baseEquipment.isBoss;
            variant.nameToken = variant.name;
            variant.descriptionToken = baseEquipment.descriptionToken;
            contentPack.equipmentDefs.Add(variant);
            equipment[variant] = (baseEquipment, tier);
            return variant;
        }

        public static void Clear()
        {
            Availability = default;
            contentPack.itemDefs.Clear();
            contentPack.equipmentDefs.Clear();
            items.Clear();
            equipment.Clear();
        }

        public static QualityTier GetQualityTier(ItemIndex index) =>
            ItemCatalog.GetItemDef(index) is ItemDef item && items.TryGetValue(item, out var variant) ? variant.tier : QualityTier.None;

        public static QualityTier GetQualityTier(EquipmentIndex index) =>
            EquipmentCatalog.GetEquipmentDef(index) is EquipmentDef definition && equipment.TryGetValue(definition, out var variant)
                ? variant.tier : QualityTier.None;

        // The equipment of the same family at that level; None gives the base equipment.
        public static EquipmentIndex GetEquipmentIndexOfQuality(EquipmentIndex index, QualityTier tier)
        {
            EquipmentDef definition = EquipmentCatalog.GetEquipmentDef(index);
            if (!definition) return EquipmentIndex.None;
            EquipmentDef baseEquipment = equipment.TryGetValue(definition, out var variant) ? variant.baseEquipment : definition;
            if (tier == QualityTier.None) return baseEquipment.equipmentIndex;
            return equipment.FirstOrDefault(pair => pair.Value.baseEquipment == baseEquipment && pair.Value.tier == tier).Key is EquipmentDef found
                ? found.equipmentIndex : EquipmentIndex.None;
        }
    }
}

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public sealed class LookingGlassPlugin : BaseUnityPlugin
    {
        private void Awake() => ItemStatsNameSpace.ItemStats.fullDescInHud =
            Config.Bind("Settings", "Full Item Description In HUD", true, "Show the computed item details.");
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemStats
    {
        public static ConfigEntry<bool> fullDescInHud;

        // The details are computed from the item and how many the master holds.
        public static string GetItemDescription(ItemDef item, int count, CharacterMaster master, bool withOneMore, bool forceNew)
        {
            string text = Language.GetString(item.descriptionToken) + "\nHeld: " + count;
            return withOneMore ? text + " (stats shown for 1)" : text;
        }

        public static string GetEquipmentExtras(CharacterMaster master, EquipmentIndex index) =>
            "Equipped: " + (master.inventory.currentEquipment == index ? "yes" : "no");
    }
}

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin { }

    /// <summary>The settings list: each option with the mod it was registered under.</summary>
    public static class ModSettingsManager
    {
        public static readonly List<(BaseOption option, string modGuid, string modName)> options = new List<(BaseOption, string, string)>();
        public static void AddOption(BaseOption option, string modGuid, string modName) => options.Add((option, modGuid, modName));
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class IntSliderConfig
    {
        public int min;
        public int max = 100;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry) => Entry = entry;
        public ConfigEntryBase Entry { get; }
        public string Name => Entry.Definition.Key;
        public abstract string Describe();
        /// <summary>What the player sets in the settings list.</summary>
        public abstract void SetValue(string text);
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : base(configEntry) { }
        public override string Describe() => Name + ": " + Entry.BoxedValue + " [" + string.Join(", ", Enum.GetNames(Entry.SettingType)) + "]";
        public override void SetValue(string text) => Entry.BoxedValue = Enum.Parse(Entry.SettingType, text, true);
    }

    public class IntSliderOption : BaseOption
    {
        private readonly IntSliderConfig config;
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry) => this.config = config;
        public override string Describe() => Name + ": " + Entry.BoxedValue + " [" + config.min + "-" + config.max + "]";
        public override void SetValue(string text) => Entry.BoxedValue = Math.Max(config.min, Math.Min(config.max, int.Parse(text)));
    }
}
