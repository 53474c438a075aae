/*
 * A static fixture shared by all tests. Its static constructor creates the two audio clips, the
 * SoundBank and the UIManager, then writes a config with unreadable weights and an infinite damage
 * value, and loads the plug-in once. Helpers build rifle and bandage definitions, inventory bags,
 * inventory items with optional tiered data, and spawned pickups. Rolling forces the tier roll for
 * one action. Because Plugin and the weights are static and the patches are global, a test that
 * destroys Plugin must call Load again before it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using SulfurWeaponTiers;
using UnityEngine;
using Xunit;

// Harmony's patches are global: the plug-in is loaded once, and the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part, as the example plays it: the game's assets, the loader, and game items.</summary>
internal static class Host
{
    internal const string ConfigPath = "BepInEx/config/jalvitro.sulfur.weapontiers.cfg";
    /// <summary>
    /// All rifle artwork is cut from this one sheet, and the overlay tests compare against its
    /// 512×512 size.
    /// </summary>
    internal static readonly Texture2D Sheet = new(512, 512, TextureFormat.RGBA32, false);
    internal static WeaponTiersPlugin Plugin;

    static Host()
    {
        new AudioClip("UI_Item_Use_Durability_Repair_Liquid_Splash_01", 2f);
        new AudioClip("SFX_Old_Physics_Glass_Destroy_01", 1f);
        SoundBank.Instance = new SoundBank();
        new GameObject("UI").AddComponent<UIManager>();
        // Unreadable weights and an infinite multiplier, which the load replaces with the defaults.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(ConfigPath, "[Drops]\nWeights = 1,2,x\n[TiersHoly]\nDamage = Infinity\n");
        Load();
    }

    /// <summary>
    /// Adding the component runs its Awake, which performs the load. Each call replaces Plugin.
    /// </summary>
    internal static void Load() => Plugin = new GameObject("BepInEx").AddComponent<WeaponTiersPlugin>();

    internal static WeaponSO Rifle() => new()
    {
        name = "Rifle", id = new ItemId(101), displayName = "Rifle", basePrice = 1000,
        artwork = Sprite.Create(Sheet, new Rect(128, 0, 256, 128), new Vector2(.5f, .5f), 100),
        baseAttributes = new List<ItemAttributeContainer>
        {
            new() { attribute = ItemAttributes.Damage, value = 20 }, new() { attribute = ItemAttributes.FireRate, value = 10 },
            new() { attribute = ItemAttributes.ReloadSpeed, value = 1 }, new() { attribute = ItemAttributes.MaxDurability, value = 200 }
        }
    };

    internal static ItemDefinition Bandage() => new() { name = "Bandage", id = new ItemId(7), displayName = "Bandage", basePrice = 50 };

    internal static ItemGrid Bag()
    {
        var bag = new ItemGrid { gridType = GridType.Inventory, inventoryUI = new InventoryUI() };
        bag.inventoryUI.bagSpaceItemGrid = bag;
        return bag;
    }

    internal static InventoryItem Item(ItemGrid grid, ItemDefinition definition, int tier = 0)
    {
        var item = new GameObject(definition.name).AddComponent<InventoryItem>();
        // With the default tier 0, no inventory data is made, and the item stays untiered. A tier
        // above 0 needs the definition to be a WeaponSO, or the cast throws.
        item.Setup(Vector2.zero, definition, grid, 0, 0, tier > 0 ? WeaponTierSystem.CreateTieredWeaponData((WeaponSO)definition, tier) : null, false);
        return item;
    }

    internal static Pickup Spawn(ItemDefinition definition, InventoryData data)
    {
        var pickup = new GameObject("Pickup").AddComponent<Pickup>();
        pickup.SetupAndSpawn(definition, data);
        return pickup;
    }

    /// <summary>Runs the action with weights that always roll the tier.</summary>
    internal static T Rolling<T>(int tier, Func<T> action)
    {
        var weights = WeaponTiersPlugin.Weights;
        // There are five weights, for tiers 0 to 4, and only the chosen tier's weight is 1, so
        // every roll picks it. A tier outside 0 to 4 throws here.
        WeaponTiersPlugin.Weights = new double[5];
        WeaponTiersPlugin.Weights[tier] = 1;
        // The finally puts the old weights back even when the action throws.
        try { return action(); }
        finally { WeaponTiersPlugin.Weights = weights; }
    }
}
