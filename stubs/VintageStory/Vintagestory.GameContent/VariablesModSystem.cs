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

        public void SetPlayerVariable(string playerUid, string name, string value)
        {
            if (!VarData.PlayerVariables.TryGetValue(playerUid, out var vars)) VarData.PlayerVariables[playerUid] = vars = new EntityVariables();
            vars[name] = value;
        }

        public void SetGlobalVariable(string name, string value) => VarData.GlobalVariables[name] = value;
    }
}
