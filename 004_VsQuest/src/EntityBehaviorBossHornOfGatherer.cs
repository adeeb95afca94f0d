/*
 * Server-side boss behavior that waits until the boss's health falls to a set fraction and any
 * cooldown has passed, then marks one random living online player nearby in the boss's dimension
 * for a fixed time. While a mark is active, each tick checks whether it has expired or the target
 * is gone, draws particles from the boss to the target, and every 400 ms pushes matching mobs
 * toward the target and raises their walk speed. Clearing the mark undoes those mob changes,
 * removes the player's status effect and starts the cooldown. Without a server API, ticks do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using ArcanumLib.Compat;
using ArcanumLib.Particles;
using ArcanumLib.Data;
using VsQuest.Services;

namespace VsQuest
{
    public class EntityBehaviorBossHornOfGatherer : EntityBehavior
    {
        float threshold;
        float callRadius;
        float durationMs;
        float cooldownMs;
        float pullForce;
        float speedBoost;
        string[] mobCodes;
        string sound;
        float soundRange;
        string debuffNameKey = "";
        string hudIcon = "♫";
        string hudColor = "#C49A3C";

        long markEndMs;
        long cooldownEndMs;
        long lastPullMs;
        long lastParticleMs;
        string markedUid;
        /// <summary>
        /// Set when the health check fires and reset only by ClearMark, so no new mark is picked
        /// while it is true.
        /// </summary>
        bool triggered;
        /// <summary>
        /// Tracks every mob pulled during the current mark, so ClearMark can reset mobs that have
        /// since left callRadius.
        /// </summary>
        readonly HashSet<EntityAgent> pulledMobs = new HashSet<EntityAgent>();

        ICoreServerAPI sapi;

        public EntityBehaviorBossHornOfGatherer(Entity entity) : base(entity) { }
        public override string PropertyName() => "bosshornofgatherer";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            // Each default applies when the attribute is missing or attributes is null.
            threshold    = attributes?["threshold"].AsFloat(0.55f) ?? 0.55f;
            callRadius   = attributes?["callRadius"].AsFloat(25f) ?? 25f;
            durationMs   = attributes?["durationMs"].AsFloat(6000f) ?? 6000f;
            cooldownMs   = attributes?["cooldownMs"].AsFloat(22000f) ?? 22000f;
            pullForce    = attributes?["pullForce"].AsFloat(0.15f) ?? 0.15f;
            speedBoost   = attributes?["speedBoost"].AsFloat(0.25f) ?? 0.25f;
            sound        = attributes?["sound"].AsString("game:sounds/creature/locust/saw") ?? "game:sounds/creature/locust/saw";
            soundRange   = attributes?["soundRange"].AsFloat(36f) ?? 36f;
            debuffNameKey = attributes?["debuffNameKey"].AsString("") ?? "";
            hudIcon      = attributes?["hudIcon"].AsString("♫") ?? "♫";
            hudColor     = attributes?["hudColor"].AsString("#C49A3C") ?? "#C49A3C";

            var codes = attributes?["mobCodes"].AsArray<string>(null, "game");
            // A missing or empty list falls back to the defaults; entries are matched as
            // substrings of the mob code, so "melnevio:" matches any code containing that text.
            mobCodes = (codes != null && codes.Length > 0)
                ? codes
                : new[] { "giant-scarab", "mummy", "melnevio:" };

            sapi = entity.Api as ICoreServerAPI;
        }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (sapi == null || !entity.Alive) return;

            long now = sapi.World.ElapsedMilliseconds;

            if (!triggered && now >= cooldownEndMs)
            {
                var hp = entity.GetBehavior<EntityBehaviorHealth>();
                // The MaxHealth check avoids dividing by zero. Example: at 50 of 100 health the
                // ratio 0.5 is at or below the default 0.55, so the ability fires.
                if (hp != null && hp.MaxHealth > 0f && (hp.Health / hp.MaxHealth) <= threshold)
                {
                    triggered = true;
                    PickMark(now);
                }
            }

            if (string.IsNullOrEmpty(markedUid)) return;

            // Expiry is checked before the target lookup, so an expired mark is cleared even if
            // the player is offline.
            if (now >= markEndMs)
            {
                ClearMark(now);
                return;
            }

            var target = QuestOnlinePlayers.GetByUid(markedUid);
            // A target that logged out, died or changed dimension ends the mark early, and the
            // cooldown still starts.
            if (target?.Entity == null || !target.Entity.Alive ||
                target.Entity.Pos.Dimension != entity.Pos.Dimension)
            {
                ClearMark(now);
                return;
            }

            Vec3d markPos = target.Entity.Pos.XYZ;
            // Particles and pulls each have their own 400 ms timer; PickMark zeroes both so the
            // first tick of a mark does both at once.
            if (now - lastParticleMs >= 400)
            {
                lastParticleMs = now;
                QuestParticleUtils.SpawnThemedAuraRing(sapi, entity, entity.Pos.XYZ, 3f, 8, 0.2f);
                ParticleUtils.SpawnLine(sapi, entity.Pos.XYZ.Add(0, 1.4, 0), markPos.Add(0, 1.0, 0),
                    QuestParticleUtils.GetThemedColor(entity), 8, 0.3f);
            }

            if (now - lastPullMs >= 400)
            {
                lastPullMs = now;
                PullMobs(markPos);
            }
        }

        void PickMark(long now)
        {
            var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, 40f, 40f)
                .Where(p => p.Entity != null && p.Entity.Alive &&
                            p.Entity.Pos.Dimension == entity.Pos.Dimension)
                .ToArray();
            // With no candidate, markedUid stays empty and no mark or sound is produced.
            if (players.Length == 0) return;

            int pick = sapi.World.Rand.Next(players.Length);
            var player = players[pick];
            markedUid = player.PlayerUID;
            // Example: with the default 6000 ms at now = 10000, the mark ends at 16000 and the HUD
            // entry lasts 6 seconds.
            markEndMs = now + (long)durationMs;
            lastPullMs = 0;
            lastParticleMs = 0;
            StatusEffectHelper.RegisterBossAbility(
                sapi, player.PlayerUID, "bosshornofgatherer",
                StatusEffectHelper.ResolveDebuffKey(debuffNameKey, "horn-of-gatherer", "Horn of the Gatherer"),
                hudIcon, hudColor, durationMs / 1000f);

            TryPlaySound(sound);
        }

        void PullMobs(Vec3d markPos)
        {
            // callRadius is used as both the horizontal and vertical range; the boss itself is
            // excluded.
            var mobs = sapi.World.GetEntitiesAround(markPos, callRadius, callRadius)
                .OfType<EntityAgent>()
                .Where(e => e != null && e.Alive && e != entity &&
                            e.Pos.Dimension == entity.Pos.Dimension &&
                            MatchesMobCode(e))
                .ToList();

            foreach (var mob in mobs)
            {
                Vec3d dir = markPos - mob.Pos.XYZ;
                // Zeroing Y keeps the pull horizontal.
                dir.Y = 0;
                double len = dir.Length();
                // Skips mobs already at the mark, where normalizing would divide by almost zero.
                if (len < 0.01) continue;
                // Example: an offset of (3, 0, 4) has length 5, normalizes to (0.6, 0, 0.8) and
                // with pullForce 0.15 becomes (0.09, 0, 0.12).
                dir = dir.Mul(1.0 / len).Mul(pullForce);

                // The direction goes into the mob's knockback attributes, marked dirty so the
                // change is synced.
                mob.SetAndMarkDirty("kbdirX", dir.X);
                mob.SetAndMarkDirty("kbdirY", 0.0);
                mob.SetAndMarkDirty("kbdirZ", dir.Z);
                mob.SetAndMarkDirty("onHurt", 0.01f);

                // The walk-speed modifier is keyed by the ability name, so repeated pulls
                // overwrite it and ClearMark can remove exactly this entry.
                mob.Stats?.Set("walkspeed", "bosshornofgatherer", speedBoost, true);
                pulledMobs.Add(mob);
            }
        }

        bool MatchesMobCode(EntityAgent mob)
        {
            string code = mob.Code?.ToString() ?? string.Empty;
            // Case-insensitive substring match against every configured code.
            return mobCodes.Any(c => code.Contains(c, StringComparison.OrdinalIgnoreCase));
        }

        void ClearMark(long now)
        {
            if (!string.IsNullOrEmpty(markedUid))
                StatusEffectHelper.RemoveByAbility(sapi, markedUid, "bosshornofgatherer");

            // Resets knockback and speed for matching mobs within callRadius of the boss and for
            // every mob pulled during the mark.
            var mobs = sapi.World.GetEntitiesAround(entity.Pos.XYZ, callRadius, callRadius)
                .OfType<EntityAgent>()
                .Where(MatchesMobCode)
                .Union(pulledMobs)
                .ToList();
            foreach (var mob in mobs)
            {
                mob.SetAndMarkDirty("kbdirX", 0.0);
                mob.SetAndMarkDirty("kbdirY", 0.0);
                mob.SetAndMarkDirty("kbdirZ", 0.0);
                mob.SetAndMarkDirty("onHurt", 0f);
                mob.Stats?.Remove("walkspeed", "bosshornofgatherer");
            }

            pulledMobs.Clear();
            markedUid = null;
            triggered = false;
            // Example: cleared at 16000 with the default 22000 ms cooldown, the health check
            // resumes at 38000.
            cooldownEndMs = now + (long)cooldownMs;
        }

        void TryPlaySound(string sound)
        {
            // A blank sound setting turns the sound off.
            if (string.IsNullOrWhiteSpace(sound)) return;
            try
            {
                BossEffectPlayer.PlaySoundAt(sapi, entity.Pos.XYZ, sound, soundRange, 0.5f);
            }
            catch (Exception ex)
            {
                // Playback errors are logged and swallowed so they cannot abort PickMark.
                QuestLog.Warning("bosses/boss-combat", "[HornOfGatherer] PlaySound failed: {0}", ex);
            }
        }
    }
}
