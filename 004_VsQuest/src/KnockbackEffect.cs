/*
 * Pushes agents away from a center point, then plays a sound, spawns a particle burst and
 * optionally sends a chat notice. The center is the context's target position, or else the
 * source's position. Explicit context targets are used only if at least one is an agent other than
 * the source; otherwise every living entity within radius of the center is gathered. Sound,
 * particles and message each run in their own try block, so a failure is logged and the later
 * steps still run.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Core;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Applies radial knockback around the target position (or the source) and plays sound / particles.
    /// Args: radius, knockbackPower, knockbackY, sound, optional messageLangKey.
    /// </summary>
    public class KnockbackEffect : IAbilityEffect
    {
        public string Type => "Knockback";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source == null || ctx.Sapi == null) return;
            float radius = effect.GetArg("radius", "explosionRadius", 12f);
            float knockbackPower = effect.GetArg("knockbackPower", "knockbackStrength", 1.5f);
            string sound = effect.GetArg("sound", "game:sounds/effect/rockslide.ogg");
            string msgKey = effect.GetArg("messageLangKey", "");
            var source = ctx.Source;
            var sapi = ctx.Sapi;
            Vec3d pos = ctx.Targets?.Position ?? source.Pos?.XYZ;
            if (pos == null) return;
            var targets = ctx.Targets?.Targets;
            List<Entity> list = null;
            // Explicit targets skip the radius and alive filters that the area scan applies.
            if (targets != null && targets.Length > 0)
            {
                list = new List<Entity>(targets);
            }
            if (list == null || !HasKnockbackableTarget(list, source))
            {
                list = new List<Entity>(sapi.World.GetEntitiesAround(
                    pos,
                    radius,
                    radius,
                    (e) => e != null && e.Alive && !(e.EntityId == source.EntityId)));
            }
            if (list != null)
            {
                float knockbackY = effect.GetArg("knockbackY", 0.3f);
                foreach (var entity in list)
                {
                    if (entity?.Pos == null) continue;
                    if (entity.EntityId == source.EntityId) continue;
                    // The source and anything that is not an agent are skipped even when they are
                    // in the list.
                    if (entity is not EntityAgent) continue;
                    Vec3d dir = entity.Pos.XYZ.Sub(pos);
                    // An entity exactly on the center has no direction, so it is pushed along +X.
                    if (dir.Length() < 0.001) dir = new Vec3d(1, 0, 0);
                    dir.Normalize();
                    float knockbackRes = entity.Properties?.KnockbackResistance ?? 0f;
                    // Resistance scales the push. With resistance 0 and power 1.5, km = 0.3 × 1.5
                    // = 0.45; resistance 1 or more gives 0.
                    float km = GameMath.Clamp((1f - knockbackRes) * 0.3f, 0f, 1f) * knockbackPower;
                    // Y is overwritten after normalizing, so the vertical push is knockbackY × km
                    // (0.3 × 0.45 = 0.135 with the defaults). The horizontal part keeps the
                    // normalized components, so it shrinks for entities high above the center.
                    dir.Y = knockbackY;
                    dir.Mul(km);
                    if (entity is EntityPlayer ep)
                    {
                        Vec3d playerVelocity = dir.Clone();
                        // Players receive the velocity divided by 3.5, so 0.45 becomes about
                        // 0.129.
                        playerVelocity.X /= 3.5;
                        playerVelocity.Y /= 3.5;
                        playerVelocity.Z /= 3.5;
                        BossBehaviorUtils.ApplyPlayerKnockback(ep, playerVelocity, 1e9);
                    }
                    else
                        BossBehaviorUtils.ApplyEntityKnockback((EntityAgent)entity, dir, 0.01f, true, 1e9);
                    entity.AnimManager?.StartAnimation("hurt");
                }
            }
            try
            {
                sapi.World.PlaySoundAt(AssetLocation.Create(sound, "game"), pos.X, pos.Y, pos.Z, null, false, 24, 1f);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[KnockbackEffect] PlaySoundAt failed: {0}", ex);
            }
            try
            {
                // Particles fill a box one radius wide and one block tall, centered on the center
                // point.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(32, 40)
                    .Color(ColorUtil.ColorFromRgba(255, 180, 80, 255))
                    .Position(pos.AddCopy(-radius * 0.5, 0, -radius * 0.5), pos.AddCopy(radius * 0.5, 1, radius * 0.5))
                    .Velocity(new Vec3f(-0.5f, 0.2f, -0.5f), new Vec3f(0.5f, 0.6f, 0.5f))
                    .Life(2f)
                    .Gravity(-0.03f)
                    .Size(0.2f, 0.5f)
                    .Quad()
                    .Build());
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[KnockbackEffect] SpawnParticles failed: {0}", ex);
            }
            // The message goes only to the context's player, localized to that player's language
            // code.
            if (!string.IsNullOrWhiteSpace(msgKey) && ctx.Player != null)
            {
                try
                {
                    string msg = LocalizationUtils.GetL(ctx.Player.LanguageCode, msgKey);
                    sapi.SendMessage(ctx.Player, GlobalConstants.GeneralChatGroup, msg,
                        EnumChatType.Notification);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[KnockbackEffect] SendMessage failed: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Returns true if any listed entity is an agent other than the source. The caller uses
        /// this to decide whether to fall back to the area scan.
        /// </summary>
        private static bool HasKnockbackableTarget(List<Entity> targets, Entity source)
        {
            foreach (var e in targets)
            {
                if (e is EntityAgent && e.EntityId != source?.EntityId)
                    return true;
            }
            return false;
        }
    }
}
