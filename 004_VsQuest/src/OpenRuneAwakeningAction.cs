using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Quest action that opens the Rune Awakening dialog on the player's client.
/// Sends a packet on the vsquest:runes channel.
/// </summary>
public sealed class OpenRuneAwakeningAction : EntityActionBase
{
    /// <summary>
    /// Takes no arguments, and any that are given are ignored.
    /// </summary>
    protected override int    MinArgs    => 0;
    protected override string ActionName => "openruneawakening";

    protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
    {
        // The channel name has to match the one the client registered for this message type.
        sapi.Network.GetChannel("vsquest:runes")
            .SendPacket(new ShowRuneAwakeningGuiMessage(), player);
    }
}
