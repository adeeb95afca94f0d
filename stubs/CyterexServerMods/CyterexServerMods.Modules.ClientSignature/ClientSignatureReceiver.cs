// Stand-in of the maker's server side of the client signature report: a client's report of forbidden mods goes to the server log.
using Vintagestory.API.Server;

namespace CyterexServerMods.Modules.ClientSignature
{
    public class ClientSignatureReceiver
    {
        /// <summary>Listens on the channel the clients report on and logs each report with the player's name.</summary>
        public ClientSignatureReceiver(ICoreServerAPI sapi)
        {
            sapi.Network.RegisterChannel("CyterexClientSignature").RegisterMessageType<ClientSignatureReport>()
                .SetMessageHandler<ClientSignatureReport>((player, report) =>
                    sapi.Logger.Warning("[ClientSignature] {0} reported: {1}", player.PlayerName, string.Join("; ", report.Findings ?? new string[0])));
        }
    }
}
