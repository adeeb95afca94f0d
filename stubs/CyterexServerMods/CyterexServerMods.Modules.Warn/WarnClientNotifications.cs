// Stand-in of the maker's warn module's notifier: Issue raises WarningIssued for the listeners.
using System;

namespace CyterexServerMods.Modules.Warn
{
    public class WarnClientNotifications : IWarnClientNotifications
    {
        public event Action<WarningIssuedData> WarningIssued;

        /// <summary>Raises WarningIssued with the warning; false while nobody listens.</summary>
        public bool Issue(WarningIssuedData data)
        {
            var listeners = WarningIssued;
            listeners?.Invoke(data);
            return listeners != null;
        }
    }
}
