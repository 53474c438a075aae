using System;
using PerfectRandom.Sulfur.Core.Stats;
using SulfurWeaponTiers;
using Xunit;

public class TierRuleTests
{
    [Fact]
    public void RollLandsOnWeightedTiersAtTheEdges()
    {
        Assert.Equal(0, WeaponTierSystem.Roll(0, WeaponTierSystem.DefaultWeights));
        Assert.Equal(4, WeaponTierSystem.Roll(1, WeaponTierSystem.DefaultWeights));
        Assert.Equal(1, WeaponTierSystem.Roll(1, new double[] { 1, 1, 0, 0, 0 }));
        Assert.Equal(2, WeaponTierSystem.Roll(0, new double[] { 0, 0, 1, 0, 0 }));
        Assert.Equal(1, WeaponTierSystem.Roll(0.5, new double[] { 1, 1, 0, 0, 0 }));
    }

    [Fact]
    public void RollRefusesWeightsItCannotUse()
    {
        Assert.Throws<ArgumentException>(() => WeaponTierSystem.Roll(0, new double[] { 1, 1, 1 }));
        Assert.Throws<ArgumentException>(() => WeaponTierSystem.Roll(0, new double[] { 1, -1, 1, 1, 1 }));
        Assert.Throws<ArgumentException>(() => WeaponTierSystem.Roll(0, new double[] { 1, double.NaN, 1, 1, 1 }));
        Assert.Throws<ArgumentException>(() => WeaponTierSystem.Roll(0, new double[5]));
    }

    [Fact]
    public void ApplyReplacesTierModifiersAndTierZeroClearsThem()
    {
        var stats = Host.Item(Host.Bag(), Host.Rifle()).stats;
        WeaponTierSystem.Apply(stats, 4);
        WeaponTierSystem.Apply(stats, 1);
        Assert.Single(stats.itemAttributes[(int)ItemAttributes.Damage].statModifiers);
        Assert.Equal(22, stats.GetValue(ItemAttributes.Damage), 3);
        WeaponTierSystem.Apply(stats, 0);
        Assert.Equal(0, WeaponTierSystem.Read(stats));
        Assert.Empty(stats.itemAttributes[(int)ItemAttributes.Damage].statModifiers);
    }

    [Fact]
    public void ApplyLeavesItemsThatAreNotWeaponsUntiered()
    {
        var stats = Host.Item(Host.Bag(), Host.Bandage()).stats;
        WeaponTierSystem.Apply(stats, 3);
        Assert.Equal(0, WeaponTierSystem.Read(stats));
    }

    [Fact]
    public void WriteReplacesTheStoredTier()
    {
        var data = new ItemAttributeCollectionData();
        Assert.Equal(0, WeaponTierSystem.Read(data));
        WeaponTierSystem.Write(data, 3);
        WeaponTierSystem.Write(data, 2);
        Assert.Equal(2, WeaponTierSystem.Read(data));
        Assert.Single(data.entries);
    }

    [Fact]
    public void ScalePriceRounds() => Assert.Equal(152, WeaponTierSystem.ScalePrice(101, 1));
}
