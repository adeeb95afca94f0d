/*
 * Staged boss abilities share one server-side loop here, with per-stage data supplied by the
 * abstract hooks that subclasses implement. Each game tick either forwards to a running ability
 * or, at most once per CheckIntervalMs, picks the deepest reached stage whose cooldown has passed
 * and that has a target, plays its cast effects and activates it. An ability can manage its own
 * IsAbilityActive flag or leave it false, in which case the `ticking` flag keeps OnAbilityTick
 * running until it returns false. Delayed effects go through tracked callbacks so that death or
 * despawn cancels them along with the ability. The protected helpers give subclasses radial
 * damage, beam damage, knockback, HUD warnings and shockwave particles, all scaled or filtered in
 * the same way.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Base of the staged boss abilities. The stages come from the behavior's "stages" attribute;
    /// on the server the boss checks once a second for the deepest stage its health has reached,
    /// whose cooldown has passed and which has a player in range, then casts it. While the ability
    /// runs, OnAbilityTick gets each game tick.
    /// </summary>
    public abstract class BossAbilityBase : EntityBehaviorBossBase
    {
        /// <summary>Stat categories and key prefixes of the stat modifiers boss abilities put on players.</summary>
        public static readonly (string statCategory, string keyPrefix)[] BossAppliedStatModifiers =
        {
            ("walkspeed", "brinevan:boss"),
            ("healingeffectivness", "brinevan:boss"),
            ("jumpHeightMul", "brinevan:boss"),
        };

        /// <summary>
        /// Throttles stage selection: after a check at 5000 ms, the next one waits until
        /// ElapsedMilliseconds reaches 6000.
        /// </summary>
        private const int CheckIntervalMs = 1000;
        private const string BossCloneKey = "brinevan:bossclone";
        /// <summary>
        /// Both damage multipliers are read from WatchedAttributes and default to 1 when absent.
        /// </summary>
        private const string EncounterDamageMultKey = "brinevan:encounter:damageMult";
        private const string AffixDamageMultKey = "brinevan:affix:damageMult";

        private long lastCheckMs;
        /// <summary>
        /// Set when ActivateAbility returned without setting IsAbilityActive; OnGameTick then
        /// drives OnAbilityTick until it returns false.
        /// </summary>
        private bool ticking;
        /// <summary>
        /// Ids of pending RegisterCallbackTracked callbacks; an id leaves the list when its
        /// callback fires or is unregistered, and StopAndClear cancels all that remain.
        /// </summary>
        private readonly List<long> trackedCallbacks = new List<long>();

        protected BossAbilityBase(Entity entity) : base(entity) { }

        /// <summary>Watched attribute holding the time (ms) of the last cast.</summary>
        protected virtual string CooldownKey => "brinevan:" + PropertyName() + ":lastMs";

        /// <summary>Stat modifier key under which this ability slows or weakens players.</summary>
        protected string DebuffStatKey => "brinevan:boss" + PropertyName();

        /// <summary>
        /// Only SetAbilityActive (from a subclass) and StopAndClear change it.
        /// </summary>
        public bool IsAbilityActive { get; private set; }

        /// <summary>True while the running ability hurts players; the encounter names it as the cause of a death.</summary>
        public virtual bool IsDealingDamage => IsAbilityActive;

        protected bool IsBossClone => entity?.WatchedAttributes?.GetBool(BossCloneKey, false) == true;

        /// <summary>
        /// Called from Initialize after the base behavior has initialized.
        /// </summary>
        protected abstract void InitializeStages(JsonObject attributes);
        protected abstract int GetStageCount();
        protected abstract object GetStage(int index);
        /// <summary>
        /// A health fraction; a stage counts as reached when the current health fraction is at or
        /// below it.
        /// </summary>
        protected abstract float GetStageHealthThreshold(object stage);
        /// <summary>
        /// In seconds; TryStartAbility multiplies it by 1000 to compare with milliseconds.
        /// </summary>
        protected abstract float GetStageCooldown(object stage);
        protected abstract float GetMaxTargetRange(object stage);
        /// <summary>
        /// The return value matters only in ticking mode; while IsAbilityActive is set, OnGameTick
        /// ignores it.
        /// </summary>
        protected virtual bool OnAbilityTick(float dt) => false;
        protected abstract void ActivateAbility(object stageObj, int stageIndex, EntityPlayer target);
        protected abstract void StopAbility();
        /// <summary>
        /// An override that returns false still consumes the interval, because lastCheckMs is
        /// updated before this is asked.
        /// </summary>
        protected virtual bool ShouldCheckAbility() => !IsAbilityActive;
        /// <summary>
        /// Returning false lets ActivateAbility run with a null target.
        /// </summary>
        protected virtual bool RequiresTarget() => true;

        /// <summary>Plays the stage's sound, particles and screen shake when it is cast.</summary>
        protected virtual void PlayCastEffects(object stage, int stageIndex)
        {
            // Only stages of type BossAbilityStage carry effect settings; other stage objects get
            // no cast effects.
            if (stage is not BossAbilityStage s || Sapi == null) return;
            if (!string.IsNullOrWhiteSpace(s.sound)) TryPlaySound(s.sound, s.soundRange, s.soundStartMs, s.soundVolume);
            if (s.screenShake > 0f) TriggerScreenShake(s.screenShake, s.screenShakeRange);
            if (!string.IsNullOrWhiteSpace(s.particleEffect))
            {
                int color = QuestParticleUtils.GetThemedColor(entity);
                ParticleUtils.SpawnAuraRing(Sapi, entity.Pos.XYZ, s.particleRadius, color, s.particleCount, 0.3f * s.particleIntensity);
            }
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            InitializeStages(attributes);
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);
            // Sapi is null off the server, so the client does nothing here; a dead boss neither
            // casts nor ticks.
            if (Sapi == null || !entity.Alive) return;

            // The subclass must clear IsAbilityActive itself through SetAbilityActive; until then
            // no new stage is considered.
            if (IsAbilityActive)
            {
                OnAbilityTick(deltaTime);
                return;
            }
            // An ability that does not keep IsAbilityActive itself runs until its tick returns
            // false, and is then stopped.
            if (ticking)
            {
                if (!OnAbilityTick(deltaTime))
                {
                    ticking = false;
                    try { StopAbility(); }
                    catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[" + PropertyName() + "]"); }
                }
                return;
            }

            long now = Sapi.World.ElapsedMilliseconds;
            if (now - lastCheckMs < CheckIntervalMs) return;
            lastCheckMs = now;
            if (!ShouldCheckAbility()) return;
            TryStartAbility(now);
        }

        private void TryStartAbility(long now)
        {
            // If health cannot be read, full health is assumed, so only stages with a threshold of
            // 1 or more qualify.
            float health = TryGetHealthFraction(out float f) ? f : 1f;
            // The deepest stage reached is the one with the lowest threshold still above the health.
            int stageIndex = -1;
            float best = float.MaxValue;
            for (int i = 0; i < GetStageCount(); i++)
            {
                float threshold = GetStageHealthThreshold(GetStage(i));
                if (health <= threshold && threshold < best)
                {
                    best = threshold;
                    stageIndex = i;
                }
            }
            // No stage's threshold has been reached yet.
            if (stageIndex < 0) return;

            object stage = GetStage(stageIndex);
            // Zero means never cast. The cast itself does not write this; subclasses must call
            // MarkCooldownStart. Example: a cooldown of 8 s, last 10000 and now 15000 gives 5000 <
            // 8000, so it waits.
            long last = entity.WatchedAttributes.GetLong(CooldownKey, 0);
            if (last > 0 && now - last < GetStageCooldown(stage) * 1000f) return;

            EntityPlayer target = FindTarget(stage);
            if (target == null && RequiresTarget()) return;

            // Cast effects play before ActivateAbility, so they fire even if activation then fails
            // or throws.
            PlayCastEffects(stage, stageIndex);
            ActivateAbility(stage, stageIndex, target);
            // Abilities that set IsAbilityActive inside ActivateAbility handle their own lifetime;
            // the rest are tick-driven.
            ticking = !IsAbilityActive;
        }

        private EntityPlayer FindTarget(object stage)
        {
            // Picks the nearest alive player in the boss's dimension whose distance lies within
            // [minRange, maxRange]; on a tie the first one found stays, because of >=.
            float maxRange = GetMaxTargetRange(stage);
            float minRange = (stage as BossAbilityStage)?.minTargetRange ?? 0f;
            EntityPlayer best = null;
            double bestDist = double.MaxValue;
            // The area query is box-shaped, so the exact distance check below removes players in
            // its corners.
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, entity.Pos.XYZ, maxRange, maxRange))
            {
                var pe = player?.Entity;
                if (pe == null || !pe.Alive || pe.Pos.Dimension != entity.Pos.Dimension) continue;
                double dist = pe.Pos.DistanceTo(entity.Pos.XYZ);
                if (dist < minRange || dist > maxRange || dist >= bestDist) continue;
                best = pe;
                bestDist = dist;
            }
            return best;
        }

        protected List<T> ParseStages<T>(JsonObject attributes) where T : BossAbilityStage, new()
            => BossStageParser.Parse<T>(attributes, PropertyName());

        /// <summary>
        /// Writes the cast time to the watched attribute that TryStartAbility reads for the
        /// cooldown.
        /// </summary>
        protected void MarkCooldownStart()
        {
            if (Sapi == null) return;
            entity.WatchedAttributes.SetLong(CooldownKey, Sapi.World.ElapsedMilliseconds);
        }

        protected void SetAbilityActive(bool active) => IsAbilityActive = active;

        /// <summary>Scales ability damage by the encounter's wave multiplier and the boss's affixes.</summary>
        protected float ApplyDamageMultiplier(float damage)
        {
            var watched = entity?.WatchedAttributes;
            if (watched == null) return damage;
            // Example: 10 damage with an encounter multiplier of 1.5 and an affix multiplier of
            // 1.2 gives 18.
            return damage * watched.GetFloat(EncounterDamageMultKey, 1f) * watched.GetFloat(AffixDamageMultKey, 1f);
        }

        protected void TryPlaySound(string sound, float range, int startMs = 0, float soundVolume = 1f)
        {
            if (Sapi == null || string.IsNullOrWhiteSpace(sound)) return;
            try
            {
                var loc = new AssetLocation(sound);
                // A delayed sound goes through a tracked callback, so it is dropped if the boss
                // dies before it plays.
                if (startMs > 0)
                {
                    RegisterCallbackTracked(_ => Sapi?.World.PlaySoundAt(loc, entity, null, true, range, soundVolume), startMs);
                }
                else
                {
                    Sapi.World.PlaySoundAt(loc, entity, null, true, range, soundVolume);
                }
            }
            catch (Exception ex)
            {
                // Errors such as a malformed asset location are logged and swallowed, so a bad
                // sound setting does not break the cast.
                QuestLog.Swallow(ex, "bosses/boss-combat", "[" + PropertyName() + "]");
            }
        }

        protected void TryPlayAnimation(string animation)
        {
            if (string.IsNullOrWhiteSpace(animation)) return;
            entity?.AnimManager?.StartAnimation(animation);
        }

        protected void TryStopAnimation(string animation)
        {
            if (string.IsNullOrWhiteSpace(animation)) return;
            entity?.AnimManager?.StopAnimation(animation);
        }

        protected void TriggerScreenShake(float intensity, float range, int delayMs = 0)
        {
            if (Sapi == null || intensity <= 0f) return;
            // A delayed shake is tracked like other callbacks and is cancelled on death or
            // despawn.
            if (delayMs > 0) RegisterCallbackTracked(_ => BossEffectPlayer.SendScreenShake(Sapi, entity, intensity, range), delayMs);
            else BossEffectPlayer.SendScreenShake(Sapi, entity, intensity, range);
        }

        /// <summary>Registers a delayed call that is dropped again when the boss dies or despawns.</summary>
        protected string RegisterCallbackTracked(Action<float> callback, int delayMs)
        {
            if (Sapi == null) return null;
            // The id is declared first so the lambda can remove its own id from the list when it
            // fires; the assignment completes before the callback can run.
            long id = 0;
            id = Sapi.Event.RegisterCallback(dt =>
            {
                trackedCallbacks.Remove(id);
                callback(dt);
            }, delayMs);
            trackedCallbacks.Add(id);
            // Returned as a string; UnregisterCallbackSafe parses it back.
            return id.ToString();
        }

        protected void UnregisterCallbackSafe(ref string callbackId)
        {
            if (callbackId != null && Sapi != null && long.TryParse(callbackId, out long id))
            {
                Sapi.Event.UnregisterCallback(id);
                trackedCallbacks.Remove(id);
            }
            // The caller's id is nulled even when nothing was unregistered, so repeated calls are
            // harmless.
            callbackId = null;
        }

        /// <summary>True once intervalMs has passed since the last damage tick; gives the seconds passed.</summary>
        protected static bool TryDamageTick(ref long lastTickMs, long now, float intervalMs, out float elapsedSec)
        {
            elapsedSec = 0f;
            // Example: interval 500 and last 1000 make now 1300 return false, while now 1600
            // returns true with elapsedSec 0.6. A first call (last 0) fires at once and reports
            // intervalMs/1000.
            if (lastTickMs > 0 && now - lastTickMs < intervalMs) return false;
            elapsedSec = lastTickMs > 0 ? (now - lastTickMs) / 1000f : intervalMs / 1000f;
            lastTickMs = now;
            return true;
        }

        /// <summary>
        /// Shows the coming ability on the status HUD of the players within range of center (the
        /// boss when null) that pass the filter. The name comes from debuffNameKey, else the
        /// fallback code's lang key, else fallbackName.
        /// </summary>
        protected void RegisterBossAbilityWarning(float durationSec, float range, string debuffNameKey,
            string fallbackCode, string fallbackName, string icon, string color, string abilityCode = null,
            Func<EntityPlayer, bool> playerFilter = null, Vec3d center = null, BossAbilityStage stage = null)
        {
            // A stage can opt out of HUD warnings entirely with hideFromHud.
            if (Sapi == null || stage?.hideFromHud == true) return;
            // Without an explicit ability code, the behavior's property name identifies the
            // warning.
            string code = string.IsNullOrWhiteSpace(abilityCode) ? PropertyName() : abilityCode;
            string name = StatusEffectHelper.ResolveDebuffKey(debuffNameKey, fallbackCode, fallbackName);
            // Stage-level HUD icon and colour override the values the caller passed.
            if (!string.IsNullOrWhiteSpace(stage?.hudIcon)) icon = stage.hudIcon;
            if (!string.IsNullOrWhiteSpace(stage?.hudColor)) color = stage.hudColor;
            Vec3d at = center ?? entity.Pos.XYZ;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, at, range, range))
            {
                var pe = player?.Entity;
                if (pe == null || !pe.Alive) continue;
                // The filter lets a subclass warn only the players the ability will actually
                // affect.
                if (playerFilter != null && !playerFilter(pe)) continue;
                StatusEffectHelper.RegisterBossAbility(Sapi, player.PlayerUID, code, name, icon, color, durationSec);
            }
        }

        /// <summary>The warning in the devouring maw's and the dune vigil's terms: the fallback debuff id and name, warningId the ability code.</summary>
        protected void RegisterBossAbilityWarning(float durationSeconds, double maxWarnDistance, string debuffNameKey, string fallbackDebuffId,
            string fallbackDebuffName, string icon, string color, string warningId, Func<EntityPlayer, bool> playerFilter = null)
            => RegisterBossAbilityWarning(durationSeconds, (float)maxWarnDistance, debuffNameKey, fallbackDebuffId, fallbackDebuffName, icon, color,
                warningId, playerFilter, center: null);

        /// <summary>The warning in the phalanx's terms: icon is the fallback code, icon2 the HUD icon, entryKey the ability code.</summary>
        protected void RegisterBossAbilityWarning(float duration, float fullRangeSq, string debuffNameKey, string icon, string labelFallback,
            string icon2, string accentColor, string entryKey, Func<EntityPlayer, bool> fullPressureShouldApply)
            => RegisterBossAbilityWarning(duration, fullRangeSq, debuffNameKey, icon, labelFallback, icon2, accentColor, entryKey,
                fullPressureShouldApply, center: null);

        /// <summary>The warning in the solar judgment's and prism's terms: effect and abilityName are the fallbacks, debuffId the ability code; an optional behaviour's entity is the centre.</summary>
        protected void RegisterBossAbilityWarning(float durationSec, double maxRange, string debuffNameKey, string effect, string abilityName,
            string icon, string color, string debuffId, Func<EntityPlayer, bool> predicate, EntityBehavior optionalBehavior = null, BossAbilityStage stage = null)
            => RegisterBossAbilityWarning(durationSec, (float)maxRange, debuffNameKey, effect, abilityName, icon, color, debuffId, predicate,
                center: optionalBehavior?.entity?.Pos.XYZ, stage: stage);

        /// <summary>The warning in the solar sweep's terms: a title key names it in place of debuffNameKey; boss abilities carry no description or detail.</summary>
        protected void RegisterBossAbilityWarning(float durationSec, double range, string debuffNameKey, string fallbackCode, string fallbackName,
            string fallbackIcon, string fallbackColor, string fallbackDescription, string titleKey, string detailKey, BossAbilityStage stage)
            => RegisterBossAbilityWarning(durationSec, (float)range, titleKey ?? debuffNameKey, fallbackCode, fallbackName, fallbackIcon, fallbackColor,
                center: null, stage: stage);

        /// <summary>Damages the alive players within radius of center; falloff scales by distance.</summary>
        protected void ApplyRadialDamage(Vec3d center, float radius, float damage, EnumDamageType type,
            Func<double, double> falloff = null, Action<EntityPlayer> onHit = null, Action<EntityPlayer> afterHit = null)
        {
            if (Sapi == null) return;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, radius, radius))
            {
                var pe = player?.Entity;
                if (pe == null || !pe.Alive || pe.Pos.Dimension != entity.Pos.Dimension) continue;
                double dist = pe.Pos.DistanceTo(center);
                if (dist > radius) continue;
                // Example: a falloff of d => 1 - d/radius with damage 20, radius 10 and distance 4
                // gives 12. onHit and afterHit still run when the scaled damage is zero, since
                // DealDamage only skips applying it.
                float dmg = falloff != null ? (float)(damage * falloff(dist)) : damage;
                DealDamage(pe, dmg, type);
                onHit?.Invoke(pe);
                afterHit?.Invoke(pe);
            }
        }

        /// <summary>Damages the players within width of the line from origin along dir, up to range; each uid once per set.</summary>
        protected void DamagePlayersInBeam(Vec3d origin, Vec3d dir, float range, float width, float damage, EnumDamageType type,
            string hitSound, HashSet<string> alreadyHit = null, Action<EntityPlayer> onHit = null)
        {
            if (Sapi == null || dir == null) return;
            double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
            // A zero-length direction defines no beam, so nothing is hit.
            if (len < 1e-6) return;
            double ux = dir.X / len, uy = dir.Y / len, uz = dir.Z / len;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, origin, range, range))
            {
                var pe = player?.Entity;
                if (pe == null || !pe.Alive || pe.Pos.Dimension != entity.Pos.Dimension) continue;
                if (alreadyHit != null && alreadyHit.Contains(pe.PlayerUID)) continue;
                // The player's position is raised by one block so the test aims at the body
                // instead of the feet.
                double px = pe.Pos.X - origin.X, py = pe.Pos.Y + 1 - origin.Y, pz = pe.Pos.Z - origin.Z;
                // Projects the player onto the beam axis and takes the perpendicular offset.
                // Example: unit direction (1,0,0) with a relative position of (6, 0.5, 1) gives
                // along 6 and a squared offset of 1.25, which misses at width 1.
                double along = px * ux + py * uy + pz * uz;
                if (along < 0 || along > range) continue;
                double ox = px - ux * along, oy = py - uy * along, oz = pz - uz * along;
                if (ox * ox + oy * oy + oz * oz > width * width) continue;
                DealDamage(pe, damage, type);
                // Passing the same set across calls lets a sweeping beam hit each player only
                // once.
                alreadyHit?.Add(pe.PlayerUID);
                if (!string.IsNullOrWhiteSpace(hitSound)) Sapi.World.PlaySoundAt(new AssetLocation(hitSound), pe, null, true, 16f, 1f);
                onHit?.Invoke(pe);
            }
        }

        /// <summary>Pushes the players within radius away from center.</summary>
        protected void ApplyRadialKnockback(Vec3d center, float radius, float force, float upward, float maxSpeed, bool horizontalOnly)
        {
            if (Sapi == null) return;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(Sapi, center, radius, radius))
            {
                var pe = player?.Entity;
                if (pe == null || !pe.Alive) continue;
                // Only horizontal distance counts; a player standing within 0.1 of the centre is
                // pushed along +X so the direction never divides by zero.
                double dx = pe.Pos.X - center.X, dz = pe.Pos.Z - center.Z;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist > radius) continue;
                if (dist < 0.1) { dx = 1; dz = 0; dist = 1; }
                // The horizontal push has magnitude force; upward is dropped when horizontalOnly
                // is set.
                var push = new Vec3d(dx / dist * force, horizontalOnly ? 0 : upward, dz / dist * force);
                BossBehaviorUtils.ApplyPlayerKnockback(pe, push, maxSpeed);
            }
        }

        protected void SpawnImpactFlourish(Vec3d center, float radius, int color, int secondaryColor)
        {
            if (Sapi == null) return;
            ParticleUtils.SpawnAuraRing(Sapi, center, radius, color, 20, 0.35f);
            ParticleUtils.SpawnAuraRing(Sapi, center, radius * 0.6f, secondaryColor, 14, 0.3f);
        }

        protected void SpawnExpandingShockwaves(Vec3d center, float maxRadius, float startRadius, int rings, int color, int secondaryColor, int intervalMs, float size)
        {
            if (Sapi == null || rings <= 0) return;
            for (int i = 0; i < rings; i++)
            {
                // Radii spread evenly from startRadius to maxRadius. Example: start 2, max 10 and
                // 3 rings give 2, 6 and 10 at 0, intervalMs and 2*intervalMs; a single ring uses
                // maxRadius.
                float r = startRadius + (maxRadius - startRadius) * (rings == 1 ? 1f : i / (float)(rings - 1));
                int c = i % 2 == 0 ? color : secondaryColor;
                // The first ring spawns at once and the later ones through tracked callbacks, so
                // death cancels rings that have not spawned.
                if (i == 0) ParticleUtils.SpawnAuraRing(Sapi, center, r, c, 24, size);
                else RegisterCallbackTracked(_ => ParticleUtils.SpawnAuraRing(Sapi, center, r, c, 24, size), i * intervalMs);
            }
        }

        private void DealDamage(EntityPlayer target, float damage, EnumDamageType type)
        {
            if (damage <= 0f) return;
            // The boss is set as both source and cause entity of the damage.
            target.ReceiveDamage(new DamageSource
            {
                Source = EnumDamageSource.Entity,
                SourceEntity = entity,
                CauseEntity = entity,
                Type = type,
            }, damage);
        }

        /// <summary>
        /// Removes a walkspeed modifier from every listed player, wherever they are now, and
        /// empties the list.
        /// </summary>
        protected void RemoveWalkspeedFrom(HashSet<string> playerUids, string statCode)
        {
            // Players are looked up by uid, so those who walked out of range are still cleared;
            // players not found are skipped, yet the whole list is emptied.
            foreach (string uid in playerUids)
            {
                var slowed = Sapi?.World.PlayerByUid(uid)?.Entity;
                if (slowed?.Stats == null) continue;
                slowed.Stats.Remove("walkspeed", statCode);
                // walkSpeed is recomputed from the blended stat so the removal takes effect at
                // once.
                slowed.walkSpeed = slowed.Stats.GetBlended("walkspeed");
            }
            playerUids.Clear();
        }

        private void StopAndClear()
        {
            // StopAbility runs only when something is running, and its errors are logged so
            // cleanup always continues.
            if (IsAbilityActive || ticking)
            {
                try { StopAbility(); }
                catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[" + PropertyName() + "]"); }
            }
            IsAbilityActive = false;
            ticking = false;
            if (Sapi != null)
            {
                // Cancelling the pending callbacks stops delayed sounds, shakes and shockwave
                // rings that would otherwise fire after the boss is gone.
                foreach (var id in trackedCallbacks.ToArray()) Sapi.Event.UnregisterCallback(id);
            }
            trackedCallbacks.Clear();
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            // The ability is stopped before the base death handling runs.
            StopAndClear();
            base.OnEntityDeath(damageSourceForDeath);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            StopAndClear();
            base.OnEntityDespawn(despawn);
        }
    }
}
