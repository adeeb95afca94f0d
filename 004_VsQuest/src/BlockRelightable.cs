/*
 * A block that players light by hand and that goes out by itself after a set span of game time. On
 * the server, BlockRelightable swaps its state variant to lit and gives the deadline to
 * BlockEntityRelightable. It also plays an optional sound, shows sparks at the rotated flame
 * position and passes the interaction to ServerBlockInteractPatch.NotifyQuests. The block entity
 * checks the deadline every 5 seconds and, once it has passed, swaps back to unlit with an
 * optional sound and smoke.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// Block that can be lit by interacting with it while unlit. The lit state lasts for a
    /// configured number of game hours, after which the block entity swaps it back to unlit.
    /// </summary>
    public class BlockRelightable : Block
    {
        /// <summary>
        /// True when the block is showing the lit flame state.
        /// </summary>
        public bool IsLit => Variant["state"] == "lit";

        /// <summary>
        /// Looks up the sibling block with the given state variant; the result is null when no such
        /// block code exists, and both callers check for that.
        /// </summary>
        public Block GetStateBlock(string state) => api.World.GetBlock(CodeWithVariant("state", state));

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // A lit block keeps the default behaviour, so interacting never puts it out.
            if (IsLit) return base.OnBlockInteractStart(world, byPlayer, blockSel);
            // The client claims the interaction without changing anything; the server does the
            // swap and the effects.
            if (world.Side != EnumAppSide.Server) return true;

            Block target = GetStateBlock("lit");
            if (target == null) return false;
            BlockPos pos = blockSel.Position;
            // ExchangeBlock replaces the block id in place, and the block entity is then fetched
            // at the same position to receive the deadline.
            world.BlockAccessor.ExchangeBlock(target.Id, pos);
            world.BlockAccessor.MarkBlockDirty(pos, null);

            JsonObject relight = RelightConfig;
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityRelightable be)
            {
                // The deadline is in absolute calendar hours: with TotalHours 100.5 and gameHours
                // 6 it becomes 106.5, and a missing gameHours means 24.
                be.LightUntil(world.Calendar.TotalHours + relight["gameHours"].AsDouble(24));
            }

            Vec3d flame = FlamePos(pos);
            string igniteSound = relight["igniteSound"].AsString(null);
            if (!string.IsNullOrEmpty(igniteSound))
            {
                world.PlaySoundAt(new AssetLocation(igniteSound),
                    flame.X, flame.Y, flame.Z, null, true, 24);
            }
            SpawnSparks(world, flame, 26, 1.0f);

            VsQuest.Harmony.ServerBlockInteractPatch.NotifyQuests(this, world, byPlayer, blockSel);
            return true;
        }

        /// <summary>
        /// A missing relight object yields an empty one, so every lookup on it falls back to its
        /// default.
        /// </summary>
        public JsonObject RelightConfig => Attributes?["relight"]
            ?? new JsonObject(new Newtonsoft.Json.Linq.JObject());

        /// <summary>
        /// Rotates the local flame offset around the Y axis by the block's facing angle.
        /// </summary>
        public Vec3d FlamePos(BlockPos pos)
        {
            // The offset is measured from the block's corner and must hold three values; x and z
            // are shifted to be relative to the block centre before rotating.
            double[] offset = RelightConfig["flameOffset"].AsArray<double>(new double[] { 0.5, 0.9, 0.5 });
            double dx = offset[0] - 0.5;
            double dz = offset[2] - 0.5;
            // Side north, or any other value, leaves the offset unrotated.
            int angle = Variant["side"] switch
            {
                "east" => 270,
                "south" => 180,
                "west" => 90,
                _ => 0
            };
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            // Example: offset 0.5, 0.9, 0.8 gives dx 0 and dz 0.3; on an east block cos is 0 and
            // sin is -1, so the flame sits at X + 0.2, Y + 0.9, Z + 0.5.
            return new Vec3d(pos.X + 0.5 + dx * cos + dz * sin,
                pos.Y + offset[1],
                pos.Z + 0.5 - dx * sin + dz * cos);
        }

        /// <summary>
        /// Spark burst. Uses the block's <c>sparkColor</c> attribute when specified
        /// (default 255,190,80); <c>strength</c> scales the velocity spread.
        /// </summary>
        public void SpawnSparks(IWorldAccessor world, Vec3d at, int count, float strength)
        {
            // The colour array must hold at least three values.
            int[] rgbI = RelightConfig["sparkColor"].AsArray<int>(new[] { 255, 190, 80 });
            // Spawns between count/2 and count sparks, 13 to 26 for the lighting call, with a life
            // length of 0.9 and negative gravity so they drift upward. With strength 1, horizontal
            // speed stays within ±0.6 and vertical speed runs from 0.4 to 1.6.
            SimpleParticleProperties spark = new SimpleParticleProperties(
                count / 2f, count,
                ColorUtil.ToRgba(255, rgbI[0], rgbI[1], rgbI[2]),
                at.AddCopy(-0.12, -0.10, -0.12),
                at.AddCopy(0.12, 0.10, 0.12),
                new Vec3f(-0.6f * strength, 0.4f * strength, -0.6f * strength),
                new Vec3f(0.6f * strength, 1.6f * strength, 0.6f * strength),
                0.9f, -0.15f, 0.12f, 0.35f);
            spark.VertexFlags = 0xDC;
            // Negative evolve values shrink the sparks and fade them out quickly over their life.
            spark.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -0.30f);
            spark.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -200f);
            spark.WithTerrainCollision = false;
            world.SpawnParticles(spark);

            // Small glow puff (same colour, longer life, fewer instances).
            SimpleParticleProperties glow = new SimpleParticleProperties(
                3f, 5f,
                ColorUtil.ToRgba(140, rgbI[0], rgbI[1], rgbI[2]),
                at.AddCopy(-0.05, -0.05, -0.05),
                at.AddCopy(0.05, 0.05, 0.05),
                new Vec3f(-0.05f, 0.05f, -0.05f),
                new Vec3f(0.05f, 0.25f, 0.05f),
                0.6f, 0f, 0.5f, 0.9f);
            glow.VertexFlags = 0xFF;
            glow.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, 0.6f);
            glow.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -150f);
            world.SpawnParticles(glow);
        }

        /// <summary>
        /// Dark grey puff of smoke shown when the flame goes out.
        /// </summary>
        public void SpawnSmoke(IWorldAccessor world, Vec3d at)
        {
            // Six to ten translucent particles start in a small box at the flame, rise slowly
            // under slight negative gravity and grow as they fade.
            SimpleParticleProperties smoke = new SimpleParticleProperties(
                6f, 10f,
                ColorUtil.ToRgba(90, 60, 58, 56),
                at.AddCopy(-0.08, 0, -0.08),
                at.AddCopy(0.08, 0.10, 0.08),
                new Vec3f(-0.05f, 0.15f, -0.05f),
                new Vec3f(0.05f, 0.4f, 0.05f),
                1.6f, -0.02f, 0.25f, 0.5f);
            smoke.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, 0.8f);
            smoke.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -60f);
            world.SpawnParticles(smoke);
        }
    }

    /// <summary>
    /// Keeps the time until which a <see cref="BlockRelightable"/> stays lit and puts it out afterwards.
    /// </summary>
    public class BlockEntityRelightable : BlockEntity
    {
        /// <summary>
        /// Absolute calendar hours; 0 means no deadline is set.
        /// </summary>
        private double litUntilHours;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server)
            {
                // Expiry is only checked on the server, every 5 seconds, so the flame can last up
                // to 5 seconds past its deadline.
                RegisterGameTickListener(_ => CheckExpiry(), 5000);
            }
        }

        public void LightUntil(double totalHours)
        {
            litUntilHours = totalHours;
            MarkDirty();
        }

        private void CheckExpiry()
        {
            if (Block is not BlockRelightable relightable)
            {
                return;
            }

            if (!relightable.IsLit)
            {
                return;
            }

            // A deadline of 0 counts as expired, so a lit block with no recorded deadline goes out
            // at the next check. Example: a deadline of 106.5 holds while TotalHours is 106.4 and
            // expires at 106.5.
            if (litUntilHours > 0 && Api.World.Calendar.TotalHours < litUntilHours)
            {
                return;
            }

            Block unlit = relightable.GetStateBlock("unlit");
            if (unlit == null) return;
            // The flame position is taken from the lit block before the swap.
            Vec3d flame = relightable.FlamePos(Pos);
            Api.World.BlockAccessor.ExchangeBlock(unlit.Id, Pos);
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
            litUntilHours = 0;
            MarkDirty();

            string fadeSound = relightable.RelightConfig["fadeSound"].AsString(null);
            if (!string.IsNullOrEmpty(fadeSound))
            {
                Api.World.PlaySoundAt(new AssetLocation(fadeSound),
                    flame.X, flame.Y, flame.Z, null, true, 16);
            }
            relightable.SpawnSmoke(Api.World, flame);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetDouble("litUntilHours", litUntilHours);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            litUntilHours = tree.GetDouble("litUntilHours", 0);
        }
    }
}
