using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Ctrl + wrench swaps a display for the next block of its "swapTargets" ladder (block attribute,
    /// a list of codes; "{group}" stands for the block's own value of that variant group), keeping its
    /// contents.
    /// </summary>
    public static class BlockSwapHelper
    {
        /// <summary>The code with every "{group}" replaced by the block's variant value, in the block's domain when it names none.</summary>
        public static string ResolveCode(Block block, string code)
        {
            if (string.IsNullOrEmpty(code)) return code;
            foreach (var kv in block.Variant) code = code.Replace("{" + kv.Key + "}", kv.Value);
            return code.Contains(':') ? code : block.Code.Domain + ":" + code;
        }

        /// <summary>The block after this one on its ladder (the first after the last); null without a ladder.</summary>
        public static Block GetNextTarget(IWorldAccessor world, Block block)
        {
            string[] ladder = block?.Attributes?["swapTargets"].AsArray<string>(null);
            if (ladder == null || ladder.Length == 0) return null;
            var codes = ladder.Select(c => ResolveCode(block, c)).ToArray();
            int here = Array.IndexOf(codes, block.Code.ToString());
            for (int i = 1; i <= codes.Length; i++)
            {
                var next = world.GetBlock(new AssetLocation(codes[(here + i + codes.Length) % codes.Length]));
                if (next != null && next.Id != block.Id) return next;
            }
            return null;
        }

        /// <summary>Exchanges the block at pos for the next on its ladder; the server does it, the client only consumes the click.</summary>
        public static bool TrySwap(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, BEUniversalDisplay be)
        {
            Block next = GetNextTarget(world, be?.Block);
            if (next == null) return false;
            if (world.Side != EnumAppSide.Server) return true;
            if (!world.Claims.TryAccess(byPlayer, pos, EnumBlockAccessFlags.BuildOrBreak)) return true;

            ITreeAttribute tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            world.BlockAccessor.ExchangeBlock(next.Id, pos);
            var now = world.BlockAccessor.GetBlockEntity(pos) as BEUniversalDisplay ?? be;
            if (now != be) now.FromTreeAttributes(tree, world);
            now.Block = next;
            now.ClampPaneStatesToBlock();
            now.RefreshAfterSwap();
            now.MarkDirty(true);
            world.PlaySoundAt(GlobalConstants.DefaultBuildSound, pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5, byPlayer);
            return true;
        }
    }
}
