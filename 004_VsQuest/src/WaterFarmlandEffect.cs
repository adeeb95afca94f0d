/*
 * Waters dry farmland around the caster with a staggered rain animation. Apply reads size and
 * timing parameters and gets candidate blocks from FindDry, nearest first. It registers one
 * callback per block, i*stepMs after activation. Each callback spawns drops and a splash, plays
 * the watering sound on every fourth block, and registers a second callback FallSec later that
 * waters the soil.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Area effect: a sweep of rain particles falling onto every dry farmland block around the
    /// player, nearest first; each block is watered once its drops have landed.
    /// Args: particleColor, width, down, up, stepMs.
    /// </summary>
    public class WaterFarmlandEffect : ActiveAbilityEffectBase
    {
        public override string Type => "WaterFarmland";

        /// <summary>
        /// One value serves as the drop lifetime, the splash delay and the watering delay, which
        /// keeps the moisture change in step with the landing drops.
        /// </summary>
        private const float FallSec = 0.45f;

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (!(ctx?.Source is EntityPlayer ep) || !(ep.Player is IServerPlayer player) || ctx.Sapi == null) return;
            ICoreServerAPI sapi = ctx.Sapi;

            float width = GetParam(ctx, effect, "width", 7f);
            int down = (int)GetParam(ctx, effect, "down", 3f);
            int up = (int)GetParam(ctx, effect, "up", 2f);
            // stepMs is clamped to at least 10. For 20 blocks at 40 ms, the last block starts at
            // 760 ms and is watered at about 1210 ms.
            int stepMs = Math.Max(10, (int)GetParam(ctx, effect, "stepMs", 40f));
            int water = ParseColor(effect?.GetArg<string>("particleColor", ""));
            // A result of -1 from ParseColor selects the built-in water color.
            if (water == -1) water = ColorUtil.ToRgba(200, 230, 170, 90);

            List<BlockPos> positions = FindDry(sapi, player, ep.Pos.XYZ, width, down, up);
            for (int i = 0; i < positions.Count; i++)
            {
                BlockPos pos = positions[i];
                // Sound plays on blocks 0, 4, 8 and so on, starting with the nearest.
                bool withSound = i % 4 == 0;
                sapi.Event.RegisterCallback(_ =>
                {
                    Rain(sapi, pos, water);
                    if (withSound)
                        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/watering"), pos.X + 0.5, pos.Y + 1, pos.Z + 0.5, null, true, 16f, 0.5f);
                    sapi.Event.RegisterCallback(__ =>
                    {
                        // The block entity is fetched again at watering time, so a block that is
                        // no longer soil is skipped.
                        if (sapi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntitySoilNutrition soil) soil.WaterFarmland(2f);
                    }, (int)(FallSec * 1000));
                }, i * stepMs);
            }
        }

        private static void Rain(ICoreServerAPI sapi, BlockPos pos, int color)
        {
            // Drops start 3.2 to 3.6 above pos.Y and fall 4.4 to 5 blocks per second with no
            // gravity. Over 0.45 s they cover about 2 to 2.25 blocks.
            double topY = pos.Y + 3.2;
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(14, 18).Color(color)
                .Position(new Vec3d(pos.X + 0.1, topY, pos.Z + 0.1), new Vec3d(pos.X + 0.9, topY + 0.4, pos.Z + 0.9))
                .Velocity(new Vec3f(0f, -5f, 0f), new Vec3f(0f, -4.4f, 0f))
                .Life(FallSec).Gravity(0f)
                .Size(0.18f, 0.1f).Quad()
                .Build());

            // The splash sits on the block's top face and is delayed by FallSec so it appears when
            // the drops arrive.
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(6, 8).Color(color)
                .Position(new Vec3d(pos.X + 0.2, pos.Y + 1.02, pos.Z + 0.2), new Vec3d(pos.X + 0.8, pos.Y + 1.05, pos.Z + 0.8))
                .Velocity(new Vec3f(-0.6f, 0.8f, -0.6f), new Vec3f(0.6f, 1.4f, 0.6f))
                .Life(0.4f).Gravity(1f)
                .Size(0.14f, 0.08f).Delay(FallSec).Quad()
                .Build());
        }

        /// <summary>
        /// Scans a square of round(width) blocks centred on the caster's block. With X 10.3 and
        /// width 7, startX is ceil(6.3) = 7, giving x from 7 to 13. Layers run from floor(Y)-down
        /// to floor(Y)+up inclusive.
        /// </summary>
        public static List<BlockPos> FindDry(ICoreServerAPI sapi, IServerPlayer player, Vec3d at, float width, int down, int up)
        {
            var findings = new List<BlockPos>();
            IBlockAccessor accessor = sapi.World.BlockAccessor;
            int span = Math.Max(1, (int)Math.Round(width));
            int startX = (int)Math.Ceiling(at.X - width / 2 - 0.5);
            int startZ = (int)Math.Ceiling(at.Z - width / 2 - 0.5);
            int rootY = (int)Math.Floor(at.Y);
            for (int y = rootY - down; y <= rootY + up; y++)
            {
                for (int x = startX; x < startX + span; x++)
                {
                    for (int z = startZ; z < startZ + span; z++)
                    {
                        var pos = new BlockPos(x, y, z);
                        // Skips non-soil blocks, soil with moisture of 0.95 or more, and blocks
                        // where the claims deny the player use access.
                        if (!(accessor.GetBlockEntity(pos) is BlockEntitySoilNutrition soil) || soil.MoistureLevel >= 0.95f) continue;
                        if (!sapi.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.Use)) continue;
                        findings.Add(pos);
                    }
                }
            }
            // Sorts by squared distance from the caster, which sets the outward order of the
            // staggered callbacks.
            findings.Sort((a, b) => a.DistanceSqTo(at.X, at.Y, at.Z).CompareTo(b.DistanceSqTo(at.X, at.Y, at.Z)));
            return findings;
        }
    }
}
