/*
 * Runs a command sent to this client as if the local player had typed it, choosing the route by
 * the text's leading character.
 */
using Vintagestory.API.Client;

namespace VsQuest {

public static class ClientCommandExecutor {
    public static void Execute(ExecutePlayerCommandMessage message, ICoreClientAPI capi) {
        var cmd = message.Command;
        // Vanilla's chat parser: a message starting with "." runs as a
        // client chat command; anything else is chat text.
        if (cmd.StartsWith(".")) capi.TriggerChatMessage(cmd);
        else capi.SendChatMessage(cmd);
    }
}
}
