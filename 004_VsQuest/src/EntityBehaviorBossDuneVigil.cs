/*
 * Runs a long boss zone attack: after a windup, rings expand outward from the frozen boss, and
 * every Nth ring is a blast ring that damages and debuffs players on its leading edge.
 * ActivateAbility sets the timestamps and state; OnAbilityTick freezes the boss, plays windup
 * effects, then spawns rings on a schedule and updates them at a limited rate. BlastRing handles
 * the hits. StopAbility removes the walkspeed and sightrange modifiers from players nearby and
 * from every player recorded as hit, then resets the state. All timing uses the world's elapsed
 * milliseconds.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using VsQuest;
using ArcanumLib.Utils;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Dune Vigil – a persistent zone-denier that throws out expanding sand rings for ~14 s.
    /// Every Nth ring is a "sand blast" that deals direct damage to players in its path,
    /// slowing and blinding them.
    /// </summary>
    public class EntityBehaviorBossDuneVigil : BossAbilityBase
    {
        /// <summary>
        /// Stored through CooldownKey so the base class can read and write the time of the last
        /// use.
        /// </summary>
        private const string LastDuneVigilKey = "brinevan:bossdunevigil:lastMs";

        protected override string CooldownKey => LastDuneVigilKey;
        /// <summary>
        /// Damage counts only after the windup ends and while a stage is active.
        /// </summary>
        public override bool IsDealingDamage => activeStage != null && !isWindingUp;

        /// <summary>
        /// Per-stage tuning parsed from JSON; radii are in blocks, times are in the unit their name
        /// says, and ringRotationSpeed is in degrees per second.
        /// </summary>
        private class VigilStage : BossAbilityStage
        {
            public float ringIntervalMs;
            public float ringSpeed;
            public float ringRotationSpeed;
            public float maxRingRadius;
            public int blastEveryNth;
            public float blastDamage;
            public float blastRadius;
            public float slowFactor;
            public float blindDurationSec;
            public float durationSec;
            public float windupMs;
            public string blastSound;
            public string animation;
            public float tickRate;

            public override void FromJson(JsonObject json)
            {
                base.FromJson(json);
                ringIntervalMs = json["ringIntervalMs"].AsFloat(900f);
                // The ring interval is at least 500 ms, which limits how many rings can exist at
                // once.
                if (ringIntervalMs < 500f) ringIntervalMs = 500f;
                ringSpeed = json["ringSpeed"].AsFloat(3.5f);
                ringRotationSpeed = json["ringRotationSpeed"].AsFloat(8.0f);
                maxRingRadius = json["maxRingRadius"].AsFloat(18f);
                // With 3, rings 3, 6, 9 and so on are blast rings; a value of 0 or less makes no
                // blast rings at all.
                blastEveryNth = json["blastEveryNth"].AsInt(3);
                // Blast damage comes from BossDamageTuning using the stage's blastDamageLevel and
                // blastDamage entries, with 16 as the fallback.
                blastDamage = BossDamageTuning.Float(json["blastDamageLevel"], json["blastDamage"], 16f);
                blastRadius = json["blastRadius"].AsFloat(2.2f);
                slowFactor = json["slowFactor"].AsFloat(0.35f);
                blindDurationSec = json["blindDurationSec"].AsFloat(2.5f);
                durationSec = json["durationSec"].AsFloat(14f);
                windupMs = json["windupMs"].AsFloat(1200f);
                // sound and soundRange are inherited stage fields and play once when the windup
                // ends.
                sound = json["sound"].AsString("game:sounds/environment/rock");
                soundRange = json["soundRange"].AsFloat(36f);
                blastSound = json["blastSound"].AsString("game:sounds/effect/largeexplosion");
                animation = json["animation"].AsString("idle");
                tickRate = json["tickRate"].AsFloat(0.35f);
                // tickRate is at least 0.5 s, so ring updates and blast checks run at most every
                // half second; the 0.35 default is raised to 0.5.
                if (tickRate < 0.5f) tickRate = 0.5f;
            }
        }

        private List<VigilStage> stages = new List<VigilStage>();

        public EntityBehaviorBossDuneVigil(Entity entity) : base(entity) { }
        public override string PropertyName() => "bossdunevigil";

        /// <summary>
        /// A new activation is never checked while one is running, and boss clones never use this
        /// ability.
        /// </summary>
        protected override bool ShouldCheckAbility() => !IsAbilityActive && !IsBossClone;

        protected override void InitializeStages(JsonObject attributes)
        {
            stages = ParseStages<VigilStage>(attributes);
        }

        protected override int GetStageCount() => stages.Count;
        protected override object GetStage(int index) => stages[index];
        protected override float GetStageHealthThreshold(object stage) => ((VigilStage)stage).whenHealthRelBelow;
        protected override float GetStageCooldown(object stage) => ((VigilStage)stage).cooldownSeconds;
        /// <summary>
        /// Unlike the ring radii, the target range comes from the base stage's maxTargetRange.
        /// </summary>
        protected override float GetMaxTargetRange(object stage) => ((VigilStage)stage).maxTargetRange;

        // Runtime state
        private VigilStage activeStage;
        /// <summary>
        /// These timestamps are world elapsed milliseconds, all taken from activeStartMs in
        /// ActivateAbility.
        /// </summary>
        private long activeStartMs;
        private long windupEndMs;
        private long abilityEndMs;
        /// <summary>
        /// Counts rings spawned in this activation; it sets each ring's index, start angle and
        /// blast status.
        /// </summary>
        private int ringCounter;
        private long nextRingMs;
        private bool isWindingUp;
        private float tickAccum;
        /// <summary>
        /// Limits the windup aura to one spawn every 200 ms.
        /// </summary>
        private long lastRingSpawnFxMs;

        // Aesthetic "ring of hot sand coming at you" chain spawned during active ability
        // These are purely visual/aesthetic and do NOT inflict damage - only blast rings do
        private List<SandRing> rings = new List<SandRing>();
        /// <summary>
        /// Every player hit by a blast in this activation, kept so StopAbility can remove the
        /// modifiers wherever that player is later.
        /// </summary>
        private HashSet<string> debuffedPlayerUids = new HashSet<string>();
        /// <summary>
        /// SpawnMs is the scheduled spawn time, not the tick that created the ring, so the radius
        /// follows the schedule even when ticks are late.
        /// </summary>
        private class SandRing
        {
            public int Index;
            public long SpawnMs;
            public double StartAngle;
            public bool IsBlast;
            public bool HasBlasted;
        }

        protected override void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target)
        {
            // Any other stage type, no server API or no entity leaves everything unchanged and
            // starts no cooldown.
            if (!(stageObj is VigilStage stage && Sapi != null) || entity == null) return;

            MarkCooldownStart();

            activeStage = stage;
            activeStartMs = Sapi.World.ElapsedMilliseconds;
            // With the defaults, the windup ends 1200 ms after activation and the ability ends
            // 14000 ms after that, so 15200 ms in total.
            windupEndMs = activeStartMs + (long)stage.windupMs;
            abilityEndMs = windupEndMs + (long)(stage.durationSec * 1000f);
            // A windupMs of 0 skips the windup branch and the start-up burst.
            isWindingUp = stage.windupMs > 0;

            ringCounter = 0;
            // The first ring is due one interval after the windup ends; with the defaults that is
            // 2100 ms after activation.
            nextRingMs = windupEndMs + (long)stage.ringIntervalMs;
            rings.Clear();
            tickAccum = 0f;
            lastRingSpawnFxMs = activeStartMs;

            TryPlayAnimation(stage.animation);
            // The boss is frozen here and again on every tick, so it stays in place for the whole
            // duration.
            BossBehaviorUtils.StopAiAndFreeze(entity);

            if (isWindingUp)
            {
                ArcanumLib.Particles.ParticleUtils.SpawnPillar(this.Sapi, entity.Pos.XYZ, 7f, 3f, ArcanumLib.Particles.ParticleUtils.Colors.Smoke, 18);
            }

            // Show world marker during windup so the large hazard is visible before it starts.
            RegisterBossAbilityWarning(stage);
            // The ability is marked active only after all the state above is ready.
            SetAbilityActive(true);
        }

        protected override bool OnAbilityTick(float dt)
        {
            // Returns false when there is no active stage, no entity, or the boss is dead.
            if (!(Sapi != null && activeStage != null && entity != null && entity.Alive)) return false;

            long now = Sapi.World.ElapsedMilliseconds;
            // After abilityEndMs the tick returns false; cleanup is left to StopAbility.
            if (now > abilityEndMs)
            {
                return false; // Expired
            }

            BossBehaviorUtils.StopAiAndFreeze(entity);
            Vec3d bossPos = entity.Pos.XYZ;

            // During windup: visual wind-up ring (aesthetic only, no damage)
            if (now < windupEndMs)
            {
                // During the windup a small smoke ring appears at most every 200 ms, and no rings
                // or damage are processed.
                if (now - lastRingSpawnFxMs >= 200)
                {
                    lastRingSpawnFxMs = now;
                    ArcanumLib.Particles.ParticleUtils.SpawnAuraRing(this.Sapi, bossPos, 2f, ArcanumLib.Particles.ParticleUtils.Colors.Smoke, 10, 0.25f);
                }
                return true;
            }

            // First tick of active ability: sound + shake + burst
            if (isWindingUp)
            {
                // isWindingUp is still true on the first tick after windupEndMs, so the sound,
                // shake and burst play exactly once.
                isWindingUp = false;
                TryPlaySound(activeStage.sound, activeStage.soundRange, 0, activeStage.soundVolume);
                TriggerScreenShake(1.5f, 32f);
                QuestParticleUtils.SpawnThemedExplosion(this.Sapi, entity, bossPos, 3f, QuestParticleUtils.EffectStyle.AreaDenial);
            }

            // Ring work runs only when the time added up since the last run reaches tickRate; the
            // total is then reset to zero.
            tickAccum += dt;
            if (tickAccum >= activeStage.tickRate)
            {
                float stepDt = tickAccum;
                tickAccum = 0f;

                // Spawn new visual rings per the interval
                HashSet<string> hitThisTick = new HashSet<string>();
                // The loop catches up on every ring that was due, so a late tick can spawn several
                // at once; hitThisTick is shared by all rings in this pass, so a player is hit at
                // most once per pass.
                while (now >= nextRingMs)
                {
                    ringCounter++;
                    // Example with blastEveryNth 3: ringCounter 6 gives 6 % 3 == 0, so ring 6 is a
                    // blast ring.
                    bool blast = activeStage.blastEveryNth > 0 && ringCounter % activeStage.blastEveryNth == 0;
                    rings.Add(new SandRing
                    {
                        Index = ringCounter,
                        SpawnMs = nextRingMs,
                        StartAngle = (ringCounter * 0.7) % (Math.PI * 2),
                        IsBlast = blast,
                        HasBlasted = false
                    });
                    // Moving the schedule forward by exactly one interval keeps spawn times evenly
                    // spaced, whatever the tick timing.
                    nextRingMs += (long)activeStage.ringIntervalMs;
                }

                // Update rings: expire old ones, render visual teasers for the rest
                // Note: These are purely aesthetic - only blast rings inflict damage when they hit the player
                for (int i = rings.Count - 1; i >= 0; i--)
                {
                    // The loop runs from the end so RemoveAt does not skip the next ring.
                    SandRing ring = rings[i];
                    float ageSec = (now - ring.SpawnMs) / 1000f;
                    // Example with the defaults: radius = age x 3.5, so a ring passes the 18-block
                    // limit after about 5.14 s and is removed.
                    float currentRadius = ageSec * activeStage.ringSpeed;

                    if (currentRadius > activeStage.maxRingRadius)
                    {
                        rings.RemoveAt(i);
                        continue;
                    }

                    // Visual rendering: rotating aura per ring
                    double currentAngle = ring.StartAngle + ageSec * activeStage.ringRotationSpeed * (Math.PI / 180.0);
                    // The rotation is converted from degrees to radians; at 8 deg/s a ring turns
                    // about 0.14 rad per second from its start angle of ringCounter x 0.7 rad.
                    int color = ring.IsBlast ? ArcanumLib.Particles.ParticleUtils.Colors.Fire : ArcanumLib.Particles.ParticleUtils.Colors.Smoke;

                    // Sand cloud aura visual only (no damage zone - damage happens when blast ring hits)
                    float visRadius = currentRadius;
                    // The particle count grows with the radius but is never below 12; a 10-block
                    // ring gets 15 particles.
                    int visCount = (int)Math.Max(12f, visRadius * 1.5f);
                    ArcanumLib.Particles.ParticleUtils.SpawnAuraRing(this.Sapi, bossPos, visRadius, color, visCount, 0.3f);

                    // If this is a blast ring, visualize it rotating outward
                    if (ring.IsBlast)
                    {
                        // The leading edge is the point on the ring at the current angle, drawn as
                        // a small fire aura.
                        Vec3d frontPos = new Vec3d(
                            Math.Cos(currentAngle) * currentRadius,
                            0,
                            Math.Sin(currentAngle) * currentRadius
                        );
                        Vec3d frontAbs = bossPos.AddCopy(frontPos);

                        ArcanumLib.Particles.ParticleUtils.SpawnAuraRing(this.Sapi, frontAbs, 1.5f, ArcanumLib.Particles.ParticleUtils.Colors.Fire, 6, 0.2f);
                    }

                    // Blast check (once, at ~60% of max radius) (ONLY blast rings inflict damage)
                    if (ring.IsBlast && !ring.HasBlasted && currentRadius >= activeStage.maxRingRadius * 0.6f)
                    {
                        // The flag is set before the damage call, so each blast ring deals damage
                        // at most once.
                        ring.HasBlasted = true;
                        // The default trigger radius is 0.6 x 18 = 10.8 blocks, reached after
                        // about 3.1 s; since checks run only every tickRate, the actual radius can
                        // be somewhat larger.
                        BlastRing(bossPos, currentRadius, currentAngle, stepDt, hitThisTick);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Damages players who are both inside a band around the ring radius and within an arc
        /// around the leading-edge angle, then applies the slow and blind modifiers and draws a
        /// flash along the band.
        /// </summary>
        private void BlastRing(Vec3d bossPos, float radius, double angle, float dt, HashSet<string> hitThisTick)
        {
            if (Sapi == null || activeStage == null) return;

            float effectiveDamage = ApplyDamageMultiplier(activeStage.blastDamage);
            float halfBand = activeStage.blastRadius;
            // Example: at radius 10.8 with a blastRadius of 2.2, the band runs from 8.6 to 13.0
            // blocks; the inner edge is never below 0.
            float innerRadius = Math.Max(0f, radius - halfBand);
            float outerRadius = radius + halfBand;

            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, bossPos, outerRadius, outerRadius))
            {
                if (player == null) continue;
                EntityPlayer pe = player.Entity;
                if (pe == null || !pe.Alive) continue;
                if (pe.Pos.Dimension != entity.Pos.Dimension) continue;

                Vec3d offset = pe.Pos.XYZ.SubCopy(bossPos);
                offset.Y = 0;
                double dist = offset.Length();
                // Distance is measured on the horizontal plane only, because Y was zeroed above.
                if (dist < innerRadius || dist > outerRadius) continue;

                // Angular gate: only players within ~50 degrees of the ring's leading edge get hit
                double playerAngle = Math.Atan2(offset.Z, offset.X);
                // IEEERemainder folds the angle difference into the range minus pi to pi, so
                // angles near the wrap-around still compare correctly; players more than 0.9 rad
                // from the edge are skipped.
                double angleDelta = Math.Abs(Math.IEEERemainder(playerAngle - angle, Math.PI * 2));
                if (angleDelta > Math.PI) angleDelta = Math.PI * 2 - angleDelta;
                if (angleDelta > 0.9 /* ~50deg */) continue;

                // The shared set stops a player from being hit twice in one update pass.
                if (hitThisTick.Contains(player.PlayerUID)) continue; // limit to one hit per ring
                hitThisTick.Add(player.PlayerUID);
                // The player is recorded before the modifiers are applied, so StopAbility can
                // remove them later.
                debuffedPlayerUids.Add(player.PlayerUID);

                pe.ReceiveDamage(DamageHelper.Create(entity, EnumDamageType.BluntAttack, true), effectiveDamage);

                // Slow debuff via walkspeed stat modifier
                if (activeStage.slowFactor > 0f)
                {
                    // The slow is stored under a fixed code, which StopAbility removes by the same
                    // code; walkSpeed is recomputed right away so the change takes effect.
                    pe.Stats.Set("walkspeed", "brinevan:dunevigil", -activeStage.slowFactor, false);
                    pe.walkSpeed = pe.Stats.GetBlended("walkspeed");
                }

                // Blind: simulated via sight-range reduction and an extra slow
                if (activeStage.blindDurationSec > 0f && pe is EntityPlayer blindPe)
                {
                    // The blind adds a sightrange penalty of -0.4 and a second walkspeed penalty
                    // of -0.15 under its own code, stacked on the slow.
                    blindPe.Stats.Set("sightrange", "brinevan:dunevigil", -0.4f, false);
                    blindPe.Stats.Set("walkspeed", "brinevan:dunevigil-blind", -0.15f, false);
                    blindPe.walkSpeed = blindPe.Stats.GetBlended("walkspeed");
                }

                // Audio hit feedback
                if (!string.IsNullOrWhiteSpace(activeStage.blastSound))
                {
                    // The hit sound plays at each hit player's position, once per player hit.
                    BossEffectPlayer.PlaySoundAt(Sapi, pe.Pos.XYZ, activeStage.blastSound, 20f, 0.8f);
                }
            }

            // Visual blast flash along the ring band
            for (int i = 0; i < 8; i++)
            {
                // Eight flashes at offsets from -0.525 to +0.525 rad around the leading-edge
                // angle, drawn at the ring radius whether or not anyone was hit.
                double slice = angle + (i - 3.5) * 0.15; // Covering a ~60 degree arc
                Vec3d spotPos = new Vec3d(
                    bossPos.X + Math.Cos(slice) * radius,
                    bossPos.Y + 0.2,
                    bossPos.Z + Math.Sin(slice) * radius
                );
                QuestParticleUtils.SpawnThemedExplosion(this.Sapi, entity, spotPos, 2f, QuestParticleUtils.EffectStyle.Debuff);
            }
        }

        /// <summary>
        /// Removes the status effect and the three stat modifiers, resets the ring state, and stops
        /// the boss's motion.
        /// </summary>
        protected override void StopAbility()
        {
            // Clean up debuffs from players currently within range.
            if (Sapi != null)
            {
                // Status effects are removed only from players within 64 blocks when the ability stops.
                var players = BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, 64f, 64f);
                // First pass: every online player within 64 blocks loses the status effect and all
                // three modifiers.
                foreach (var player in players)
                {
                    if (player == null) continue;
                    StatusEffectHelper.Remove(Sapi, player.PlayerUID, PropertyName());
                    EntityPlayer pe = player.Entity;
                    if (pe?.Stats != null)
                    {
                        // Each modifier is removed by the same code that BlastRing set, and
                        // walkSpeed is then recomputed.
                        pe.Stats.Remove("walkspeed", "brinevan:dunevigil");
                        pe.Stats.Remove("sightrange", "brinevan:dunevigil");
                        pe.Stats.Remove("walkspeed", "brinevan:dunevigil-blind");
                        pe.walkSpeed = pe.Stats.GetBlended("walkspeed");
                    }
                }

                // Players hit by a blast lose the modifiers too, wherever they are now.
                foreach (string uid in debuffedPlayerUids)
                {
                    // Second pass: players hit in this activation lose the modifiers even if they
                    // have moved away; players who are no longer found are skipped.
                    EntityPlayer hitPe = Sapi.World.PlayerByUid(uid)?.Entity;
                    if (hitPe?.Stats == null) continue;
                    hitPe.Stats.Remove("walkspeed", "brinevan:dunevigil");
                    hitPe.Stats.Remove("sightrange", "brinevan:dunevigil");
                    hitPe.Stats.Remove("walkspeed", "brinevan:dunevigil-blind");
                    hitPe.walkSpeed = hitPe.Stats.GetBlended("walkspeed");
                }
            }
            // Clearing the set keeps the next activation from touching players it never hit.
            debuffedPlayerUids.Clear();

            // Resetting activeStage also makes IsDealingDamage false and makes OnAbilityTick
            // return false.
            activeStage = null;
            isWindingUp = false;
            rings.Clear();

            if (entity != null)
            {
                // Zeroing the motion and stopping movement undoes the freeze state the tick kept
                // applying.
                entity.Pos.Motion?.Set(0, 0, 0);

                if (entity is EntityAgent agent)
                {
                    agent.Controls.StopAllMovement();
                }
            }
        }

        private void RegisterBossAbilityWarning(VigilStage stage)
        {
            // The warning covers the windup plus the active phase; with the defaults that is (1200
            // + 14000) / 1000 = 15.2 s.
            float warningDurationSeconds = (stage.windupMs + (stage.durationSec * 1000f)) / 1000f;

            // The warning reaches as far as the stage's target range, and no player filter is
            // passed.
            RegisterBossAbilityWarning(
                durationSeconds: warningDurationSeconds,
                maxWarnDistance: stage.maxTargetRange,
                debuffNameKey: stage.debuffNameKey,
                fallbackDebuffId: "dune-vigil",
                fallbackDebuffName: "Dune Vigil",
                icon: "⚡",
                color: "#D6D3D1",
                warningId: PropertyName()
            );
        }
    }
}
