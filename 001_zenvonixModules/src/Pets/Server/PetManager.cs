/*
 * Keeps one cosmetic pet entity per online player, recorded in a map from player UID to entity id
 * that every other method reads. Server events spawn the pet when a player starts playing or
 * respawns, and remove it on disconnect or death. A one-second tick recreates a missing or dead
 * pet and respawns one that has left its owner's dimension or range. The same tick adds up
 * time-together seconds and saves them to player state once they reach 60, or when the pet is
 * despawned. A two-second tick finds nearby pets of different owners, rolls a chance, and starts a
 * timed social animation, with a cooldown per pair. Register must run before any of this happens;
 * Dispose undoes it and removes all pets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Entity;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Pets.Server
{
    using Entity = Vintagestory.API.Common.Entities.Entity;

    // Owns the lifecycle of all active cosmetic pets: spawn on login/respawn,
    // despawn on logout/death, the proximity watchdog and pair socializing.
    public class PetManager
    {
        private readonly ICoreServerAPI sapi;
        private readonly PetCatalog catalog;
        /// <summary>
        /// Entries leave this map before their entity is killed, so a kill that throws still clears
        /// the owner's record.
        /// </summary>
        private readonly Dictionary<string, long> active = new Dictionary<string, long>(); // ownerUid -> pet entity id
        /// <summary>
        /// Keyed by the ordered pair (smaller entity id, larger entity id); the value is the
        /// ElapsedMilliseconds time when that pair may socialize again.
        /// </summary>
        private readonly Dictionary<(long, long), long> socialCooldowns = new Dictionary<(long, long), long>();
        private readonly Dictionary<string, double> pendingTogetherSec = new Dictionary<string, double>(); // ownerUid -> unflushed seconds
        /// <summary>
        /// Zero means no listener is registered, which Dispose checks so that a second call leaves
        /// the tick listeners alone.
        /// </summary>
        private long watchdogId;
        private long socialTickId;

        public PetManager(ICoreServerAPI sapi, PetCatalog catalog)
        {
            this.sapi = sapi;
            this.catalog = catalog;
        }

        public void Register()
        {
            sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
            sapi.Event.PlayerDeath += OnPlayerDeath;
            sapi.Event.PlayerRespawn += OnPlayerRespawn;
            watchdogId = sapi.Event.RegisterGameTickListener(Watchdog, 1000);
            socialTickId = sapi.Event.RegisterGameTickListener(SocialTick, 2000);
        }

        public void Dispose()
        {
            sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            sapi.Event.PlayerDeath -= OnPlayerDeath;
            sapi.Event.PlayerRespawn -= OnPlayerRespawn;
            if (watchdogId != 0) { sapi.Event.UnregisterGameTickListener(watchdogId); watchdogId = 0; }
            if (socialTickId != 0) { sapi.Event.UnregisterGameTickListener(socialTickId); socialTickId = 0; }
            // Iterates a copy of the keys because Despawn removes entries from active; the string
            // overload used here does not call FlushTogether.
            foreach (var uid in new List<string>(active.Keys)) Despawn(uid);
            active.Clear();
            socialCooldowns.Clear();
        }

        /// <summary>
        /// True only when the given entity is the one currently recorded for that owner, so a pet
        /// left from an earlier spawn fails the check.
        /// </summary>
        public bool IsActivePet(long entityId, string ownerUid)
            => active.TryGetValue(ownerUid, out var id) && id == entityId;

        public bool IsActivePetLookup(string ownerUid, out long entityId) => active.TryGetValue(ownerUid, out entityId);

        /// <summary>
        /// Reads saved state, takes the active species, and uses its selected skin or the catalog
        /// default when none or an empty one is stored. It then resolves the variant definition and
        /// entity type and spawns the pet behind the player. It returns quietly when any step
        /// yields nothing, and it does not remove an existing pet, so replacing one goes through
        /// Respawn.
        /// </summary>
        public void Spawn(IServerPlayer p)
        {
            if (p?.Entity == null) return;
            PetPlayerState state = PetStateStore.Read(p, catalog.ResolveSpeciesId);
            if (string.IsNullOrEmpty(state.Active)) return;
            string species = state.Active;
            string skin = state.Selected.TryGetValue(species, out var s) && !string.IsNullOrEmpty(s)
                ? s
                : catalog.DefaultSkin(species);
            PetDefinition def = catalog.VariantDef(species, skin);
            if (def == null) return;
            EntityProperties type = sapi.World.GetEntityType(def.EntityCode);
            if (type == null)
            {
                sapi.Logger.Warning("[Pets] Entity type not found: {0}", def.EntityCode);
                return;
            }
            Entity pet = sapi.World.ClassRegistry.CreateEntity(type);
            if (pet == null) return;
            EntityPos playerPos = p.Entity.Pos;
            EntityPos spawnPos = playerPos.HorizontalAheadCopy(-1.5);
            // Flying pets start at eye height plus the hover height; for example, player Y 100,
            // eye offset 1.6 and hover 0.5 give Y 102.1.
            if (def.Movement == PetMovement.Fly) spawnPos.Y = playerPos.Y + p.Entity.LocalEyePos.Y + def.HoverHeight;
            spawnPos.Dimension = playerPos.Dimension;
            pet.Pos.SetPos(spawnPos);
            pet.Pos.Yaw = playerPos.Yaw;
            // Owner and pet id are written as watched attributes before SpawnEntity, so they are
            // already set when the entity enters the world.
            pet.WatchedAttributes.SetString("cyterexpet:owner", p.PlayerUID);
            pet.WatchedAttributes.SetString("cyterexpet:id", def.PetId);
            sapi.World.SpawnEntity(pet);
            // Overwrites any earlier entry for this player, which is how Watchdog replaces a dead
            // pet's id.
            active[p.PlayerUID] = pet.EntityId;
            // Apply the user-chosen name right away so the tag shows correctly from spawn.
            if (state.Pets.TryGetValue(species, out var pe) && !string.IsNullOrEmpty(pe.Name))
            {
                pet.GetBehavior<EntityBehaviorNameTag>()?.SetName(pe.Name);
            }
        }

        public void Despawn(IServerPlayer p)
        {
            // The flush must come before Despawn(string), because afterwards the entity id is gone
            // from active and the species can no longer be read from the entity.
            if (active.TryGetValue(p.PlayerUID, out long id)) FlushTogether(p, sapi.World.GetEntityById(id));
            Despawn(p.PlayerUID);
        }

        public void Despawn(string uid)
        {
            if (!active.TryGetValue(uid, out long id)) return;
            active.Remove(uid);
            Entity pet = sapi.World.GetEntityById(id);
            // The entity is already gone from the world; the map entry has still been dropped
            // above.
            if (pet == null) return;
            try { pet.Die(EnumDespawnReason.Removed); } catch (Exception e) { sapi.Logger.Warning("[Pets] Despawn failed: {0}", e.Message); }
        }

        public void Respawn(IServerPlayer p)
        {
            Despawn(p);
            Spawn(p);
        }

        private void OnPlayerNowPlaying(IServerPlayer p) => SpawnAndGreet(p);
        private void OnPlayerDisconnect(IServerPlayer p) => Despawn(p);
        private void OnPlayerDeath(IServerPlayer p, DamageSource src) => Despawn(p);
        private void OnPlayerRespawn(IServerPlayer p) => SpawnAndGreet(p);

        /// <summary>
        /// Relies on Spawn having recorded the entity in active. It queues the definition's pet
        /// animation, or else the first rare animation, or nothing when neither exists.
        /// </summary>
        private void SpawnAndGreet(IServerPlayer p)
        {
            Spawn(p);
            if (!active.TryGetValue(p.PlayerUID, out long id)) return;
            var beh = sapi.World.GetEntityById(id)?.GetBehavior<EntityBehaviorCosmeticPet>();
            PetDefinition def = beh?.Def;
            if (beh == null || def == null) return;
            string greet = !string.IsNullOrEmpty(def.PetAnimation) ? def.PetAnimation : def.RareAnimations.Length > 0 ? def.RareAnimations[0] : "";
            if (!string.IsNullOrEmpty(greet)) beh.PendingAnimation = greet;
        }

        private void Watchdog(float dt)
        {
            PetsConfig cfg = ZenvoNix.Config.Pets;
            foreach (IPlayer ip in sapi.World.AllOnlinePlayers)
            {
                if (!(ip is IServerPlayer p) || p.Entity == null) continue;
                // Only players already tracked are checked, so a player whose spawn returned early
                // is not retried here.
                if (!active.TryGetValue(p.PlayerUID, out long id)) continue;
                Entity pet = sapi.World.GetEntityById(id);
                // Spawn overwrites the stale id in active, so there is no separate removal.
                if (pet == null || !pet.Alive) { Spawn(p); continue; }
                // Squared distances avoid a square root; a DespawnDistance of 24 compares against
                // 576.
                if (pet.Pos.Dimension != p.Entity.Pos.Dimension ||
                    pet.Pos.SquareDistanceTo(p.Entity.Pos) > cfg.DespawnDistance * cfg.DespawnDistance)
                {
                    Respawn(p);
                    continue;
                }
                // Time-together accrual: the pet is still within the despawn distance
                // of its owner, so credit this watchdog tick.
                double riding = pendingTogetherSec.TryGetValue(p.PlayerUID, out double cur) ? cur + dt : dt;
                pendingTogetherSec[p.PlayerUID] = riding;
                if (riding >= 60) FlushTogether(p, pet); // persist incrementally once per real minute
            }
        }

        // Move the pending sub-minute accumulation into the persisted per-pet
        // MinutesTogether.
        private void FlushTogether(IServerPlayer p, Vintagestory.API.Common.Entities.Entity pet)
        {
            // Remove both reads and clears the pending seconds, so they are discarded even when a
            // later check returns early.
            if (!pendingTogetherSec.Remove(p.PlayerUID, out double secs) || secs <= 0) return;
            string species = pet?.GetBehavior<EntityBehaviorCosmeticPet>()?.SpeciesId;
            if (string.IsNullOrEmpty(species) || p.Entity == null) return;
            PetPlayerState state = PetStateStore.Read(p, catalog.ResolveSpeciesId);
            if (!state.Pets.TryGetValue(species, out PetEntry entry)) return;
            // For example, 90 pending seconds add 1.5 minutes.
            entry.MinutesTogether += secs / 60.0;
            PetStateStore.WritePetEntry(p, species, entry);
        }

        private void SocialTick(float dt)
        {
            PetsConfig cfg = ZenvoNix.Config.Pets;
            long now = sapi.World.ElapsedMilliseconds;
            // Prune expired cooldown rows once the table grows.
            if (socialCooldowns.Count > 64)
            {
                // Drops only rows whose cooldown has already passed; rows still running are kept.
                foreach (var k in socialCooldowns.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) socialCooldowns.Remove(k);
            }
            // Materialize the tracked pets first so the pair loops don't enumerate the dictionary.
            var tracked = new List<(long A, string UidA, Entity EA, EntityBehaviorCosmeticPet BA)>();
            foreach (var kv in active)
            {
                Entity e = sapi.World.GetEntityById(kv.Value);
                var b = e?.GetBehavior<EntityBehaviorCosmeticPet>();
                // Only living pets that have the behavior and are not already socializing become
                // candidates.
                if (e != null && e.Alive && b != null && !b.IsSocializing)
                    tracked.Add((kv.Value, kv.Key, e, b));
            }
            for (int i = 0; i < tracked.Count; i++)
            {
                for (int j = i + 1; j < tracked.Count; j++)
                {
                    var (eidA, uidA, eA, behA) = tracked[i];
                    var (eidB, uidB, eB, behB) = tracked[j];
                    // Pets with the same owner, or pets in different dimensions, are never paired.
                    if (uidA == uidB || eA.Pos.Dimension != eB.Pos.Dimension) continue;
                    // Checked again inside the loop because the candidate list was filtered before
                    // any pair in this tick started.
                    if (behA.IsSocializing || behB.IsSocializing) continue;
                    if (eA.Pos.SquareDistanceTo(eB.Pos) > cfg.SocialRange * cfg.SocialRange) continue;
                    // Ordering the ids lets (A,B) and (B,A) share one cooldown row.
                    var key = eidA < eidB ? (eidA, eidB) : (eidB, eidA);
                    if (socialCooldowns.TryGetValue(key, out long cd) && now < cd) continue;
                    // The chance is rolled after the range and cooldown checks, so it applies only
                    // to eligible pairs.
                    if (sapi.World.Rand.NextDouble() >= cfg.SocialChance) continue;
                    // The cooldown is set before StartSocial; for example, 30 seconds gives now +
                    // 30000 ms.
                    socialCooldowns[key] = now + (long)(cfg.SocialPairCooldownSeconds * 1000f);
                    StartSocial(eA, behA, eB, behB);
                }
            }
        }

        /// <summary>
        /// Points both pets at each other with the same end time. It queues a social animation for
        /// each pet whose definition picks one, then spawns a small burst of particles between
        /// them.
        /// </summary>
        private void StartSocial(Vintagestory.API.Common.Entities.Entity eA, EntityBehaviorCosmeticPet behA, Vintagestory.API.Common.Entities.Entity eB, EntityBehaviorCosmeticPet behB)
        {
            long until = sapi.World.ElapsedMilliseconds + ZenvoNix.Config.Pets.SocialDurationMs;
            behA.SocialTargetId = eB.EntityId;
            behA.SocialUntilMs = until;
            behB.SocialTargetId = eA.EntityId;
            behB.SocialUntilMs = until;
            string animA = behA.Def?.PickSocialAnim(sapi.World.Rand) ?? "";
            string animB = behB.Def?.PickSocialAnim(sapi.World.Rand) ?? "";
            if (!string.IsNullOrEmpty(animA)) behA.PendingAnimation = animA;
            if (!string.IsNullOrEmpty(animB)) behB.PendingAnimation = animB;
            // Midpoint of the two pets, raised 0.4 blocks.
            var at = eA.Pos.XYZ.AddCopy((eB.Pos.X - eA.Pos.X) / 2, (eB.Pos.Y - eA.Pos.Y) / 2 + 0.4, (eB.Pos.Z - eA.Pos.Z) / 2);
            var particles = new SimpleParticleProperties(
                4, 6, ColorUtil.ToRgba(220, 255, 120, 160),
                at.AddCopy(-0.15, -0.10, -0.15), at.AddCopy(0.15, 0.30, 0.15),
                new Vec3f(-0.3f, 0.3f, -0.3f), new Vec3f(0.3f, 0.9f, 0.3f),
                1.0f, -0.03f, 0.4f, 1.0f, EnumParticleModel.Quad);
            particles.LightEmission = -1;
            sapi.World.SpawnParticles(particles);
        }
    }
}
