/*
 * Lets a cable spool link or unlink two gondola structures with two clicks. The first click on a
 * cable node stores a selection of route, node and revision through GondolaUtil. The second click,
 * on a different node, is handled on the server, where the route manager toggles a direct cable
 * between the two nodes and spools are taken from or given back to the player's own inventories.
 * Sneaking clears the selection and cancels the small, medium and large construction flows, and
 * those three interaction handlers get each click before the plain node path. Older selection
 * markers kept on spool stacks are stripped whenever a player's spool interaction is processed,
 * and are ignored when stacks are compared.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

public sealed class ItemCableSpool : Item
{
    internal const string RouteIdKey = "gondolacablecarRouteId";
    internal const string NodeIdKey = "gondolacablecarNodeId";
    internal const string RevisionKey = "gondolacablecarRevision";

    /// <summary>
    /// Appends the three legacy marker keys to the caller's ignore list, so spools that still carry
    /// markers compare equal to clean ones; for example, two ignored names from the caller become a
    /// five-entry array with the markers in the last three slots, and a null list is treated as
    /// empty.
    /// </summary>
    public override bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees)
    {
        ignoreAttributeSubTrees ??= Array.Empty<string>();
        var ignored = new string[ignoreAttributeSubTrees.Length + 3];
        Array.Copy(ignoreAttributeSubTrees, ignored, ignoreAttributeSubTrees.Length);
        ignored[^3] = RouteIdKey;
        ignored[^2] = NodeIdKey;
        ignored[^1] = RevisionKey;
        return base.Equals(thisStack, otherStack, ignored);
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        // Default use is suppressed only when the selection logic reports the click as handled.
        if (HandleSelection(slot, byEntity, blockSel?.Position, blockSel))
        {
            handHandling = EnumHandHandling.PreventDefaultAction;
        }
    }

    /// <summary>
    /// Only the active hotbar slot is checked, not the rest of the inventory.
    /// </summary>
    internal static bool IsHeldBy(IPlayer player)
    {
        return player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is ItemCableSpool;
    }

    // Entry point for callers that only know the interacting entity; the
    // spool is taken from the player's active hotbar slot.
    internal static bool HandleSelection(EntityAgent byEntity, BlockPos selectedPos, BlockSelection? hit = null)
    {
        if (byEntity is not EntityPlayer entityPlayer)
        {
            return false;
        }

        var slot = entityPlayer.Player.InventoryManager.ActiveHotbarSlot;
        return HandleSelection(slot, byEntity, selectedPos, hit);
    }

    /// <summary>
    /// Returns true when the click was consumed, including clicks that only show a message; it
    /// returns false when no spool is held, the entity is not a player, there is no position or the
    /// block is not a cable node.
    /// </summary>
    private static bool HandleSelection(ItemSlot? slot, EntityAgent byEntity, BlockPos? selectedPos, BlockSelection? hit = null)
    {
        if (slot?.Itemstack?.Collectible is not ItemCableSpool)
        {
            return false;
        }

        if (byEntity is not EntityPlayer player)
        {
            return false;
        }

        // Strip legacy selection markers from the player's spools before acting.
        NormalizeLegacySpools(player.Player);

        // A sneak-click works with or without a position and runs on both sides, resetting every
        // pending construction and the cable preview along with the selection.
        if (byEntity.Controls.Sneak)
        {
            GondolaCableCarModSystem.For(byEntity.World)?.SmallConstruction?.Cancel(player.Player.PlayerUID);
            GondolaCableCarModSystem.For(byEntity.World)?.MediumConstruction?.Cancel(player.Player.PlayerUID);
            GondolaCableCarModSystem.For(byEntity.World)?.LargeConstruction?.Cancel(player.Player.PlayerUID);
            GondolaUtil.ClearSpoolSelection(byEntity);
            GondolaCableCarModSystem.For(byEntity.World)?.ClearCableSelectionPreview();
            GondolaUtil.Notify(player.Player, "Cable spool selection cleared.");
            return true;
        }

        if (selectedPos is null)
        {
            return false;
        }

        // The large, medium and small handlers are tried in that order, and the first that accepts
        // the click ends processing, so node linking only sees clicks none of them took.
        if (LargeSingleCableInteraction.Handle(player, selectedPos, hit)) return true;
        if (MediumCableInteraction.Handle(player, selectedPos, hit)) return true;
        if (SmallCableInteraction.Handle(player, selectedPos, hit)) return true;

        var node = GondolaUtil.ResolveCableNode(byEntity.World, selectedPos);
        if (node is null)
        {
            return false;
        }

        // A large tower accepts a cable only at its roller.
        if (TowerFeatures.IsLargeTower(node))
        {
            // Re-test the exact hit point in world space against the roller.
            if (hit?.HitPosition is null || !TowerFeatures.IsRollerPoint(
                    hit.HitPosition.AddCopy(selectedPos.X, selectedPos.Y, selectedPos.Z),
                    node.StructureOrigin, node.QuarterTurns, node.StructureStyle))
            {
                (byEntity.Api as ICoreClientAPI)?.TriggerIngameError(null, "tower-roller",
                    Lang.Get("gondolacablecar:tower-attach-at-roller"));
                // The click counts as handled so nothing else reacts, but the selection is left
                // unchanged.
                return true;
            }
        }

        // The pending first endpoint is read from the player entity, not from the spool stack.
        var selection = GondolaUtil.ReadSpoolSelection(byEntity);
        var firstId = selection.RouteId;
        var firstNodeId = selection.NodeId;
        if (!selection.IsSet)
        {
            var manager = GondolaCableCarModSystem.For(byEntity.World);
            // On the server the route comes from the route manager, and on the client it falls
            // back to the synced client routes; if neither knows the node, its own route id and
            // revision 0 are stored.
            var sourceRoute = manager?.RouteManager?.GetRouteForNode(node.RouteId, node.NodeId)
                ?? manager?.ClientRoutes.FindNode(node.NodeId)?.Item1;
            GondolaUtil.WriteSpoolSelection(byEntity, new CableSpoolSelection(sourceRoute?.RouteId ?? node.RouteId, node.NodeId, sourceRoute?.Revision ?? 0));
            GondolaUtil.Notify(player.Player, "First cable connector selected.");
            ConstructionSounds.Cable(byEntity.World, selectedPos);
            return true;
        }

        // An ordinal comparison of node ids rejects clicking the same endpoint twice, and the
        // selection stays.
        if (string.Equals(firstNodeId, node.NodeId, StringComparison.Ordinal))
        {
            GondolaUtil.Notify((byEntity as EntityPlayer)?.Player, "Select a different gondola structure; this is already the first cable endpoint.");
            return true;
        }

        // The client only plays the sound and reports the two endpoints; linking, spool use and
        // clearing the selection happen in the server's pass through this method.
        if (byEntity.World.Side != EnumAppSide.Server)
        {
            ConstructionSounds.Cable(byEntity.World, selectedPos);
            GondolaCableCarModSystem.For(byEntity.World)?.NotifyCableEndpointSubmitted(firstNodeId, node.NodeId);
            return true;
        }

        var mod = GondolaCableCarModSystem.For(byEntity.World);
        var routes = mod?.RouteManager;
        if (routes is null)
        {
            GondolaUtil.Notify(player.Player, "The gondola route manager is not available.");
            return true;
        }

        // The stored route id may be stale, so the route is looked up through the node; if the
        // node is gone, the selection is dropped.
        var firstRoute = routes.GetRouteForNode(firstId, firstNodeId);
        var firstNode = firstRoute?.FindNode(firstNodeId);
        if (firstRoute is null || firstNode is null)
        {
            GondolaUtil.ClearSpoolSelection(byEntity);
            mod?.ClearCableSelectionPreview();
            GondolaUtil.Notify(player.Player, "The first cable connector no longer exists; the selection was cleared.");
            return true;
        }

        firstId = firstRoute.RouteId; // The second click may live in another cable-connected route.
        // The selection is rewritten with the resolved route and its current revision, and it
        // stays that way if the attempt below fails.
        GondolaUtil.WriteSpoolSelection(byEntity, new CableSpoolSelection(firstId, firstNodeId, firstRoute.Revision));
        // An existing direct cable turns this click into an unlink, so clicking the same pair
        // twice toggles the cable.
        var connected = routes.HasDirectCable(firstId, firstNodeId, node.NodeId);
        bool ok;
        int spoolCost;
        string message;
        if (connected)
        {
            // Unlinking returns reserved cable rather than consuming it.
            ok = routes.TryUnlinkNodes(player.Player, firstId, firstNodeId, node.NodeId, firstRoute.Revision, out spoolCost, out message);
        }
        else
        {
            // Passes the number of spools the player holds in owned inventories; ConsumeSpools
            // relies on the returned cost fitting within that count and throws if it cannot find
            // enough.
            ok = routes.TryLinkNodes(player.Player, firstId, firstNodeId, node.RouteId, node.NodeId, firstRoute.Revision, CountAvailableSpools(player.Player), out spoolCost, out message);
        }

        // Only a failed link, not a failed unlink, sends the server's evaluated preview back to
        // the player's client.
        if (!ok && !connected && player.Player is IServerPlayer serverPlayer && mod is not null)
        {
            var request = new CablePreviewRequestMessage { FirstRouteId = firstId, FirstNodeId = firstNodeId, SecondRouteId = node.RouteId, SecondNodeId = node.NodeId, ExpectedRevision = firstRoute.Revision };
            mod.Network.SendCablePreviewResult(serverPlayer, routes.EvaluateCablePreview(serverPlayer, request));
        }

        if (ok)
        {
            // Spools are taken only after a successful link, and a link with cost 0 takes nothing.
            if (!connected && spoolCost > 0)
            {
                ConsumeSpools(player.Player, spoolCost);
            }
            // Success clears the selection; on failure it stays, so another second endpoint can be
            // tried.
            GondolaUtil.ClearSpoolSelection(byEntity);
            if (connected && spoolCost > 0)
            {
                // A successful unlink gives the cable's spool cost back to the player.
                ReturnSpools(player.Player, spoolCost);
            }
        }

        // Failure messages come from the route manager; success shows none here.
        if (!ok)
        {
            GondolaUtil.Notify(player.Player, message);
        }

        return true;
    }

    /// <summary>
    /// Remove every legacy spool selection marker from the player's own
    /// inventories and the mouse slot.
    /// </summary>
    private static void NormalizeLegacySpools(IPlayer player)
    {
        foreach (var inventory in player.InventoryManager.InventoriesOrdered)
        {
            if (!IsPlayerOwnedSpoolInventory(inventory)) continue;
            for (int i = 0; i < inventory.Count; i++)
            {
                RemoveLegacySelection(inventory[i]);
            }
        }

        RemoveLegacySelection(player.InventoryManager.MouseItemSlot);
    }

    /// <summary>Player-owned inventory only. The creative palette stays outside.</summary>
    internal static bool IsPlayerOwnedSpoolInventory(IInventory? inventory)
    {
        return inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative;
    }

    private static void RemoveLegacySelection(ItemSlot? slot)
    {
        if (slot?.Itemstack?.Collectible is not ItemCableSpool) return;
        // The slot is marked dirty only when markers were actually removed, so unchanged slots are
        // left alone.
        if (!RemoveLegacySelectionAttributes(slot.Itemstack)) return;

        slot.MarkDirty();
    }

    /// <summary>Returns true only when it changed recognised legacy data.</summary>
    internal static bool RemoveLegacySelectionAttributes(ItemStack stack)
    {
        if (!(stack.Attributes.HasAttribute(RouteIdKey)
            || stack.Attributes.HasAttribute(NodeIdKey)
            || stack.Attributes.HasAttribute(RevisionKey))) return false;
        // All three keys are removed once any one of them is present.
        stack.Attributes.RemoveAttribute(RouteIdKey);
        stack.Attributes.RemoveAttribute(NodeIdKey);
        stack.Attributes.RemoveAttribute(RevisionKey);
        return true;
    }

    private static int CountAvailableSpools(IPlayer player)
    {
        // Sums stack sizes of spools across player-owned inventories, so two slots holding 3 and 5
        // count as 8; creative palette slots are not counted.
        int count = 0;
        foreach (var inventory in player.InventoryManager.InventoriesOrdered)
        {
            if (!IsPlayerOwnedSpoolInventory(inventory)) continue;
            for (int i = 0; i < inventory.Count; i++)
            {
                var stack = inventory[i]?.Itemstack;
                if (stack?.Collectible is ItemCableSpool) count += stack.StackSize;
            }
        }

        return count;
    }

    private static void ConsumeSpools(IPlayer player, int count)
    {
        // Spools are taken from the active hotbar slot first, then from the other player-owned
        // slots in inventory order; the active slot is skipped there so it is not listed twice.
        var active = player.InventoryManager.ActiveHotbarSlot;
        var candidates = new List<ItemSlot>();
        if (active?.Itemstack?.Collectible is ItemCableSpool) candidates.Add(active);
        foreach (var inventory in player.InventoryManager.InventoriesOrdered)
        {
            if (!IsPlayerOwnedSpoolInventory(inventory)) continue;
            for (int i = 0; i < inventory.Count; i++)
            {
                var slot = inventory[i];
                if (slot?.Itemstack?.Collectible is ItemCableSpool && slot != active) candidates.Add(slot);
            }
        }

        // For a cost of 5 with 3 spools in the active slot and 4 elsewhere, 3 are taken from the
        // active slot and 2 from the next slot, and the method returns.
        int remaining = count;
        foreach (var slot in candidates)
        {
            int take = Math.Min(remaining, slot.StackSize);
            if (take <= 0) continue;
            slot.TakeOut(take);
            slot.MarkDirty();
            remaining -= take;
            if (remaining == 0) return;
        }

        // Reached only when the listed slots hold fewer spools than the cost, for example if the
        // inventory changed after the count was passed to the route manager.
        throw new InvalidOperationException("Cable spool inventory changed after route validation.");
    }

    internal static void ReturnSpools(IPlayer player, int count)
    {
        // If the spool item cannot be found, nothing is returned to the player.
        var item = player.Entity.World.GetItem(new AssetLocation("gondolacablecar", "cablespool"));
        if (item is null) return;
        int remaining = count;
        while (remaining > 0)
        {
            // Spools are handed out in stacks of at most 64, so returning 130 gives stacks of 64,
            // 64 and 2.
            int take = Math.Min(64, remaining);
            var stack = new ItemStack(item, take);
            player.InventoryManager.TryGiveItemstack(stack, true);
            // Whatever TryGiveItemstack could not place stays in the stack and is dropped half a
            // block above the player.
            if (stack.StackSize > 0)
            {
                player.Entity.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ.AddCopy(0, 0.5, 0), new Vec3d());
            }
            remaining -= take;
        }
    }
}
