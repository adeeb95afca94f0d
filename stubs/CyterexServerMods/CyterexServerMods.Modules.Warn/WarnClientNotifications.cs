// Stand-in of the maker's warn module's notifier: Issue raises WarningIssued for the listeners.
using System;

namespace CyterexServerMods.Modules.Warn
{
    public class WarnClientNotifications : IWarnClientNotifications
    {
        public event Action<WarningIssuedData> WarningIssued;
        public void Issue(WarningIssuedData data) => WarningIssued?.Invoke(data);
    }
}
