// The host's part: what BepInEx's loader and the game do, in a short session that runs each job of
// the plug-in once and prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Audio;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurWeaponTiers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

// Fixes the seed of UnityEngine.Random, so every draw from it in this session repeats from run to
// run.
UnityEngine.Random.InitState(2026);
// The game's own assets and managers, loaded before any plug-in.
new AudioClip("UI_Item_Use_Durability_Repair_Liquid_Splash_01", 2f);
new AudioClip("SFX_Old_Physics_Glass_Destroy_01", 1f);
// ItemDefinition.PlayUseSound goes through SoundBank.Instance and does nothing while it is null,
// and step 11 reads its played list, so it has to be set before any item is used.
SoundBank.Instance = new SoundBank();
new GameObject("UI").AddComponent<UIManager>();
// One 512 by 512 sheet is shared by every weapon's artwork, and step 13 compares an overlay's
// texture with this very object.
var sheet = new Texture2D(512, 512, TextureFormat.RGBA32, false);
var rifle = Weapon("Rifle", 101, 1000, 20);
// A plain ItemDefinition with no base attributes, so InventoryItem.Setup leaves its
// weaponDefinition null and all its stats at 0; it is the non-weapon case throughout.
var bandage = new ItemDefinition { name = "Bandage", id = new ItemId(7), displayName = "Bandage", basePrice = 50 };

Console.WriteLine("== 1. Load (BepInEx adds the plug-in)");
var loader = new GameObject("BepInEx_Manager");
// BaseUnityPlugin's constructor opens BepInEx/config/<GUID>.cfg under the working directory, and a
// file left by an earlier run is read back, so values edited there change what the next line
// prints.
var plugin = loader.AddComponent<WeaponTiersPlugin>();
// ConfigFile.Save writes each bound entry as one "Key = value" line and its notes as "#" lines, so
// this counts the settings as long as no description holds " = ".
Console.WriteLine($"weights {string.Join(", ", WeaponTiersPlugin.Weights)}; damage multipliers {string.Join(", ", WeaponTierSystem.DamageMultipliers)}; {File.ReadAllLines(plugin.Config.ConfigFilePath).Count(line => line.Contains(" = "))} settings in {Path.GetFullPath(plugin.Config.ConfigFilePath)}");

Console.WriteLine("== 16. Glint clock (the game ticks a frame)");
float before = Time.unscaledTime;
// SendMessage calls Update on every component of the loader object, the plug-in included; reading
// Time.unscaledTime before and after brackets when the global could have been set.
loader.SendMessage("Update");
Console.WriteLine($"_SwtGlintTime {Shader.GetGlobalFloat(Shader.PropertyToID("_SwtGlintTime")):0.0000} s, set by Update between {before:0.0000} and {Time.unscaledTime:0.0000} s");

Console.WriteLine("== 2. Drop tiers");
var pickup = new GameObject("Pickup").AddComponent<Pickup>();
var counts = new int[5];
var labels = new List<string>();
for (int i = 0; i < 1000; i++)
{
    // The game's SetupAndSpawn only stores the null data it is given, so any attributes read back
    // were attached around that call, and ?. hands Read a null when none were.
    pickup.SetupAndSpawn(rifle, null);
    // counts has five slots, so a tier from Read outside 0 to 4 would throw
    // IndexOutOfRangeException.
    counts[WeaponTierSystem.Read(pickup.inventoryData?.attributes)]++;
    if (i < 6) labels.Add($"\"{pickup.itemText.text}\"");
}
Console.WriteLine($"1000 rifle drops by tier (weights {string.Join(", ", WeaponTiersPlugin.Weights)}): {string.Join(", ", counts)}");
Console.WriteLine($"labels of the first drops: {string.Join(" ", labels)}");
var kept = Spawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 3));
Console.WriteLine($"drop with Sacred data keeps tier {WeaponTierSystem.Read(kept.inventoryData.attributes)}: \"{kept.itemText.text}\"");
var dressing = Spawn(bandage, null);
Console.WriteLine($"bandage drop: \"{dressing.itemText.text}\", data {(dressing.inventoryData == null ? "none" : "added")}");

