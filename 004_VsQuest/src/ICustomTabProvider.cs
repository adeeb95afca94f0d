/*
 * Builds custom tab data on the server for a player and an entity id, identified by Key.
 */
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Server;

namespace VsQuest
{
    public interface ICustomTabProvider
    {
        string Key { get; }

        CustomTabData BuildTabData(ICoreServerAPI sapi, IServerPlayer player, long entityId);
    }
}
