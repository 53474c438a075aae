/*
 * Hooks the game's weapon setup and weapon render pass so that held tiered weapons get a glint.
 * After renderers are set up, the weapon's glint component is configured. The render pass is also
 * rewritten to call TierGlint.DrawHeld right after its second renderer-list draw, passing the
 * command buffer, the camera-to-player map, the weapon layer and the rendering data.
 */
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine.Rendering;

namespace SulfurWeaponTiers;

[HarmonyLib.HarmonyPatch(typeof(Weapon),"SetupRenderers")]
internal static class HeldTierGlintPatch
{
    private static void Postfix(Weapon __instance) => TierGlint.ApplyHeld(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.WeaponRendering),"Execute")]
internal static class HeldGlintRenderingPatch
{
    private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var drawList=HarmonyLib.AccessTools.Method(typeof(CommandBuffer),nameof(CommandBuffer.DrawRendererList));
        var drawGlint=HarmonyLib.AccessTools.Method(typeof(TierGlint),nameof(TierGlint.DrawHeld));
        var players=HarmonyLib.AccessTools.Field(typeof(PerfectRandom.Sulfur.Core.WeaponRendering),"_playerCameras");
        var layers=HarmonyLib.AccessTools.Field(typeof(PerfectRandom.Sulfur.Core.WeaponRendering),"_weaponLayer");
        int draws=0;
        foreach(var instruction in instructions)
        {
            yield return instruction;
            if(!instruction.Calls(drawList))continue;
            // The glint is drawn right after the second RendererList draw.
            if(++draws!=2)continue;
            // The pushed values must match DrawHeld's parameters in order: argument 1 as the
            // command buffer, the camera-to-player map, the weapon layer mask, then argument 3 for
            // the ref rendering data.
            yield return new(System.Reflection.Emit.OpCodes.Ldarg_1);
            yield return new(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new(System.Reflection.Emit.OpCodes.Ldfld,players);
            yield return new(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new(System.Reflection.Emit.OpCodes.Ldfld,layers);
            yield return new(System.Reflection.Emit.OpCodes.Ldarg_3);
            yield return new(System.Reflection.Emit.OpCodes.Call,drawGlint);
        }
        // This runs only after every instruction has been yielded, and it fails on any count other
        // than exactly two draws. The throw makes PatchAll fail, and the plugin's Awake catches
        // that by unpatching everything.
        if(draws!=2)throw new System.InvalidOperationException("Weapon render pass has changed, could not set up glint draw!");
    }
}
