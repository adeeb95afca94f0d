/*
 * Handles left and right clicks on roof blocks with this tool and passes them to the chiseled roof
 * block entity. Both click handlers first check that a hammer is held in the left hand, unless the
 * player is in creative mode. They also check that the block entity holds voxel cuboids, then call
 * OnBlockInteract. That method checks land-claim access, copies any chosen material id from the
 * held stack onto the entity, and forwards the click with a flag: true for an attack, false for an
 * interact.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing;

public class CollectibleBehaviorRoofChisel(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    /// <summary>
    /// Set in OnLoaded. On the server it is not an ICoreClientAPI, so the missing-hammer error
    /// calls do nothing there.
    /// </summary>
    private ICoreAPI? Api;

    public override void OnLoaded(ICoreAPI api)
    {
        Api = api;
    }

    public override void OnHeldAttackStart(
        ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, 
        EntitySelection? entitySel, ref EnumHandHandling handHandling, 
        ref EnumHandling handling)
    {
        // Null for entities that are not players; such entities then count as non-creative in the
        // hammer check.
        IPlayer? byPlayer = (byEntity as EntityPlayer)?.Player;
        if (blockSel?.Position is null)
        {
            return;
        }
        BlockPos pos = blockSel.Position;
        Block block = byEntity.World.BlockAccessor.GetBlock(pos);

        if (block is not RoofBlock)
        {
            return;
        }

        if (byEntity.LeftHandItemSlot == null || byEntity.LeftHandItemSlot.Itemstack?.Collectible?.Tool != EnumTool.Hammer)
        {
            if (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "nohammer", Lang.Get("vsroofing:missing-hammer"));

                // Stops the default attack, such as breaking the block, when no hammer is held.
                handHandling = EnumHandHandling.PreventDefault;
                return;
            }
        }

        if (!byEntity.World.Claims.TryAccess(byPlayer, pos, EnumBlockAccessFlags.BuildOrBreak))
        {
            // Marks the held slot dirty after a refused claim so its contents get synced again.
            byPlayer.InventoryManager.ActiveHotbarSlot.MarkDirty();
            return;
        }
        if (block is RoofBlock)
        {
            AutoRoofEntityChiseled? rent = byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) as AutoRoofEntityChiseled;
            // A null entity makes this comparison false, so only roof entities with at least one
            // voxel cuboid are forwarded.
            if (rent?.VoxelCuboids.Count > 0)
            {
                OnBlockInteract(byEntity.World, byPlayer, blockSel, true, ref handHandling, ref handling);
            }
        }
    }

    public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        // Returns at once if an earlier handler has already claimed this interaction.
        if (handHandling == EnumHandHandling.PreventDefault)
        {
            return;
        }
        IPlayer? byPlayer = (byEntity as EntityPlayer)?.Player;
        if (blockSel?.Position is null)
        {
            return;
        }
        BlockPos pos = blockSel.Position;
        Block block = byEntity.World.BlockAccessor.GetBlock(pos);
        if (block is not RoofBlock)
        {
            return;
        }

        if (byEntity.LeftHandItemSlot == null || byEntity.LeftHandItemSlot.Itemstack?.Collectible?.Tool != EnumTool.Hammer)
        {
            if (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "nohammer", Lang.Get("vsroofing:missing-hammer"));

                handHandling = EnumHandHandling.PreventDefault;
                // Unlike the attack path, this also stops later behaviors from handling the click.
                handling = EnumHandling.PreventSubsequent;
                return;
            }
        }

        AutoRoofEntityChiseled? be = byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) as AutoRoofEntityChiseled;
        if (be != null && be.VoxelCuboids.Count > 0)
        {
            OnBlockInteract(byEntity.World, byPlayer, blockSel, false, ref handHandling, ref handling);
        }

    }

    public void OnBlockInteract(IWorldAccessor world, IPlayer? byPlayer, BlockSelection blockSel, bool isBreak, ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        // Checked again here because this public method can be called without the handlers' own
        // claim check.
        if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
        {
            byPlayer?.InventoryManager.ActiveHotbarSlot.MarkDirty();
            return;
        }
        AutoRoofEntityChiseled? entity = world.BlockAccessor.GetBlockEntity(blockSel.Position) as AutoRoofEntityChiseled;
        if (entity != null)
        {
            // The stack attribute defaults to -1 when no material has been chosen.
            int materialId = (byPlayer?.InventoryManager.ActiveHotbarSlot.Itemstack?.Attributes.GetInt("materialId", -1))!.Value;
            // A negative id leaves the entity's current material as it is.
            if (materialId >= 0)
            {
                entity.SetNowMaterialId(materialId);
            }
            entity.OnBlockInteract(byPlayer, blockSel, isBreak);
            // The click is marked as handled only when a roof entity was found.
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventSubsequent;
        }
    }
}
