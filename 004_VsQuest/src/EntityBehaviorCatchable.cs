/*
 * Turns a player's hit on this entity into a single catch, handled on the server. Initialize reads
 * the currency and message keys from the behavior's attributes. OnEntityReceiveDamage then zeroes
 * damage from non-player sources. On the first hit traced to a server player, it awards the
 * currencies through PlayerProgressionSystem, plays an optional sound and a particle burst, and
 * sends an optional localized message. It then reports the interaction to AchievementSystem and
 * removes the entity. The catch value, sound and spark colour are read from the entity type's own
 * attributes rather than the behavior's.
 */
using ArcanumLib.Common;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using VsQuest.Achievements;
using VsQuest.Systems.Reputation;

namespace VsQuest
{
    // A friendly creature (e.g. wisp) whose death is the catch: a player
    // hitting it removes it without damage, and the player is awarded the
    // configured quest currency. Server-authoritative.
    public class EntityBehaviorCatchable : EntityBehavior
    {
        /// <summary>
        /// Currency codes and the lang key come from the behavior attributes; a null or blank one
        /// is skipped when the reward is paid.
        /// </summary>
        string currency, pointsCurrency, messageKey;
        /// <summary>
        /// Set on the first successful catch so further damage events arriving before removal
        /// cannot pay out again.
        /// </summary>
        bool caught;

        public EntityBehaviorCatchable(Entity entity) : base(entity) { }
        public override string PropertyName() => "catchable";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            currency = attributes["currency"].AsString(null);
            pointsCurrency = attributes["pointsCurrency"].AsString(null);
            messageKey = attributes["messageLangKey"].AsString(null);
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (caught || entity.Api.Side != EnumAppSide.Server) return;
            // Prefers the cause entity over the direct source, so a projectile's shooter can count
            // as the catcher.
            var causeEntity = damageSource?.GetCauseEntity() ?? damageSource?.SourceEntity;
            if (!(causeEntity is EntityPlayer ep))
            {
                // Anything that is not a player leaves the creature unharmed.
                damage = 0f;
                return;
            }
            if (!(ep.Player is IServerPlayer player)) return;

            // Flagged before any reward work so that a re-entrant damage call returns at the guard
            // above.
            caught = true;
            damage = 0f;
            var sapi = (ICoreServerAPI)entity.Api;

            var attrs = entity.Properties.Attributes;
            // The catch value is clamped to at least 1: a missing attribute gives 1, and a
            // wispValue of 0 or -3 also becomes 1.
            int value = Math.Max(1, attrs?["wispValue"].AsInt(1) ?? 1);

            var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            // If the progression system is absent, no currency is paid and no reward is logged,
            // but the effects, message and removal below still happen.
            if (progression != null)
            {
                RewardLog.Received(player, "Wisp catch", $"{value} {currency}" + (string.IsNullOrWhiteSpace(pointsCurrency) ? "" : $" + {value} {pointsCurrency}"));
                if (!string.IsNullOrWhiteSpace(currency))
                    progression.AddCurrency(player.PlayerUID, currency, value);
                if (!string.IsNullOrWhiteSpace(pointsCurrency))
                    progression.AddCurrency(player.PlayerUID, pointsCurrency, value);
            }

            // Effects are centred halfway up the selection box rather than at the entity's feet.
            var pos = entity.Pos.XYZ.Add(0, entity.SelectionBox.Y2 / 2f, 0);

            var sound = attrs?["catchSound"].AsString(null);
            if (!string.IsNullOrWhiteSpace(sound))
                sapi.World.PlaySoundAt(new AssetLocation(sound), pos.X, pos.Y, pos.Z, null, true, 16, 0.8f);

            // The colour array is read as red, green, blue with full alpha, so a configured array
            // needs at least three entries.
            var sparkColor = attrs?["sparkColor"].AsArray<int>(null) ?? new[] { 200, 255, 220 };
            // The particle counts scale with the value; for value 1 the two quantity arguments are
            // 20 and 27, and for value 5 they are 28 and 39.
            var spark = new SimpleParticleProperties(
                18 + value * 2, 24 + value * 3,
                ColorUtil.ToRgba(255, sparkColor[0], sparkColor[1], sparkColor[2]),
                pos.AddCopy(-0.15, -0.15, -0.15), pos.AddCopy(0.15, 0.15, 0.15),
                new Vec3f(-1.2f, -0.4f, -1.2f), new Vec3f(1.2f, 1.6f, 1.2f),
                0.8f, -0.05f, 0.15f, 0.4f, EnumParticleModel.Quad)
            { VertexFlags = 255, SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.35f), OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -220) };
            sapi.World.SpawnParticles(spark);

            if (!string.IsNullOrWhiteSpace(messageKey))
                player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(player.LanguageCode, messageKey, value), EnumChatType.Notification);

            // The achievement system gets the entity code as a string, or null if the entity has
            // no code.
            sapi.ModLoader.GetModSystem<AchievementSystem>(true)?.Events?.OnInteract(player, entity.Code?.ToString());

            // Removed rather than killed, using the Removed despawn reason.
            entity.Die(EnumDespawnReason.Removed);
        }
    }
}
