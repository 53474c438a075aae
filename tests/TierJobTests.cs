using System.IO;
using System.Linq;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using SulfurWeaponTiers;
using UnityEngine;
using Xunit;

public class TierJobTests
{
    [Fact]
    public void LoadFallsBackToDefaultsAndWritesEverySetting()
    {
        _ = Host.Plugin;
        Assert.Equal(WeaponTierSystem.DefaultWeights, WeaponTiersPlugin.Weights);
        Assert.Equal(1.5f, WeaponTierSystem.DamageMultipliers[4]);
        var config = File.ReadAllText(Host.ConfigPath);
        Assert.Equal(26, config.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Contains("## Base shop price of the Sulfurium Tincture upgrade item\n# Default value: 7500\nPrice = 7500", config);
        Assert.Contains("jalvitro.sulfur.weapontiers", Harmony.GetPatchInfo(AccessTools.Method(typeof(Pickup), "SetupAndSpawn")).Owners);
    }

    [Fact]
    public void DropsRollATierAndKeepAStoredOne()
    {
        var rifle = Host.Rifle();
        var dropped = Host.Rolling(2, () => Host.Spawn(rifle, null));
        Assert.Equal(2, WeaponTierSystem.Read(dropped.inventoryData.attributes));
        Assert.Equal("Rifle <color=#7CFF9B>Hallowed</color>", dropped.itemText.text);
        var kept = Host.Rolling(2, () => Host.Spawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 3)));
        Assert.Equal(3, WeaponTierSystem.Read(kept.inventoryData.attributes));
        Assert.Null(Host.Rolling(2, () => Host.Spawn(Host.Bandage(), null)).inventoryData);
    }

    [Fact]
    public void ShopWeaponsRollATierAndOthersDoNot()
    {
        var shop = new ShopKeeper { Npc = new Npc { UnitIdentifier = "Gunsmith" } };
        Host.Rolling(3, () => { shop.AddItems(new() { Host.Rifle() }); return 0; });
        Assert.Equal(3, WeaponTierSystem.Read(shop.shopGrid.AllItems()[0].stats));
        Assert.Equal(1, Host.Rolling(3, () => WeaponTierSystem.Read(Host.Item(shop.shopGrid, Host.Rifle(), 1).stats)));
        Assert.Equal(0, Host.Rolling(3, () => WeaponTierSystem.Read(Host.Item(Host.Bag(), Host.Rifle()).stats)));
    }

    [Fact]
    public void TierRaisesStatsAndFollowsANewBaseValue()
    {
        var stats = Host.Item(Host.Bag(), Host.Rifle(), 2).stats;
        Assert.Equal(24, stats.GetValue(ItemAttributes.Damage), 3);
        Assert.Equal(11, stats.GetValue(ItemAttributes.FireRate), 3);
        Assert.Equal(1.1f, stats.GetValue(ItemAttributes.ReloadSpeed), 3);
        Assert.Equal(260, stats.GetValue(ItemAttributes.MaxDurability), 3);
        stats.SetAttributeBaseValue(ItemAttributes.Damage, 30);
        Assert.Equal(36, stats.GetValue(ItemAttributes.Damage), 3);
    }

    [Fact]
    public void PriceScalesWithTheTierOfWeaponsOnly()
    {
        var bag = Host.Bag();
        Assert.Equal(2000, Host.Item(bag, Host.Rifle(), 2).PriceBase);
        Assert.Equal(1000, Host.Item(bag, Host.Rifle()).PriceBase);
        Assert.Equal(50, Host.Item(bag, Host.Bandage()).PriceBase);
    }

    [Fact]
    public void EachPelletCarriesTheWholeTierBonus()
    {
        var stats = Host.Item(Host.Bag(), Host.Rifle(), 2).stats;
        Assert.Equal(20 / 8f + 4, stats.GetPelletDamage(8), 3);
        Assert.Equal(24, stats.GetPelletDamage(1), 3);
        Assert.Equal(20 / 8f, Host.Item(Host.Bag(), Host.Rifle()).stats.GetPelletDamage(8), 3);
    }

    [Fact]
    public void SavedTierComesBackOnLoad()
    {
        var rifle = Host.Rifle();
        var saved = Host.Item(Host.Bag(), rifle, 3).stats.SerializedAttributeData();
        Assert.Equal(3, WeaponTierSystem.Read(saved));
        var loaded = new GameObject("Rifle").AddComponent<InventoryItem>();
        loaded.Setup(default, rifle, Host.Bag(), 0, 0, new InventoryData { item = rifle, attributes = saved }, false);
        Assert.Equal(3, WeaponTierSystem.Read(loaded.stats));
        Assert.Equal(27, loaded.stats.GetValue(ItemAttributes.Damage), 3);
    }
}
