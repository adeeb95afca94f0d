/*
 * The interaction on BlockPoseSeat mounts the player on the block's BlockEntityPoseSeat. On the
 * server it then reports the interaction to the achievement system and plays an optional enter
 * sound. Rotate and SideDeg turn in-block offsets into world positions for the block's side, which
 * the seat uses for its position. GetMountable does the reverse of MountableToTreeAttributes,
 * finding the seat from saved coordinates.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
using Vintagestory.API.Util;
using VsQuest.Achievements;

/*
 * A block the player can sit on. Seat offset, facing, animation and enter
 * sound come from the block's "poseSeat" attributes.
 */

namespace VsQuest
{
    public class BlockPoseSeat : Block
    {
        /// <summary>
        /// Falls back to an empty JSON object, so lookups on a block without "poseSeat" give
        /// defaults instead of failing.
        /// </summary>
        public JsonObject SeatConfig =>
            Attributes?["poseSeat"] ?? new JsonObject(new Newtonsoft.Json.Linq.JObject());

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityPoseSeat be) return false;
            // Interaction fails when there is no seat entity, the seat is occupied, the player has
            // no entity, or the player is already mounted.
            if (be.MountedBy != null) return false;

            EntityAgent ea = byPlayer.Entity;
            if (ea == null || ea.MountedOn != null) return false;

            if (!ea.TryMount(be)) return false;

            if (world.Side == EnumAppSide.Server && byPlayer is IServerPlayer sitter)
            {
                // The achievement key is the block's domain plus the first part of its code.
                world.Api.ModLoader.GetModSystem<AchievementSystem>(true)?.Events
                    ?.OnInteract(sitter, Code.Domain + ":" + FirstCodePart(0));
            }

            // Optional sound played when sitting down.
            string enterSound = SeatConfig["enterSound"].AsString(null);
            if (world.Side == EnumAppSide.Server && !string.IsNullOrEmpty(enterSound))
            {
                // Played only on the server, at the block centre, with a range of 16.
                world.PlaySoundAt(new AssetLocation(enterSound), blockSel.Position.X + 0.5,
                    blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5, null, true, 16f, 1);
            }
            return true;
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityPoseSeat)?.MountedBy?.TryUnmount();
            base.OnBlockRemoved(world, pos);
        }

        /// <summary>World position of a seat offset within the block, rotated by the block's side.</summary>
        public Vec3d Rotate(BlockPos pos, double ox, double oy, double oz)
        {
            // Offsets are turned around the block centre. Example: offset (1, 0, 0.5) on a west
            // block (90°) gives mx = 0.5 and mz = 0, which ends up at (pos.X + 0.5, pos.Z), on the
            // block's north edge.
            double mx = ox - 0.5, mz = oz - 0.5;
            double rad = SideDeg * GameMath.DEG2RAD;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            return new Vec3d(pos.X + 0.5 + mx * cos + mz * sin, pos.InternalY + oy,
                pos.Z + 0.5 - mx * sin + mz * cos);
        }

        // Rotation in degrees for the block's side variant.
        public double SideDeg => (Variant["side"] switch
        {
            "east"  => 270,
            "south" => 180,
            "west"  => 90,
            _       => 0,
        });

        // Resolves the seat from the data written by MountableToTreeAttributes.
        public static IMountableSeat GetMountable(IWorldAccessor world, TreeAttribute tree)
        {
            // Missing coordinates read as 0.
            BlockPos pos = new(tree.GetInt("posx", 0), tree.GetInt("posy", 0), tree.GetInt("posz", 0));
            return world.BlockAccessor.GetBlockEntity(pos) as BlockEntityPoseSeat;
        }
    }
}
