using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Quest action that opens the server info dialog for the affected player.
    /// </summary>
    public class OpenServerInfoAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer? byPlayer, string[] args)
        {
            // The message plays no part in the packet, but a null message still stops the send.
            // Arguments are ignored.
            if (sapi == null || message == null || byPlayer == null) return;

            sapi.Network
                .GetChannel("brinevan")
                .SendPacket(new ShowServerInfoMessage(), byPlayer);
        }
    }
}
