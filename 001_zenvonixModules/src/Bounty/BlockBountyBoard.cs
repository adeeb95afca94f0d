/*
 * Defines the bounty board block. Placement is refused when the placing player lacks build rights
 * on the claimed land at that spot. A right-click is accepted on the client, and on the server it
 * asks the bounty system's network to open the board for that player. Removing the block also
 * clears its block entity. Two private helpers pick a horizontal side and list a 3-high, 3-wide
 * panel of positions along that side.
 */
using System.Collections.Generic;
using CyterexDbLib;
using CyterexDbLib.Modules;
using ArcanumLib.Common;
using VsQuest.Systems.ProceduralBounty;
using ArcanumLib.Core;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Bounty
{
    public class BlockBountyBoard : Block
    {
        public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (!base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            // A null player skips the claim test, so only player placements are checked against
            // land claims. A failed check reports the "claimed" failure code.
            if (byPlayer != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
            {
                failureCode = "claimed";
                return false;
            }
            return true;
        }

        public override bool OnBlockInteractStart(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel)
        {
            if (world == null || byPlayer == null || blockSel == null) return false;
            // The client only returns true so the interaction goes ahead. The board itself is
            // opened only by the server branch below.
            if (world.Side == EnumAppSide.Client)
            {
                return true;
            }

            // Actors that are not server players still get true, so the interaction counts as
            // handled, but nothing opens.
            if (byPlayer is not IServerPlayer sp) return true; // fallback; client path won’t open

            var bountySys = world.Api.ModLoader.GetModSystem<VsQuest.Systems.ProceduralBounty.BountySystem>(true);
            // If the bounty system is not loaded or its network is not set up yet, the player gets
            // a chat notice instead.
            if (bountySys?.Network == null)
            {
                sp.SendMessage(GlobalConstants.GeneralChatGroup, "Bounty board is not ready yet.", EnumChatType.Notification, null);
                return true;
            }

            bountySys.Network.OpenBoardFor(sp); // server decides; sends snapshot packet

            return true;
        }

        /// <summary>
        /// Runs the base removal, then removes the attached block entity when the block defines one.
        /// </summary>
        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            base.OnBlockRemoved(world, pos);
            // The block entity is removed only when this block defines an entity class and a block
            // accessor is available.
            if (world?.BlockAccessor == null || EntityClass == null) return;
            world.BlockAccessor.RemoveBlockEntity(pos);
        }

        private string DetermineSide(IPlayer byPlayer, BlockSelection blockSel)
        {
            // For a horizontal (side) face, the clicked face's code is returned as is. Top and
            // bottom clicks fall through to the player-based guess.
            if (blockSel.Face.IsHorizontal)
            {
                return blockSel.Face.Code; // Align with clicked face
            }
            // For ceiling/floor: Infer from player
            if (byPlayer?.Entity?.Pos == null) return "north"; // Fallback
            // The first suggested horizontal orientation, or north by default, is flipped. For
            // example, a suggestion of north gives "south".
            var facing = SuggestedHVOrientation(byPlayer, blockSel)?[0] ?? BlockFacing.NORTH;
            return facing.Opposite.Code; // Horizontal panels
        }

        private IEnumerable<BlockPos> GetMultiblockPositions(BlockPos pos, string side)
        {
            // East and west panels spread along Z; all other sides spread along X. Both yield 9
            // positions: three rows rising from pos, centred on it. For example, "north" at
            // (10,5,10) gives x 9..11, y 5..7, z 10.
            if (side == "east" || side == "west")
            {
                for (int dy = 0; dy < 3; dy++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        yield return pos.AddCopy(0, dy, dz);
                    }
                }
            }
            else
            {
                for (int dy = 0; dy < 3; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        yield return pos.AddCopy(dx, dy, 0);
                    }
                }
            }
        }
    }
}
