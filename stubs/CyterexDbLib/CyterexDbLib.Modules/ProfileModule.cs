// Stand-in of the maker's type CyterexDbLib.Modules.ProfileModule: the player profiles table, kept in memory.
using System.Collections.Generic;
using System.Threading.Tasks;
using CyterexDbLib.Core;

namespace CyterexDbLib.Modules
{
    public class ProfileModule : ICyterexDbModule
    {
        private readonly Dictionary<string, PlayerProfileSnapshot> profiles = new Dictionary<string, PlayerProfileSnapshot>();

        public string Name => "profile";

        public void Set(PlayerProfileSnapshot profile)
        {
            lock (profiles) profiles[profile.PlayerUid] = profile;
        }

        public Task<PlayerProfileSnapshot> GetProfileAsync(string playerUid)
        {
            lock (profiles) return Task.FromResult(playerUid != null && profiles.TryGetValue(playerUid, out var p) ? p : null);
        }
    }
}
