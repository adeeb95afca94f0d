// Stand-in of the maker's type CyterexServerMods.Modules.Warn.IWarnClientNotifications: raised when a moderator warns a player.
using System;

namespace CyterexServerMods.Modules.Warn
{
    public interface IWarnClientNotifications
    {
        event Action<WarningIssuedData> WarningIssued;
    }
}