Console.WriteLine("== 3. Shop tiers");
var gunsmith = new ShopKeeper { Npc = new Npc { UnitIdentifier = "Gunsmith" } };
// The game's AddItems makes one InventoryItem per definition in the shop grid, always with null
// data, so any tier seen here is set by other code.
gunsmith.AddItems(Enumerable.Repeat<ItemDefinition>(rifle, 10).ToList());
Console.WriteLine($"10 rifles in a shop roll tiers: {string.Join(" ", gunsmith.shopGrid.AllItems().Select(item => WeaponTierSystem.Read(item.stats)))}");
var bag = new ItemGrid { gridType = GridType.Inventory, inventoryUI = new InventoryUI() };
// ItemDragStart walks bagSpaceItemGrid, so this back link must be in place before step 12 starts a
// drag.
bag.inventoryUI.bagSpaceItemGrid = bag;
Console.WriteLine($"a rifle set up in the bag without data: tier {WeaponTierSystem.Read(Item(bag, rifle, null).stats)}");

Console.WriteLine("== 4. Tier stats (a Hallowed rifle, tier 2)");
var hallowed = Item(bag, rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 2));
// SetBaseAttributes copies the rifle's definition, so the bases read 20, 10, 1 and 200; GetValue
// applies any modifiers on top through CharacterStat.Value.
foreach (var attribute in new[] { ItemAttributes.Damage, ItemAttributes.FireRate, ItemAttributes.ReloadSpeed, ItemAttributes.MaxDurability })
    Console.WriteLine($"{attribute}: base {hallowed.stats.itemAttributes[(int)attribute].BaseValue} -> {hallowed.stats.GetValue(attribute):0.###}");
// Only BaseValue changes; modifiers already on the stat stay, and CharacterStat.Value applies them
// to 30 instead of 20.
hallowed.stats.SetAttributeBaseValue(ItemAttributes.Damage, 30);
Console.WriteLine($"damage base set to 30 -> {hallowed.stats.GetValue(ItemAttributes.Damage):0.###}");

Console.WriteLine("== 5. Tier price");
Console.WriteLine($"Hallowed rifle {hallowed.PriceBase} (base {rifle.basePrice}); untiered rifle {Item(bag, rifle, null).PriceBase}; bandage {Item(bag, bandage, null).PriceBase}");

Console.WriteLine("== 6. Pellets (Hallowed rifle, damage 30 -> 36)");
// The game's GetPelletDamage splits the whole value, so damage 36 over 8 pellets gives 4.5; the
// label's rule adds the whole bonus to every pellet, 30 / 8 + 6 = 9.75, and with one pellet both
// give 36.
Console.WriteLine($"8 pellets: {hallowed.stats.GetPelletDamage(8):0.###} each (30 / 8 + the whole bonus 6); 1 pellet: {hallowed.stats.GetPelletDamage(1):0.###}; untiered, 8 pellets: {Item(bag, rifle, null).stats.GetPelletDamage(8):0.###}");

Console.WriteLine("== 7. Save and load");
// One entry per ItemAttributes value holding only its base, the id being the enum position (Damage
// is 6, so 6=30 here); modifiers are not written, so a tier that survives the load has to travel
// in these entries.
var saved = hallowed.stats.SerializedAttributeData();
Console.WriteLine($"saved entries: {string.Join(" ", saved.entries.Select(entry => $"{entry.id}={entry.value}"))}");
// LoadAttributesFromData skips ids outside 0 to 9, so only entries within the game's attributes
// set bases on the loaded rifle.
var loaded = Item(bag, rifle, new InventoryData { item = rifle, attributes = saved });
Console.WriteLine($"loaded: tier {WeaponTierSystem.Read(loaded.stats)}, damage {loaded.stats.GetValue(ItemAttributes.Damage):0.###}");

