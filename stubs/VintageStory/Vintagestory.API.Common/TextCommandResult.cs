// Stand-in of the game's type Vintagestory.API.Common.TextCommandResult: the result of a chat command.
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

namespace Vintagestory.API.Common
{
    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public string ErrorCode;
        public object Data;
        public object[] MessageParams;
        public static TextCommandResult Deferred => new TextCommandResult { Status = EnumCommandStatus.Deferred };
        public static TextCommandResult Success(string message = "", object data = null) => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
        public static TextCommandResult Error(string message, string errorCode = "") => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
    }
}
