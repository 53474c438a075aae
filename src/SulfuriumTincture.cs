/*
 * Defines a purchasable consumable item built at runtime and the Harmony patches that make the
 * game treat it as a real item. Register inserts one shared definition into the item database as
 * it initializes, the lookup patch answers requests for its ID, two vendors stock it, and dropping
 * it onto a supported player-owned weapon raises that weapon's tier by one through Upgrade. Other
 * patches highlight eligible weapons during the drag and replace the item's texts with fixed
 * English strings. Shutdown pulls the definition back out and destroys the created assets, so a
 * later Register starts over.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace SulfurWeaponTiers
{
    internal static class SulfuriumTincture
    {
        internal const string ItemName = "Item_WeaponTierCrystal";
        internal const string DisplayName = "Sulfurium Tincture";
        internal const string Description = "Magical essence mixed with a foul-smelling sulfur solution. Pour onto a weapon to raise its tier.";
        internal static readonly ItemId ID = new ItemId(53721);
        /// <summary>
        /// Read only when the definition is first built, so changing it afterwards leaves basePrice
        /// unchanged until Shutdown and a new Register.
        /// </summary>
        internal static int Price = 7500;
        internal static ItemDefinition Definition { get; private set; }
        /// <summary>
        /// Private image field of InventoryItem, read in Upgrade to hand the weapon's inventory
        /// artwork to the glint code.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Artwork =
            HarmonyLib.AccessTools.Field(typeof(InventoryItem), "artworkSlot");
        /// <summary>
        /// Remembered so Shutdown removes the definition from the database it was last added to.
        /// </summary>
        private static ItemDatabase registeredDatabase;
        private static Texture2D texture;
        private static Sprite sprite;
        private static AudioClip glassShatter;

        internal static void Register(ItemDatabase database)
        {
            var items = database.GetRawList();
            if (Definition != null && items.Contains(Definition))
            {
                return;
            }
            // If some other item already holds the ID, the tincture is not added at all and the
            // other item is left in place.
            if (items.Any(item => item != null && item.id == ID && item != Definition))
            {
                Debug.LogError("Weapon Tiers: Sulfurium tincture item ID is already in use!");
                return;
            }

            // The definition and its icon are built once; later databases receive the same
            // instance.
            if (Definition == null)
            {
                LoadIcon();
                Definition = ScriptableObject.CreateInstance<ItemDefinition>();
                Definition.name = ItemName;
                Definition.id = ID;
                Definition.displayName = DisplayName;
                Definition.description = Description;
                Definition.flavor = Description;
                Definition.excludeFromLocalization = true;
                Definition.artwork = sprite;
                // Searches every clip loaded at this moment by name, so a clip not yet loaded is
                // simply absent and the item gets no use sound.
                Definition.useSounds = Resources.FindObjectsOfTypeAll<AudioClip>()
                    .Where(clip => clip.name == "UI_Item_Use_Durability_Repair_Liquid_Splash_01")
                    .ToArray();
                if (Definition.useSounds.Length == 0)
                {
                    Debug.LogWarning("Weapon Tiers: Tincture liquid splash sound was not loaded!");
                }
                glassShatter = Resources.FindObjectsOfTypeAll<AudioClip>()
                    .FirstOrDefault(clip => clip.name == "SFX_Old_Physics_Glass_Destroy_01");
                if (glassShatter == null)
                {
                    Debug.LogWarning("Weapon Tiers: Tincture glass shatter sound was not loaded!");
                }
                Definition.artworkWorldScale = 0.8f;
                Definition.basePrice = Price;
                Definition.useType = UseType.PlaceInItemGrid;
                Definition.slotType = SlotType.Inventory;
                Definition.inventorySize = new Vector2Int(1, 2);
                Definition.maxDurability = 0f;
                // Each list field gets an empty list so the definition carries no null
                // collections.
                Definition.modifiersOnEquipNew = new System.Collections.Generic.List<ModifierContainer>();
                Definition.modifiersOnInventoryNew = new System.Collections.Generic.List<ModifierContainer>();
                Definition.removeStatusOnConsume = new System.Collections.Generic.List<EntityAttributes>();
                Definition.addStatusOnConsume = new System.Collections.Generic.List<ApplyStatusContainer>();
                Definition.modifiersOnAttachToItem = new System.Collections.Generic.List<ItemModifierContainer>();
                Definition.buffsOnConsume = new System.Collections.Generic.List<BuffDefinition>();
                Definition.valueChangeOnItemConsume = new System.Collections.Generic.List<ItemConsumeContainer>();
                Definition.resourceOnConsume = new System.Collections.Generic.List<WorldResourceModifierContainer>();
                Definition.baseAttributes = new System.Collections.Generic.List<ItemAttributeContainer>();
            }
            registeredDatabase = database;
            items.Add(Definition);
        }

        private static void LoadIcon()
        {
            // A missing or undecodable resource throws, and the exception escapes Register and the
            // InitRuntime prefix that calls it.
            using (var source = typeof(SulfuriumTincture).Assembly.GetManifestResourceStream("SulfurWeaponTiers.SulfuriumTincture"))
            using (var buffer = new MemoryStream())
            {
                if (source == null)
                {
                    throw new InvalidOperationException("Sulfurium tincture icon resource is missing!");
                }
                source.CopyTo(buffer);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = DisplayName,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // The crop below spans x 24 to 232 and y 56 to 456, so the decoded image must be
                // at least 232 by 456 pixels; at 100 pixels per unit the sprite is 2.08 by 4
                // units.
                if (!texture.LoadImage(buffer.ToArray()))
                {
                    throw new InvalidOperationException("Sulfurium tincture icon could not be loaded!");
                }
                // The bottle occupies the middle of the sheet; crop it out.
                sprite = Sprite.Create(texture, new Rect(24, 56, 208, 400), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = DisplayName;
            }
        }

        internal static bool IsTincture(ItemDefinition item)
        {
            // Both ID and asset name must match, so an unrelated item that reuses the ID is not
            // treated as the tincture.
            return item != null && item.id == ID && item.name == ItemName;
        }

        internal static bool Upgrade(InventoryItem tincture, InventoryItem target)
        {
            // Returns false with no side effects unless both items belong to the player and the
            // target is a weapon the tier system supports; the drag patch then rejects the drop.
            if (!tincture.OwnedByPlayer || target == null || !target.OwnedByPlayer || !WeaponTierSystem.Supports(target.weaponDefinition))
            {
                return false;
            }
            var current = WeaponTierSystem.Read(target.stats);
            // Tier 4 is the cap: a weapon at tier 2 becomes 3, while one at 4 refuses the tincture
            // and it is not consumed.
            if (current >= 4)
            {
                return false;
            }
            WeaponTierSystem.Apply(target.stats, current + 1);
            TierGlint.ApplyInventory(target, (UnityEngine.UI.Image)Artwork.GetValue(target));
            tincture.itemDefinition.PlayUseSound();
            var splash = tincture.itemDefinition.UseSounds.FirstOrDefault();
            if (splash != null)
            {
                // A static class cannot run coroutines, so the UI manager hosts this one; with a
                // 2-second splash the shatter plays 0.7 seconds in.
                UIManager.Instance.StartCoroutine(PlayGlassShatter(splash.length * 0.35f));
            }
            tincture.GetConsumedByExternalFactor(target.gameObject);
            return true;
        }

        private static IEnumerator PlayGlassShatter(float pourDuration)
        {
            // A real-time wait keeps the delay independent of time scale, for instance while the
            // game is paused.
            yield return new WaitForSecondsRealtime(pourDuration);
            if (glassShatter != null && SoundBank.Instance != null)
            {
                SoundBank.Instance.PlayClip(glassShatter, 0.5f);
            }
        }

        internal static void Shutdown()
        {
            if (registeredDatabase != null && Definition != null)
            {
                // The database is only recorded after a successful Register, so nothing is removed
                // if registration never happened.
                registeredDatabase.GetRawList().Remove(Definition);
            }
            UnityEngine.Object.Destroy(Definition);
            UnityEngine.Object.Destroy(sprite);
            UnityEngine.Object.Destroy(texture);
            Definition = null;
            registeredDatabase = null;
            sprite = null;
            texture = null;
            glassShatter = null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemDatabase), "InitRuntime")]
    internal static class TinctureRegistrationPatch
    {
        /// <summary>
        /// Runs before InitRuntime so the tincture is already in the raw list when the database
        /// initializes.
        /// </summary>
        private static void Prefix(ItemDatabase __instance) { SulfuriumTincture.Register(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemDatabase), "Item", HarmonyLib.MethodType.Getter)]
    internal static class TinctureLookupPatch
    {
        private static bool Prefix(ItemId id, ref ItemDefinition __result)
        {
            // Other IDs, or any ID before registration, fall through to the original getter;
            // returning false skips it and yields the tincture definition.
            if (id != SulfuriumTincture.ID || SulfuriumTincture.Definition == null)
            {
                return true;
            }
            __result = SulfuriumTincture.Definition;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ShopKeeper), "AddItems", new Type[] { typeof(System.Collections.Generic.List<ItemDefinition>) })]
    internal static class TinctureShopPatch
    {
        private static void Prefix(ShopKeeper __instance, ref System.Collections.Generic.List<ItemDefinition> staticList)
        {
            var identifier = __instance.Npc != null ? __instance.Npc.UnitIdentifier : null;
            if (identifier != "CongregationScholar" && identifier != "FexShuen")
            {
                return;
            }
            if (SulfuriumTincture.Definition == null || staticList.Any(SulfuriumTincture.IsTincture))
            {
                return;
            }
            // A new list replaces the argument so the caller's own list is left untouched; the
            // tincture is appended after the existing stock.
            staticList = new System.Collections.Generic.List<ItemDefinition>(staticList)
            {
                SulfuriumTincture.Definition
            };
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryItem), "OnEndDrag")]
    internal static class TinctureDragPatch
    {
        private static readonly System.Reflection.MethodInfo EndDrag =
            HarmonyLib.AccessTools.Method(typeof(InventoryItem), "GenericDragEnd");
        private static bool Prefix(InventoryItem __instance, UnityEngine.EventSystems.PointerEventData eventData,
            InventoryUI ___inventoryUI, ItemGrid ___containingGrid)
        {
            // Anything but a left-button drag of a player-owned tincture goes through the game's
            // normal end-drag handling.
            if (!SulfuriumTincture.IsTincture(__instance.itemDefinition) || !__instance.isBeingDragged ||
                !__instance.OwnedByPlayer || eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                return true;
            }
            var paperdollSlot = ___inventoryUI.paperdoll.hoveredSlot;
            // A hovered paperdoll slot wins over the grid; inside the grid a hovered item is
            // preferred to the item in the hovered slot.
            var target = paperdollSlot != null ? paperdollSlot.itemInSlot : ___containingGrid.HoveredItem ?? ___containingGrid.HoveredSlot?.ItemInSlot;
            if (target == null)
            {
                // With nothing under the pointer the game's own drop logic runs.
                return true;
            }
            if (!SulfuriumTincture.Upgrade(__instance, target))
            {
                // A rejected target goes through the game's invalid-drop handling and the original
                // handler is skipped.
                __instance.DroppedOnInvalid();
                return false;
            }
            // The private GenericDragEnd finishes the drag state, then inventory, stash and save
            // file are written so the new tier persists.
            EndDrag.Invoke(__instance, null);
            var manager = GameManager.Instance;
            manager.SaveInventoryData();
            manager.SaveStashData();
            SulfurSaveState.WriteActiveToDisk();
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryUI), "ItemDragStart")]
    internal static class TinctureTargetHighlightPatch
    {
        private static void Postfix(InventoryUI __instance, InventoryItem item, System.Collections.Generic.List<InventoryItem> ___wigglingItems)
        {
            if (!SulfuriumTincture.IsTincture(item.itemDefinition) || !item.OwnedByPlayer)
            {
                return;
            }
            // The game's own highlights are stopped and cleared first, so only tincture targets
            // wiggle.
            foreach (var wiggling in ___wigglingItems)
            {
                wiggling.SetWiggle(false);
            }
            ___wigglingItems.Clear();
            // Only the bag grid is scanned, so weapons in paperdoll slots are not highlighted.
            foreach (var candidate in __instance.bagSpaceItemGrid.AllItems())
            {
                // Mirrors the weapon checks in Upgrade, so each highlighted weapon would accept
                // the tincture.
                if (candidate.OwnedByPlayer && WeaponTierSystem.Supports(candidate.weaponDefinition) &&
                    WeaponTierSystem.Read(candidate.stats) < 4)
                {
                    candidate.SetWiggle(true);
                    ___wigglingItems.Add(candidate);
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class TinctureTextPatch
    {
        /// <summary>
        /// One postfix serves both getters; Harmony calls TargetMethods to learn which methods to
        /// patch.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.PropertyGetter(typeof(ItemDefinition), "LocalizedDisplayName");
            yield return HarmonyLib.AccessTools.PropertyGetter(typeof(ItemDefinition), "LocalizedFlavor");
        }

        private static void Postfix(ItemDefinition __instance, System.Reflection.MethodBase __originalMethod, ref string __result)
        {
            if (SulfuriumTincture.IsTincture(__instance))
            {
                // Property getters compile to methods named get_ plus the property name, which is
                // how the display-name getter is told apart from the flavor getter.
                __result = __originalMethod.Name == "get_LocalizedDisplayName" ? SulfuriumTincture.DisplayName : SulfuriumTincture.Description;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.UI.ItemDescription.ItemDescription), "Setup", new Type[] { typeof(InventoryItem) })]
    internal static class TinctureTooltipNamePatch
    {
        private static void Postfix(InventoryItem inventoryItem, TMPro.TextMeshProUGUI ___titleTextFull)
        {
            if (SulfuriumTincture.IsTincture(inventoryItem.itemDefinition))
            {
                // Overwrites the title that Setup filled in with the fixed name.
                ___titleTextFull.text = SulfuriumTincture.DisplayName;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Pickup), "SetupAndSpawn")]
    internal static class TincturePickupTextPatch
    {
        private static void Postfix(Pickup __instance, ItemDefinition item)
        {
            if (SulfuriumTincture.IsTincture(item) && __instance.itemText != null)
            {
                // Pickups spawned in the world show the fixed name on their label.
                __instance.itemText.text = SulfuriumTincture.DisplayName;
            }
        }
    }
}