Console.WriteLine("== 8. Tincture item");
var database = ScriptableObject.CreateInstance<ItemDatabase>();
database.GetRawList().AddRange(new ItemDefinition[] { rifle, bandage });
database.InitRuntime();
// InitRuntime clears and rebuilds the lookup from the raw list, so a second run shows whether
// anything added to the raw list on each run piles up.
database.InitRuntime();
// The indexer gives null for an id it doesn't hold, and the next line would then throw on
// tincture.name.
var tincture = database[SulfuriumTincture.ID];
Console.WriteLine($"database[53721]: {tincture.name}, price {tincture.basePrice}, sounds {string.Join(", ", tincture.UseSounds.Select(clip => clip.name))}, in the raw list {database.GetRawList().Count(item => item == tincture)} time(s) after two InitRuntime");
var clash = ScriptableObject.CreateInstance<ItemDatabase>();
// The game's InitRuntime keeps the first item per id through TryAdd, so its lookup would answer
// this id with "Other".
clash.GetRawList().Add(new ItemDefinition { name = "Other", id = SulfuriumTincture.ID });
clash.InitRuntime();
Console.WriteLine($"a database whose item already holds 53721 keeps only: {string.Join(", ", clash.GetRawList().Select(item => item.name))}");

Console.WriteLine("== 9. Tincture stock");
foreach (var keeper in new[] { "CongregationScholar", "FexShuen", "Gunsmith" })
{
    var shop = new ShopKeeper { Npc = new Npc { UnitIdentifier = keeper } };
    // A fresh list per keeper; the game's AddItems only reads it, so the count printed after shows
    // whether anything changed the caller's list.
    var stock = new List<ItemDefinition> { bandage };
    shop.AddItems(stock);
    Console.WriteLine($"{keeper} stocks: {string.Join(", ", shop.shopGrid.AllItems().Select(item => item.itemDefinition.name))}; the caller's list still holds {stock.Count}");
}
var restock = new ShopKeeper { Npc = new Npc { UnitIdentifier = "FexShuen" } };
restock.AddItems(new List<ItemDefinition> { bandage, tincture });
Console.WriteLine($"FexShuen given a list that holds it: {string.Join(", ", restock.shopGrid.AllItems().Select(item => item.itemDefinition.name))}");

Console.WriteLine("== 10. Tincture texts");
// Consumes the rifles and bandage made in steps 3 to 7, keeping only the Hallowed rifle, so the
// wiggle list and the save below hold only items made from here on; AllItems returns a copy, so
// removing from the grid does not disturb the loop.
bag.AllItems().Where(item => item != hallowed).ToList().ForEach(item => item.GetConsumedByExternalFactor(null));
Item(bag, bandage, null);
var tinctureItem = Item(bag, tincture, null);
var description = new GameObject("Tooltip").AddComponent<ItemDescription>();
description.Setup(tinctureItem);
Console.WriteLine($"name \"{tincture.LocalizedDisplayName}\"; flavor \"{tincture.LocalizedFlavor}\"; tooltip \"{description.GetComponent<TextMeshProUGUI>().text}\"; pickup \"{Spawn(tincture, null).itemText.text}\"");

Console.WriteLine("== 12. Tincture highlights");
var holy = Item(bag, rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 4));
var ui = bag.inventoryUI;
// The game's ItemDragStart marks the tincture as dragged and sets every other bag item wiggling,
// the Hallowed rifle, the bandage and the Holy rifle, so the list shows which wiggles are left
// afterwards.
ui.ItemDragStart(tinctureItem);
Console.WriteLine($"wiggling: {string.Join(", ", bag.AllItems().Where(item => item.IsWiggling).Select(Describe))} (bag: {string.Join(", ", bag.AllItems().Select(Describe))})");

