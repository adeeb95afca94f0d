/*
 * Swaps what gets rendered for worn gear, GUI item icons and textured-clothing skins to a transmog
 * stack chosen by TransmogService, while the real item stays in the slot. Each patch class uses
 * Prepare to switch itself off when transmog patches are disabled or its target method cannot be
 * found, so one missing game method does not stop the others. Three patches rewrite IL after each
 * ItemSlot.Itemstack getter call so the stack read is passed through a resolver. One transpiler
 * rewrites the stack argument at method entry, and two prefixes replace a ref argument.
 * PlayerModelLib is patched by hand through TryPatchPlayerModelLib because that assembly is looked
 * up only by type name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using VsQuest.Systems.Transmog;
using Label = System.Reflection.Emit.Label;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace VsQuest.Harmony.Transmog;

/// <summary>
/// Patches that make worn gear, item icons and clothing skins show the stored transmog
/// (resolved through <see cref="TransmogService"/>) instead of the real item's appearance.
/// Item identity is untouched; only what is rendered is swapped.
/// </summary>
public static class TransmogShapePatches
{
    /// <summary>
    /// Applies the ProcessSlot transpiler only when PlayerModelLib's type resolves by name. An
    /// absent type returns quietly, while a missing method or any exception while patching is
    /// logged as a warning rather than thrown.
    /// </summary>
    public static void TryPatchPlayerModelLib(global::HarmonyLib.Harmony harmony, ILogger? logger)
    {
        if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return;
        try
        {
            // A null result here means the PlayerModelLib type was not found by name, and that is
            // treated as a normal case, not an error.
            var pmlType = AccessTools.TypeByName("PlayerModelLib.WearablesTesselatorBehavior");
            if (pmlType is null) return;
            var method = AccessTools.Method(pmlType, "ProcessSlot");
            if (method is null)
            {
                logger?.Warning("[vsquest] Transmog: WearablesTesselatorBehavior.ProcessSlot not found.");
                return;
            }
            // The transpiler is attached at runtime with harmony.Patch rather than by attribute,
            // because the target type exists only when PlayerModelLib is loaded.
            harmony.Patch(method, transpiler: new HarmonyMethod(
                typeof(TransmogShapePatches), nameof(PmlProcessSlotTranspiler)));
            logger?.Notification("[vsquest] Transmog: PlayerModelLib ProcessSlot patched ({0}.{1}).",
                method.DeclaringType?.Name, method.Name);
        }
        catch (Exception ex)
        {
            logger?.Warning("[vsquest] Transmog: failed to patch PlayerModelLib: {0}", ex);
        }
    }

    /// <summary>
    /// Transpiler for PlayerModelLib's WearablesTesselatorBehavior.ProcessSlot. Every
    /// <c>ItemSlot.Itemstack</c> read in the method is followed by
    /// <c>TransmogService.ResolveGearStackFor(stack, entity)</c>, so the rest of the method
    /// works with the transmog stack.
    /// </summary>
    public static IEnumerable<CodeInstruction> PmlProcessSlotTranspiler(
        IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        // The instructions are copied into a list so the unchanged sequence can be returned if any
        // member lookup below fails.
        var list = new List<CodeInstruction>(instructions);
        var getItemstack = AccessTools.PropertyGetter(typeof(ItemSlot), nameof(ItemSlot.Itemstack));
        // The entity field is read from the patched method's declaring type, so ProcessSlot must
        // be an instance method whose arg 0 is that behaviour.
        var entityField = AccessTools.Field(original.DeclaringType!, "entity");
        var resolve = AccessTools.Method(typeof(TransmogService), nameof(TransmogService.ResolveGearStackFor),
            new[] { typeof(ItemStack), typeof(Entity) });
        if (getItemstack is null || entityField is null || resolve is null)
        {
            QuestLog.Warning("quests/quest-events",
                "[vsquest] Transmog: PlayerModelLib ProcessSlot transpiler could not resolve members; " +
                "worn transmogs will not render.");
            return list;
        }

        var result = new List<CodeInstruction>();
        foreach (var ci in list)
        {
            result.Add(ci);
            // Only callvirt calls to the Itemstack getter match; a direct field read or a call
            // through another member is left as it is.
            if (ci.opcode != OpCodes.Callvirt || !ReferenceEquals(ci.operand, getItemstack)) continue;
            // The getter has just left the ItemStack on the evaluation stack. Pushing this.entity
            // after it and calling ResolveGearStackFor(stack, entity) consumes both values and
            // leaves the resolver's result where the original stack was.
            result.Add(new CodeInstruction(OpCodes.Ldarg_0));
            result.Add(new CodeInstruction(OpCodes.Ldfld, entityField));
            result.Add(new CodeInstruction(OpCodes.Call, resolve));
        }
        return result;
    }

    /// <summary>Use the attachment info of the transmog item when gear is added to the
    /// wear shape.</summary>
    [HarmonyPatch]
    public class EntityBehaviorContainer_addGearToShapeStatic_Transmog_Patch
    {
        /// <summary>
        /// Runs the same lookup as TargetMethod, so this patch is skipped when no addGearToShape
        /// overload with exactly these eleven parameter types exists; the string[] parameter is by
        /// ref.
        /// </summary>
        private static bool Prepare()
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return false;
            var method = AccessTools.Method(typeof(EntityBehaviorContainer), "addGearToShape",
                new[]
                {
                    typeof(ICoreAPI), typeof(Entity), typeof(ITextureAtlasAPI), typeof(Shape),
                    typeof(ItemStack), typeof(IAttachableToEntity), typeof(string), typeof(string),
                    typeof(string[]).MakeByRefType(),
                    typeof(IDictionary<string, CompositeTexture>),
                    typeof(Dictionary<string, StepParentElementTo>)
                });
            return method is not null;
        }

        private static System.Reflection.MethodBase? TargetMethod() =>
            AccessTools.Method(typeof(EntityBehaviorContainer), "addGearToShape",
                new[]
                {
                    typeof(ICoreAPI), typeof(Entity), typeof(ITextureAtlasAPI), typeof(Shape),
                    typeof(ItemStack), typeof(IAttachableToEntity), typeof(string), typeof(string),
                    typeof(string[]).MakeByRefType(),
                    typeof(IDictionary<string, CompositeTexture>),
                    typeof(Dictionary<string, StepParentElementTo>)
                });

        /// <summary>
        /// Harmony binds the api, stack and iatta parameters by name, so these names must match
        /// addGearToShape's parameter names.
        /// </summary>
        public static void Prefix(ICoreAPI api, ItemStack stack, ref IAttachableToEntity iatta)
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return;
            if (api?.World is null || stack is null) return;
            // When ResolveTransmogStack returns null, iatta keeps the attachment info of the real
            // item.
            var resolved = TransmogService.ResolveTransmogStack(api, stack);
            if (resolved is not null)
            {
                // Only the attachment info passed by ref is replaced here; the stack argument
                // itself is swapped by the StackSwap patch on the same method.
                iatta = IAttachableToEntity.FromCollectible(resolved.Collectible);
            }
        }
    }

    /// <summary>
    /// Retarget the worn-item-shape build to the stored transmog stack by replacing the
    /// <c>stack</c> argument of <c>EntityBehaviorContainer.addGearToShape</c> at method entry.
    /// A missing target disables only this patch.
    /// </summary>
    [HarmonyPatch]
    public class EntityBehaviorContainer_addGearToShapeStatic_StackSwap_Patch
    {
        private static bool Prepare()
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return false;
            return TargetMethod() is not null;
        }

        private static System.Reflection.MethodBase? TargetMethod() =>
            AccessTools.Method(typeof(EntityBehaviorContainer), "addGearToShape",
                new[]
                {
                    typeof(ICoreAPI), typeof(Entity), typeof(ITextureAtlasAPI), typeof(Shape),
                    typeof(ItemStack), typeof(IAttachableToEntity), typeof(string), typeof(string),
                    typeof(string[]).MakeByRefType(),
                    typeof(IDictionary<string, CompositeTexture>),
                    typeof(Dictionary<string, StepParentElementTo>)
                });

        // Prepend `stack = TransmogService.ResolveGearStackFor(stack, entity)` so every read of
        // the stack argument in the method body sees the transmog.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase original)
        {
            var list = new List<CodeInstruction>(instructions);
            // An empty body is returned unchanged, since the prelude needs a first instruction to
            // take labels from.
            if (original is null || list.Count == 0) return list;

            var resolve = AccessTools.Method(typeof(TransmogService), nameof(TransmogService.ResolveGearStackFor),
                new[] { typeof(ItemStack), typeof(Entity) });
            if (resolve is null) return list;

            int stackArgIdx = -1, entityArgIdx = -1;
            var methodParams = original.GetParameters();
            // The stack argument is found by its name. The entity argument is found by its type,
            // and if more than one parameter has type Entity, the last one wins.
            for (int i = 0; i < methodParams.Length; i++)
            {
                if (methodParams[i].Name == "stack")
                {
                    stackArgIdx = i;
                }
                else if (methodParams[i].ParameterType == typeof(Entity))
                {
                    entityArgIdx = i;
                }
            }

            // Parameter positions are used directly as ldarg/starg indexes, which matches a static
            // target; on an instance method every index would be one too low because of the this
            // argument.
            int bit = stackArgIdx;
            if (bit < 0 || entityArgIdx < 0)
            {
                // Unexpected signature: leave the method unchanged.
                return list;
            }

            // The four instructions load the stack and entity arguments, call ResolveGearStackFor,
            // and store the result back into the stack argument. For example, with stack at
            // position 4 and entity at 1, the prelude is ldarg 4, ldarg 1, call, starg 4.
            var prelude = new List<CodeInstruction>
            {
                new(OpCodes.Ldarg, bit),
                new(OpCodes.Ldarg, entityArgIdx),
                new(OpCodes.Call, resolve),
                new(OpCodes.Starg, bit),
            };
            // Keep any branch targets pointing at the original first instruction.
            prelude[0].labels.AddRange(list[0].labels);
            list[0].labels.Clear();
            // With the labels moved onto the prelude, a branch back to the method start also runs
            // the prelude again, which resolves the already-swapped stack a second time.
            prelude.AddRange(list);
            return prelude;
        }
    }

    /// <summary>
    /// GUI icons: when the rendered slot's stack has a cosmetic, render a dummy slot holding
    /// the transmog stack instead.
    /// </summary>
    [HarmonyPatch]
    public class InventoryItemRenderer_RenderItemstackToGui_Transmog_Patch
    {
        private static bool Prepare()
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return false;
            return TargetMethod() is not null;
        }
        /// <summary>
        /// Returns null when the client renderer type or this exact ten-parameter overload is
        /// absent, and Prepare then skips the patch.
        /// </summary>
        private static System.Reflection.MethodBase? TargetMethod()
        {
            // `Vintagestory.Client.NoObf.InventoryItemRenderer` is looked up by name.
            var t = AccessTools.TypeByName("Vintagestory.Client.NoObf.InventoryItemRenderer");
            if (t is null) return null;
            return AccessTools.Method(t, "RenderItemstackToGui",
                new[]
                {
                    typeof(ItemSlot), typeof(double), typeof(double), typeof(double), typeof(float),
                    typeof(int), typeof(float), typeof(bool), typeof(bool), typeof(bool)
                });
        }

        /// <summary>
        /// Replacing the ref inSlot changes only the slot this render call sees. The inventory's
        /// real slot and its stack are never modified.
        /// </summary>
        public static void Prefix(object __instance, ref ItemSlot inSlot)
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return;
            var stack = inSlot?.Itemstack;
            if (stack?.Attributes is null) return;
            // The client API is reached by reflection through the renderer's game field and then
            // its api field; any null along the chain ends the prefix with no change.
            var capi = Traverse.Create(__instance)?.Field("game")?.Field("api")?.GetValue<ICoreClientAPI>();
            if (capi?.World is null) return;
            // Stacks without a cosmetic code are left alone before ResolveTransmogStack is called,
            // so ordinary icons skip the resolve step.
            if (TransmogService.GetCosmeticCode(capi, stack) is null) return;
            var resolved = TransmogService.ResolveTransmogStack(capi, stack);
            if (resolved is not null)
            {
                // A DummySlot wrapping the resolved stack is rendered in place of the original
                // slot.
                inSlot = new DummySlot(resolved);
            }
        }
    }

    /// <summary>
    /// Render info: every slot stack read in <c>InventoryItemRenderer.GetItemStackRenderInfo</c>
    /// is passed through <c>TransmogService.ResolveRenderInfoStack</c>, so the render info
    /// is built from the transmog stack.
    /// </summary>
    [HarmonyPatch]
    public class InventoryItemRenderer_GetItemStackRenderInfo_Transmog_Patch
    {
        private static bool Prepare()
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return false;
            // Both the method and the ClientMain api field must resolve, because the transpiler
            // emits an ldfld on that field.
            return TargetMethod() is not null && ApiField() is not null;
        }

        private static System.Reflection.MethodBase? TargetMethod()
        {
            var irType = AccessTools.TypeByName("Vintagestory.Client.NoObf.InventoryItemRenderer");
            var cmType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientMain");
            if (irType is null || cmType is null) return null;
            // The target is the overload whose first parameter is ClientMain. The transpiler
            // relies on that, reading arg 0 as the ClientMain whose api field it loads.
            return AccessTools.Method(irType, "GetItemStackRenderInfo",
                new[] { cmType, typeof(ItemSlot), typeof(EnumItemRenderTarget), typeof(float) });
        }

        private static System.Reflection.FieldInfo? ApiField()
        {
            var cmType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientMain");
            return cmType is null ? null : AccessTools.Field(cmType, "api");
        }

        // Intercept every `inSlot.Itemstack` read in the method body.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getItemstack = AccessTools.PropertyGetter(typeof(ItemSlot), nameof(ItemSlot.Itemstack));
            var apiField = ApiField();
            var resolve = AccessTools.Method(typeof(TransmogService), nameof(TransmogService.ResolveRenderInfoStack),
                new[] { typeof(ItemStack), typeof(ICoreAPI) });
            var result = new List<CodeInstruction>();
            // If any member is missing, the body is copied out unchanged, so render info is built
            // from the real stack.
            if (getItemstack is null || apiField is null || resolve is null)
            {
                result.AddRange(instructions);
                return result;
            }

            foreach (var ci in instructions)
            {
                result.Add(ci);
                if (ci.opcode != OpCodes.Callvirt || !ReferenceEquals(ci.operand, getItemstack)) continue;
                // As in the PlayerModelLib transpiler, each Itemstack getter result is followed by
                // arg 0's api and a call to ResolveRenderInfoStack(stack, api), whose return value
                // takes the stack's place.
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                result.Add(new CodeInstruction(OpCodes.Ldfld, apiField));
                result.Add(new CodeInstruction(OpCodes.Call, resolve));
            }
            return result;
        }
    }

    /// <summary>
    /// TexturedClothing skins: intercept <c>EntityBehaviorTexturedClothing.reloadSkin</c>'s slot
    /// reads so the entity-texture lookup uses the transmog stack instead.
    /// </summary>
    [HarmonyPatch]
    public class EntityBehaviorTexturedClothing_reloadSkin_Transmog_Patch
    {
        private static bool Prepare()
        {
            if (!HarmonyPatchSwitches.TransmogPatchesEnabled) return false;
            // The method is looked up by name only, so it resolves only when reloadSkin is not
            // overloaded.
            return AccessTools.Method(typeof(EntityBehaviorTexturedClothing), "reloadSkin") is not null;
        }
        private static System.Reflection.MethodBase? TargetMethod() =>
            AccessTools.Method(typeof(EntityBehaviorTexturedClothing), "reloadSkin");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase original)
        {
            // With no original method there is no declaring type to read capi from, so the body is
            // returned untouched.
            if (original is null) return instructions;
            var getItemstack = AccessTools.PropertyGetter(typeof(ItemSlot), nameof(ItemSlot.Itemstack));
            // capi is read from the declaring behaviour type and loaded through arg 0, so
            // reloadSkin is treated as an instance method with this as arg 0.
            var capiField = AccessTools.Field(original.DeclaringType!, "capi");
            var resolve = AccessTools.Method(typeof(TransmogService), nameof(TransmogService.ResolveSkinStack),
                new[] { typeof(ItemStack), typeof(ICoreClientAPI) });

            var result = new List<CodeInstruction>();
            foreach (var ci in instructions)
            {
                result.Add(ci);
                // Each matching getter call is followed by this.capi and ResolveSkinStack(stack,
                // capi), so every slot stack read in reloadSkin, not only the first, gives the
                // skin stack.
                if (ci.opcode != OpCodes.Callvirt || !ReferenceEquals(ci.operand, getItemstack)) continue;
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                result.Add(new CodeInstruction(OpCodes.Ldfld, capiField));
                result.Add(new CodeInstruction(OpCodes.Call, resolve));
            }
            return result;
        }
    }
}
