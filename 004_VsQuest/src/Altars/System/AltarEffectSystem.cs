using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Altars.Effects;
using VsQuest.Altars.Fuel;
using ArcanumLib.Spatial;
using VsQuest.Services;

namespace VsQuest.Altars.System
{
    /// <summary>
    /// Server-only ModSystem that manages per-altar fuel consumption and area status effects.
    /// Thin orchestrator: AltarFuelStorage handles fuel state, IAltarEffectStrategy handles game logic.
    /// Only depends on AltarFuelStorage + ArcanumLib — has no knowledge of physical altar types.
    /// </summary>
    public sealed class AltarEffectSystem : ModSystem
    {
        private const int TickIntervalMs = 2500;

        private ICoreServerAPI _sapi = null!;
        private long _tickId;
        /// <summary>
        /// NaN marks "no previous tick", so the first tick consumes no fuel.
        /// </summary>
        private double _lastTotalHours = double.NaN;

        // Registered altar instances, keyed by "x|y|z" position hash
        private readonly ConcurrentDictionary<string, AltarEntry> _entries = new();

        // Tracks which effect IDs each player currently has from each altar
        private readonly Dictionary<string, HashSet<string>> _lastActiveEffects = new(StringComparer.Ordinal);

        // Effect strategies, keyed by EffectId (the last registration for an id wins).
        private readonly Dictionary<string, IAltarEffectStrategy> _effectStrategies = new(StringComparer.Ordinal);

        #region ModSystem

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;
            AltarEffectRegistry.InitializeDefaults();
            _tickId = api.Event.RegisterGameTickListener(OnGlobalTick, TickIntervalMs);
            QuestLog.Important("encounter/challenges", "[AltarEffectSystem] tick={0}ms", TickIntervalMs);
        }

        public override void Dispose()
        {
            if (_sapi != null && _tickId != 0)
            {
                _sapi.Event.UnregisterGameTickListener(_tickId);

                // Cleanup all active effects
                foreach (var entry in _entries.Values)
                {
                    // Removes effects from online players only; offline players keep whatever was
                    // last applied.
                    RemoveEffectsForAll(entry);
                    // Drop the altar's zone from the player zone tracker.
                    PlayerZoneTracker.Unregister(PosKey(entry.Pos));
                }
                _entries.Clear();
                _effectStrategies.Clear();
                _lastActiveEffects.Clear();
            }

            base.Dispose();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Register an active altar with the effect system.
        /// </summary>
        public void Register(BlockPos altarPos, IAltarEffectStrategy strategy, AltarFuelStorage fuelStorage, float radius, string type, bool isActive = true)
        {
            BlockPos pos = altarPos;
            string key = PosKey(pos);
            var entry = new AltarEntry
            {
                Pos = pos,
                Strategy = strategy,
                Fuel = fuelStorage,
                Radius = radius,
                RadiusSquared = radius * radius,
                AltarId = type,
                IsActive = isActive,
            };

            // Re-registering the same position replaces the entry and the zone without removing
            // effects first.
            _entries[key] = entry;

            // Track effect type registration
            _effectStrategies[strategy.EffectId] = strategy;

            // Register the altar's footprint with PlayerZoneTracker so the tick can
            // look up which altars cover each player.
            var shape = new SphereZoneShape
            {
                Center = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5),
                Dimension = pos.dimension,
                Radius = radius,
            };
            PlayerZoneTracker.Register(
                key: key,
                shape: shape,
                // No per-zone metadata needed; altar entry is fetched from _entries on use.
                metadata: null,
                // No callbacks — the aura just starts applying its effects each tick.
                onEnter: null,
                onExit: null);
        }

        /// <summary>
        /// Update the active flag for an altar registered at this position.
        /// </summary>
        public void SetActive(BlockPos pos, bool active)
        {
            string key = PosKey(pos);
            if (_entries.TryGetValue(key, out var entry))
            {
                // Effects are stripped only on an active→inactive edge; fuel running out is
                // handled instead by the tick's fade-out.
                if (!active && entry.IsActive)
                {
                    RemoveEffectsForAll(entry);
                }

                entry.IsActive = active;
            }
        }

        /// <summary>
        /// Remove an altar from tracking (e.g. block removed or cleared).
        /// </summary>
        public void Unregister(BlockPos pos)
        {
            string key = PosKey(pos);
            if (_entries.TryRemove(key, out var entry))
            {
                RemoveEffectsForAll(entry);
                PlayerZoneTracker.Unregister(key);
            }
        }

        /// <summary>Check if an altar is registered at a position.</summary>
        public bool IsRegistered(BlockPos pos) => _entries.ContainsKey(PosKey(pos));

        /// <summary>Get the fuel storage for a registered altar. Null if not registered.</summary>
        public AltarFuelStorage? GetFuel(BlockPos pos)
        {
            return _entries.TryGetValue(PosKey(pos), out var entry) ? entry.Fuel : null;
        }

        /// <summary>Get the effect strategy for a registered altar. Null if not registered.</summary>
        public IAltarEffectStrategy? GetStrategy(BlockPos pos)
        {
            return _entries.TryGetValue(PosKey(pos), out var entry) ? entry.Strategy : null;
        }

