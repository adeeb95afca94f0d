using System;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Plays sounds and manages screen‑shake for boss effects.
    /// </summary>
    internal static class BossEffectPlayer
    {
        /// <summary>
        /// Plays a sound attached to a boss entity (follows the entity).
        /// </summary>
        /// <param name="sapi">Server API instance.</param>
        /// <param name="source">The boss entity emitting the sound.</param>
        /// <param name="sound">Asset path to the sound (e.g., "sounds/anubis/dash").</param>
        /// <param name="range">Maximum audible range in blocks.</param>
        public static void PlaySound(ICoreServerAPI sapi, Entity source, string sound, float range = 24f, float volume = 0.35f)
        {
            // A blank sound path plays nothing; it is not an error.
            if (sapi == null || source == null || string.IsNullOrWhiteSpace(sound)) return;
            var loc = AssetLocation.Create(sound, "game").WithPathPrefixOnce("sounds/");
            if (loc == null) return;

            // Random pitch in [0.75, 1.25). For example, NextDouble 0.5 gives 1.0.
            var pitch = (float)sapi.World.Rand.NextDouble() * 0.5f + 0.75f;
            try
            {
                // An optional per-entity pitch multiplier. Values at or below zero, or within
                // 0.0001 of 1, are ignored. For example, 0.8 turns a pitch of 1.0 into 0.8, which
                // can fall outside the random range.
                var extraAttr = source.Properties?.Attributes?["vsquestSoundPitchMul"].AsFloat(1f);
                var extra = extraAttr.GetValueOrDefault(1f);
                if (extra > 0 && Math.Abs(extra - 1f) > 0.0001f)
                {
                    pitch *= extra;
                }
            }
            catch (Exception __ex)
            {
                // A failed multiplier read only logs. The sound still plays with the unscaled
                // pitch.
                QuestLog.Warning("bosses/boss-combat", "[BossEffectPlayer] non-critical operation failed: {0}", __ex);
            }

            // A range of zero or less falls back to 64 blocks, not to the 24 default.
            var sndRange = range > 0 ? range : 64f;
            var sndVolume = volume;
            try
            {
                // The volume multiplier follows the same rules as pitch. For example, 2 turns 0.35
                // into 0.7.
                var extraAttr = source.Properties?.Attributes?["vsquestSoundVolumeMul"].AsFloat(1f);
                var extra = extraAttr.GetValueOrDefault(1f);
                if (extra > 0 && Math.Abs(extra - 1f) > 0.0001f)
                {
                    sndVolume *= extra;
                }
            }
            catch (Exception __ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BossEffectPlayer] non-critical operation failed: {0}", __ex);
            }

            var sndAttr = new SoundAttributes
            {
                Location = loc,
                Range = sndRange,
                Volume = new Vintagestory.API.MathTools.NatFloat(sndVolume, 0f, Vintagestory.API.MathTools.EnumDistribution.UNIFORM),
                Pitch = new Vintagestory.API.MathTools.NatFloat(pitch, 0f, Vintagestory.API.MathTools.EnumDistribution.UNIFORM),
                Type = EnumSoundType.Sound
            };
            try
            {
                // Passing the entity attaches the sound to it. Playback failures are logged and
                // never thrown to the boss behaviour.
                sapi.World.PlaySoundAt(sndAttr, source, null, 1f);
            }
            catch (Exception ex2)
            {
                QuestLog.Error("bosses/boss-combat", $"[BossEffectPlayer] Exception in PlaySound: {ex2}");
            }
        }

        /// <summary>
        /// Plays a sound at a static position (does not follow an entity).
        /// </summary>
        /// <param name="sapi">Server API instance.</param>
        /// <param name="pos">World position where the sound is played.</param>
        /// <param name="sound">Asset path to the sound.</param>
        /// <param name="range">Maximum audible range.</param>
        public static void PlaySoundAt(ICoreServerAPI sapi, Vec3d pos, string sound, float range = 24f, float volume = 0.35f)
        {
            if (sapi == null || pos == null || string.IsNullOrWhiteSpace(sound)) return;
            var loc = AssetLocation.Create(sound, "game").WithPathPrefixOnce("sounds/");
            if (loc == null) return;
            // Same pitch spread as PlaySound, but entity multipliers are not applied here.
            var pitch = (float)sapi.World.Rand.NextDouble() * 0.5f + 0.75f;
            sapi.World.PlaySoundAt(loc, pos.X, pos.Y, pos.Z, null, pitch, range, volume);
        }

        /// <summary>
        /// Sends a screen‑shake packet to all nearby players.
        /// </summary>
        /// <param name="sapi">Server API instance.</param>
        /// <param name="source">The entity causing the shake (used for position).</param>
        /// <param name="intensity">Shake strength (0 = none, higher = stronger).</param>
        /// <param name="range">Maximum distance to receive the shake.</param>
        public static void SendScreenShake(ICoreServerAPI sapi, Entity source, float intensity, float range = 30f)
        {
            // Zero or negative intensity sends nothing.
            if (sapi == null || source == null || intensity <= 0f) return;
            // Every shake lasts a fixed 500 ms whatever the intensity.
            var pkt = new ScreenShakePacket { Intensity = intensity, DurationMs = 500f };
            var chan = sapi.Network.GetChannel("brinevan:combat");
            // If the channel is not registered, the shake is skipped silently.
            if (chan == null) return;

            var sp = source.Pos.XYZ;
            var rangeSq = range * range;

            var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, sp, range, range);
            IServerPlayer firstRef = default;
            foreach (var p in players)
            {
                if (p?.Entity == null) continue;
                if (p == null) { continue; }
                firstRef = p;
                var d = p.Entity.Pos.XYZ.SquareDistanceTo(sp);
                // Squared distance is compared against range squared, so no square root is taken.
                // For example, range 30 accepts up to 900.
                if (d > rangeSq) continue;
                // Packets go to one player at a time, only to those that passed the distance
                // check.
                chan.SendPacket(pkt, new[] { firstRef });
            }
        }
    }
}
