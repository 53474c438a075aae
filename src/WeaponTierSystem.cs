using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;

namespace SulfurWeaponTiers;

/// <summary>
/// The tier rules: names, colours, weights and multipliers by tier, the roll, and the tier that an
/// item's stats or saved data carry.
/// </summary>
internal static class WeaponTierSystem
{
    /// <summary>
    /// Tier modifiers carry this source id ("SWT1"), and saved data stores the tier under it as an
    /// attribute id that the game doesn't hold and so skips.
    /// </summary>
    internal const int TierId = 1398232113;
    internal static readonly string[] Names = { "Standard", "Blessed", "Hallowed", "Sacred", "Holy" };
    internal static readonly string[] Colors = { "FFFFFF", "6FD3FF", "7CFF9B", "C68BFF", "FFD54A" };
    internal static readonly double[] DefaultWeights = { 70, 20, 7, 2.5, 0.5 };
    internal static readonly float[] DamageMultipliers = { 1f, 1.1f, 1.2f, 1.35f, 1.5f };
    internal static readonly float[] FireRateMultipliers = { 1f, 1.05f, 1.1f, 1.15f, 1.2f };
    internal static readonly float[] ReloadSpeedMultipliers = { 1f, 1.05f, 1.1f, 1.15f, 1.2f };
    internal static readonly float[] DurabilityMultipliers = { 1f, 1.15f, 1.3f, 1.5f, 1.75f };
    internal static readonly float[] PriceMultipliers = { 1f, 1.5f, 2f, 3f, 5f };

    private static readonly Dictionary<ItemAttributes, float[]> Multipliers = new()
    {
        [ItemAttributes.Damage] = DamageMultipliers,
        [ItemAttributes.FireRate] = FireRateMultipliers,
        [ItemAttributes.ReloadSpeed] = ReloadSpeedMultipliers,
        [ItemAttributes.MaxDurability] = DurabilityMultipliers
    };

    /// <summary>
    /// The stats of supported weapons and the tier each carries. Stats not in here are untiered.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemStats, StrongBox<int>> Tiers = new();

    /// <summary>
    /// Picks the tier whose share of the running total of weights holds value (0 to 1). Zero
    /// weights are never picked, and value 1 lands on the last tier with weight.
    /// </summary>
    internal static int Roll(double value, double[] weights)
    {
        double total = 0;
        foreach (double weight in weights)
        {
            if (weight < 0 || !double.IsFinite(weight))
                throw new ArgumentException($"Tier weight {weight} is not a finite, non-negative number.");
            total += weight;
        }
        if (weights.Length != Names.Length || total <= 0)
            throw new ArgumentException($"Tier weights need one weight for each of the {Names.Length} tiers, adding up to more than 0.");
        double target = value * total, running = 0;
        for (int tier = 0; ; tier++)
        {
            // Summed in the same order as total, so running equals total at the last weighted tier.
            running += weights[tier];
            if (target < running || running >= total)
                return tier;
        }
    }

    internal static bool Supports(WeaponSO weapon) => weapon != null;

    internal static void Register(ItemStats stats, ItemDefinition definition)
    {
        // SetBaseAttributes has just cleared every modifier, so the stats start untiered.
        if (definition is WeaponSO weapon && Supports(weapon))
            Tiers.AddOrUpdate(stats, new StrongBox<int>(0));
        else
            Tiers.Remove(stats);
    }

    internal static int Read(ItemStats stats) => stats != null && Tiers.TryGetValue(stats, out var tier) ? tier.Value : 0;

    internal static int Read(ItemAttributeCollectionData data) => (int)(data?.entries.Find(entry => entry.id == TierId)?.value ?? 0);

    internal static void Write(ItemAttributeCollectionData data, int tier)
    {
        data.entries.RemoveAll(entry => entry.id == TierId);
        data.entries.Add(new ItemAttributeData { id = TierId, value = tier });
    }

    /// <summary>
    /// Replaces the tier modifiers of a supported weapon's stats with those of the tier; tier 0
    /// leaves none.
    /// </summary>
    internal static void Apply(ItemStats stats, int tier)
    {
        if (stats == null || !Tiers.TryGetValue(stats, out var current))
            return;
        current.Value = tier;
        foreach (ItemAttributes attribute in Multipliers.Keys)
            Refresh(stats, attribute, tier);
    }

    /// <summary>
    /// Sets the attribute's tier modifier to its base value x (multiplier - 1).
    /// </summary>
    internal static void Refresh(ItemStats stats, ItemAttributes attribute, int tier)
    {
        if (!Multipliers.TryGetValue(attribute, out float[] multipliers))
            return;
        CharacterStat stat = stats.itemAttributes[(int)attribute];
        stat.statModifiers.RemoveAll(modifier => modifier.SourceId == TierId);
        if (tier > 0)
            stat.statModifiers.Add(new StatModifier(stat.BaseValue * (multipliers[tier] - 1), StatModifierType.Flat, TierId));
    }

    internal static int ScalePrice(int price, int tier) => (int)Math.Round(price * PriceMultipliers[tier]);

    internal static string Label(int tier) => $"<color=#{Colors[tier]}>{Names[tier]}</color>";

    internal static InventoryData CreateTieredWeaponData(WeaponSO weapon, int tier)
    {
        var data = new InventoryData { item = weapon, attributes = new ItemAttributeCollectionData() };
        Write(data.attributes, tier);
        return data;
    }
}
