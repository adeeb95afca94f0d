using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for spectator system.
    /// </summary>
    public class EncounterSpectatorConfig
    {
        /// <summary>
        /// Whether spectators are allowed to watch encounters.
        /// </summary>
        public bool allowSpectators = true;

        /// <summary>
        /// Range at which spectators are detected.
        /// </summary>
        public float spectatorRange = 64f;

        /// <summary>
        /// Whether spectators receive boss aggro notifications.
        /// </summary>
        public bool receiveNotifications = true;

        /// <summary>
        /// Whether spectators are excluded from solo participant count.
        /// </summary>
        public bool excludedFromSoloCheck = true;

        /// <summary>
        /// Chat message key shown when player becomes a spectator.
        /// </summary>
        public string spectatingMessageKey;

        /// <summary>
        /// Chat message key shown when player stops spectating.
        /// </summary>
        public string stoppedSpectatingMessageKey;

        /// <summary>
        /// Whether the system is active.
        /// </summary>
        public bool IsActive => allowSpectators;
    }

    /// <summary>
    /// Monitors players near encounter zone who are not official participants.
    /// These non-participants are classified as spectators and can receive notifications
    /// (e.g. boss aggro) even if they otherwise wouldn't.
    /// </summary>
    public class EncounterSpectatorSystem : IDisposable
    {
        /// <summary>
        /// Uids match case-insensitively in both sets, so differently cased uids count as the same
        /// player.
        /// </summary>
        private readonly HashSet<string> spectators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> participants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ICoreServerAPI sapi;
        private readonly EncounterSpectatorConfig config;
        private readonly Vec3d anchorPos;
        private readonly int dimension;
        private long tickListenerId;
        private bool disposed;

        /// <summary>
        /// Raised when a player begins spectating.
        /// </summary>
        public event Action<string> OnPlayerStartedSpectating;

        /// <summary>
        /// Raised when a player stops spectating.
        /// </summary>
        public event Action<string> OnPlayerStoppedSpectating;

        /// <summary>
        /// Gets all current spectators.
        /// </summary>
        public IReadOnlyCollection<string> Spectators => spectators;

        /// <summary>
        /// Initializes a new instance of the <see cref="EncounterSpectatorSystem"/> class.
        /// </summary>
        public EncounterSpectatorSystem(ICoreServerAPI sapi, EncounterSpectatorConfig config, Vec3d anchorPos, int dimension)
        {
            this.sapi = sapi;
            this.config = config;
            this.anchorPos = anchorPos;
            this.dimension = dimension;
        }

        /// <summary>
        /// Registers a player as an official participant so they are not classified as a spectator.
        /// </summary>
        public void RegisterParticipant(string playerUid)
        {
            if (!string.IsNullOrWhiteSpace(playerUid))
                participants.Add(playerUid);
        }

        /// <summary>
        /// Unregisters a player as an official participant.
        /// </summary>
        public void UnregisterParticipant(string playerUid)
        {
            if (!string.IsNullOrWhiteSpace(playerUid))
                participants.Remove(playerUid);
        }

        /// <summary>
        /// Checks if a player is currently a spectator.
        /// </summary>
        public bool IsSpectator(string playerUid)
        {
            // A player stays a spectator until the next tick after leaving range, so this can lag
            // by up to one tick interval.
            return spectators.Contains(playerUid);
        }

        /// <summary>
        /// Checks if a player should be excluded from solo participant count.
        /// </summary>
        public bool ShouldExcludeFromSolo(string playerUid)
        {
            // With spectators disabled, nobody is excluded from the solo count, even if
            // excludedFromSoloCheck is true.
            if (config == null || !config.IsActive) return false;
            if (!config.excludedFromSoloCheck) return false;

            return IsSpectator(playerUid);
        }

        /// <summary>
        /// Server-side initialization to start player detection.
        /// </summary>
        public void Start()
        {
            if (sapi == null || config == null || !config.IsActive)
                return;

            // Detection runs every 2000 ms; Start should be called once, since a second call would
            // register a second listener and lose the first id.
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 2000);
        }

        /// <summary>
        /// Gets a list of player UIDs that are currently spectating.
        /// </summary>
        public List<string> GetSpectatorUids()
        {
            var result = new List<string>();
            foreach (var uid in spectators)
            {
                result.Add(uid);
            }
            return result;
        }

        /// <summary>
        /// Repeated calls are no-ops; clearing the events drops subscriber references so they are
        /// not invoked after disposal.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            OnPlayerStartedSpectating = null;
            OnPlayerStoppedSpectating = null;
        }

        private void OnTick(float deltaTime)
        {
            if (disposed || sapi == null || config == null || !config.IsActive)
                return;

            if (anchorPos == null) return;

            // Each tick rebuilds the spectator set from scratch and compares it with the previous
            // one, firing start and stop events only on changes.
            var detectedSpectators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            float maxRange = config.spectatorRange;
            var rangeSq = maxRange * maxRange;

            // The search is cut again below by a spherical distance test, so only players inside a
            // sphere of spectatorRange count.
            var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, anchorPos, maxRange, maxRange);
            foreach (var player in players)
            {
                if (player == null) continue;

                // Exclude official encounter participants from spectator classification
                if (participants.Contains(player.PlayerUID))
                    continue;

                var playerEntity = player.Entity?.Pos;
                if (playerEntity == null) continue;

                // Players in another dimension are ignored even when their coordinates overlap the
                // anchor.
                if (playerEntity.Dimension != dimension)
                    continue;

                var playerPos = playerEntity.XYZ;
                if (playerPos == null || anchorPos == null)
                    continue;

                var distSq = playerPos.X - anchorPos.X;
                var distSqTotal = distSq * distSq;
                var distSqY = playerPos.Y - anchorPos.Y;
                var distSqYTotal = distSqY * distSqY;
                var distSqZ = playerPos.Z - anchorPos.Z;
                var distSqZTotal = distSqZ * distSqZ;

                var totalDistSq = distSqTotal + distSqYTotal + distSqZTotal;

                // Squared distances are compared to avoid a square root; with the default 64,
                // players beyond 4096 squared blocks are dropped.
                if (totalDistSq > rangeSq)
                    continue;

                detectedSpectators.Add(player.PlayerUID);
            }

            // Find new spectators
            foreach (var uid in detectedSpectators)
            {
                // Start events fire before stop events within the same tick.
                if (!spectators.Contains(uid))
                {
                    spectators.Add(uid);
                    OnPlayerStartedSpectating?.Invoke(uid);
                }
            }

            // Find players who stopped spectating
            var stopped = new List<string>();
            foreach (var uid in spectators)
            {
                if (!detectedSpectators.Contains(uid))
                    stopped.Add(uid);
            }

            foreach (var uid in stopped)
            {
                spectators.Remove(uid);
                OnPlayerStoppedSpectating?.Invoke(uid);
            }
        }
    }
}
