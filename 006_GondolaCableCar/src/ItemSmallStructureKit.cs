/*
 * Small structure kits are handled on both sides. On the client, a right-click on a block passes
 * the held slot and target to the mod system's drafting step. On the server, a placement request
 * is checked against the held item, the planner selection, the face, the dimension, the distance
 * and the yaw, then handed to SmallStructurePlacement.TryPlace. One kit is consumed on success
 * outside Creative mode. The held name also gains a complete-kit label when the item path matches
 * a construction profile.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

public sealed class ItemSmallStructureKit : Item
{
    public override string GetHeldItemName(ItemStack itemStack)
    {
        string name = base.GetHeldItemName(itemStack);
        // A path such as "kit-x" drops its four-character prefix, so the profile lookup uses key
        // "x". A missing Code gives an empty path, which fails the prefix check.
        string code = Code?.Path ?? string.Empty;
        if (code.StartsWith("kit-", StringComparison.Ordinal) &&
            ConstructionProfiles.All.ContainsKey(code[4..]))
        {
            return Lang.Get("gondolacablecar:construction-complete-kit-name", name);
        }
        return name;
    }

    public override void OnHeldInteractStart(
        ItemSlot slot, EntityAgent actor, BlockSelection? blockSel,
        EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (blockSel == null) return;
        // The default action is blocked for every event that has a block target, including repeats
        // and server-side ones. Only the first client event starts drafting.
        handling = EnumHandHandling.PreventDefaultAction;
        if (!firstEvent || actor.World.Side != EnumAppSide.Client) return;

        GondolaCableCarModSystem.For(actor.World)?.ClickStructureDraft(slot, blockSel);
    }

    internal static StructurePlacementResultMessage HandlePlacementRequest(
        Vintagestory.API.Server.IServerPlayer player,
        StructurePlacementRequestMessage message)
    {
        ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
        // A held item that qualifies for shared ceiling support passes the kit check even when it
        // is not a kit. It then requires the planner to have an existing small-system structure
        // selected.
        bool ceilingAddon = SmallCeilingMounting.UseSharedSupport(slot.Itemstack, player.Entity);
        if (slot.Itemstack?.Collectible is not ItemSmallStructureKit && !ceilingAddon)
        {
            return new StructurePlacementResultMessage { Message = "Hold a small structure kit." };
        }
        if (ceilingAddon)
        {
            GondolaCableCarModSystem? system =
                GondolaCableCarModSystem.For(player.Entity.World);
            PlannerSelection plannerSelection =
                GondolaUtil.ReadPlannerSelection(player.Entity);
            if (system?.SmallCircuits?.FindStructure(plannerSelection.NodeId) is null)
            {
                return new StructurePlacementResultMessage
                {
                    Message = "Select an existing small-system structure first."
                };
            }
        }
        // The add-on path always places a ceiling cart. Otherwise the kind comes from the item
        // attribute "smallStructureKind", and a missing attribute gives -1, which Enum.IsDefined
        // rejects below.
        int kind = ceilingAddon
            ? (int)SmallStructureKind.CeilingCart
            : slot.Itemstack!.Collectible.Attributes?["smallStructureKind"].AsInt(-1) ?? -1;
        BlockPos position = new(
            message.X, message.Y, message.Z, message.Dimension);
        // Every request field comes from the client, so each is bounded before use. The face index
        // must fall inside ALLFACES, and the dimension must be the player's. The target must be
        // within 32 blocks, and the yaw must be finite when one is sent.
        if (!Enum.IsDefined(typeof(SmallStructureKind), kind) ||
            message.FaceIndex < 0 ||
            message.FaceIndex >= BlockFacing.ALLFACES.Length ||
            message.Dimension != player.Entity.Pos.Dimension ||
            position.DistanceTo(player.Entity.Pos.XYZ) > 32 ||
            (message.HasPlacementYaw && !float.IsFinite(message.PlacementYaw)))
        {
            return new StructurePlacementResultMessage
            {
                Message = "Invalid structure placement target."
            };
        }

        BlockSelection selection = new()
        {
            Position = position,
            Face = BlockFacing.ALLFACES[message.FaceIndex],
            DidOffset = true
        };
        // Ceiling mounting is forced for the add-on path; otherwise it is read from the
        // "ceilingMounted" attribute, which defaults to false. The original request message is
        // passed through as well.
        if (!SmallStructurePlacement.TryPlace(
                player, selection, (SmallStructureKind)kind,
                out string? failure,
                message.HasPlacementYaw ? message.PlacementYaw : null,
                ceilingAddon || slot.Itemstack?.Collectible.Attributes?[
                    "ceilingMounted"].AsBool(false) == true, message))
        {
            return new StructurePlacementResultMessage { Message = failure! };
        }
        // The kit is taken only after TryPlace succeeds, so a failed placement keeps it.
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        return new StructurePlacementResultMessage
        {
            Success = true,
            Message = "Small structure placed."
        };
    }
}
