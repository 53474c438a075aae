/*
 * Lays a tier-tinted glint over weapon artwork in inventory slots. After the game sets up an
 * inventory item, the patch hands the item and its artwork image to TierGlint, which attaches this
 * component. Configure builds a child Image stretched over the artwork with a tier material.
 * LateUpdate then copies the artwork's sprite and display settings every frame so the overlay
 * tracks it. Clear destroys the overlay and material, and it runs both on reconfigure and on
 * destroy.
 */
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurWeaponTiers;

[HarmonyLib.HarmonyPatch(typeof(InventoryItem), "Setup", typeof(Vector2), typeof(ItemDefinition), typeof(ItemGrid), typeof(int), typeof(int), typeof(InventoryData), typeof(bool))]
internal static class InventoryTierGlintPatch
{
    private static void Postfix(InventoryItem __instance, Image ___artworkSlot) => TierGlint.ApplyInventory(__instance, ___artworkSlot);
}

internal sealed class InventoryTierGlint : MonoBehaviour
{
    private Image source;
    private Image overlay;
    private Material material;

    internal void Configure(Image artwork, int tier)
    {
        // Clearing first means a reconfigure never leaves an old overlay or material behind; a
        // zero tier, missing artwork or failed material leaves the component empty.
        Clear();
        if (artwork == null || tier == 0)
            return;
        material = TierGlint.CreateMaterial(tier, true);
        if (material == null)
            return;
        source = artwork;
        GameObject childObject = new("Weapon tier glint", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        childObject.layer = source.gameObject.layer;
        childObject.transform.SetParent(source.transform, false);
        overlay = childObject.GetComponent<Image>();
        // Anchors from 0 to 1 with zero offsets stretch the overlay exactly over the artwork rect,
        // and turning off raycastTarget below keeps clicks going to the item.
        overlay.rectTransform.anchorMin = Vector2.zero;
        overlay.rectTransform.anchorMax = Vector2.one;
        overlay.rectTransform.offsetMin = Vector2.zero;
        overlay.rectTransform.offsetMax = Vector2.zero;
        overlay.material = material;
        overlay.raycastTarget = false;
        SyncArtwork();
    }

    private void SyncArtwork()
    {
        if (source == null || overlay == null)
            return;
        overlay.sprite = source.overrideSprite;
        overlay.type = source.type;
        overlay.useSpriteMesh = source.useSpriteMesh;
        overlay.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        overlay.fillCenter = source.fillCenter;
        overlay.preserveAspect = source.preserveAspect;
        overlay.fillAmount = source.fillAmount;
        overlay.fillMethod = source.fillMethod;
        overlay.fillOrigin = source.fillOrigin;
        overlay.fillClockwise = source.fillClockwise;
        overlay.maskable = source.maskable;
        overlay.color = source.color;
        overlay.enabled = source.enabled;
    }

    private void LateUpdate()
    {
        SyncArtwork();
    }

    internal void Clear()
    {
        if (overlay != null)
        {
            // Disabling hides the overlay at once, since Object.Destroy only takes effect at the
            // end of the frame.
            overlay.enabled = false;
            Object.Destroy(overlay.gameObject);
        }
        Object.Destroy(material);
        source = null;
        overlay = null;
        material = null;
    }

    private void OnDestroy()
    {
        Clear();
    }
}
