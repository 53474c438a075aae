/*
 * Adds a glinting copy of a pickup's artwork mesh as a child object and keeps it in step with the
 * source renderer. Configure discards any previous overlay, builds a tier material that copies the
 * artwork's texture, tiling and alpha-clip settings, and creates the child. LateUpdate then
 * mirrors the source's visibility, layers and sorting every frame, and Clear or OnDestroy removes
 * the child and the material.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurWeaponTiers
{
    internal sealed class PickupWeaponGlint : MonoBehaviour
    {
        private MeshRenderer source;
        private MeshRenderer overlay;
        private Material material;

        internal void Configure(int tier, MeshRenderer artwork)
        {
            // Clearing first means repeated calls replace the overlay instead of stacking a second
            // child.
            Clear();
            if (tier == 0 || artwork == null)
            {
                return;
            }

            material = TierGlint.CreateMaterial(tier, false);
            if (material == null)
            {
                return;
            }

            source = artwork;
            var sourceMaterial = source.sharedMaterial;
            material.SetTexture("_MainTex", sourceMaterial.GetTexture("_MainTex"));
            material.SetTextureOffset("_MainTex", sourceMaterial.GetTextureOffset("_MainTex"));
            material.SetTextureScale("_MainTex", sourceMaterial.GetTextureScale("_MainTex"));
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_Billboard", sourceMaterial.IsKeywordEnabled("_BILLBOARD_FACECAMERA") ? 1f : 0f);
            // The artwork's own clip threshold is used when its material has one, otherwise 0.01.
            material.SetFloat("_AlphaClipThreshold", sourceMaterial.HasProperty("_AlphaClipThreshold") ? sourceMaterial.GetFloat("_AlphaClipThreshold") : 0.01f);

            var overlayObject = new GameObject("Weapon tier glint");
            // Parenting with worldPositionStays false puts the copy at the source's own origin, so
            // it follows every move of the artwork.
            overlayObject.transform.SetParent(source.transform, false);
            overlayObject.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            overlay = overlayObject.AddComponent<MeshRenderer>();
            overlay.sharedMaterial = material;
            overlay.shadowCastingMode = ShadowCastingMode.Off;
            overlay.receiveShadows = false;
            // Syncs visibility and layers immediately rather than waiting for the next frame.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (overlay == null)
            {
                return;
            }
            // The overlay is hidden whenever the source is destroyed, disabled, force-hidden or
            // inactive.
            overlay.enabled = source != null && source.enabled && !source.forceRenderingOff && source.gameObject.activeInHierarchy;
            if (source != null)
            {
                overlay.renderingLayerMask = source.renderingLayerMask;
                overlay.gameObject.layer = source.gameObject.layer;
                overlay.sortingLayerID = source.sortingLayerID;
                overlay.sortingOrder = source.sortingOrder;
            }
        }

        private void OnDisable()
        {
            // The overlay lives under the source, not under this component, and LateUpdate stops
            // while disabled, so it must be hidden here.
            if (overlay != null)
            {
                overlay.enabled = false;
            }
        }

        internal void Clear()
        {
            if (overlay != null)
            {
                // Destroy takes effect at the end of the frame, so the overlay is disabled now to
                // stop it drawing meanwhile.
                overlay.enabled = false;
                Destroy(overlay.gameObject);
            }
            Destroy(material);
            source = null;
            overlay = null;
            material = null;
        }

        private void OnDestroy() { Clear(); }
    }
}
