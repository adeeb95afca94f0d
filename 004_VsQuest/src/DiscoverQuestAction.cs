/*
 * Sends args[0] to the triggering player as a discovery notification packet on the "brinevan"
 * channel.
 */
using ArcanumLib.Discovery;
using Vintagestory.API.Server;

namespace VsQuest;

public class DiscoverQuestAction : PlayerActionBase
{
    /// <summary>
    /// One arg is needed, because args[0] becomes the notification.
    /// </summary>
    protected override int MinArgs => 1;
    protected override string ActionName => "discover";

    protected override void Execute(ICoreServerAPI api, IServerPlayer byPlayer, string[] args)
    {
        api.Network.GetChannel("brinevan")
            .SendPacket(new ShowDiscoveryMessage() { Notification = args[0] }, byPlayer);
    }
}
