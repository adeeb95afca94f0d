/*
 * Supplies collision, selection and interaction behaviour for two multi-block blocks: a decorative
 * block and a gate whose shape depends on whether it is open. Every shape is worked out from a
 * core block position. Filler blocks reach that position through the IMultiBlockColSelBoxes
 * methods, which add the offset to the queried position. The gate reads its size, slab depth,
 * speeds and sounds from block attributes in OnLoaded and turns its shapes by the "side" variant.
 * The open/closed state comes from the BlockEntityDungeonGate at the core position, and
 * interacting toggles that entity after a land-claim check.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace zenvonix.Modules.DungeonGate
{
    /// <summary>
    /// Filler parts take the decor's ordinary shapes at pos+offset and move them by the offset, so
    /// each part shows the whole decor shape in its own block space.
    /// </summary>
    public class BlockDungeonDecor : Block, IMultiBlockColSelBoxes
    {
        private static Cuboidf[] Shift(Cuboidf[] boxes, Vec3i offset)
        {
            // A null box array stays null instead of becoming an empty array.
            if (boxes == null) return null;
            var res = new Cuboidf[boxes.Length];
            for (int i = 0; i < boxes.Length; i++)
                res[i] = boxes[i].OffsetCopy(offset.X, offset.Y, offset.Z);
            return res;
        }

        public Cuboidf[] MBGetCollisionBoxes(IBlockAccessor ba, BlockPos pos, Vec3i offset) =>
            Shift(GetCollisionBoxes(ba, pos.AddCopy(offset.X, offset.Y, offset.Z)), offset);

        public Cuboidf[] MBGetSelectionBoxes(IBlockAccessor ba, BlockPos pos, Vec3i offset) =>
            Shift(GetSelectionBoxes(ba, pos.AddCopy(offset.X, offset.Y, offset.Z)), offset);
    }

    public class BlockDungeonGate : Block, IMultiBlockColSelBoxes
    {
        /// <summary>
        /// These defaults stay in force if OnLoaded never runs. z1..z2 is the depth band of the
        /// closed slab inside a block, and its thickness z2 - z1 is reused as the width of the open
        /// side panels.
        /// </summary>
        private int width = 1, height = 3;
        private float z1 = 0.375f, z2 = 0.625f;

        public float RotY { get; private set; } = 0;
        public float OpenSpeed { get; private set; } = 1.5f;
        public float CloseSpeed { get; private set; } = 1.5f;
        public AssetLocation OpenSound { get; private set; }
        public AssetLocation CloseSound { get; private set; }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // If Attributes is null or a key is missing, each value falls back to the literal
            // default written beside it.
            width  = Attributes?["gateWidth"].AsInt(1) ?? 1;
            height = Attributes?["gateHeight"].AsInt(3) ?? 3;
            z1     = Attributes?["slabZ1"].AsFloat(0.375f) ?? 0.375f;
            z2     = Attributes?["slabZ2"].AsFloat(0.625f) ?? 0.625f;
            var op = Attributes?["openSound"].AsString(null);
            var cl = Attributes?["closeSound"].AsString(null);
            if (op != null) OpenSound  = AssetLocation.Create(op, "game");
            if (cl != null) CloseSound = AssetLocation.Create(cl, "game");
            OpenSpeed  = Attributes?["openSpeed"].AsFloat(1.5f) ?? 1.5f;
            // This must come after OpenSpeed is read, because a missing closeSpeed defaults to the
            // open speed.
            CloseSpeed = Attributes?["closeSpeed"].AsFloat(OpenSpeed) ?? OpenSpeed;

            // The angle is in degrees about the block centre, and any side other than east, south
            // or west gives 0.
            RotY = Variant["side"] switch
            {
                "east"  => 270,
                "south" => 180,
                "west"  => 90,
                _       => 0
            };
        }

        /// <summary>
        /// Turns a world x/z offset from the core into a signed column across the gate's face. For
        /// a south gate, a part at dx = 1 lands in column -1.
        /// </summary>
        private int Column(int dx, int dz) => Variant["side"] switch
        {
            "east"  => dz,
            "south" => -dx,
            "west"  => -dz,
            _       => dx
        };

        /// <summary>
        /// Gives the collision shape of one block of the gate, where dx/dz is that block's position
        /// relative to the core. A core with no gate entity counts as closed.
        /// </summary>
        private Cuboidf[] Boxes(IBlockAccessor ba, BlockPos core, int dx, int dz)
        {
            bool opened = ba.GetBlockEntity(core) is BlockEntityDungeonGate g && g.Opened;
            int halfW = (width - 1) / 2;
            int col = Column(dx, dz);
            Cuboidf slab;
            // When closed, every column gets a full slab. When open, only the two outer columns
            // keep a thin panel that runs from z1 to the block's back edge, and middle columns get
            // nothing. With width 1, halfW is 0, so column 0 takes the first branch and gets only
            // the left panel.
            if (!opened)
                slab = new Cuboidf(0, 0, z1, 1, 1, z2);
            else if (col == -halfW)
                slab = new Cuboidf(0, 0, z1, z2 - z1, 1, 1);
            else if (col == halfW)
                slab = new Cuboidf(1 - (z2 - z1), 0, z1, 1, 1, 1);
            else
                return Array.Empty<Cuboidf>();
            return new[] { slab.RotatedCopy(0, RotY, 0, new Vec3d(0.5, 0.5, 0.5)) };
        }

        /// <summary>
        /// Builds selection boxes that cover the whole gate, split at x = 0.5 into a left and a
        /// right half. The core gets both halves, negative columns get the left half and positive
        /// columns the right. For width 3 closed, halfW = 1, so the halves run from -1 to 0.5 and
        /// from 0.5 to 2, three blocks high. Open panels reach z1 + 1.5.
        /// </summary>
        private Cuboidf[] Selection(IBlockAccessor ba, BlockPos core, int dx, int dy, int dz)
        {
            bool opened = ba.GetBlockEntity(core) is BlockEntityDungeonGate g && g.Opened;
            int halfW = (width - 1) / 2;
            int col = Column(dx, dz);
            float t = z2 - z1;
            float half = halfW + 0.5f;
            float h = height;
            var list = new List<Cuboidf>(2);
            if (col <= 0)
                list.Add(opened
                    ? new Cuboidf(-halfW,           0, z1, -halfW + t,    h, z1 + half)
                    : new Cuboidf(-halfW,           0, z1, 0.5f,          h, z2));
            if (col >= 0)
                list.Add(opened
                    ? new Cuboidf( halfW + 1 - t,   0, z1,  halfW + 1,    h, z1 + half)
                    : new Cuboidf(  0.5f,           0, z1,  halfW + 1,    h, z2));
            var arr = new Cuboidf[list.Count];
            // The boxes are rotated in core space first and then shifted by the negated offset, so
            // they line up when drawn from the queried block.
            for (int i = 0; i < arr.Length; i++)
                arr[i] = list[i].RotatedCopy(0, RotY, 0, new Vec3d(0.5, 0.5, 0.5))
                                .OffsetCopy(-dx, -dy, -dz);
            return arr;
        }

        /// <summary>
        /// The core block calls the shared builders with zero offsets.
        /// </summary>
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor ba, BlockPos pos) => Boxes(ba, pos, 0, 0);
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor ba, BlockPos pos) => Selection(ba, pos, 0, 0, 0);
        public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor ba, BlockPos pos) => Boxes(ba, pos, 0, 0);

        /// <summary>
        /// pos + offset is the core, so the negated offset is this part's position relative to the
        /// core. Collision needs no dy because every part gets a slab of one block's height.
        /// </summary>
        public Cuboidf[] MBGetCollisionBoxes(IBlockAccessor ba, BlockPos pos, Vec3i offset) =>
            Boxes(ba, pos.AddCopy(offset.X, offset.Y, offset.Z), -offset.X, -offset.Z);

        public Cuboidf[] MBGetSelectionBoxes(IBlockAccessor ba, BlockPos pos, Vec3i offset) =>
            Selection(ba, pos.AddCopy(offset.X, offset.Y, offset.Z), -offset.X, -offset.Y, -offset.Z);

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Blocks without a gate entity fall back to the default interaction.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityDungeonGate gate)
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            // A player without use permission on the claim gets false, and the gate is not
            // toggled.
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use))
                return false;
            gate.Toggle(byPlayer);
            return true;
        }
    }
}