// This first drop starts no drag of its own and relies on the one step 12 began on the same
// tincture.
Console.WriteLine("== 11. Tincture upgrade");
// SaveInventoryData serializes inventoryGrid and WriteActiveToDisk reads both lists, so the
// manager needs the bag and a stash grid before the drop.
GameManager.Instance = new GameManager { inventoryGrid = bag, stashGrid = new ItemGrid { gridType = GridType.Stash } };
var left = new PointerEventData { button = PointerEventData.InputButton.Left };
// The game's OnEndDrag never reads HoveredItem, and HoveredSlot is still null, so its own slot
// branch is skipped here.
bag.HoveredItem = hallowed;
tinctureItem.OnEndDrag(left);
// tinctureItem == null relies on UnityEngine.Object reporting a destroyed object as null;
// Saves/active.sav stays from earlier runs, and ReadAllLines throws if no run ever wrote it.
Console.WriteLine($"onto the Hallowed rifle: tier {WeaponTierSystem.Read(hallowed.stats)}, damage {hallowed.stats.GetValue(ItemAttributes.Damage):0.###}, price {hallowed.PriceBase}, glint {Glint(hallowed)}, sounds {string.Join(", ", SoundBank.Instance.played.Select(clip => clip.name))}, tincture consumed {tinctureItem == null}, bag saved {GameManager.Instance.inventoryData.Count} items, save file: {string.Join(" | ", File.ReadAllLines(SulfurSaveState.SavePath))}");
tinctureItem = Item(bag, tincture, null);
bag.HoveredItem = holy;
ui.ItemDragStart(tinctureItem);
tinctureItem.OnEndDrag(left);
Console.WriteLine($"onto the Holy rifle: refused, tier {WeaponTierSystem.Read(holy.stats)}, tincture back in the bag {bag.AllItems().Contains(tinctureItem)}, dragging {tinctureItem.isBeingDragged}");
bag.HoveredItem = null;
// The game's OnEndDrag puts the item into a hovered slot whose ItemInSlot is null, then clears
// isBeingDragged.
bag.HoveredSlot = new GridSlot();
ui.ItemDragStart(tinctureItem);
tinctureItem.OnEndDrag(left);
Console.WriteLine($"onto an empty slot: the game's own drop puts it there: {bag.HoveredSlot.ItemInSlot == tinctureItem}");

Console.WriteLine("== 13. Pickup glint");
var glinting = Spawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 4));
// GetComponentsInChildren lists the artwork's own renderer first, so [1] is the first renderer
// added under it, and the index throws if none was added.
var overlay = glinting.itemSprite.GetComponentsInChildren<MeshRenderer>(true)[1];
var material = overlay.sharedMaterial;
// The pickup's own material gets the sprite's region: offset (128 / 512, 0 / 512) = (0.25, 0) and
// scale (256 / 512, 128 / 512) = (0.5, 0.25).
Console.WriteLine($"overlay \"{overlay.name}\" under \"{glinting.itemSprite.name}\": colour {material.GetColor("_TierColor")} (#{WeaponTierSystem.Colors[4]}), _Strength {material.GetFloat("_Strength")}, _Speed {material.GetFloat("_Speed")}, texture {(material.GetTexture("_MainTex") == sheet ? "the artwork's" : "another")}, offset {material.GetTextureOffset("_MainTex")}, scale {material.GetTextureScale("_MainTex")}");
glinting.itemSprite.enabled = false;
// SendMessage reaches only components on the Pickup's own object, not those on its Sprite child.
glinting.gameObject.SendMessage("LateUpdate");
Console.WriteLine($"artwork hidden -> overlay shown {overlay.enabled}");
glinting.SetupAndSpawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 0));
Console.WriteLine($"set up again untiered -> overlays left {glinting.itemSprite.GetComponentsInChildren<MeshRenderer>(true).Length - 1}");

Console.WriteLine("== 14. Inventory icon glint");
// InventoryItem.Awake adds one Image for the artwork, so [0] is that and [1] the first added after
// it; taken before LateUpdate, the array holds references, so it shows their state afterwards.
var icon = hallowed.GetComponentsInChildren<Image>(true);
hallowed.gameObject.SendMessage("LateUpdate");
Console.WriteLine($"Hallowed rifle (now Sacred): {icon.Length} images, overlay colour {icon[1].material.GetColor("_TierColor")} (#{WeaponTierSystem.Colors[3]}), mirrors the artwork's sprite {icon[1].sprite == icon[0].sprite}");

Console.WriteLine("== 15. Held weapon glint");
var player = new Player();
var camera = new GameObject("Camera").AddComponent<Camera>();
// 1 << 10 is the mask 1024 for layer 10, the layer Held puts every part on; only the player's
// camera is a key.
var rendering = new WeaponRendering(new Dictionary<Camera, Player> { [camera] = player }, 1 << 10);
player.activeHoldable = Held("Rifle", hallowed, false, "Barrel");
Draw(camera, "held Sacred rifle, player's camera");
Draw(new GameObject("Other").AddComponent<Camera>(), "another camera");
player.activeHoldable = Held("Knife", hallowed, true, "Blade", "Hands");
Draw(camera, "held Sacred knife, its Hands skipped");
player.activeHoldable = Held("Rifle", Item(bag, rifle, null), false, "Barrel");
Draw(camera, "held untiered rifle");

