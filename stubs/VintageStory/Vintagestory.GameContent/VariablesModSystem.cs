// Stand-in of the game's type Vintagestory.GameContent.VariablesModSystem: the game's store of dialogue variables (global / player / entity scope).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class VariablesModSystem : ModSystem
    {
        public VariableData VarData = new VariableData();
        public ICoreAPI Api;

        public override void Start(ICoreAPI api) { Api = api; }

        /// <summary>The server sends all variables on the "variable" channel.</summary>
        public override void StartServerSide(ICoreServerAPI api) => api.Network.RegisterChannel("variable").RegisterMessageType(typeof(VariableData));

        public override void StartClientSide(ICoreClientAPI api) => api.Network.RegisterChannel("variable").RegisterMessageType(typeof(VariableData)).SetMessageHandler<VariableData>(onDialogueData);

        /// <summary>The client received the server's variables.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void onDialogueData(VariableData dlgData) { VarData = dlgData ?? new VariableData(); }

        /// <summary>Sets a variable of the entity's scope (entity variables by entity id; a player entity's player scope by its uid).</summary>
        public void SetVariable(Entity entity, EnumActivityVariableScope scope, string name, string value)
        {
            // Changes stay on this side here and are never sent to clients, while the game's
            // server sends its variables to players.
            switch (scope)
            {
                case EnumActivityVariableScope.Global: SetGlobalVariable(name, value); break;
                case EnumActivityVariableScope.Player: if (entity is EntityPlayer ep) SetPlayerVariable(ep.PlayerUID, name, value); break;
                default:
                    if (entity == null) return;
                    if (!VarData.EntityVariables.TryGetValue(entity.EntityId, out var vars)) VarData.EntityVariables[entity.EntityId] = vars = new EntityVariables();
                    vars[name] = value;
                    if (scope == EnumActivityVariableScope.EntityPersistent) entity.WatchedAttributes.GetOrAddTreeAttribute("variables").SetString(name, value);
                    break;
            }
        }

        public string GetPlayerVariable(string playerUid, string name)
            => playerUid != null && VarData.PlayerVariables.TryGetValue(playerUid, out var vars) ? vars[name] : null;


        public void SetPlayerVariable(string playerUid, string name, string value)
        {
            if (!VarData.PlayerVariables.TryGetValue(playerUid, out var vars)) VarData.PlayerVariables[playerUid] = vars = new EntityVariables();
            vars[name] = value;
        }

        public void SetGlobalVariable(string name, string value) => VarData.GlobalVariables[name] = value;
    }
}
