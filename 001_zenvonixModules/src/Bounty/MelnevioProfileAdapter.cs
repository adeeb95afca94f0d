using System;
using ArcanumLib.Common;
using VsQuest.Systems.ProceduralBounty;
using ArcanumLib.Core;
using System.Linq;
using Vintagestory.API.Server;
using CyterexDbLib;
using CyterexDbLib.Modules;

namespace zenvonix.Modules.Bounty
{
    public class MelnevioProfileAdapter : IPlayerProfileLookup
    {
        private readonly ICoreServerAPI sapi;
        private readonly bool fallbackToOffline;

        public MelnevioProfileAdapter(ICoreServerAPI sapi, bool fallbackToOffline = false)
        {
            this.sapi = sapi;
            this.fallbackToOffline = fallbackToOffline;
        }

        /// <summary>
        /// Returns null for a blank name, an unknown player, or a player without a profile, unless
        /// fallbackToOffline is set.
        /// </summary>
        public string ResolveUidByName(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName)) return null;

            // 1) VS server-side resolution: offline-first
            var pd = sapi.PlayerData.GetPlayerDataByLastKnownName(playerName);
            // The last-known-name lookup misses renamed players, so online players are then
            // matched by current name, ignoring case.
            if (pd == null)
            {
                // Fallback: online scan by current name (handles renames)
                foreach (var p in ArcanumServices.Get<OnlinePlayerCache>().All)
                {
                    if (string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase))
                    {
                        pd = sapi.PlayerData.GetPlayerDataByUid(p.PlayerUID);
                        break;
                    }
                }
            }
            if (pd == null) return null;

            string resolvedUid = pd.PlayerUID;

            // 2) Only accept UIDs that have a DB profile
            try
            {
                var profiles = CyterexDbLib.CyterexDbModSystem.GetModule<global::CyterexDbLib.Modules.ProfileModule>("profile");
                    if (profiles != null)
                    {
                        var task = profiles.GetProfileAsync(resolvedUid);
                        // Blocks the calling thread until the profile query completes.
                        var snap = task.ConfigureAwait(false).GetAwaiter().GetResult();
                        // A returned snapshot counts only when its UID matches the resolved one.
                        if (snap != null && snap.PlayerUid == resolvedUid) return resolvedUid;
                        // No DB row for this UID -> treat as not-found to keep targets consistent
                        sapi.Logger.Notification("[MelnevioBounty] Target {0} resolved to {1} but has no profile.", playerName, resolvedUid);
                        return null;
                    }
            }
            catch(Exception exc)
            {
                // Log and continue with the fallback switch below
                sapi.Logger.Error("[MelnevioBounty] Profile lookup failed for {0}: {1}", playerName, exc.Message);
            }

            // Fallback switch: if true, accept offline-resolved UID even without a profile row
            return fallbackToOffline ? resolvedUid : null;
        }
    }
}
