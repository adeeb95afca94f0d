/*
 * Runs a boss ability that freezes the boss, telegraphs a wind-up, then releases cursed notes on a
 * fixed cadence; each note circles the boss and explodes after a fuse, damaging and slowing nearby
 * players. ActivateAbility sets the timing fields and clears note state. OnAbilityTick then drives
 * the wind-up, the note spawns, the orbits and the detonations, and returns false once time runs
 * out, the boss dies or enough damage has been taken. StopAbility removes the slow and status
 * effect from players and discards any notes still pending. All three methods share activeStage,
 * the notes list and the timing fields.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossCurseSong : BossAbilityBase
    {
        /// <summary>
        /// Key returned by CooldownKey, under which the cooldown start is tracked.
        /// </summary>
        private const string LastCurseSongKey = "brinevan:bosscursesong:lastMs";

        private class SongStage : BossAbilityStage
        {
            /// <summary>
            /// Total number of cursed notes that drift around the boss. Each note has its own
            /// explosion time, so they don't all detonate at once.
            /// </summary>
            public int noteCount;

            /// <summary>Ring radius the notes orbit the boss at. Wider gives more dodge room.</summary>
            public float noteOrbitRadiusMin;
            /// <summary>
            /// SpawnNote picks each note's radius uniformly between noteOrbitRadiusMin and this
            /// value.
            /// </summary>
            public float noteOrbitRadiusMax;

            /// <summary>Milliseconds a note lingers before exploding. Short triggers a panic decision fast.</summary>
            public float noteFuseMs;

            /// <summary>Cadence at which new notes appear during the song phase.
            /// Lower for a denser field.</summary>
            public float noteSpawnIntervalMs;

            /// <summary>
            /// Used both as the player search extent and as the spherical hit distance in
            /// ExplodeNote; the damage is scaled by ApplyDamageMultiplier before it is applied.
            /// </summary>
            public float explosionRadius;
            public float explosionDamage;

            /// <summary>How long the song phase runs before the boss returns to combat.</summary>
            public float durationSec;

            /// <summary>Telegraph before the song begins, in ms.</summary>
            public float windupMs;

            /// <summary>Damage taken since the cast began that interrupts (song is broken). Per-stage.</summary>
            public float interruptDamage;

            /// <summary>Movement slow applied to players caught in any note explosion. 0 to disable.</summary>
            public float slowFactor;

            /// <summary>
            /// A blank explosionSound skips the blast sound; animation is passed to
            /// TryPlayAnimation when the cast starts.
            /// </summary>
            public string explosionSound;
            public string animation;
            /// <summary>
            /// The base fields are read first, then each song field with its default, so a stage
            /// with no overrides gets 6 notes, a 2000 ms fuse and a 900 ms interval.
            /// </summary>
            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                noteCount = json["noteCount"].AsInt(6);
                noteOrbitRadiusMin = json["noteOrbitRadiusMin"].AsFloat(5f);
                noteOrbitRadiusMax = json["noteOrbitRadiusMax"].AsFloat(12f);
                noteFuseMs = json["noteFuseMs"].AsFloat(2000f);
                // Fuse and spawn interval are floored at 500 ms, so a configured value of 200
                // becomes 500.
                if (noteFuseMs < 500f) noteFuseMs = 500f;
                noteSpawnIntervalMs = json["noteSpawnIntervalMs"].AsFloat(900f);
                if (noteSpawnIntervalMs < 500f) noteSpawnIntervalMs = 500f;
                explosionRadius = json["explosionRadius"].AsFloat(2.8f);
                explosionDamage = BossDamageTuning.Float(json["explosionDamageLevel"], json["explosionDamage"], 18f);
                durationSec = json["durationSec"].AsFloat(12f);
                windupMs = json["windupMs"].AsFloat(1200f);
                interruptDamage = BossDamageTuning.Float(json["interruptDamageLevel"], json["interruptDamage"], 35f);
                slowFactor = json["slowFactor"].AsFloat(0.3f);
                // sound and soundRange are inherited stage fields; this sound plays once, when the
                // wind-up ends.
                sound = json["sound"].AsString("melnevio:duat/duat-curse-singing-mummy-cursed-chant");
                soundRange = json["soundRange"].AsFloat(36f);
                explosionSound = json["explosionSound"].AsString("game:sounds/effect/largeexplosion");
                animation = json["animation"].AsString("cast");
            }
        }

        /// <summary>
        /// Runtime state for one orbiting note. ExplodeMs is its spawn time plus the stage fuse,
        /// and Exploded marks it for removal on the next tick.
        /// </summary>
        private class CurseNote
        {
            public long SpawnMs;
            public long ExplodeMs;

            /// <summary>Center of the note's orbit; follows the boss each tick.</summary>
            public Vec3d OrbitCenter;
            /// <summary>
            /// Angle in radians around OrbitCenter, advanced every tick by the drift rate.
            /// </summary>
            public double OrbitAngle;
            public float OrbitRadius;

            public bool Exploded;
            /// <summary>
            /// Shadow for the preview note spawned during wind-up, Arcane for song notes.
            /// </summary>
            public int Color;
        }

        private System.Collections.Generic.List<SongStage> stages = new System.Collections.Generic.List<SongStage>();
        private readonly List<CurseNote> notes = new List<CurseNote>();
        /// <summary>
        /// UIDs of every player who received the slow, so StopAbility can remove it even from
        /// players outside its 64-block search.
        /// </summary>
        private readonly HashSet<string> slowedPlayerUids = new HashSet<string>();

        private SongStage? activeStage;
        private long activeStartMs;
        /// <summary>
        /// windupEndMs is the start plus windupMs, and abilityEndMs adds durationSec on top; with
        /// the defaults, the ability ends 1200 + 12000 = 13200 ms after the start.
        /// </summary>
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// Health snapshot at activation; the interrupt check compares the current health against
        /// it every tick.
        /// </summary>
        private float startHealth;
        private long nextNoteSpawnMs;
        private bool isWindingUp;
        /// <summary>
        /// Counts only song-phase notes; the preview note is not included, so up to noteCount + 1
        /// notes can appear.
        /// </summary>
        private int notesSpawned;

        protected override string CooldownKey => LastCurseSongKey;

        public EntityBehaviorBossCurseSong(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosscursesong";

        /// <summary>
        /// Reports damage only during the song phase, not during wind-up or while inactive.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Never re-triggers while a song is running, and boss clones never cast it.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive && !IsBossClone;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<SongStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((SongStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((SongStage)stage).cooldownSeconds;
        protected override float GetMaxTargetRange(object stage) => ((SongStage)stage).maxTargetRange;

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            if (stageObj is not SongStage stage || Sapi == null || entity == null)
                return;

            MarkCooldownStart();
            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // With a windupMs of zero, isWindingUp starts false and the song-start sound and shake
            // branch never runs.
            isWindingUp = stage.windupMs > 0;
            startHealth = GetEntityHealth();
            notes.Clear();
            notesSpawned = 0;
            // The first song note is due one interval after the wind-up ends; with the defaults,
            // that is 1200 + 900 = 2100 ms after activation.
            nextNoteSpawnMs = windupEndMs + (long)stage.noteSpawnIntervalMs;

            TryPlayAnimation(stage.animation);
            // The freeze is repeated on every tick so the boss stays in place for the whole
            // ability.
            BossBehaviorUtils.StopAiAndFreeze(entity);
            RegisterBossAbilityWarning(stage);
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            if (Sapi == null || activeStage == null || entity == null || !entity.Alive)
                return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // The test is strictly greater, so the tick at exactly abilityEndMs still runs.
            if (now > abilityEndMs)
                return false;

            BossBehaviorUtils.StopAiAndFreeze(entity);

            Vec3d bossPos = entity.Pos.XYZ;
            float currentHealth = GetEntityHealth();

            // Taking enough damage since the cast began breaks the song.
            if (startHealth - currentHealth >= activeStage.interruptDamage)
            {
                // With the default interruptDamage of 35, a boss that started at 200 health breaks
                // the song once it reaches 165 or lower.
                TriggerScreenShake(1.2f, 28f);
                BossEffectPlayer.PlaySoundAt(Sapi, bossPos, "game:sounds/effect/translocate-breakdimension", 32f, 1f);
                return false;
            }

            // Wind-up phase: no notes yet, just the buildup vibe. Song kicks in at windupEndMs.
            if (now < windupEndMs)
            {
                // One preview note appears in the last 500 ms of wind-up (from 700 ms onward with
                // the defaults) and only while the list is empty; it keeps the full fuse, so it
                // can detonate early in the song.
                if (notes.Count == 0 && now > windupEndMs - 500)
                {
                    // Thin preview note — players get one fuse to read before the song starts.
                    SpawnNote(bossPos, now, preview: true);
                }
                return true;
            }

            if (isWindingUp)
            {
                // Runs once, on the first tick past windupEndMs, to mark the switch from wind-up
                // to song.
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(1.4f, 30f);
            }

            // Song-phase: emit notes on the configured cadence until the count is exhausted.
            while (now >= nextNoteSpawnMs && notesSpawned < activeStage.noteCount)
            {
                notesSpawned++;
                SpawnNote(bossPos, now, preview: false);
                // The next time is measured from now rather than from the previous schedule, so
                // this loop spawns at most one note per tick, and a late tick pushes later notes
                // back; with the defaults, six notes spawn about 900 ms apart.
                nextNoteSpawnMs = now + (long)activeStage.noteSpawnIntervalMs;
            }

            // Shared by every note that explodes this tick, so a player inside overlapping blasts
            // on the same tick is damaged only once; blasts on later ticks can hit them again.
            var explodedThisTick = new HashSet<string>();

            // Iterates backwards so RemoveAt does not skip entries; an exploded note is removed on
            // the tick after it detonates.
            for (var i = notes.Count - 1; i >= 0; i--)
            {
                var note = notes[i];
                if (note.Exploded)
                {
                    notes.RemoveAt(i);
                    continue;
                }

                // Slow drift around the boss; wider orbits circle a little faster.
                double driftRadPerSec = 0.6 + note.OrbitRadius * 0.05;
                // Radius 5 drifts at 0.85 rad/s and radius 12 at 1.2 rad/s, scaled by the tick's
                // dt.
                note.OrbitAngle += driftRadPerSec * dt;
                // The center is reset to the boss each tick, so notes move with the boss and the
                // center stored at spawn is overwritten.
                note.OrbitCenter = bossPos.Clone();

                // Notes circle in the horizontal XZ plane, 1.4 blocks above the boss position.
                Vec3d notePos = new Vec3d(
                    note.OrbitCenter.X + Math.Cos(note.OrbitAngle) * note.OrbitRadius,
                    note.OrbitCenter.Y + 1.4,
                    note.OrbitCenter.Z + Math.Sin(note.OrbitAngle) * note.OrbitRadius
                );

                // Few motes per burst (2-3) keep the notes readable as discrete points
                // instead of a fuzzy mote cloud.
                Sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(2, 3)
                    .Color(note.Color)
                    .Position(notePos.AddCopy(-0.15, -0.15, -0.15), notePos.AddCopy(0.15, 0.15, 0.15))
                    .Velocity(new Vec3f(-0.02f, 0.05f, -0.02f), new Vec3f(0.02f, 0.12f, 0.02f))
                    .Life(0.4f)
                    .Gravity(0f)
                    .Size(0.35f, 0.2f)
                    .Quad()
                    .Build());

                // Imminent-detonation flash in the last 600ms of the fuse so the
                // exact moment of danger is unmistakable.
                long timeToExplode = note.ExplodeMs - now;
                // The flash shows only on ticks where now modulo 150 falls below 50, which gives a
                // blinking ring in the last 600 ms.
                if (timeToExplode < 600 && (now % 150) < 50)
                {
                    ParticleUtils.SpawnAuraRing(Sapi, notePos, 0.8f, ParticleUtils.Colors.Blood, 6, 0.2f);
                }

                // The blast happens at the note's current orbit position, computed above on this
                // tick.
                if (now >= note.ExplodeMs)
                {
                    note.Exploded = true;
                    ExplodeNote(notePos, explodedThisTick);
                }
            }

            return true;
        }

        private void SpawnNote(Vec3d bossPos, long now, bool preview)
        {
            if (activeStage == null) return;

            // The radius is uniform across the stage range, for example 5 + 0.5 × 7 = 8.5 with the
            // defaults, and the start angle is uniform over a full circle.
            double radius = activeStage.noteOrbitRadiusMin + (Sapi.World.Rand.NextDouble() * (activeStage.noteOrbitRadiusMax - activeStage.noteOrbitRadiusMin));
            double startAngle = Sapi.World.Rand.NextDouble() * Math.PI * 2.0;
            notes.Add(new CurseNote
            {
                SpawnMs = now,
                ExplodeMs = now + (long)activeStage.noteFuseMs,
                OrbitCenter = bossPos.Clone(),
                OrbitAngle = startAngle,
                OrbitRadius = (float)radius,
                Exploded = false,
                Color = preview ? ParticleUtils.Colors.Shadow : ParticleUtils.Colors.Arcane,
            });
        }

        private void ExplodeNote(Vec3d pos, HashSet<string> hitThisTick)
        {
            if (Sapi == null || activeStage == null) return;

            float damage = ApplyDamageMultiplier(activeStage.explosionDamage);
            float radius = activeStage.explosionRadius;

            // The box query is narrowed by the same-dimension check and the squared-distance check
            // below, so only players within a true sphere of the radius are hit.
            IServerPlayer[] playersAround = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, pos, radius, radius);
            foreach (var player in playersAround)
            {
                if (player == null)
                {
                    continue;
                }

                var nearby = player.Entity;
                if (nearby == null || !nearby.Alive)
                {
                    continue;
                }

                if (nearby.Pos.Dimension != entity.Pos.Dimension)
                {
                    continue;
                }

                double dist = nearby.Pos.XYZ.SquareDistanceTo(pos);
                if (dist > radius * radius)
                {
                    continue;
                }

                // Skips players already hit by another note this tick; the shared set prevents
                // stacked damage from simultaneous blasts.
                if (hitThisTick.Contains(player.PlayerUID))
                {
                    continue;
                }

                hitThisTick.Add(player.PlayerUID);

                nearby.ReceiveDamage(
                    DamageHelper.Create(entity, EnumDamageType.PiercingAttack, isBoss: true),
                    damage);

                if (activeStage.slowFactor > 0f)
                {
                    // A named modifier with a value of -slowFactor (-0.3 by default), so repeated
                    // hits overwrite it instead of stacking; walkSpeed is then refreshed from the
                    // blended stat.
                    nearby.Stats.Set("walkspeed", "brinevan:cursesong", -activeStage.slowFactor, false);
                    slowedPlayerUids.Add(player.PlayerUID);
                    nearby.walkSpeed = nearby.Stats.GetBlended("walkspeed");
                }
            }

            // Visuals and sound play even when no player is hit.
            ParticleUtils.SpawnAuraSphere(Sapi, pos, 1.8f, ParticleUtils.Colors.ArcaneBright, 16, 0.4f);
            QuestParticleUtils.SpawnThemedExplosion(Sapi, entity, pos, 2.2f, 2);
            if (!string.IsNullOrWhiteSpace(activeStage.explosionSound))
            {
                BossEffectPlayer.PlaySoundAt(Sapi, pos, activeStage.explosionSound, 20f, 0.8f);
            }
        }

        protected override void StopAbility()
        {
            if (Sapi != null)
            {
                // The status effect is cleared only for players inside this 64/64 search around
                // the boss when the ability stops; the slow is also cleared for every slowed player.
                IServerPlayer[] playersAround = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64, 64);
                foreach (var player in playersAround)
                {
                    if (player == null)
                    {
                        continue;
                    }

                    // The status effect is keyed by PropertyName, the same key passed to the
                    // warning registration.
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, PropertyName());

                    var nearby = player.Entity;
                    if (nearby?.Stats != null)
                    {
                        nearby.Stats.Remove("walkspeed", "brinevan:cursesong");
                        nearby.walkSpeed = nearby.Stats.GetBlended("walkspeed");
                    }
                }
            }
            // Covers slowed players who are now beyond the 64-block search above.
            RemoveWalkspeedFrom(slowedPlayerUids, "brinevan:cursesong");

            activeStage = null;
            isWindingUp = false;
            // Notes still pending are dropped without detonating when the song ends or is
            // interrupted.
            notes.Clear();
            if (entity != null)
            {
                // Motion is zeroed and movement stopped so the boss does not slide on after the
                // freeze ends.
                entity.Pos.Motion?.Set(0, 0, 0);
                if (entity is EntityAgent agent)
                {
                    agent.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(SongStage stage)
        {
            // Warning window covers the wind-up plus the song duration.
            float warningDuration = (stage.windupMs + (stage.durationSec * 1000f)) / 1000f;
            RegisterBossAbilityWarning(warningDuration, stage.maxTargetRange, stage.debuffNameKey, "curse-song", "Curse Song", "♫", "#9333EA", PropertyName());
        }
    }
}
