/*
 * Undoes the most recent non-prepaid built stage of a construction site and rebuilds the items to
 * hand back. Available allows undo only for schema 1 with no legacy refund recipe, no creative
 * kit, no refund and an incomplete phase. It also needs a revision that can still be incremented
 * and fewer built records than profile stages, at least one of them not prepaid. TryLast performs
 * the removal under a revision check. Matches replays it on a deep clone to verify a proposed
 * after-state byte for byte, and Materials rebuilds the refund stacks from that same step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
namespace GondolaCableCar;

internal static class ConstructionUndo {
    internal static bool Available(ConstructionSiteState state) =>
        state.Schema == 1 && state.LegacyRefundRecipeVersion == 0 &&
        !state.CreativeCompleteKit &&
        state.Refund == null && state.Phase == ConstructionCompletionPhase.Incomplete &&
        state.Revision < long.MaxValue && state.Built != null &&
        ConstructionProfiles.TryFor(state, out var profile) &&
        state.Built.Count < profile.Stages.Count &&
        state.Built.Any(r => !r.Prepaid);

    /// <summary>
    /// The caller's revision must equal the current one, so a stale request fails; a successful
    /// undo bumps the revision.
    /// </summary>
    internal static bool TryLast(ConstructionSiteState state, long revision) {
        if (state.Revision != revision || !Available(state) ||
            !ConstructionSiteRegistry.ValidSite(state)) return false;
        // FindLastIndex cannot return -1 here because Available required a record that is not
        // prepaid.
        state.Built.RemoveAt(state.Built.FindLastIndex(r => !r.Prepaid));
        state.Revision++;
        // Once no remaining record carries a roller, the wear decay timestamp is dropped.
        if (!state.Built.Any(r => r.Roller != null))
            state.NativeWearLastDecayDays = null;
        return true;
    }

    internal static bool Matches(ConstructionSiteState before,
            ConstructionSiteState after) {
        // The clone keeps before untouched, and comparing serialized bytes makes any difference in
        // any other field fail the match.
        var expected = ProtoBuf.Serializer.DeepClone(before);
        return TryLast(expected, before.Revision) &&
            SerializerUtil.Serialize(expected).AsSpan()
                .SequenceEqual(SerializerUtil.Serialize(after));
    }

    internal static ItemStack[] Materials(ConstructionSiteState state,
            bool creative, Func<AssetLocation,EnumItemClass,CollectibleObject> resolve) {
        if (!Available(state) || !ConstructionSiteRegistry.ValidSite(state))
            throw new InvalidDataException("No reversible construction step.");
        var step = state.Built.Last(r => !r.Prepaid);
        // Creative cases still pass the validation above but refund nothing.
        if (creative || step.Creative) return Array.Empty<ItemStack>();
        // Codes and stacks pair up by index, so the counts must agree.
        if (step.MaterialCodes.Count != step.MaterialStacks.Count)
            throw new InvalidDataException(
                "Step has no stable material identities.");
        var results = new List<ItemStack>();
        for (var i = 0; i < step.MaterialStacks.Count; i++) {
            results.Add(ConstructionRefundMaterials.Restore(
                step.MaterialStacks[i], step.MaterialCodes[i], resolve));
        }
        if (step.WheelStack.Length != 0) {
            var wheel = ConstructionRefundMaterials.Restore(
                step.WheelStack, step.WheelCode, resolve);
            // The wheel must restore to exactly one item with finite roller wear values before
            // that wear is written onto it.
            if (wheel.StackSize != 1 || step.Roller == null ||
                !float.IsFinite(step.Roller.Durability) ||
                !float.IsFinite(step.Roller.RepairedDurability) ||
                !float.IsFinite(step.Roller.ProtectionModifier) ||
                !float.IsFinite(step.Roller.DecayModifier))
                throw new InvalidDataException(
                    "Invalid installed roller receipt.");
            wheel = HugeWheelCompatibility.NormalWheel(wheel, resolve);
            RollerWearCodec.WriteItem(wheel, step.Roller);
            results.Add(wheel);
        }
        return results.ToArray();
    }
}
