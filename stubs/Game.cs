// Stand-in for the game's own code (PerfectRandom.Sulfur.Core): the plain behaviour of the methods the
// plug-in patches, and what the host needs to drive them. It knows nothing of tiers, glints or the
// tincture. Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.CharacterStats;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.Units;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Core
{
    public class GameManager
    {
        public static GameManager Instance;
        public ItemGrid inventoryGrid, stashGrid;
        public List<InventoryData> inventoryData = new List<InventoryData>(), stashData = new List<InventoryData>();
        public void SaveInventoryData() => inventoryData = Serialize(inventoryGrid);
        public void SaveStashData() => stashData = Serialize(stashGrid);

        private static List<InventoryData> Serialize(ItemGrid grid) =>
            grid.AllItems().Select(item => new InventoryData { item = item.itemDefinition, attributes = item.stats.SerializedAttributeData() }).ToList();
    }

    public static class SulfurSaveState
    {
        public const string SavePath = "Saves/active.sav";

        /// <summary>Writes what GameManager kept, an item a line: grid, item name, then attribute id=value.</summary>
        public static void WriteActiveToDisk()
        {
            var manager = GameManager.Instance;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.WriteAllLines(SavePath, manager.inventoryData.Select(data => "inventory " + Line(data)).Concat(manager.stashData.Select(data => "stash " + Line(data))));
        }

        private static string Line(InventoryData data) =>
            data.item.name + string.Concat(data.attributes.entries.Select(entry => $" {entry.id}={entry.value.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
    }

    /// <summary>The render pass that draws the held weapon for each player's camera.</summary>
    public class WeaponRendering
    {
        private readonly Dictionary<Camera, Player> _playerCameras;
        private readonly int _weaponLayer;
        public WeaponRendering(Dictionary<Camera, Player> playerCameras, int weaponLayer) { _playerCameras = playerCameras; _weaponLayer = weaponLayer; }

        public void Execute(CommandBuffer commands, ScriptableRenderContext context, ref RenderingData renderingData)
        {
            commands.DrawRendererList(new RendererList("Weapon opaque"));
            commands.DrawRendererList(new RendererList("Weapon transparent"));
        }
    }
}

namespace PerfectRandom.Sulfur.Core.CharacterStats
{
    public enum StatModifierType { Flat, AdditiveNormal, MultiplicativeNormal }

    public class StatModifier
    {
        public readonly float Value;
        public readonly StatModifierType Type;
        public readonly uint SourceId;
        public StatModifier(float value, StatModifierType type, uint sourceId) { Value = value; Type = type; SourceId = sourceId; }
    }

    public class CharacterStat
    {
        public float BaseValue;
        public readonly List<StatModifier> statModifiers = new List<StatModifier>();

        /// <summary>(base + flat) x clamp(1 + additive, 0.01, 10) x product of (1 + multiplicative).</summary>
        public float Value
        {
            get
            {
                float flat = statModifiers.Where(m => m.Type == StatModifierType.Flat).Sum(m => m.Value);
                float additive = statModifiers.Where(m => m.Type == StatModifierType.AdditiveNormal).Sum(m => m.Value);
                float multiplicative = statModifiers.Where(m => m.Type == StatModifierType.MultiplicativeNormal).Aggregate(1f, (product, m) => product * (1 + m.Value));
                return (BaseValue + flat) * Mathf.Clamp(1 + additive, .01f, 10) * multiplicative;
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum ItemAttributes { Weight, MagazineSize, Spread, Recoil, Range, ProjectileSpeed, Damage, FireRate, ReloadSpeed, MaxDurability }
    public enum EntityAttributes { Health }

    public class ItemAttributeContainer
    {
        public ItemAttributes attribute;
        public float value;
    }

    public class ItemAttributeData
    {
        public int id;
        public float value;
    }

    public class ItemAttributeCollectionData { public List<ItemAttributeData> entries = new List<ItemAttributeData>(); }

    /// <summary>An item's attributes, one per ItemAttributes value, indexed by its number.</summary>
    public class ItemStats
    {
        public readonly CharacterStat[] itemAttributes = Enum.GetValues<ItemAttributes>().Select(_ => new CharacterStat()).ToArray();

        public void SetBaseAttributes(ItemDefinition itemDefinition)
        {
            foreach (var stat in itemAttributes) { stat.BaseValue = 0; stat.statModifiers.Clear(); }
            foreach (var container in itemDefinition.baseAttributes) itemAttributes[(int)container.attribute].BaseValue = container.value;
        }

        public void SetAttributeBaseValue(ItemAttributes attribute, float value) => itemAttributes[(int)attribute].BaseValue = value;
        public float GetValue(ItemAttributes attribute) => itemAttributes[(int)attribute].Value;
        public float GetPelletDamage(int pellets) => GetValue(ItemAttributes.Damage) / pellets;

        public ItemAttributeCollectionData SerializedAttributeData() => new ItemAttributeCollectionData
        {
            entries = itemAttributes.Select((stat, id) => new ItemAttributeData { id = id, value = stat.BaseValue }).ToList()
        };

        /// <summary>Sets the base values back; ids this item doesn't hold are skipped.</summary>
        public void LoadAttributesFromData(ItemAttributeCollectionData data)
        {
            foreach (var entry in data.entries.Where(entry => entry.id >= 0 && entry.id < itemAttributes.Length))
                itemAttributes[entry.id].BaseValue = entry.value;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Items
{
    public enum UseType { None, Consume, PlaceInItemGrid }
    public enum SlotType { Inventory, Weapon }
    public enum GridType { Inventory, Stash, Shop }
    public class ModifierContainer { }
    public class ApplyStatusContainer { }
    public class ItemModifierContainer { }
    public class BuffDefinition { }
    public class ItemConsumeContainer { }
    public class WorldResourceModifierContainer { }

    public readonly struct ItemId : IEquatable<ItemId>
    {
        public readonly int value;
        public ItemId(int value) { this.value = value; }
        public bool Equals(ItemId other) => value == other.value;
        public override bool Equals(object obj) => obj is ItemId other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(ItemId a, ItemId b) => a.value == b.value;
        public static bool operator !=(ItemId a, ItemId b) => a.value != b.value;
    }

    public class ItemDefinition : ScriptableObject
    {
        public ItemId id;
        public string displayName, description, flavor;
        public bool excludeFromLocalization;
        public Sprite artwork;
        public AudioClip[] useSounds = new AudioClip[0];
        public float artworkWorldScale = 1, maxDurability;
        public int basePrice;
        public UseType useType;
        public SlotType slotType;
        public Vector2Int inventorySize;
        public List<ModifierContainer> modifiersOnEquipNew, modifiersOnInventoryNew;
        public List<EntityAttributes> removeStatusOnConsume;
        public List<ApplyStatusContainer> addStatusOnConsume;
        public List<ItemModifierContainer> modifiersOnAttachToItem;
        public List<BuffDefinition> buffsOnConsume;
        public List<ItemConsumeContainer> valueChangeOnItemConsume;
        public List<WorldResourceModifierContainer> resourceOnConsume;
        public List<ItemAttributeContainer> baseAttributes = new List<ItemAttributeContainer>();

        public string LocalizedDisplayName => displayName;
        public string LocalizedFlavor => flavor;
        public AudioClip[] UseSounds => useSounds;

        public void PlayUseSound()
        {
            if (useSounds.Length > 0) SoundBank.Instance?.PlayClip(useSounds[0], 1f);
        }
    }

    public class WeaponSO : ItemDefinition { }

    public class ItemDatabase : ScriptableObject
    {
        private readonly List<ItemDefinition> items = new List<ItemDefinition>();
        private readonly Dictionary<ItemId, ItemDefinition> lookup = new Dictionary<ItemId, ItemDefinition>();
        public List<ItemDefinition> GetRawList() => items;

        public void InitRuntime()
        {
            lookup.Clear();
            foreach (var item in items.Where(item => item != null)) lookup.TryAdd(item.id, item);
        }

        public ItemDefinition this[ItemId id] => lookup.TryGetValue(id, out var item) ? item : null;
    }

    public class InventoryData
    {
        public ItemDefinition item;
        public ItemAttributeCollectionData attributes;
    }

    public class GridSlot { public InventoryItem ItemInSlot; }

    public class ItemGrid
    {
        internal readonly List<InventoryItem> items = new List<InventoryItem>();
        public GridType gridType;
        public InventoryUI inventoryUI;
        public InventoryItem HoveredItem;
        public GridSlot HoveredSlot;
        public List<InventoryItem> AllItems() => items.ToList();
    }

    public class InventoryItem : MonoBehaviour
    {
        private Image artworkSlot;
        private InventoryUI inventoryUI;
        private ItemGrid containingGrid;
        public ItemDefinition itemDefinition;
        public WeaponSO weaponDefinition;
        public ItemStats stats;
        public bool isBeingDragged;
        public bool IsWiggling { get; private set; }

        private void Awake()
        {
            var artwork = new GameObject("Artwork", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            artwork.transform.SetParent(transform, false);
            artworkSlot = artwork.GetComponent<Image>();
        }

        public void Setup(Vector2 position, ItemDefinition item, ItemGrid containingGrid, int x, int y, InventoryData attachedData, bool rotated)
        {
            this.containingGrid?.items.Remove(this);
            itemDefinition = item;
            weaponDefinition = item as WeaponSO;
            this.containingGrid = containingGrid;
            inventoryUI = containingGrid.inventoryUI;
            containingGrid.items.Add(this);
            stats = new ItemStats();
            stats.SetBaseAttributes(item);
            if (attachedData != null) stats.LoadAttributesFromData(attachedData.attributes);
            artworkSlot.sprite = item.artwork;
        }

        public bool OwnedByPlayer => containingGrid != null && containingGrid.gridType != GridType.Shop;
        public int PriceBase => itemDefinition.basePrice;

        /// <summary>The game's own drop: into the hovered grid slot when it is free.</summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (containingGrid.HoveredSlot != null && containingGrid.HoveredSlot.ItemInSlot == null) containingGrid.HoveredSlot.ItemInSlot = this;
            GenericDragEnd();
        }

        private void GenericDragEnd() => isBeingDragged = false;
        public void DroppedOnInvalid() => GenericDragEnd();
        public void SetWiggle(bool wiggle) => IsWiggling = wiggle;

        public void GetConsumedByExternalFactor(GameObject consumer)
        {
            containingGrid.items.Remove(this);
            Destroy(gameObject);
        }
    }

    public class Pickup : MonoBehaviour
    {
        public ItemDefinition ItemSO;
        public InventoryData inventoryData { get; private set; }
        public TextMeshProUGUI itemText;
        public MeshRenderer itemSprite;

        private void Awake()
        {
            itemText = gameObject.AddComponent<TextMeshProUGUI>();
            var sprite = new GameObject("Sprite", typeof(MeshFilter), typeof(MeshRenderer));
            sprite.transform.SetParent(transform, false);
            sprite.GetComponent<MeshFilter>().sharedMesh = new Mesh();
            itemSprite = sprite.GetComponent<MeshRenderer>();
            itemSprite.sharedMaterial = new Material(new Shader("Pickup sprite"));
        }

        /// <summary>Shows the item's artwork, the sprite's region of its texture, and its name.</summary>
        public void SetupAndSpawn(ItemDefinition item, InventoryData _inventoryData)
        {
            ItemSO = item;
            inventoryData = _inventoryData;
            itemText.text = item.LocalizedDisplayName;
            var material = itemSprite.sharedMaterial;
            var artwork = item.artwork;
            material.SetTexture("_MainTex", artwork?.texture);
            if (artwork == null) return;
            material.SetTextureOffset("_MainTex", new Vector2(artwork.rect.x / artwork.texture.width, artwork.rect.y / artwork.texture.height));
            material.SetTextureScale("_MainTex", new Vector2(artwork.rect.width / artwork.texture.width, artwork.rect.height / artwork.texture.height));
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Audio
{
    public class SoundBank
    {
        public static SoundBank Instance;
        public readonly List<AudioClip> played = new List<AudioClip>();

        public void PlayClip(AudioClip clip, float volume)
        {
            played.Add(clip);
            Debug.Log($"SoundBank plays {clip.name} at volume {volume}");
        }
    }
}

namespace PerfectRandom.Sulfur.Core.UI
{
    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance;
        private void Awake() => Instance = this;
    }
}

namespace PerfectRandom.Sulfur.Core.UI.Inventory
{
    public class EquipmentSlot { public InventoryItem itemInSlot; }
    public class Paperdoll { public EquipmentSlot hoveredSlot; }

    public class InventoryUI
    {
        private readonly List<InventoryItem> wigglingItems = new List<InventoryItem>();
        public Paperdoll paperdoll = new Paperdoll();
        public ItemGrid bagSpaceItemGrid;

        /// <summary>The game's own highlights: the other items in the bag wiggle.</summary>
        public void ItemDragStart(InventoryItem item)
        {
            item.isBeingDragged = true;
            foreach (var other in bagSpaceItemGrid.AllItems().Where(other => other != item))
            {
                other.SetWiggle(true);
                wigglingItems.Add(other);
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Core.UI.ItemDescription
{
    public class ItemDescription : MonoBehaviour
    {
        private TextMeshProUGUI titleTextFull;
        private void Awake() => titleTextFull = gameObject.AddComponent<TextMeshProUGUI>();
        public void Setup(InventoryItem inventoryItem) => titleTextFull.text = inventoryItem.itemDefinition.LocalizedDisplayName;
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public class Npc { public string UnitIdentifier; }

    public class Player
    {
        public MonoBehaviour activeHoldable;
        public uint playerRenderLayer = 1;
    }

    public class ShopKeeper
    {
        public Npc Npc;
        public readonly ItemGrid shopGrid = new ItemGrid { gridType = GridType.Shop };

        public void AddItems(List<ItemDefinition> staticList)
        {
            foreach (var item in staticList)
                new GameObject(item.name).AddComponent<InventoryItem>().Setup(Vector2.zero, item, shopGrid, 0, 0, null, false);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public class Weapon : MonoBehaviour
    {
        public WeaponSO weaponDefinition;
        public InventoryItem inventoryItem;
        public List<Renderer> meshRenderersInWeapon = new List<Renderer>();
        public bool IsMelee { get; set; }
        public void SetupRenderers() => meshRenderersInWeapon = GetComponentsInChildren<MeshRenderer>(true).Cast<Renderer>().ToList();
    }
}
