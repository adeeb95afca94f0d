using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using ArcanumLib.Common;

namespace VsQuest.Harmony.Items
{
    /// <summary>
    /// Hooks ModSystemWearableStats.handleDamaged so that any equipped shield with a charge
    /// item can soak a portion of post-armor damage. Reduction is transparent to downstream
    /// step-parry / knockback / weapon damage — those read an out param captured from the
    /// return value of applyShieldProtection, so feeding them our reduced value chains
    /// cleanly into the existing pipeline.
    /// </summary>
    public static class ShieldChargeLogic
    {
        private const string WardenAegisCode = "warden-aegis";
        // Thread-static: handleDamaged for a single entity runs on a single thread (server tick or
        // client tick), so we never observe another thread's flag mid-call. Scoping it to the
        // calling thread also avoids cross-player leakage during high-frequency runs of the
        // prefix → original → postfix sequence.
        [ThreadStatic] private static bool vanillaBlocked;
        public static event Action<IPlayer, DamageSource> ShieldBlocked;

        /// <summary>
        /// Runs inline right after applyShieldProtection; its return value replaces that call's
        /// result on the evaluation stack.
        /// </summary>
        public static float ApplyShieldCharge(float remaining, IPlayer player, DamageSource dmgSource, float originalDamage)
        {
            // Default to false so the postfix can't credit a damage hit through to a
            // downstream branch on leftover state.
            vanillaBlocked = false;

            if (remaining <= 0f || player?.Entity == null) return remaining;

            bool hasBrokenWardenAegis = false;
            bool hasOtherShield = false;
            var slots = new[] { player.Entity.LeftHandItemSlot, player.Entity.RightHandItemSlot };
            foreach (var slot in slots)
            {
                if (slot?.Itemstack == null) continue;
                JsonObject shield = slot.Itemstack.ItemAttributes?["shield"];
                if (shield == null || !shield.Exists) continue;
                if (slot.Itemstack.Collectible?.Code?.Path == WardenAegisCode &&
                    ItemAttributeUtils.IsBroken(slot.Itemstack))
                    hasBrokenWardenAegis = true;
                else
                    hasOtherShield = true;
            }
            // A broken warden aegis with no other shield in hand gives no protection, so the full
            // unreduced damage goes through.
            if (hasBrokenWardenAegis && !hasOtherShield)
                return originalDamage;

            // Vanilla block fires when applyShieldProtection ate part of the hit
            // (falloff damage is added downstream of handleDamaged and stays uncounted).
            if (remaining < originalDamage - 0.0001f)
            {
                vanillaBlocked = true;
                RaiseBlocked(player, dmgSource);
            }

            return remaining;
        }

        private static void RaiseBlocked(IPlayer player, DamageSource dmgSource)
        {
            // Listeners are notified only on the server, so a block is never reported twice.
            if (player == null || player.Entity?.Api?.Side != EnumAppSide.Server) return;
            try { ShieldBlocked?.Invoke(player, dmgSource); }
            catch (Exception e) { QuestLog.Warning("system/errors", "[ShieldBlock] listener failed: {0}", e); }
        }

        public static float ApplyChargeAfterArmor(float result, IPlayer player, DamageSource dmgSource)
        {
            // Snapshot+reset must happen on every path: if the vanilla block
            // fired but the post-armor result is zero, skipping the early
            // returns would leave the flag set on this thread for the next
            // unrelated handleDamaged call.
            bool vanillaWasBlocked = vanillaBlocked;
            vanillaBlocked = false;

            if (!vanillaWasBlocked || result <= 0f) return result;

            var entity = player?.Entity;
            // Charge is consumed only on the server.
            if (entity?.Api == null || !entity.Api.IsServer()) return result;

            var slots = new[] { entity.LeftHandItemSlot, entity.RightHandItemSlot };
            foreach (var slot in slots)
            {
                if (slot?.Itemstack == null) continue;

                float blockChargePct = ItemAttributeUtils.GetAttributeFloat(
                    slot.Itemstack, "blockchargepct", 0f);
                if (blockChargePct <= 0f) continue;
                if (!ItemChargeManager.IsCharged(slot.Itemstack)) continue;

                float storedCharge = ItemChargeManager.GetChargeValue(slot.Itemstack);
                if (storedCharge <= 0f) continue;

                // Soak is capped by stored charge; e.g. result 10, blockchargepct 0.3, stored 2
                // consumes 2 and returns 8.
                float chargeToConsume = Math.Min(storedCharge, result * blockChargePct);
                if (chargeToConsume <= 0.0001f) continue;

                // Only the first slot, left hand first, whose consume succeeds soaks the hit; if
                // it fails, the next slot is tried.
                if (ItemChargeManager.TryConsumeCharge(slot.Itemstack, chargeToConsume))
                {
                    // Marks the slot so the lowered charge reaches clients.
                    slot.MarkDirty();
                    return result - chargeToConsume;
                }
            }

            return result;
        }
    }

    // Postfix (priority below other handleDamaged consumers) so the soak runs
    // after every reference to originalDamage the vanilla method does.
    [HarmonyPatch(typeof(ModSystemWearableStats), "handleDamaged")]
    public class ModSystemWearableStats_handleDamaged_ShieldCharge_Postfix
    {
        /// <summary>
        /// Last priority lets this postfix see the result after other postfixes have adjusted it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(ref float __result, IPlayer player, DamageSource dmgSource)
        {
            if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_ShieldBlock)) return;
            __result = ShieldChargeLogic.ApplyChargeAfterArmor(__result, player, dmgSource);
        }
    }

    [HarmonyPatch(typeof(ModSystemWearableStats), "handleDamaged")]
    public class ModSystemWearableStats_handleDamaged_ShieldCharge_Transpiler
    {
        private static readonly System.Reflection.MethodInfo ApplyShieldChargeMethod =
            AccessTools.Method(typeof(ShieldChargeLogic), nameof(ShieldChargeLogic.ApplyShieldCharge));

        private static readonly System.Reflection.MethodInfo ApplyShieldProtectionMethod =
            AccessTools.Method(typeof(ModSystemWearableStats), "applyShieldProtection");

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // With the switch off, the method is left unchanged, and no check is made for the
            // methods it would need.
            if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_ShieldBlock))
            {
                foreach (var code in instructions) yield return code;
                yield break;
            }

            if (ApplyShieldChargeMethod == null || ApplyShieldProtectionMethod == null)
            {
                // Throwing makes the patch fail loudly instead of silently skipping the shield
                // hook.
                throw new InvalidOperationException("Could not resolve required methods for shield charge transpiler.");
            }

            foreach (var code in instructions)
            {
                yield return code;

                // The hook is inserted after every call to applyShieldProtection in the method
                // body.
                if (!code.Calls(ApplyShieldProtectionMethod)) continue;

                // Stack after applyShieldProtection returns: [result(float)]
                // Push (player, dmgSource, originalDamage) so the hook sees the
                // same values handleDamaged originally took as args, then
                // replace the result with the charge-reduced value.
                yield return new CodeInstruction(OpCodes.Ldarg_1);                 // player
                yield return new CodeInstruction(OpCodes.Ldarg_3);                 // dmgSource
                yield return new CodeInstruction(OpCodes.Ldarg_2);                 // originalDamage (float)
                yield return new CodeInstruction(OpCodes.Call, ApplyShieldChargeMethod);
            }
        }
    }
}
