/*
 * Server-only module that installs a profile-lookup adapter on the bounty system's PvP component.
 * Initialize tries once. If the bounty system or its PvP part is not available yet, it subscribes
 * to player joins and retries on each join until it succeeds. Dispose removes that subscription.
 * On the client, nothing is wired.
 */
using VsQuest.Systems.ProceduralBounty;
using ArcanumLib.Core;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Bounty
{
    public class BountyModule : Core.IModule
    {
        public string Name => "MelnevioBountyBoard";

        private ICoreAPI api = null!;
        private ICoreServerAPI? sapi;
        /// <summary>
        /// Becomes true once the adapter is assigned. Both the join handler and TrySetAdapter check
        /// it, so the adapter is set only once.
        /// </summary>
        private bool adapterSet;

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            this.api = api;
            if (api.Side != EnumAppSide.Server) return;

            sapi = (ICoreServerAPI)api;

            // Try now
            TrySetAdapter();

            // If mods aren’t fully loaded yet, retry on first player join
            if (!adapterSet)
            {
                // The handler stays subscribed after success but returns at once because
                // adapterSet is true.
                sapi.Event.PlayerJoin += OnPlayerJoin;
            }
        }

        public void Dispose(Harmony harmony)
        {
            if (sapi != null)
            {
                sapi.Event.PlayerJoin -= OnPlayerJoin;
            }
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            if (adapterSet) return;
            TrySetAdapter();
        }

        private void TrySetAdapter()
        {
            if (adapterSet || sapi == null) return;

            // Safe ModSystem fetch (no CoreServerAPI extension assumptions)
            var bounty = sapi.ModLoader.GetModSystem<BountySystem>(true);
            if (bounty?.PvP == null) return; // not ready yet—PlayerJoin will retry

            // With false, the adapter returns null for a name when the profile lookup throws.
            bool fallbackToOfflineForProfileFailure = false;
            bounty.PvP.ProfileLookup = new MelnevioProfileAdapter(sapi, fallbackToOfflineForProfileFailure);
            adapterSet = true;
            sapi.Logger.Notification("[MelnevioBounty] PvP profile adapter wired.");
        }
    }
}
