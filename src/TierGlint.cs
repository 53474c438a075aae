/*
 * Loads the glint shaders from an embedded asset bundle, builds per-tier materials, and attaches
 * glint components to pickups, held weapons and inventory items. Initialize must succeed and set
 * isReady before any material is made; until then the Apply methods only reconfigure components
 * that already exist. Tick feeds one shared unscaled-time clock to all glint shaders every frame.
 * DrawHeld runs inside the weapon render pass, rereads the held weapon's tier on every call, and
 * rebuilds or clears its glint when that tier has changed. Shutdown tears down every glint
 * component and both shaders.
 */
using System.IO;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;

namespace SulfurWeaponTiers;

internal static class TierGlint
{
    /// <summary>
    /// This global property is set by Tick from unscaled time, so the shimmer keeps moving while
    /// game time is paused or slowed.
    /// </summary>
    private static readonly int Clock = Shader.PropertyToID("_SwtGlintTime");
    private static Shader worldShader;
    private static Shader inventoryShader;
    private static float strength;
    private static float speed;
    private static bool isReady;

    internal static void Initialize(bool enabled, float glintStrength, float glintSpeed, float glintIntensityScale, ManualLogSource log)
    {
        if (!enabled)
            return;

        using (Stream resource = typeof(TierGlint).Assembly.GetManifestResourceStream("SulfurWeaponTiers.GlintShaders"))
        {
            if (resource == null)
            {
                log.LogError("Tier glint shader resource missing!");
                return;
            }
            using MemoryStream buffer = new();
            // AssetBundle.LoadFromMemory takes a byte array, so the whole resource stream is
            // copied into memory first.
            resource.CopyTo(buffer);
            AssetBundle bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
            if (bundle == null)
            {
                log.LogError("Could not load tier glint shaders!");
                return;
            }
            worldShader = bundle.LoadAsset<Shader>("Assets/WorldGlint.shader");
            inventoryShader = bundle.LoadAsset<Shader>("Assets/InventoryGlint.shader");
            // Unloading with false frees the bundle itself but keeps the already loaded shaders
            // alive.
            bundle.Unload(false);
        }
        if (worldShader == null || inventoryShader == null || !worldShader.isSupported || !inventoryShader.isSupported)
        {
            log.LogError("Tier glint shaders unsupported on this graphics device, uh oh!");
            return;
        }
        // For example, a strength of 0.39 with a scale of 0.5 gives 0.195, which every material
        // created afterwards receives.
        strength = glintStrength * glintIntensityScale;
        speed = glintSpeed;
        isReady = true;
        log.LogInfo("Tier glint shaders loaded!");
    }

    internal static void Tick()
    {
        if (isReady)
            Shader.SetGlobalFloat(Clock, Time.unscaledTime);
    }

    internal static Material CreateMaterial(int tier, bool inventory)
    {
        if (!isReady || tier == 0)
            return null;
        // Colors entries are hex without a leading '#', so one is prefixed before parsing.
        ColorUtility.TryParseHtmlString("#" + WeaponTierSystem.Colors[tier], out Color color);
        Material material = new(inventory ? inventoryShader : worldShader)
        {
            name = "Weapon tier glint",
            hideFlags = HideFlags.HideAndDontSave
        };
        material.SetColor("_TierColor", color);
        material.SetFloat("_Strength", strength);
        material.SetFloat("_Speed", speed);
        return material;
    }

    internal static void ApplyPickup(Pickup pickup)
    {
        PickupWeaponGlint glint = pickup.GetComponent<PickupWeaponGlint>();
        int tier = pickup.ItemSO is WeaponSO definition && WeaponTierSystem.Supports(definition)
            ? WeaponTierSystem.Read(pickup.inventoryData?.attributes)
            : 0;
        // A component is added only when the glint is ready and the tier is positive, but an
        // existing one is still configured even with tier 0.
        if (isReady && tier > 0 && glint == null)
            glint = pickup.gameObject.AddComponent<PickupWeaponGlint>();
        if (glint != null)
            glint.Configure(tier, pickup.itemSprite);
    }

    internal static void ApplyHeld(Weapon weapon)
    {
        HeldWeaponGlint glint = weapon.GetComponent<HeldWeaponGlint>();
        int tier = !WeaponTierSystem.Supports(weapon.weaponDefinition) || weapon.inventoryItem == null
            ? 0
            : WeaponTierSystem.Read(weapon.inventoryItem.stats);
        if (isReady && tier > 0 && glint == null)
            glint = weapon.gameObject.AddComponent<HeldWeaponGlint>();
        if (glint != null)
        {
            IList<Renderer> renderers = weapon.meshRenderersInWeapon;
            if (weapon.IsMelee && tier > 0)
                renderers = HeldWeaponGlint.FindMeleeRenderers(weapon.gameObject);
            glint.Configure(tier, renderers);
        }
    }

    internal static void DrawHeld(CommandBuffer commands, Dictionary<Camera, Player> players, int layerMask, ref RenderingData renderingData)
    {
        // The player is looked up by the camera being rendered; a camera with no player, or a
        // player not holding a Weapon, draws nothing.
        if (!isReady || !players.TryGetValue(renderingData.cameraData.camera, out Player player) || player.activeHoldable is not Weapon weapon)
            return;
        HeldWeaponGlint glint = weapon.GetComponent<HeldWeaponGlint>();
        int tier = !WeaponTierSystem.Supports(weapon.weaponDefinition) || weapon.inventoryItem == null
            ? 0
            : WeaponTierSystem.Read(weapon.inventoryItem.stats);
        if (tier == 0)
        {
            if (glint != null && glint.Tier != 0)
                glint.Clear();
            return;
        }
        // A mismatch reconfigures the glint before drawing: for example, a glint set up for tier 1
        // on a weapon that now reads tier 3 goes through ApplyHeld again.
        if (glint == null || glint.Tier != tier)
        {
            ApplyHeld(weapon);
            glint = weapon.GetComponent<HeldWeaponGlint>();
        }
        if (glint != null)
            glint.Draw(commands, layerMask, player.playerRenderLayer);
    }

    internal static void ApplyInventory(InventoryItem item, Image artwork)
    {
        InventoryTierGlint glint = item.GetComponent<InventoryTierGlint>();
        int tier = !WeaponTierSystem.Supports(item.weaponDefinition)
            ? 0
            : WeaponTierSystem.Read(item.stats);
        if (isReady && tier > 0 && artwork != null && glint == null)
            glint = item.gameObject.AddComponent<InventoryTierGlint>();
        if (glint != null)
            glint.Configure(artwork, tier);
    }

    internal static void Shutdown()
    {
        // FindObjectsOfTypeAll also returns components on inactive objects, so glints on disabled
        // items are torn down too.
        foreach (PickupWeaponGlint glint in Resources.FindObjectsOfTypeAll<PickupWeaponGlint>())
        {
            glint.Clear();
            Object.Destroy(glint);
        }
        foreach (HeldWeaponGlint glint in Resources.FindObjectsOfTypeAll<HeldWeaponGlint>())
        {
            glint.Clear();
            Object.Destroy(glint);
        }
        foreach (InventoryTierGlint glint in Resources.FindObjectsOfTypeAll<InventoryTierGlint>())
        {
            glint.Clear();
            Object.Destroy(glint);
        }
        // isReady is cleared before the shaders are destroyed, so CreateMaterial and DrawHeld stop
        // using them.
        isReady = false;
        Object.Destroy(worldShader);
        Object.Destroy(inventoryShader);
        worldShader = null;
        inventoryShader = null;
    }
}
