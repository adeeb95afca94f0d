using System;
using System.Collections.Generic;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Manages a channeled ritual that must be performed near an altar to trigger a boss encounter.
    /// Player must channel at an altar for a set duration, consuming items if required.
    /// Cancelable by damage, movement, or disconnection.
    /// </summary>
    public class EncounterSummonRitual : IDisposable
    {
        private readonly ICoreServerAPI? sapi;
        private readonly EncounterSummonRitualConfig config;
        private readonly Vec3d anchorPos;
        private readonly int dimension;
        private string? channelingPlayerUid;
        private double channelStartMs;
        private long tickListenerId;
        private bool active;
        private bool disposed;

        /// <summary>Fired when ritual completes successfully.</summary>
        public event Action<string?, Vec3d?>? OnRitualComplete;

        /// <summary>Fired when ritual is cancelled.</summary>
        public event Action<string?, string>? OnRitualCancelled;

        /// <summary>Fired when a particle stage threshold is crossed.</summary>
        public event Action<int, float>? OnStageFired;

        /// <summary>Fired on each tick while channeling.</summary>
        public event Action<float>? OnProgressTick;

        public bool IsActive => active;

        /// <summary>Gets the current channeling progress (0.0 to 1.0).</summary>
        public float Progress
        {
            get
            {
                // Reports 0 once the ritual has ended, so listeners reading it after completion or
                // cancel see no progress.
                if (!active || sapi == null || config == null) return 0f;

                // ElapsedMilliseconds is world time, so progress follows the server clock rather
                // than tick count; with channelSeconds 15, 7.5 s elapsed gives 0.5.
                var elapsed = (sapi.World.ElapsedMilliseconds - channelStartMs) / 1000.0;
                // Clamped to 1 so a late tick never reports past completion; channelSeconds is
                // positive whenever Start succeeded, because CanStart requires IsValid.
                return (float)Math.Min(1.0, elapsed / config.channelSeconds);
            }
        }

        private int lastFiredStageIndex = -1;
        private readonly ParticleEffectBuilder stageParticleBuilder = new ParticleEffectBuilder();

        public EncounterSummonRitual(
            ICoreServerAPI? sapi,
            EncounterSummonRitualConfig config,
            Vec3d anchorPos,
            int dimension)
        {
            this.sapi = sapi;
            this.config = config;
            this.anchorPos = anchorPos;
            this.dimension = dimension;
        }

        /// <summary>
        /// Check if player can start this ritual.
        /// Validates range, items, and no other active ritual.
        /// </summary>
        public bool CanStart(IServerPlayer player, out string? failReason)
        {
            failReason = null;

            if (config == null || !config.IsValid())
            {
                failReason = "invalid_config";
                return false;
            }

            if (active)
            {
                failReason = "already_active";
                return false;
            }

            if (player?.Entity?.Pos == null)
            {
                failReason = "no_entity";
                return false;
            }

            // Check dimension
            if (player.Entity.Pos.Dimension != dimension)
            {
                failReason = "wrong_dimension";
                return false;
            }

            // Check range to anchor
            var dist2 = DistanceSqToAnchor(player.Entity.Pos.XYZ);
            if (dist2 > config.activationRange * config.activationRange)
            {
                failReason = "out_of_range";
                return false;
            }

            // Check required items in inventory
            if (!HasRequiredItems(player))
            {
                failReason = "missing_items";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Start the ritual channeling.
        /// </summary>
        public bool Start(IServerPlayer player)
        {
            // Start repeats every CanStart check, so a caller that skipped CanStart still cannot
            // begin out of range, without items or twice.
            if (!CanStart(player, out _))
                return false;

            active = true;
            channelingPlayerUid = player.PlayerUID;
            // The damage check in OnTick compares against this stamp, so it must be set before the
            // first tick runs.
            channelStartMs = sapi!.World.ElapsedMilliseconds;
            // Reset so particle stages fire again from the first one on every new channel.
            lastFiredStageIndex = -1;

            PlayStartSound();

            // Register tick listener every 200ms (5 times/second)
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 200, 0);

            return true;
        }

        /// <summary>
        /// Cancel the ritual channeling.
        /// </summary>
        public void Cancel(string reason)
        {
            if (!active) return;

            // Cleared before unregistering and raising the event, so a handler that calls Start
            // again sees the ritual as inactive.
            active = false;
            // The uid is captured before clearing so the cancel event still names the player who
            // was channeling.
            var cancelledUid = channelingPlayerUid;
            channelingPlayerUid = null;

            if (tickListenerId != 0)
            {
                sapi?.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            PlayCancelSound();
            OnRitualCancelled?.Invoke(cancelledUid, reason);
        }

        /// <summary>
        /// Instantly complete the ritual (for debug/admin use).
        /// </summary>
        public void ForceComplete()
        {
            if (!active) return;
            CompleteRitual();
        }

        /// <summary>Clean shutdown: cancels an active ritual and clears completion, cancel and stage handlers.</summary>
        public void Dispose()
        {
            if (disposed) return;
            // Set first so a second Dispose, including one raised from a cancel handler, returns
            // at once.
            disposed = true;

            // Cancel runs before the handlers are cleared, so cancel listeners still hear about
            // the "disposed" reason.
            if (active)
                Cancel("disposed");

            OnRitualComplete = null;
            OnRitualCancelled = null;
            OnStageFired = null;
        }

        // ─── Tick Logic ────────────────────────────────────────────────────

        private void OnTick(float deltaTime)
        {
            // Guards a tick that was already queued when Cancel, CompleteRitual or Dispose ran.
            if (disposed || !active || sapi == null || config == null) return;

            // The player is looked up again each tick by uid, so a disconnect or death cancels on
            // the next tick, up to 200 ms later.
            var player = QuestOnlinePlayers.GetByUid(channelingPlayerUid);
            if (player?.Entity == null || !player.Entity.Alive)
            {
                Cancel("player_gone");
                return;
            }

            // Cancel if player moves too far
            if (config.cancelOnMove)
            {
                var dist2 = DistanceSqToAnchor(player.Entity.Pos.XYZ);
                // Uses cancelRange, not activationRange; with the defaults 4 and 6 a player may
                // drift 2 blocks past the start radius before the ritual cancels.
                if (dist2 > config.cancelRange * config.cancelRange)
                {
                    Cancel("player_moved");
                    return;
                }
            }

            // Cancel if player was damaged during channel
            if (config.cancelOnDamage)
            {
                // Any damage stamp later than the channel start cancels; a missing attribute reads
                // as 0 and never cancels.
                var lastDmg = player.Entity.WatchedAttributes?.GetDouble("brinevan:lastDamageMs", 0) ?? 0;
                if (lastDmg > channelStartMs)
                {
                    Cancel("player_damaged");
                    return;
                }
            }

            // Check particle stages
            var progress = Progress;
            // Stages are checked before the completion test, so stages at threshold 1.0 still fire
            // on the finishing tick.
            CheckParticleStages(progress);

            // Fire progress event
            OnProgressTick?.Invoke(progress);

            // Check completion
            if (progress >= 1f)
            {
                CompleteRitual();
            }
        }

        private void CheckParticleStages(float progress)
        {
            if (config.particleStages == null || config.particleStages.Count == 0) return;

            // Resumes after the last fired stage; when one tick crosses several thresholds, each
            // of them fires in order on that tick.
            for (int i = lastFiredStageIndex + 1; i < config.particleStages.Count; i++)
            {
                var stage = config.particleStages[i];
                // A null entry is skipped without becoming lastFiredStageIndex, so it is scanned
                // again on later ticks.
                if (stage == null) continue;

                if (progress >= stage.progressThreshold)
                {
                    // Fire this stage
                    SpawnStageParticles(stage);
                    lastFiredStageIndex = i;
                    OnStageFired?.Invoke(i, progress);
                }
                else
                {
                    // Stops at the first stage not yet reached, so stages must be listed by
                    // ascending threshold or later ones wait behind it.
                    break; // Stages are sorted, no need to check further
                }
            }
        }

        private void CompleteRitual()
        {
            // The cost is checked again at completion, so items moved away while channeling cancel it.
            var ritualPlayer = QuestOnlinePlayers.GetByUid(channelingPlayerUid);
            if (ritualPlayer != null ? !HasRequiredItems(ritualPlayer) : config.requiredItems?.Count > 0)
            {
                Cancel("missing_items");
                return;
            }
            // Cleared first so ForceComplete or a further tick cannot complete the ritual twice.
            active = false;

            if (tickListenerId != 0)
            {
                sapi?.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            // Consume required items
            ConsumeRequiredItems();

            PlayCompleteSound();
            OnRitualComplete?.Invoke(channelingPlayerUid, anchorPos);

            // Cleared only after the complete event, so handlers receive the uid.
            channelingPlayerUid = null;
        }

        // ─── Item Validation ───────────────────────────────────────────────

        private bool HasRequiredItems(IServerPlayer player)
        {
            if (config.requiredItems == null || config.requiredItems.Count == 0)
                return true;

            foreach (var required in config.requiredItems)
            {
                // Invalid entries are skipped here, but CanStart has already rejected any config
                // that contains one.
                if (required == null || !required.IsValid()) continue;

                var found = CountItemInInventory(player, required.itemCode);
                if (found < required.count)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sums matching stacks across every inventory of the player; codes compare without regard
        /// to case, e.g. "game:Gear-Rusty" matches "game:gear-rusty".
        /// </summary>
        private int CountItemInInventory(IServerPlayer? player, string itemCode)
        {
            if (player?.InventoryManager == null) return 0;

            int total = 0;

            // Count across all player inventory types (backpack, hotbar, offhand)
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (inv == null) continue;

                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    var stack = slot?.Itemstack;
                    if (stack == null || stack.StackSize == 0) continue;

                    if (string.Equals(stack.Collectible?.Code?.ToString(), itemCode, StringComparison.OrdinalIgnoreCase))
                    {
                        total += stack.StackSize;
                    }
                }
            }

            return total;
        }

        private void ConsumeRequiredItems()
        {
            if (config.requiredItems == null || config.requiredItems.Count == 0) return;

            var player = QuestOnlinePlayers.GetByUid(channelingPlayerUid);
            if (player?.InventoryManager == null) return;

            foreach (var required in config.requiredItems)
            {
                if (required == null || !required.IsValid()) continue;

                int remaining = required.count;

                foreach (var inv in player.InventoryManager.Inventories.Values)
                {
                    // Once the count is met, the remaining inventories are skipped.
                    if (inv == null || remaining <= 0) continue;

                    for (int i = 0; i < inv.Count && remaining > 0; i++)
                    {
                        var slot = inv[i];
                        var stack = slot?.Itemstack;
                        if (stack == null || stack.StackSize == 0) continue;

                        if (!string.Equals(stack.Collectible?.Code?.ToString(), required.itemCode, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Takes from stacks in inventory order; for a count of 5 with stacks of 3
                        // and 4, the first empties and the second drops to 2.
                        int consume = Math.Min(remaining, stack.StackSize);
                        stack.StackSize -= consume;
                        remaining -= consume;

                        // An emptied slot is set to null rather than left holding a zero-size
                        // stack.
                        if (stack.StackSize <= 0)
                            inv[i].Itemstack = null;

                        inv[i].MarkDirty();
                    }
                }
            }
        }

        // ─── Helpers ───────────────────────────────────────────────────────

        private float DistanceSqToAnchor(Vec3d? pos)
        {
            // A missing position reports the maximum distance, so range checks fail rather than
            // pass.
            if (pos == null || anchorPos == null) return float.MaxValue;

            double dx = pos.X - anchorPos.X;
            double dy = pos.Y - anchorPos.Y;
            double dz = pos.Z - anchorPos.Z;
            // Returns the squared distance so callers compare it with a squared range and skip the
            // square root.
            return (float)(dx * dx + dy * dy + dz * dz);
        }

        private void PlayStartSound()
        {
            if (sapi == null || string.IsNullOrWhiteSpace(config?.startSound)) return;

            try
            {
                var loc = new AssetLocation(config.startSound);
                // Sounds play one block above the anchor and are heard within soundRange; only the
                // start sound uses the configured pitch.
                sapi.World.PlaySoundAt(loc, anchorPos.X, anchorPos.Y + 1, anchorPos.Z,
                    null, true, config.soundRange, config.startPitch);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterSummonRitual] Failed to play start sound: {0}", ex);
            }
        }

        private void PlayCompleteSound()
        {
            if (sapi == null || string.IsNullOrWhiteSpace(config?.completeSound)) return;

            try
            {
                var loc = new AssetLocation(config.completeSound);
                sapi.World.PlaySoundAt(loc, anchorPos.X, anchorPos.Y + 1, anchorPos.Z,
                    null, true, config.soundRange, 1.0f);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterSummonRitual] Failed to play complete sound: {0}", ex);
            }
        }

        private void PlayCancelSound()
        {
            if (sapi == null || string.IsNullOrWhiteSpace(config?.cancelSound)) return;

            try
            {
                var loc = new AssetLocation(config.cancelSound);
                sapi.World.PlaySoundAt(loc, anchorPos.X, anchorPos.Y + 1, anchorPos.Z,
                    null, true, config.soundRange, 1.0f);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterSummonRitual] Failed to play cancel sound: {0}", ex);
            }
        }

        private void SpawnStageParticles(EncounterRitualParticleStage stage)
        {
            if (sapi == null || anchorPos == null || stage == null) return;

            try
            {
                var offsetPos = new Vec3d(anchorPos.X, anchorPos.Y + stage.height, anchorPos.Z);

                // Build particle proto using ArcanumLib.Particles.ParticleEffectBuilder
                var velocityMin = new Vec3f(0, 0.5f, 0);
                var velocityMax = new Vec3f(0, 1, 0);
                // One builder is reused and reconfigured per stage, so settings from an earlier
                // stage never carry over.
                stageParticleBuilder
                    .Count(1, 2)
                    .Color(stage.particleColor)
                    .Velocity(velocityMin, velocityMax)
                    .Life(2.0f)
                    .Gravity(0.5f)
                    .Size(0.25f, 0.25f);

                // Spawn particles at random spots around the anchor
                for (int i = 0; i < stage.intensity; i++)
                {
                    // Each particle gets a random horizontal spot within the radius and a random
                    // height between the anchor and stage.height.
                    var randomSpot = PositionUtils.GetRandomHorizontalOffset(anchorPos, 0, stage.radius, sapi.World.Rand);
                    var spawnPos = new Vec3d(
                        randomSpot.X,
                        anchorPos.Y + sapi.World.Rand.NextDouble() * stage.height,
                        randomSpot.Z
                    );

                    sapi.World.SpawnParticles(
                        (IParticlePropertiesProvider)stageParticleBuilder.Position(spawnPos, offsetPos).Build(),
                        null);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/challenges", "[EncounterSummonRitual] Failed to spawn stage particles: {0}", ex);
            }
        }
    }

    /// <summary>
    /// Configuration for EncounterSummonRitual loaded from JSON.
    /// </summary>
    public class EncounterSummonRitualConfig
    {
        /// <summary>Duration in seconds the player must channel.</summary>
        public double channelSeconds = 15.0;

        /// <summary>Maximum range from anchor to begin channeling.</summary>
        public float activationRange = 4f;

        /// <summary>Cancel if player takes damage during channel.</summary>
        public bool cancelOnDamage = true;

        /// <summary>Cancel if player moves beyond cancelRange from anchor.</summary>
        public bool cancelOnMove = true;

        /// <summary>Distance at which movement cancels the ritual.</summary>
        public float cancelRange = 6f;

        /// <summary>Items consumed on ritual completion.</summary>
        public List<EncounterRitualItem> requiredItems = new List<EncounterRitualItem>();

        /// <summary>Progressive particle effects during channeling.</summary>
        public List<EncounterRitualParticleStage> particleStages = new List<EncounterRitualParticleStage>();

        /// <summary>Sound at ritual start.</summary>
        public string? startSound;

        /// <summary>Ambient sound during channeling.</summary>
        public string? loopSound;

        /// <summary>Sound on successful ritual completion.</summary>
        public string? completeSound;

        /// <summary>Sound on ritual cancellation.</summary>
        public string? cancelSound;

        /// <summary>Range for sound playback.</summary>
        public float soundRange = 32f;

        /// <summary>Pitch for start sound.</summary>
        public float startPitch = 0.5f;

        /// <summary>
        /// True whenever channelSeconds is positive; it says nothing about whether a ritual is
        /// running.
        /// </summary>
        public bool IsActive => channelSeconds > 0;

        public bool IsValid()
        {
            // A zero or negative duration would make Progress divide by zero or go negative.
            if (channelSeconds <= 0) return false;

            if (requiredItems != null)
            {
                foreach (var item in requiredItems)
                {
                    // A single bad item entry rejects the whole config, which stops every ritual
                    // using it from starting.
                    if (item == null || !item.IsValid()) return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// An item required to start the ritual.
    /// </summary>
    public class EncounterRitualItem
    {
        /// <summary>Item code string.</summary>
        public string? itemCode;

        /// <summary>Number of items required.</summary>
        public int count = 1;

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(itemCode) && count > 0;
        }
    }

    /// <summary>
    /// A particle stage that fires when a progress threshold is crossed.
    /// </summary>
    public class EncounterRitualParticleStage
    {
        /// <summary>Progress threshold (0.0 to 1.0) at which this stage fires.</summary>
        public float progressThreshold;

        /// <summary>Type of particle effect.</summary>
        public string? effectType;

        /// <summary>Particle color as packed int.</summary>
        public int particleColor;

        /// <summary>Spawn radius around anchor.</summary>
        public float radius = 3f;

        /// <summary>Height above anchor to spawn.</summary>
        public float height = 4f;

        /// <summary>Particle intensity (number of particles to spawn).</summary>
        public int intensity = 1;
    }
}
