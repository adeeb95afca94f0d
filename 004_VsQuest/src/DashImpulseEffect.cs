/*
 * Launches the casting player along their full look direction, pitch included, by sending the
 * launch parameters to that player's client. It then deals stack-scaled internal damage to the
 * caster, adds one decaying stack and shows the count as a status entry. Damage uses the stack
 * count read before this cast's stack is added, so a first cast takes only base damage.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ArcanumLib.Common;
using ArcanumLib.Particles;

namespace VsQuest
{
    /// <summary>
    /// Lao về phía trước với lực cho trước + gây sát thương nội tại được điều chỉnh bởi stack.
    ///
    /// Gây sát thương = baseDmgMin..baseDmgMax (50/50) + (stack × stackDmgMin..stackDmgMax)
    /// Mỗi cast = 1 stack, thêm thời hạn decay.
    /// </summary>
    public class DashImpulseEffect : IAbilityEffect
    {
        public string Type => "DashImpulse";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (!(ctx?.Source is EntityPlayer player) || ctx.Sapi == null) return;

            var launchPower = effect.GetArg<float>("launchPower", 0.45f);
            var vertical = effect.GetArg<float>("vertical", 0.18f);
            var dashDurationMs = effect.GetArg<int>("dashDurationMs", 250);
            var decayMs = effect.GetArg<long>("decayMs", 4000);
            var baseDmgMin = effect.GetArg<float>("baseDmgMin", 0f);
            var baseDmgMax = effect.GetArg<float>("baseDmgMax", 0.5f);
            var stackDmgMin = effect.GetArg<float>("stackDmgMin", 1f);
            var stackDmgMax = effect.GetArg<float>("stackDmgMax", 2f);
            var maxStacks = effect.GetArg<int>("maxStacks", 5);

            var sapi = ctx.Sapi;

            // --- Stack: đọc ngay trước lao ---
            var stacksBefore = state.GetStacks();

            // --- Phát packet lao cho client ---
            var pp = player.Pos;
            // Yaw 0 and pitch 0 give the direction (0, 0, -1); a positive pitch gives a negative Y
            // part.
            var yaw = pp.Yaw;
            var pitch = pp.Pitch;
            var dirX = -Math.Sin(yaw) * Math.Cos(pitch);
            var dirY = -Math.Sin(pitch);
            var dirZ = -Math.Cos(yaw) * Math.Cos(pitch);
            var dir = new Vec3d(dirX, dirY, dirZ);
            dir.Normalize();

            var dashPkt = new DashImpulseClientPacket
            {
                DirX = (float)dir.X,
                DirY = (float)dir.Y,
                DirZ = (float)dir.Z,
                LaunchPower = launchPower,
                Vertical = vertical,
                DurationMs = dashDurationMs
            };
            // Only the caster's client receives this packet; the server does not change the
            // player's motion here.
            sapi.Network.GetChannel("brinevan-itemaction").SendPacket(dashPkt, ctx.Player);

            // --- Sát thương nội tại: ngẫu nhiên 50% min..max, 50% max + stack × (random) ---
            var baseDmg = sapi.World.Rand.NextDouble() < 0.5
                ? baseDmgMin + (float)(sapi.World.Rand.NextDouble() * (baseDmgMax - baseDmgMin))
                : baseDmgMax;

            // With no prior stacks only the base roll applies: half the time it is a uniform value
            // in baseDmgMin..baseDmgMax, otherwise exactly baseDmgMax.
            if (stacksBefore > 0)
            {
                var stackDmg = sapi.World.Rand.NextDouble() < 0.5
                    ? stackDmgMin + (float)(sapi.World.Rand.NextDouble() * (stackDmgMax - stackDmgMin))
                    : stackDmgMax;
                // A single stack roll is multiplied by the capped count: with default args and 7
                // prior stacks, a roll of 1.5 times 5 adds 7.5.
                var appliedStacks = Math.Min(stacksBefore, maxStacks);
                baseDmg += stackDmg * appliedStacks;
            }

            // A negative total becomes 0, and a total of 0.01 or less deals no damage.
            baseDmg = Math.Max(0, baseDmg);

            if (baseDmg > 0.01f)
            {
                // The damage lands on the caster, not on any other entity.
                player.ReceiveDamage(ArcanumLib.Common.DamageHelper.CreateInternal(EnumDamageType.Injury, true), baseDmg);
            }

            // Add stack
            var newStacks = state.AddStacks(1, decayMs);

            // --- Hiệu ứng tiếng lao ---
            sapi.World.PlaySoundAt(new AssetLocation("game", "sounds/effect/translocate-active.ogg"),
                player.Pos.X, player.Pos.Y, player.Pos.Z, null, false, 16, 0.5f);

            // The status entry lasts as long as the stack decay (4000 ms gives 4 s) and shows the
            // count returned by AddStacks.
            var durationSec = decayMs / 1000f;
            var defaultAbyssName = StatusEffectHelper.ResolveDebuffKey(null, "abyssshard", "Abyss Shard");
            StatusEffectHelper.Register(
                sapi: sapi,
                playerUid: ctx.Player?.PlayerUID,
                abilityCode: "abyssshard",
                displayName: defaultAbyssName,
                iconSymbol: "✦",
                colorHex: "#8B5CF6",
                durationSec: durationSec,
                stackCount: newStacks);
        }
    }
}
