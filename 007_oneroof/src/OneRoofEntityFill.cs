/*
 * A roof-piece block entity variant that builds its mesh and collision boxes from its primary and
 * secondary elements. Both use the block returned by GetAdjacentBlockForTexture: either the first
 * non-roof block found below, or a block the player chose as an override. When a qualifying
 * neighbour changes, OnNeighbourBlockChange regenerates the boxes, remeshes on the client, and
 * passes the update to the fill entity one block up. overrideFillBlockID holds the state: -1 means
 * scan below, and any other value is looked up directly. A positive id is dropped as an item when
 * it is toggled off, replaced or broken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace oneroof.src
{
    public class OneRoofEntityFill : OneRoofEntity
    {
        protected override void GenerateMeshData()
        {
            // The string form of each element serves as its shape code for GenerateMesh, with
            // primary elements first and secondary elements after them.
            List<string> ShapeCodes = new List<string>();
            foreach (OneRoofElement ore in elements)
            {
                ShapeCodes.Add(ore.ToString());
            }
            foreach (OneRoofElement ore in secondaryElements)
            {
                ShapeCodes.Add(ore.ToString());
            }

            // If trim does not parse as an integer it becomes 0, so block id 0 is looked up (e.g.
            // trim "x" gives GetBlock(0)).
            Block trimBlock = Api.World.BlockAccessor.GetBlock(StringUtil.ToInt(trim, 0));
            // The texture source receives this block, the fill block and the trim block, so a
            // change to any of them needs a new mesh.
            BlockTextureSource tex = new BlockTextureSource(Api as ICoreClientAPI, Block, GetAdjacentBlockForTexture(), trimBlock, "oneroof", Pos);

            // mesh is left null when Block is not a OneRoofBlock.
            mesh = (Block as OneRoofBlock)?.GenerateMesh(tex, ShapeCodes.ToArray());

        }
        protected override void GenerateBoxes()
        {
            var list = new List<Cuboidf>();
            // If the fill block has any solid side, every element is given the same flag when it
            // produces its collision boxes.
            bool top = GetAdjacentBlockForTexture().SideSolid.Any;
            foreach (OneRoofElement ore in elements)
            {
                list.AddRange(ore.CollisionBoxes(top));
            }
            foreach (OneRoofElement ore in secondaryElements)
            {
                list.AddRange(ore.CollisionBoxes(top));
            }

            // Distinct removes boxes that are equal under Cuboidf's equality, so overlapping
            // primary and secondary elements do not add the same box twice.
            boxes = list.Distinct().ToArray();
        }

        protected Block GetAdjacentBlockForTexture()
        {
            // Any value above -1, including 0, bypasses the scan and is used as a block id
            // directly.
            if (overrideFillBlockID > -1)
            {
                return Api.World.BlockAccessor.GetBlock(overrideFillBlockID);
            }

            // The scan walks downward from this block, skipping stacked
            // roof pieces until it reaches the first block that is not a roof piece.
            BlockPos below = Pos.Copy();
            OneRoofBlock ore;
            do
            {
                below.Add(BlockFacing.DOWN);
                ore = Api?.World.BlockAccessor.GetBlock(below) as OneRoofBlock;
            } while (ore != null);

            Block solid = Api?.World.BlockAccessor.GetBlock(below);
            // A chiseled block takes its texture from its first material id, or from block id 0
            // when it has no materials or no entity.
            if (solid is BlockMicroBlock)
            {
                BlockEntityMicroBlock ent = Api?.World.BlockAccessor.GetBlockEntity<BlockEntityMicroBlock>(below);
                if (ent != null && ent.BlockIds?.Count() > 0)
                {
                    return Api?.World.BlockAccessor.GetBlock(ent.BlockIds[0]);
                }
                return Api.World.BlockAccessor.GetBlock(0);
            }
            return solid;
        }

        public void OnNeighbourBlockChange(BlockPos pos, BlockPos neibpos)
        {
            // Only changes where pos.FacingFrom(neibpos) is UP are handled. The upward call passes
            // this block as the neighbour, so each stacked fill entity re-runs the same test and
            // the update climbs the stack.
            BlockFacing side = pos.FacingFrom(neibpos);
            if (side == BlockFacing.UP)
            {
                GenerateBoxes();
                if (Api?.Side == EnumAppSide.Client)
                {
                    GenerateMeshData();
                    MarkDirty(true);
                }

                BlockPos topPos = Pos.AddCopy(BlockFacing.UP);
                Api?.World.BlockAccessor.GetBlockEntity<OneRoofEntityFill>(topPos)?.OnNeighbourBlockChange(topPos, Pos);
            }
        }

        public override bool OnFillOverrideToggle(IWorldAccessor world, IPlayer byPlayer)
        {
            // Cycle: a positive id is dropped as an item regardless of game mode and then reset to
            // -1; -1 becomes 0; any other value becomes -1. For example, -1 → 0 → -1.
            if (overrideFillBlockID > 0)
            {
                Block fillBlock = Api.World.BlockAccessor.GetBlock(overrideFillBlockID);
                if (fillBlock == null)
                {
                    Api?.Logger.Warning($"Oneroof: Failed to resolve fill block for drop at {Pos}.");
                }
                else
                {
                    Api.World.SpawnItemEntity(new ItemStack(fillBlock, 1), Pos.ToVec3d());
                }
                overrideFillBlockID = -1;
            }
            else if (overrideFillBlockID == -1)
            {
                overrideFillBlockID = 0;
            }
            else
            {
                overrideFillBlockID = -1;
            }

            MarkDirty();
            return true;
        }

        private bool IsValidFillMaterial(Block block)
        {
            // Valid materials are non-chiseled blocks that are drawn as cubes or use the basic
            // cube shape, and that have no decor behaviour.
            if (block is BlockChisel)
            {
                return false;
            }
            if (block.DrawType != EnumDrawType.Cube)
            {
                if (block.Shape?.Base.Path != "block/basic/cube")
                {
                    return false;
                }
            }
            if (block.HasBehavior<BlockBehaviorDecor>())
            {
                return false;
            }

            return true;
        }
        public override bool OnFillOverrideSetBlock(IWorldAccessor world, IPlayer byPlayer)
        {
            // The block is resolved by the held stack's block id, so an empty hand or a held item
            // that is not a block gives no block here.
            Block block = Api.World.BlockAccessor.GetBlock(byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Block.Id);
            if (IsValidFillMaterial(block))
            {
                world.PlaySoundAt(new AssetLocation("game:sounds/block/wood-tool"), Pos.X, Pos.Y, Pos.Z, byPlayer);
                // Replacing an existing fill refunds the old block, but only in survival mode.
                if (overrideFillBlockID > 0)
                {
                    if (byPlayer is { WorldData.CurrentGameMode: EnumGameMode.Survival })
                    {
                        Block fillBlock = Api.World.BlockAccessor.GetBlock(overrideFillBlockID);
                        if (fillBlock == null)
                        {
                            Api?.Logger.Warning($"Oneroof: Failed to resolve fill block for drop at {Pos}.");
                        }
                        else
                        {
                            Api.World.SpawnItemEntity(new ItemStack(fillBlock, 1), Pos.ToVec3d());
                        }
                    }
                }
                // The new id is stored before one item is taken from the hotbar slot; only
                // survival players pay for it.
                overrideFillBlockID = byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Block.Id;
                if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                {
                    byPlayer.InventoryManager.ActiveHotbarSlot.TakeOut(1);
                }

                MarkDirty();
                return true;
            }
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "invalidmaterial", "Invalid material (block) for fill.");
            return false;
        }

        public override void OnBlockBroken(IPlayer byPlayer)
        {
            base.OnBlockBroken(byPlayer);
            // Base break handling runs first; the override block is dropped only for a survival
            // player.
            if (overrideFillBlockID > 0)
            {
                if(byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                {
                    Block fillBlock = Api.World.BlockAccessor.GetBlock(overrideFillBlockID);
                    if (fillBlock == null)
                    {
                        Api?.Logger.Warning($"Oneroof: Failed to resolve fill block for drop at {Pos}.");
                        return;
                    }
                    Api.World.SpawnItemEntity(new ItemStack(fillBlock, 1), Pos.ToVec3d());
                }
            }
        }
    }
}
