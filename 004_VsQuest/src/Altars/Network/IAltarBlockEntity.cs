/*
 * Altar block entity contract: it builds a GUI snapshot and switches state or adds fuel, each
 * reporting success plus a message through an out string.
 */
namespace VsQuest.Altars.Network
{
    #region Core Altar Interfaces
    public interface IAltarBlockEntity
    {
        AltarGuiSnapshot BuildSnapshot();
        bool Toggle(bool activate, Vintagestory.API.Server.IServerPlayer byPlayer, out string message);
        bool TryAddFuelItem(Vintagestory.API.Server.IServerPlayer byPlayer, int amount, out string message);
    }
    #endregion
}
