using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GondolaCableCar;

// Smithing-mode swing of the held hammer while an anvil in a cabin is targeted. The animation
// is the item's own heldTpHitAnimation, and a marker on the held stack tracks the swing.
internal static class LargeAnvilHammerAnimation
{
    /// <summary>
    /// Set on the held stack's temporary attributes while a cabin-anvil swing is in progress;
    /// Strike and Sound only divert marked swings.
    /// </summary>
    internal const string Marker = "gccLargeSmithing";

    // ItemHammer's protected startHitAction, bound once.
    private static readonly Action<ItemHammer, ItemSlot, EntityAgent, bool> StartHit =
        AccessTools.Method(typeof(ItemHammer), "startHitAction").CreateDelegate<Action<ItemHammer, ItemSlot, EntityAgent, bool>>();

    /// <summary>
    /// Every patch is a prefix; returning false skips the hammer's own method, returning true
    /// leaves vanilla behaviour.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        Patch("GetHeldTpHitAnimation", nameof(Animation));
        Patch("OnHeldAttackStart", nameof(Start));
        Patch("OnHeldActionAnimStart", nameof(ActionStart));
        Patch("OnHeldAttackStep", nameof(Step));
        Patch("strikeAnvil", nameof(Strike));
        Patch("strikeAnvilSound", nameof(Sound));

        void Patch(string name, string prefix) => harmony.Patch(
            AccessTools.Method(typeof(ItemHammer), name), new HarmonyMethod(typeof(LargeAnvilHammerAnimation), prefix));
    }

    // Only the local client player, not sneaking, aiming at a selected anvil of a cabin.
    internal static bool Target(EntityAgent? actor, out EntityLargeGondolaCabin cabin)
    {
        cabin = null!;
        ICoreClientAPI? api = actor?.Api as ICoreClientAPI;
        // Sneaking falls through to the vanilla hammer behaviour, and only a selection box that
        // the cabin reports as an anvil counts.
        if (api is null || !ReferenceEquals(actor, api.World.Player?.Entity) || actor!.Controls.ShiftKey
            || actor is not EntityPlayer player || player.EntitySelection?.Entity is not EntityLargeGondolaCabin target
            || !target.SelectedAnvil(player.EntitySelection.SelectionBoxIndex))
            return false;
        cabin = target;
        return true;
    }

    // Subclasses of ItemHammer keep their own animation.
    private static bool Animation(ItemHammer __instance, ItemSlot slot, Entity? byEntity, ref string? __result)
    {
        // The exact-type check keeps subclasses of ItemHammer on their own paths.
        if (__instance.GetType() != typeof(ItemHammer) || byEntity is not EntityAgent actor || !Target(actor, out _))
            return true;
        __result = __instance.HeldTpHitAnimation;
        return false;
    }

    private static bool Start(ItemHammer __instance, ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handling)
    {
        if (__instance.GetType() != typeof(ItemHammer) || slot?.Itemstack is null || !Target(byEntity, out _))
        {
            // Clearing the marker here means a stale mark from an earlier cabin swing never leaks
            // into a vanilla swing.
            slot?.Itemstack?.TempAttributes.RemoveAttribute(Marker);
            return true;
        }
        slot.Itemstack.TempAttributes.SetBool(Marker, true);
        // PreventDefault stops the normal attack handling while the swing is driven from here.
        handling = EnumHandHandling.PreventDefault;
        return false;
    }

    private static bool ActionStart(ItemHammer __instance, ItemSlot slot, EntityAgent byEntity, EnumHandInteract type)
    {
        if (__instance.GetType() != typeof(ItemHammer) || slot?.Itemstack is null || type != EnumHandInteract.HeldItemAttack
            || !Target(byEntity, out _))
            return true;
        slot.Itemstack.TempAttributes.SetBool(Marker, true);
        // The last argument is passed as false here; vanilla attack-start handling is skipped
        // because this prefix returns false.
        StartHit(__instance, slot, byEntity, false);
        return false;
    }

    // On the client a marked swing continues while the anvil stays targeted and the hit
    // animation plays; once it ends the marker and the anvil action flag are cleared.
    private static bool Step(ItemHammer __instance, ItemSlot? slot, EntityAgent byEntity, ref bool __result)
    {
        // Server-side steps and unmarked swings keep the vanilla step.
        if (slot?.Itemstack?.TempAttributes.GetBool(Marker) is not true || byEntity.Api?.Side != EnumAppSide.Client)
            return true;
        __result = Target(byEntity, out _) && byEntity.AnimManager.IsAnimationActive(__instance.HeldTpHitAnimation);
        if (!__result)
        {
            slot.Itemstack.TempAttributes.RemoveAttribute(Marker);
            // The anvil action flag is reset together with the marker so that a later strike on
            // this stack does not hit the anvil.
            slot.Itemstack.TempAttributes.SetBool("isAnvilAction", false);
        }
        return false;
    }

    private static bool Strike(EntityAgent byEntity, ItemSlot slot, ItemStack? strikingItem)
    {
        if (strikingItem?.TempAttributes.GetBool(Marker) is not true)
            return true;
        // Only strikes by the same stack still held in the slot and still aiming at the cabin's
        // anvil reach it; other marked strikes are swallowed.
        if (strikingItem.TempAttributes.GetBool("isAnvilAction") && ReferenceEquals(slot.Itemstack, strikingItem) && Target(byEntity, out EntityLargeGondolaCabin cabin) && byEntity is EntityPlayer player)
            cabin.StrikeSelectedAnvil(player.EntitySelection.SelectionBoxIndex);
        // Cleared after every marked strike so that one swing lands at most one hit.
        strikingItem.TempAttributes.SetBool("isAnvilAction", false);
        return false;
    }

    /// <summary>
    /// Marked swings skip the vanilla anvil sound.
    /// </summary>
    private static bool Sound(EntityAgent byEntity, ItemStack? strikingItem)
        => strikingItem?.TempAttributes.GetBool(Marker) is not true;
}
