using System.Collections.Generic;
using System.IO;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Units;
using SulfurWeaponTiers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class TinctureJobTests
{
    private static readonly PointerEventData Left = new() { button = PointerEventData.InputButton.Left };

    private static ItemDefinition Tincture()
    {
        var database = ScriptableObject.CreateInstance<ItemDatabase>();
        database.InitRuntime();
        return database[SulfuriumTincture.ID];
    }

    [Fact]
    public void TinctureIsRegisteredOnceAndRefusedWhenItsIdIsTaken()
    {
        _ = Host.Plugin;
        var database = ScriptableObject.CreateInstance<ItemDatabase>();
        database.InitRuntime();
        database.InitRuntime();
        var tincture = database[SulfuriumTincture.ID];
        Assert.Equal(SulfuriumTincture.ItemName, tincture.name);
        Assert.Single(database.GetRawList(), tincture);
        Assert.Equal(7500, tincture.basePrice);
        Assert.Equal(new Rect(24, 56, 208, 400), tincture.artwork.rect);
        Assert.Equal("UI_Item_Use_Durability_Repair_Liquid_Splash_01", tincture.UseSounds.Single().name);
        var taken = ScriptableObject.CreateInstance<ItemDatabase>();
        taken.GetRawList().Add(new ItemDefinition { name = "Other", id = SulfuriumTincture.ID });
        taken.InitRuntime();
        Assert.DoesNotContain(tincture, taken.GetRawList());
    }

    [Fact]
    public void OnlyTwoShopkeepersStockOneTincture()
    {
        var tincture = Tincture();
        List<string> Stock(string keeper, List<ItemDefinition> list)
        {
            var shop = new ShopKeeper { Npc = new Npc { UnitIdentifier = keeper } };
            shop.AddItems(list);
            return shop.shopGrid.AllItems().Select(item => item.itemDefinition.name).ToList();
        }
        var list = new List<ItemDefinition> { Host.Bandage() };
        Assert.Equal(new[] { "Bandage", SulfuriumTincture.ItemName }, Stock("CongregationScholar", list));
        Assert.Single(list);
        Assert.Equal(new[] { SulfuriumTincture.ItemName }, Stock("FexShuen", new() { tincture }));
        Assert.Equal(new[] { "Bandage" }, Stock("Gunsmith", list));
    }

    [Fact]
    public void TinctureShowsItsOwnTexts()
    {
        var tincture = Tincture();
        Assert.Equal(SulfuriumTincture.DisplayName, tincture.LocalizedDisplayName);
        Assert.Equal(SulfuriumTincture.Description, tincture.LocalizedFlavor);
        var tooltip = new GameObject("Tooltip").AddComponent<ItemDescription>();
        tooltip.Setup(Host.Item(Host.Bag(), tincture));
        Assert.Equal(SulfuriumTincture.DisplayName, tooltip.GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(SulfuriumTincture.DisplayName, Host.Spawn(tincture, null).itemText.text);
    }

    [Fact]
    public void TinctureDraggedOntoAWeaponRaisesItsTier()
    {
        var bag = Host.Bag();
        var tincture = Host.Item(bag, Tincture());
        var target = Host.Item(bag, Host.Rifle(), 1);
        GameManager.Instance = new GameManager { inventoryGrid = bag, stashGrid = new ItemGrid { gridType = GridType.Stash } };
        SoundBank.Instance.played.Clear();
        // The paperdoll's hovered slot comes before the grid's hovered item, which would refuse it.
        bag.HoveredItem = Host.Item(bag, Host.Rifle(), 4);
        bag.inventoryUI.paperdoll.hoveredSlot = new EquipmentSlot { itemInSlot = target };
        bag.inventoryUI.ItemDragStart(tincture);
        tincture.OnEndDrag(Left);
        Assert.Equal(2, WeaponTierSystem.Read(target.stats));
        Assert.Equal(24, target.stats.GetValue(ItemAttributes.Damage), 3);
        Assert.Equal(2000, target.PriceBase);
        Assert.Equal(new Color(0x7C / 255f, 1, 0x9B / 255f), target.GetComponentsInChildren<Image>(true).Last().material.GetColor("_TierColor"));
        Assert.Equal(new[] { "UI_Item_Use_Durability_Repair_Liquid_Splash_01", "SFX_Old_Physics_Glass_Destroy_01" }, SoundBank.Instance.played.Select(clip => clip.name));
        Assert.True(tincture == null);
        Assert.DoesNotContain(tincture, bag.AllItems());
        Assert.Equal(2, GameManager.Instance.inventoryData.Count);
        Assert.Contains("Rifle 0=0", File.ReadAllLines(SulfurSaveState.SavePath)[0]);
        Assert.EndsWith(" 1398232113=2", File.ReadAllLines(SulfurSaveState.SavePath)[0]);
    }

    [Fact]
    public void TinctureWithoutItsSoundsStillUpgradesAndIsConsumed()
    {
        _ = Host.Plugin;
        Object.Destroy(Host.Plugin);
        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        foreach (var clip in clips) Object.Destroy(clip);
        Host.Load();
        var bag = Host.Bag();
        var tincture = Host.Item(bag, Tincture());
        GameManager.Instance = new GameManager { inventoryGrid = bag, stashGrid = new ItemGrid() };
        bag.HoveredItem = Host.Item(bag, Host.Rifle(), 1);
        bag.inventoryUI.ItemDragStart(tincture);
        tincture.OnEndDrag(Left);
        foreach (var clip in clips) new AudioClip(clip.name, clip.length);
        Object.Destroy(Host.Plugin);
        Host.Load();
        Assert.Equal(2, WeaponTierSystem.Read(bag.HoveredItem.stats));
        Assert.True(tincture == null);
    }

    [Fact]
    public void RefusedTincturesGoBackAndOtherDropsAreTheGames()
    {
        var bag = Host.Bag();
        var tincture = Host.Item(bag, Tincture());
        var holy = Host.Item(bag, Host.Rifle(), 4);
        foreach (var refused in new[] { holy, Host.Item(bag, Host.Bandage()), Host.Item(new ShopKeeper().shopGrid, Host.Rifle()) })
        {
            bag.HoveredItem = refused;
            bag.inventoryUI.ItemDragStart(tincture);
            tincture.OnEndDrag(Left);
            Assert.False(tincture.isBeingDragged);
            Assert.Contains(tincture, bag.AllItems());
        }
        Assert.Equal(4, WeaponTierSystem.Read(holy.stats));
        bag.HoveredItem = null;
        bag.HoveredSlot = new GridSlot();
        bag.inventoryUI.ItemDragStart(tincture);
        tincture.OnEndDrag(Left);
        Assert.Same(tincture, bag.HoveredSlot.ItemInSlot);
        bag.HoveredSlot = new GridSlot { ItemInSlot = Host.Item(bag, Host.Rifle()) };
        bag.inventoryUI.ItemDragStart(tincture);
        tincture.OnEndDrag(new PointerEventData { button = PointerEventData.InputButton.Right });
        Assert.Equal(0, WeaponTierSystem.Read(bag.HoveredSlot.ItemInSlot.stats));
    }

    [Fact]
    public void DraggingTheTinctureWigglesOnlyWeaponsItCanRaise()
    {
        var bag = Host.Bag();
        var tincture = Host.Item(bag, Tincture());
        var raisable = Host.Item(bag, Host.Rifle(), 3);
        var others = new[] { Host.Item(bag, Host.Rifle(), 4), Host.Item(bag, Host.Bandage()) };
        bag.inventoryUI.ItemDragStart(tincture);
        Assert.True(raisable.IsWiggling);
        Assert.All(others, item => Assert.False(item.IsWiggling));
    }
}
