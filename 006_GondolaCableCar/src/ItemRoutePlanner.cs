using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>
/// The route planner: a click on a structure selects it as the place the next construction
/// extends from (a construction site, a Large single, a medium loop or small structure, or a route
/// node); sneaking clears the selection. The construction itself is chosen in the radial menu and
/// placed through the structure placement request.
/// </summary>
public sealed class ItemRoutePlanner : Item
{
    /// <summary>True only when the active hotbar stack is a route planner.</summary>
    internal static bool IsHeldBy(IPlayer player) =>
        player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible is ItemRoutePlanner;

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (!firstEvent) return;
        // A construction chosen in the radial menu takes the click as its draft (on the client).
        if (byEntity.World.Side == EnumAppSide.Client && GondolaCableCarModSystem.For(byEntity.World)?.ClickPlannerConstruction(slot, blockSel!) == true)
        {
            handHandling = EnumHandHandling.PreventDefaultAction;
            return;
        }
        if (byEntity.Controls.Sneak || blockSel is not null && HandleSelection(byEntity, blockSel.Position))
        {
            if (byEntity.Controls.Sneak) HandleSelection(byEntity, null);
            handHandling = EnumHandHandling.PreventDefaultAction;
            return;
        }
        base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling);
    }

    /// <summary>
    /// Selects what stands at the position, trying construction sites, Large singles, medium
    /// loops, small structures and route nodes in that order. A null position with sneak held
    /// clears the selection.
    /// </summary>
    internal static bool HandleSelection(EntityAgent byEntity, BlockPos? position)
    {
        if (byEntity is not EntityPlayer { Player: { } player }) return false;
        if (position is null)
        {
            if (!byEntity.Controls.Sneak) return false;
            GondolaUtil.ClearPlannerSelection(byEntity);
            GondolaUtil.Notify(player, "Route planner selection cleared.");
            return true;
        }
        if (ConstructionPlanning.Select(byEntity, position)) return true;
        if (LargeSinglePlanning.Select(byEntity, position)) return true;
        if (MediumPlannerSelection.Select(byEntity, position)) return true;
        var world = byEntity.World;
        if (world.BlockAccessor.GetBlockEntity(position) is BlockEntitySmallStructure { Structure: { } structure } small)
        {
            if (!world.Claims.TryAccess(player, position, EnumBlockAccessFlags.Use)) return true;
            SmallStructurePlacement.Select(byEntity, small.CircuitId, structure.Id, structure);
            RoutePlannerDurability.ChargeSelection(byEntity, structure.Id);
            SmallStructurePlacement.NotifySelection(byEntity, structure);
            return true;
        }
        var node = GondolaUtil.ResolveCableNode(world, position);
        if (node is null || string.IsNullOrEmpty(node.RouteId) || string.IsNullOrEmpty(node.NodeId)) return false;
        if (!world.Claims.TryAccess(player, position, EnumBlockAccessFlags.Use)) return true;
        var route = world.Side == EnumAppSide.Server ? GondolaCableCarModSystem.For(world)?.RouteManager?.GetRoute(node.RouteId) : null;
        GondolaUtil.WritePlannerSelection(byEntity, new PlannerSelection(node.RouteId, node.NodeId, route?.Revision ?? 0));
        RoutePlannerDurability.ChargeSelection(byEntity, node.NodeId);
        GondolaUtil.Notify(player, $"Selected {node.Kind} node {node.NodeId[..Math.Min(8, node.NodeId.Length)]}.");
        return true;
    }
}

/// <summary>
/// The route planner's wear: a new selection costs one durability, a construction site ten
/// (charged by the payment). Creative players wear nothing.
/// </summary>
internal static class RoutePlannerDurability
{
    private const string LastSelectionKey = "gondolacablecarLastSelection";

    internal static int Remaining(ItemStack? stack) =>
        stack?.Collectible is ItemRoutePlanner planner ? planner.GetRemainingDurability(stack) : 0;

    /// <summary>
    /// Charges one durability for selecting something other than the last charged selection, so
    /// clicking the same structure again is free.
    /// </summary>
    internal static void ChargeSelection(EntityAgent actor, string selectedId)
    {
        if (actor.World.Side != EnumAppSide.Server || actor is not EntityPlayer { Player: { } player } ||
            player.WorldData.CurrentGameMode == EnumGameMode.Creative) return;
        ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
        if (slot?.Itemstack?.Collectible is not ItemRoutePlanner planner) return;
        if (slot.Itemstack.Attributes.GetString(LastSelectionKey) == selectedId) return;
        slot.Itemstack.Attributes.SetString(LastSelectionKey, selectedId);
        planner.DamageItem(actor.World, actor, slot, 1);
        slot.MarkDirty();
    }
}