        /// <summary>
        /// Returns true if at least one other altar with the SAME effect strategy
        /// (effectId) is currently active and within its radius of the queried
        /// position. Used by light-emitting block entities to defer to a sibling
        /// altar's stream when their own fuel runs out — the visual coverage
        /// doesn't need to be doubled just because two altars are stacked.
        /// </summary>
        public bool IsCoveredByOtherAltar(BlockPos pos, string effectId)
        {
            if (string.IsNullOrEmpty(effectId)) return false;

            foreach (var entry in _entries.Values)
            {
                if (entry.Pos.Equals(pos)) continue;
                if (!entry.IsActiveAndPowered) continue;
                if (entry.Strategy?.EffectId != effectId) continue;
                // Range is measured corner to corner with integer block positions, e.g. radius 32
                // covers a block 32 away along one axis.
                if (entry.IsInRange(pos)) return true;
            }
            return false;
        }

        #endregion

        #region Tick Logic

        private static string PosKey(BlockPos pos) => $"{pos.X}|{pos.Y}|{pos.Z}";

        private void OnGlobalTick(float dt)
        {
            if (_sapi == null || _entries.IsEmpty) return;

            // Consume fuel from all active altars
            double worldTime = _sapi.World.Calendar.TotalHours;
            // Clamped to 0 so a calendar that moves backwards never refunds fuel.
            double deltaHours = double.IsNaN(_lastTotalHours)
                ? 0.0
                : Math.Max(0.0, worldTime - _lastTotalHours);
            _lastTotalHours = worldTime;

            if (deltaHours > 0)
            {
                foreach (var entry in _entries.Values)
                {
                    if (entry.Fuel == null) continue;
                    // Fuel drains even for toggled-off altars; whether Consume skips them depends
                    // on AltarFuelStorage.
                    bool runOut = entry.Fuel.Consume(deltaHours, _sapi.World.Calendar.HoursPerDay);

                    if (runOut)
                    {
                        QuestLog.Important("encounter/challenges", "[AltarEffectSystem] {0} at {1} ran out of fuel", entry.AltarId, entry.Pos);
                    }
                }
            }

            // Build set of active effect IDs for each player this tick (for fade-out detection).
            var activeThisTickByPlayer = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

            // Use the per-player zone cache to find the altars covering each player,
            // then apply each effect id at most once per player.
            foreach (var player in OnlinePlayers())
            {
                if (player.Entity == null) continue;

                string uid = player.PlayerUID;

                var activeIds = new HashSet<string>(StringComparer.Ordinal);

                IReadOnlyList<string> zonesHere = PlayerZoneTracker.GetZonesForPlayer(uid);
                for (int i = 0; i < zonesHere.Count; i++)
                {
                    if (!_entries.TryGetValue(zonesHere[i], out var entry)) continue;
                    if (!entry.IsActiveAndPowered) continue;
                    if (!entry.Strategy.CanApplyTo(player)) continue;

                    string effectId = entry.Strategy.EffectId;
                    // Two overlapping altars with the same EffectId apply it once; the first zone
                    // listed wins.
                    if (activeIds.Add(effectId))
                    {
                        entry.Strategy.Apply(player);
                    }
                }

                activeThisTickByPlayer[uid] = activeIds;

                // Handle fade-out: remove effects that were active last tick but no longer qualify
                if (_lastActiveEffects.TryGetValue(uid, out var lastIds))
                {
                    foreach (string? effectId in lastIds)
                    {
                        // Removal uses the registered strategy for the ID, so it works even after
                        // the altar that applied it was unregistered.
                        if (!activeIds.Contains(effectId))
                        {
                            // This effect is no longer active — remove its visual/logic
                            if (_effectStrategies.TryGetValue(effectId!, out var strategy) && strategy != null)
                            {
                                strategy.Remove(player);
                            }
                        }
                    }
                }
            }

            // Update last active effects for next tick
            _lastActiveEffects.Clear();
            foreach (var kvp in activeThisTickByPlayer)
            {
                _lastActiveEffects[kvp.Key] = kvp.Value;
            }
        }

        #endregion

        #region Helpers

        private IEnumerable<IServerPlayer> OnlinePlayers()
        {
            IReadOnlyList<IServerPlayer> fromTracker = QuestOnlinePlayers.All;
            // An empty tracker also means no players, so the fallback only adds the server list as
            // a second source.
            if (fromTracker.Count > 0)
                return fromTracker;

            // Tracker is empty — fall back to the server's own list
            // so altar effects don't go dark.
            return _sapi.World.AllOnlinePlayers.OfType<IServerPlayer>();
        }

        private sealed class AltarEntry
        {
            public BlockPos Pos = null!;
            public IAltarEffectStrategy Strategy = null!;
            public AltarFuelStorage? Fuel;
            public string AltarId = "";
            public float Radius;
            public float RadiusSquared;
            public bool IsActive { get; set; } = true;

            // Player toggle plus fuel gate (altars without fuel storage count as powered).
            public bool IsActiveAndPowered => IsActive && (Fuel?.IsActive ?? true) && (Fuel?.HasFuel ?? true);

            public bool IsInRange(BlockPos target)
            {
                double dx = target.X - Pos.X;
                double dy = target.Y - Pos.Y;
                double dz = target.Z - Pos.Z;
                return (dx * dx + dy * dy + dz * dz) <= RadiusSquared;
            }
        }

        private void RemoveEffectsForAll(AltarEntry entry)
        {
            if (_sapi == null) return;

            foreach (var player in OnlinePlayers())
            {
                entry.Strategy.Remove(player);
            }
        }

        #endregion
    }
}
