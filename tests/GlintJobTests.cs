/*
 * Tests for the tier glints. Overlays on pickups and inventory icons must copy the artwork's
 * colour, sheet region, visibility and layer, and be absent below tier 1. Held weapons get extra
 * per-renderer draws after the weapon pass, but only for the camera of the player holding them.
 * Other tests check that unloading undoes every patch, glint and the shop roll, that a disabled
 * glint setting leaves tier rolls working, and that a foreign transpiler changing
 * WeaponRendering.Execute makes the load back out. Held builds a weapon from named parts, and Draw
 * runs one render pass and returns what it recorded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurWeaponTiers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

public class GlintJobTests
{
    /// <summary>
    /// Color has no equality of its own, so Assert.Equal compares the four floats exactly, and the
    /// plug-in must arrive at these same floats for tier 4.
    /// </summary>
    private static Color Holy => new(1, 0xD5 / 255f, 0x4A / 255f);

    /// <summary>
    /// Each part is a child model with a two-submesh mesh and a material named after the part, so a
    /// draw can be identified by renderer name and submesh index. The parts are parented before
    /// SetupRenderers is called.
    /// </summary>
    private static Weapon Held(InventoryItem item, bool melee, params string[] parts)
    {
        var weapon = new GameObject("Weapon").AddComponent<Weapon>();
        (weapon.weaponDefinition, weapon.inventoryItem, weapon.IsMelee) = (item.weaponDefinition, item, melee);
        foreach (var part in parts)
        {
            // Layer 10 is the bit set by 1 << 10 (1024) in the mask that Draw passes to
            // WeaponRendering.
            var model = new GameObject(part, typeof(MeshFilter), typeof(MeshRenderer)) { layer = 10 };
            model.transform.SetParent(weapon.transform, false);
            model.GetComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 2 };
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Lit")) { name = part };
        }
        weapon.SetupRenderers();
        return weapon;
    }

    /// <summary>
    /// Only playerCamera is mapped to a player holding weapon. Passing a different camera as the
    /// one being rendered shows whether the draws are limited to that player's view.
    /// </summary>
    private static CommandBuffer Draw(Weapon weapon, Camera playerCamera, Camera camera)
    {
        var commands = new CommandBuffer();
        var data = new RenderingData { cameraData = new CameraData { camera = camera } };
        var player = new Player { activeHoldable = weapon };
        new WeaponRendering(new Dictionary<Camera, Player> { [playerCamera] = player }, 1 << 10).Execute(commands, default, ref data);
        return commands;
    }

    [Fact]
    public void TieredPickupsGetAnOverlayThatFollowsTheArtwork()
    {
        var rifle = Host.Rifle();
        var pickup = Host.Spawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 4));
        // The overlay is whichever mesh renderer under the item sprite is not the sprite renderer
        // itself.
        var overlay = pickup.itemSprite.GetComponentsInChildren<MeshRenderer>(true).Single(renderer => renderer != pickup.itemSprite);
        var material = overlay.sharedMaterial;
        Assert.Equal(Holy, material.GetColor("_TierColor"));
        // The expected strength is 0.39 × 0.5 = 0.195, compared to five decimal places.
        Assert.Equal(0.39f * 0.5f, material.GetFloat("_Strength"), 5);
        Assert.Equal(0.3f, material.GetFloat("_Speed"), 5);
        Assert.Same(Host.Sheet, material.GetTexture("_MainTex"));
        // The rifle artwork is rect (128, 0, 256, 128) on the 512×512 sheet. The offset is
        // therefore 128/512 = 0.25 and 0/512 = 0, and the scale is 256/512 = 0.5 and 128/512 =
        // 0.25.
        Assert.Equal(new Vector2(0.25f, 0), material.GetTextureOffset("_MainTex"));
        Assert.Equal(new Vector2(0.5f, 0.25f), material.GetTextureScale("_MainTex"));
        pickup.itemSprite.enabled = false;
        pickup.itemSprite.gameObject.layer = 3;
        // After the sprite is hidden and moved to layer 3, one LateUpdate must carry both changes
        // over to the overlay.
        pickup.gameObject.SendMessage("LateUpdate");
        Assert.False(overlay.enabled);
        Assert.Equal(3, overlay.gameObject.layer);
        // Setting up the same pickup again at tier 0 must remove the overlay, leaving only the
        // sprite renderer.
        pickup.SetupAndSpawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 0));
        Assert.Single(pickup.itemSprite.GetComponentsInChildren<MeshRenderer>(true));
        // Inventory data with an empty attribute list counts as untiered and gets no overlay.
        Assert.Single(Host.Spawn(rifle, new InventoryData { attributes = new() }).GetComponentsInChildren<MeshRenderer>(true));
    }

    [Fact]
    public void TieredInventoryIconsGetAnOverlayThatMirrorsTheArtwork()
    {
        var item = Host.Item(Host.Bag(), Host.Rifle(), 4);
        var images = item.GetComponentsInChildren<Image>(true);
        Assert.Equal(2, images.Length);
        Assert.Equal(Holy, images[1].material.GetColor("_TierColor"));
        Assert.False(images[1].raycastTarget);
        // Rect (0, 0, 8, 8) lies inside the 512×512 sheet, so Sprite.Create accepts it.
        images[0].overrideSprite = Sprite.Create(Host.Sheet, new Rect(0, 0, 8, 8), default, 100);
        images[0].enabled = false;
        item.gameObject.SendMessage("LateUpdate");
        // The overlay copies the icon's overrideSprite, which here is the new override rather than
        // the icon's own sprite.
        Assert.Same(images[0].overrideSprite, images[1].sprite);
        Assert.False(images[1].enabled);
        Assert.Single(Host.Item(Host.Bag(), Host.Rifle()).GetComponentsInChildren<Image>(true));
    }

    [Fact]
    public void HeldGlintIsDrawnAfterTheWeaponPassForItsPlayersCamera()
    {
        var camera = new GameObject("Camera").AddComponent<Camera>();
        var rifle = Held(Host.Item(Host.Bag(), Host.Rifle(), 4), false, "Barrel", "Scope");
        Assert.Equal(4, rifle.GetComponent<HeldWeaponGlint>().Tier);
        var commands = Draw(rifle, camera, camera);
        // The pass makes its own two renderer-list draws. The glint adds one DrawRenderer per
        // submesh of each part: 2 parts × 2 submeshes = 4.
        Assert.Equal(2, commands.rendererLists.Count);
        Assert.Equal(new[] { "Barrel 0", "Barrel 1", "Scope 0", "Scope 1" }, commands.rendererDraws.Select(draw => $"{draw.renderer.name} {draw.submeshIndex}"));
        Assert.All(commands.rendererDraws, draw => Assert.Equal(Holy, draw.material.GetColor("_TierColor")));
        // A camera that belongs to no player gets no glint draws.
        Assert.Empty(Draw(rifle, camera, new GameObject("Other").AddComponent<Camera>()).rendererDraws);
        rifle.meshRenderersInWeapon[1].enabled = false;
        rifle.meshRenderersInWeapon[0].gameObject.layer = 3;
        // The second renderer is disabled and the first is off layer 10, so no renderer qualifies.
        Assert.Empty(Draw(rifle, camera, camera).rendererDraws);
        var knife = Held(Host.Item(Host.Bag(), Host.Rifle(), 1), true, "Blade", "Hands");
        // For a melee weapon only the part named Blade is drawn, once per submesh; the part named
        // Hands is left out.
        Assert.Equal(new[] { "Blade", "Blade" }, Draw(knife, camera, camera).rendererDraws.Select(draw => draw.renderer.name));
        // An untiered held weapon adds no draws.
        Assert.Empty(Draw(Held(Host.Item(Host.Bag(), Host.Rifle()), false, "Barrel"), camera, camera).rendererDraws);
    }

    [Fact]
    public void UpdateSetsTheGlintClock()
    {
        float before = Time.unscaledTime;
        Host.Plugin.gameObject.SendMessage("Update");
        float clock = Shader.GetGlobalFloat(Shader.PropertyToID("_SwtGlintTime"));
        // The clock must be a value read during Update, so it falls between the time before the
        // call and the time after it.
        Assert.InRange(clock, before, Time.unscaledTime);
    }

    [Fact]
    public void UnloadRemovesEveryPatchGlintAndTheTincture()
    {
        var rifle = Host.Rifle();
        var pickup = Host.Spawn(rifle, WeaponTierSystem.CreateTieredWeaponData(rifle, 2));
        // InitRuntime runs while the plug-in is loaded. The empty raw list checked below then
        // shows that the unload took out whatever the plug-in had added there.
        var database = ScriptableObject.CreateInstance<ItemDatabase>();
        database.InitRuntime();
        // Destroying the component runs its OnDestroy, which is the unload under test.
        Object.Destroy(Host.Plugin);
        var scholar = new ShopKeeper { Npc = new Npc { UnitIdentifier = "CongregationScholar" } };
        // The weights are forced to tier 4, so any tier on the scholar's stock would show that the
        // shop hook was still patched.
        Host.Rolling(4, () => { scholar.AddItems(new() { rifle }); return 0; });
        Assert.Equal(0, WeaponTierSystem.Read(scholar.shopGrid.AllItems().Single().stats));
        Assert.Empty(Resources.FindObjectsOfTypeAll<PickupWeaponGlint>());
        Assert.Single(pickup.GetComponentsInChildren<MeshRenderer>(true));
        Assert.Empty(database.GetRawList());
        // Host is static and shared by later tests, so the plug-in is loaded again before leaving.
        Host.Load();
    }

    [Fact]
    public void WithGlintDisabledTiersStillWorkWithoutGlints()
    {
        Object.Destroy(Host.Plugin);
        // The config is edited in place, so it has to be set back below.
        File.WriteAllText(Host.ConfigPath, File.ReadAllText(Host.ConfigPath).Replace("GlintEnabled = True", "GlintEnabled = False"));
        Host.Load();
        var pickup = Host.Rolling(3, () => Host.Spawn(Host.Rifle(), null));
        // The setting is restored and reloaded before the asserts, so a failing assert cannot
        // leave glints off for later tests.
        Object.Destroy(Host.Plugin);
        File.WriteAllText(Host.ConfigPath, File.ReadAllText(Host.ConfigPath).Replace("GlintEnabled = False", "GlintEnabled = True"));
        Host.Load();
        Assert.Equal(3, WeaponTierSystem.Read(pickup.inventoryData.attributes));
        Assert.Null(pickup.GetComponent<PickupWeaponGlint>());
    }

    [Fact]
    public void ARenderPassWithAnotherDrawCountMakesTheLoadRemoveEveryPatch()
    {
        var other = new Harmony("tests.render-pass");
        // The transpiler removes one DrawRendererList call from Execute, so the pass no longer has
        // the number of draws the plug-in's load expects.
        other.Patch(AccessTools.Method(typeof(WeaponRendering), "Execute"), transpiler: new HarmonyMethod(typeof(GlintJobTests), nameof(DropFirstDraw)));
        Object.Destroy(Host.Plugin);
        Host.Load();
        var pickup = Host.Rolling(3, () => Host.Spawn(Host.Rifle(), null));
        // The patch owners are collected while the foreign patch is still in place, which is when
        // the plug-in's load should have backed out.
        var owners = Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners).ToList();
        other.UnpatchAll(other.Id);
        Object.Destroy(Host.Plugin);
        Host.Load();
        // A pickup spawned while the plug-in was backed out gets no rolled data and no glint.
        Assert.Null(pickup.inventoryData);
        Assert.Null(pickup.GetComponent<PickupWeaponGlint>());
        Assert.DoesNotContain("jalvitro.sulfur.weapontiers", owners);
    }

    /// <summary>
    /// DrawRendererList is an instance call with one argument. Two Pops therefore drop both the
    /// CommandBuffer and the list, keeping the stack balanced. Only the first call is replaced, and
    /// every other instruction passes through unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> DropFirstDraw(IEnumerable<CodeInstruction> instructions)
    {
        var draw = AccessTools.Method(typeof(CommandBuffer), nameof(CommandBuffer.DrawRendererList));
        bool dropped = false;
        foreach (var instruction in instructions)
        {
            if (!dropped && instruction.Calls(draw))
            {
                dropped = true;
                yield return new CodeInstruction(OpCodes.Pop);
                yield return new CodeInstruction(OpCodes.Pop);
                continue;
            }
            yield return instruction;
        }
    }
}
