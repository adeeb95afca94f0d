/*
 * Discord link contract: async link status and unlink by player uid, plus a synchronous new code
 * returned with a ttl.
 */
using System.Threading.Tasks;
using Vintagestory.API.Server;

namespace VsQuest
{
    public interface IDiscordLinkProvider
    {
        Task<(bool linked, string status, string link)> GetStatusAsync(string playerUid);
        (string code, int ttl) NewCode(IServerPlayer player);
        Task<bool> UnlinkAsync(string playerUid);
    }
}
