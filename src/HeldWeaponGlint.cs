/*
 * Keeps a per-tier overlay material and a list of weapon renderers with their submesh counts, and
 * replays that material over each visible renderer into a caller's command buffer. Configure
 * builds the material when the tier changes and rebuilds the renderer list on every call.
 * FindMeleeRenderers supplies a candidate list without hand meshes. Draw does nothing until
 * Configure has produced a material, and Clear or OnDestroy releases it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurWeaponTiers
{
    // Draws the overlay material over the held weapon's meshes, skipping the hands.
    internal sealed class HeldWeaponGlint : MonoBehaviour
    {
        /// <summary>
        /// Filled by Configure and read by Draw; holds only renderers that had a mesh when
        /// Configure ran.
        /// </summary>
        private readonly List<Part> parts = new List<Part>();
        private Material material;

        internal int Tier { get; private set; }

        internal void Configure(int tier, IList<Renderer> renderers)
        {
            // The material is rebuilt only on a tier change; a second call with the same tier
            // keeps the existing material and only refreshes the renderer list.
            if (tier != Tier)
            {
                Clear();
                material = TierGlint.CreateMaterial(tier, false);
                Tier = tier;
            }

            if (material == null)
            {
                return;
            }

            parts.Clear();
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                var skinnedRenderer = renderer as SkinnedMeshRenderer;
                var meshFilter = renderer.GetComponent<MeshFilter>();
                // Skinned renderers carry their own mesh; others take it from a MeshFilter on the
                // same object, and renderers with neither are dropped.
                var mesh = skinnedRenderer != null ? skinnedRenderer.sharedMesh : meshFilter != null ? meshFilter.sharedMesh : null;
                if (mesh != null)
                {
                    // The submesh count is captured now so Draw can issue one draw per submesh; a
                    // mesh with 3 submeshes gives 3 DrawRenderer calls.
                    parts.Add(new Part { Renderer = renderer, SubMeshes = mesh.subMeshCount });
                }
            }

            material.SetFloat("_UseAlpha", 0f);
            material.SetFloat("_HeldGlint", 1f);
        }

        internal static List<Renderer> FindMeleeRenderers(GameObject model)
        {
            var result = new List<Renderer>();
            // Inactive children are searched too, so renderers hidden right now are still listed
            // and are filtered per frame by Draw instead.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var material = renderer.sharedMaterial;
                // Unity names instantiated materials like "Hands (Instance)", so the prefix check
                // catches copies as well as the shared asset.
                var hands = material != null && (material.name == "Hands" || material.name.StartsWith("Hands ", StringComparison.Ordinal));
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && material != null && !hands)
                {
                    result.Add(renderer);
                }
            }
            return result;
        }

        internal void Draw(CommandBuffer commands, int layerMask, uint renderingLayer)
        {
            if (material == null)
            {
                return;
            }

            foreach (var part in parts)
            {
                var renderer = part.Renderer;
                if (renderer == null || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // A renderer is drawn only if it shares a bit with renderingLayer and its
                // GameObject layer is in layerMask; for layer 8 that means bit 256 of layerMask.
                if ((renderer.renderingLayerMask & renderingLayer) == 0 || ((1 << renderer.gameObject.layer) & layerMask) == 0)
                {
                    continue;
                }
                for (var subMesh = 0; subMesh < part.SubMeshes; subMesh++)
                {
                    commands.DrawRenderer(renderer, material, subMesh);
                }
            }
        }

        internal void Clear()
        {
            Destroy(material);
            material = null;
            parts.Clear();
            // Resetting Tier to 0 makes the next Configure treat any nonzero tier as a change and
            // build a new material.
            Tier = 0;
        }

        private void OnDestroy() { Clear(); }

        private sealed class Part
        {
            internal Renderer Renderer;
            internal int SubMeshes;
        }
    }
}
