/*
 * Writes a server-wide variable into the variables mod system's data and then pushes that data to
 * every client on the "variable" channel. The first argument is the name and the second is the
 * value, stored as a string.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Sets a global (cross-player, server-wide) variable and broadcasts the variable data to all clients.
    /// Arguments: varName, value (string)
    /// </summary>
    public class SetGlobalVariableAction : PlayerActionBase
    {
        protected override int MinArgs => 2;
        protected override string ActionName => "setglobalvariable";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string varName = args[0];
            string varValue = args[1];

            // A blank name is rejected, while a blank or empty value is stored as given.
            if (string.IsNullOrWhiteSpace(varName)) return;

            try
            {
                VariablesModSystem vmod = sapi?.ModLoader?.GetModSystem<VariablesModSystem>(true);
                if (vmod?.VarData != null)
                {
                    // The indexer either creates the entry or overwrites an existing value with
                    // the same name.
                    vmod.VarData.GlobalVariables.Variables[varName] = varValue;
                    // The whole VarData object is broadcast, not just the changed entry, so
                    // clients receive every global variable.
                    sapi.Network?.GetChannel("variable")?.BroadcastPacket(vmod.VarData);
                }
            }
            catch (Exception ex)
            {
                // If the broadcast throws, the new value stays set on the server but clients are
                // not updated.
                QuestLog.Error("quests/quest-events", "[SetGlobalVariableAction] Failed to set global variable '{0}'={1}: {2}", varName, varValue, ex);
            }
        }
    }
}
