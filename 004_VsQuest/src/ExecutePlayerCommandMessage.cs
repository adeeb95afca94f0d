using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Asks the client to run a command as its player (ClientCommandExecutor): a text starting with
    /// "." is a client command, anything else goes to the server as chat.
    /// </summary>
    [ProtoContract]
    public class ExecutePlayerCommandMessage
    {
        [ProtoMember(1)] public string Command { get; set; }
    }
}