Console.WriteLine("== 17. Unload");
UnityEngine.Object.Destroy(plugin);
var scholar = new ShopKeeper { Npc = new Npc { UnitIdentifier = "CongregationScholar" } };
scholar.AddItems(Enumerable.Repeat<ItemDefinition>(rifle, 20).ToList());
// FindObjectsOfTypeAll includes inactive objects, and the count takes every MonoBehaviour whose
// type is in SulfurWeaponTiers, the plug-in class's own namespace.
Console.WriteLine($"20 rifles in the scholar's shop: tiers {string.Join("", scholar.shopGrid.AllItems().Select(item => WeaponTierSystem.Read(item.stats)))}, tincture stocked {scholar.shopGrid.AllItems().Any(item => item.itemDefinition == tincture)}; glints left {Resources.FindObjectsOfTypeAll<MonoBehaviour>().Count(glint => glint.GetType().Namespace == "SulfurWeaponTiers")}; tincture in the database {database.GetRawList().Contains(tincture)}");

WeaponSO Weapon(string name, int id, int price, float damage) => new WeaponSO
{
    name = name, id = new ItemId(id), displayName = name, basePrice = price,
    artwork = Sprite.Create(sheet, new Rect(128, 0, 256, 128), new Vector2(.5f, .5f), 100),
    baseAttributes = new List<ItemAttributeContainer>
    {
        new() { attribute = ItemAttributes.Damage, value = damage }, new() { attribute = ItemAttributes.FireRate, value = 10 },
        new() { attribute = ItemAttributes.ReloadSpeed, value = 1 }, new() { attribute = ItemAttributes.MaxDurability, value = 200 }
    }
};

Pickup Spawn(ItemDefinition item, InventoryData data)
{
    var spawned = new GameObject("Pickup").AddComponent<Pickup>();
    spawned.SetupAndSpawn(item, data);
    return spawned;
}

InventoryItem Item(ItemGrid grid, ItemDefinition item, InventoryData data)
{
    var created = new GameObject(item.name).AddComponent<InventoryItem>();
    created.Setup(Vector2.zero, item, grid, 0, 0, data, false);
    return created;
}

string Describe(InventoryItem item) => $"{item.itemDefinition.name} {WeaponTierSystem.Read(item.stats)}";
string Glint(InventoryItem item) => item.GetComponentsInChildren<Image>(true).Last().material?.GetColor("_TierColor").ToString();

Weapon Held(string name, InventoryItem item, bool melee, params string[] parts)
{
    var weapon = new GameObject(name).AddComponent<Weapon>();
    weapon.weaponDefinition = item.weaponDefinition;
    weapon.inventoryItem = item;
    weapon.IsMelee = melee;
    foreach (var part in parts)
    {
        // Every part goes on layer 10 and gets a mesh of two submeshes, so the printed draws can
        // name a submesh index.
        var model = new GameObject(part, typeof(MeshFilter), typeof(MeshRenderer)) { layer = 10 };
        model.transform.SetParent(weapon.transform, false);
        model.GetComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 2 };
        model.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Lit")) { name = part };
    }
    // SetupRenderers gathers only the MeshRenderers present at that moment, so it must run after
    // the parts are added.
    weapon.SetupRenderers();
    return weapon;
}

void Draw(Camera view, string what)
{
    var commands = new CommandBuffer();
    var data = new RenderingData { cameraData = new CameraData { camera = view } };
    // The game's Execute queues only its two fixed weapon renderer lists whatever the camera, so
    // any glint draw printed was added by other code.
    rendering.Execute(commands, default, ref data);
    Console.WriteLine($"{what}: {string.Join(", ", commands.rendererLists.Select(list => list.name))}; glint draws: {string.Join(", ", commands.rendererDraws.Select(draw => $"{draw.renderer.name} submesh {draw.submeshIndex} {draw.material.GetColor("_TierColor")}"))}");
}
