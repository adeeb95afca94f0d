/*
 * Passes proximity listener registration on to the PlayerProximityTracker mod system found at
 * server start, and exposes that tracker's tick interval. Before StartServerSide runs, or after
 * Dispose, the tracker reference is null, so Register and Unregister do nothing.
 */
using ArcanumLib.Spatial;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Proximity
{
    /// <summary>
    /// Deprecated wrapper over Arcanum's shared PlayerProximityTracker.
    /// Register listeners against that directly.
    /// </summary>
    [Obsolete("Use ArcanumLib.Spatial.PlayerProximityTracker directly.")]
    public class PlayerProximitySystem : ModSystem
    {
        private PlayerProximityTracker _tracker;

        public static int TickIntervalMs => PlayerProximityTracker.TickIntervalMs;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            _tracker = api.ModLoader.GetModSystem<PlayerProximityTracker>();
        }

        public void Register(IPlayerProximityListener listener)
        {
            _tracker?.Register(listener);
        }

        public void Unregister(IPlayerProximityListener listener)
        {
            _tracker?.Unregister(listener);
        }

        public override void Dispose()
        {
            // Clearing the reference makes any later Register or Unregister call a no-op.
            _tracker = null;
            base.Dispose();
        }
    }
}
