/*
 * Plugin entry point plus the Harmony patches that give weapons a tier. Awake reads drop weights,
 * per-tier multipliers, the tincture price and the glint settings from config, initializes the
 * glint, then patches the whole assembly, undoing everything if patching throws. Pickups and shop
 * stock without existing data roll a tier and receive tiered data. The tier is carried through
 * save and load, and it adjusts the price getter and pellet damage. Update drives the glint clock,
 * and OnDestroy unpatches and shuts down the glint and the tincture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using UnityEngine;

namespace SulfurWeaponTiers;

[BepInPlugin("jalvitro.sulfur.weapontiers", ModName, ModVersion)]
public sealed class WeaponTiersPlugin : BaseUnityPlugin
{
    public const string ModName = "Weapon Tiers";
    public const string ModVersion = "1.2.0";
    internal static double[] Weights = WeaponTierSystem.DefaultWeights;
    private Harmony harmony;

    private void Awake(){var weights=Config.Bind("Drops","Weights","70,20,7,2.5,0.5","Relative weights: (Standard, Blessed, Hallowed, Sacred, Holy)");
        // Numbers are parsed with the invariant culture, so "2.5" always uses '.' as the decimal
        // separator. Roll(0, Weights) is a trial roll: a list that makes it throw one of the
        // caught exception types falls back to the defaults, just as an unparsable number does.
        try{Weights=weights.Value.Split(',').Select(s=>double.Parse(s.Trim(),CultureInfo.InvariantCulture)).ToArray();WeaponTierSystem.Roll(0,Weights);}
        catch(Exception e) when(e is FormatException or OverflowException or ArgumentException){Weights=WeaponTierSystem.DefaultWeights;Logger.LogWarning("Invalid tier weights, using defaults!"+e.Message);}
        ConfigureTierMultipliers();
        SulfuriumTincture.Price=Config.Bind("UpgradeItem","Price",7500,new ConfigDescription("Base shop price of the Sulfurium Tincture upgrade item",new AcceptableValueRange<int>(1,int.MaxValue))).Value;
        harmony=new("jalvitro.sulfur.weapontiers");
        bool glintEnabled=Config.Bind("Visuals","GlintEnabled",true,"Show a subtle colored animated shimmer effect on tiered weapons").Value;
        float glintStrength=Config.Bind("Visuals","GlintStrength",0.39f,new ConfigDescription("Glint brightness",new AcceptableValueRange<float>(0,.5f))).Value;
        float glintSpeed=Config.Bind("Visuals","GlintSpeed",0.30f,new ConfigDescription("Glint shimmer speed",new AcceptableValueRange<float>(0.02f,0.5f))).Value;
        float glintScale=Config.Bind("Visuals","GlintIntensityScale",0.5f,new ConfigDescription("Overall glint intensity multiplier for held weapons, pickups, and inventory icons. (0 disables brightness, 1 uses full GlintStrength)",new AcceptableValueRange<float>(0,1))).Value;
        TierGlint.Initialize(glintEnabled,glintStrength,glintSpeed,glintScale,Logger);
        // If any patch throws, every patch under this Harmony id is removed and the glint is torn
        // down, so the game does not run half-patched; Awake then returns before logging success.
        try{harmony.PatchAll(typeof(WeaponTiersPlugin).Assembly);}catch(Exception e){harmony.UnpatchAll(harmony.Id);TierGlint.Shutdown();Logger.LogError("Weapon Tiers couldn't patch this game version, all patches removed!"+e);return;}
        Logger.LogInfo($"{ModName} {ModVersion} loaded!");
    }

    private void ConfigureTierMultipliers()
    {
        // Tier 0 gets no config entries and keeps its multipliers. Each higher tier gets its own
        // section named "Tiers" plus the tier name, with the current array values as defaults.
        for(int tier=1;tier<WeaponTierSystem.Names.Length;tier++)
        {
            string section="Tiers"+WeaponTierSystem.Names[tier];
            WeaponTierSystem.DamageMultipliers[tier]=BindMultiplier(section,"Damage",WeaponTierSystem.DamageMultipliers[tier],"Base damage multiplier");
            WeaponTierSystem.FireRateMultipliers[tier]=BindMultiplier(section,"FireRate",WeaponTierSystem.FireRateMultipliers[tier],"Base fire rate multiplier for firearms");
            WeaponTierSystem.ReloadSpeedMultipliers[tier]=BindMultiplier(section,"ReloadSpeed",WeaponTierSystem.ReloadSpeedMultipliers[tier],"Reload speed multiplier for firearms (Higher values reload faster)");
            WeaponTierSystem.DurabilityMultipliers[tier]=BindMultiplier(section,"MaxDurability",WeaponTierSystem.DurabilityMultipliers[tier],"Maximum durability multiplier");
            WeaponTierSystem.PriceMultipliers[tier]=BindMultiplier(section,"Price",WeaponTierSystem.PriceMultipliers[tier],"Weapon price multiplier");
        }
    }

    private float BindMultiplier(string section,string key,float defaultValue,string description)
    {
        // On top of the 0.01 lower bound from the range, a NaN or infinite value falls back to the
        // array's current value.
        var entry=Config.Bind(section,key,defaultValue,new ConfigDescription(description,new AcceptableValueRange<float>(0.01f,float.MaxValue)));
        if(float.IsNaN(entry.Value)||float.IsInfinity(entry.Value))
        {
            Logger.LogWarning($"Invalid {section}.{key} multiplier, using {defaultValue}!");
            return defaultValue;
        }
        return entry.Value;
    }

    private void Update() => TierGlint.Tick();
    private void OnDestroy()
    {
        harmony?.UnpatchAll(harmony.Id);
        TierGlint.Shutdown();
        SulfuriumTincture.Shutdown();
    }
}

[HarmonyPatch(typeof(Pickup),"SetupAndSpawn")]
internal static class DropPatch
{
    /// <summary>
    /// This is the setter for Pickup's inventoryData, found by reflection and used to attach newly
    /// created tiered data.
    /// </summary>
    private static readonly MethodInfo SetData=AccessTools.PropertySetter(typeof(Pickup),"inventoryData");
    private static void Postfix(Pickup __instance,ItemDefinition item,InventoryData _inventoryData)
    {
        // Non-weapons and unsupported weapons still go through ApplyPickup, which reads tier 0 for
        // them and reconfigures any glint that already exists.
        if(item is not WeaponSO w||!WeaponTierSystem.Supports(w)){TierGlint.ApplyPickup(__instance);return;}
        int tier;
        // Pickups spawned with existing data keep the tier stored in it; only pickups without data
        // roll, and a tier 0 roll leaves the data unset.
        if(_inventoryData!=null) tier=WeaponTierSystem.Read(_inventoryData.attributes);
        else
        {
            tier=WeaponTierSystem.Roll(UnityEngine.Random.value,WeaponTiersPlugin.Weights);
            if(tier==0){TierGlint.ApplyPickup(__instance);return;}
            SetData.Invoke(__instance,new object[]{WeaponTierSystem.CreateTieredWeaponData(w,tier)});
        }
        if(tier>0&&__instance.itemText!=null) __instance.itemText.text+=" "+WeaponTierSystem.Label(tier);
        TierGlint.ApplyPickup(__instance);
    }
}

[HarmonyPatch(typeof(InventoryItem),"Setup",typeof(Vector2),typeof(ItemDefinition),typeof(ItemGrid),typeof(int),typeof(int),typeof(InventoryData),typeof(bool))]
internal static class ShopWeaponTierPatch
{
    private static void Prefix(ItemDefinition item,ItemGrid containingGrid,ref InventoryData attachedData)
    {
        // A roll happens only for shop items of a supported weapon with no attached data, so items
        // already carrying data keep their tier.
        if(attachedData!=null||containingGrid==null||containingGrid.gridType!=GridType.Shop||item is not WeaponSO w||!WeaponTierSystem.Supports(w))return;
        int tier=WeaponTierSystem.Roll(UnityEngine.Random.value,WeaponTiersPlugin.Weights);
        if(tier>0)attachedData=WeaponTierSystem.CreateTieredWeaponData(w,tier);
    }
}

[HarmonyPatch(typeof(InventoryItem),nameof(InventoryItem.PriceBase),MethodType.Getter)]
internal static class TierPricePatch
{
    private static void Postfix(InventoryItem __instance,ref int __result)
    {
        if(!WeaponTierSystem.Supports(__instance.weaponDefinition))return;
        // Unsupported weapons keep the game's price; otherwise ScalePrice adjusts the base price
        // for the tier read from the item's stats.
        __result=WeaponTierSystem.ScalePrice(__result,WeaponTierSystem.Read(__instance.stats));
    }
}

[HarmonyPatch(typeof(ItemStats),"SetBaseAttributes",typeof(ItemDefinition))]
internal static class WeaponDefinitionPatch
{
    private static void Postfix(ItemStats __instance,ItemDefinition itemDefinition) => WeaponTierSystem.Register(__instance,itemDefinition);
}

[HarmonyPatch(typeof(ItemStats),"SerializedAttributeData")]
internal static class SavePatch
{
    /// <summary>
    /// The tier is written into the data the game just serialized, and LoadPatch reads it back and
    /// applies it, so the tier survives a save and load.
    /// </summary>
    private static void Postfix(ItemStats __instance,ItemAttributeCollectionData __result) => WeaponTierSystem.Write(__result,WeaponTierSystem.Read(__instance));
}

[HarmonyPatch(typeof(ItemStats),"LoadAttributesFromData")]
internal static class LoadPatch
{
    private static void Postfix(ItemStats __instance,ItemAttributeCollectionData data) => WeaponTierSystem.Apply(__instance,WeaponTierSystem.Read(data));
}

[HarmonyPatch(typeof(ItemStats),"SetAttributeBaseValue")]
internal static class BaseValuePatch
{
    /// <summary>
    /// The prefix captures the tier before the game changes a base value, and Refresh receives that
    /// earlier tier together with the changed attribute.
    /// </summary>
    private static void Prefix(ItemStats __instance,out int __state)=>__state=WeaponTierSystem.Read(__instance);
    private static void Postfix(ItemStats __instance,ItemAttributes attribute,int __state)=>WeaponTierSystem.Refresh(__instance,attribute,__state);
}

[HarmonyPatch(typeof(ItemStats),"GetPelletDamage")]
internal static class PelletPatch
{
    private static void Postfix(ItemStats __instance,int pellets,ref float __result)
    {
        if(pellets<=1||WeaponTierSystem.Read(__instance)==0)return;
        var mods=__instance.itemAttributes[(int)ItemAttributes.Damage].statModifiers;
        float flat=0,additive=0,multiplicative=1;
        foreach(var m in mods){if(m.SourceId==WeaponTierSystem.TierId)flat+=m.Value;if(m.Type==StatModifierType.AdditiveNormal)additive+=m.Value;if(m.Type==StatModifierType.MultiplicativeNormal)multiplicative*=1+m.Value;}
        // Tier-sourced damage modifiers are summed as a flat bonus and added back scaled by (1 -
        // 1/pellets). That bonus is then multiplied by one plus every additive modifier, clamped
        // to 0.01 through 10, and by the product of the multiplicative ones. Example: a flat 4
        // with 5 pellets and no other modifiers adds 4 * 0.8 = 3.2.
        __result+=flat*(1-1f/pellets)*Mathf.Clamp(1+additive,.01f,10)*multiplicative;
    }
}
