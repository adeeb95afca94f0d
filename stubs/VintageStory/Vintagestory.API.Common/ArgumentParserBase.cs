// Stand-in of the game's type Vintagestory.API.Common.ArgumentParserBase: the common part of the chat command argument parsers.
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
    public abstract class ArgumentParserBase : ICommandArgumentParser
    {
        protected bool isMandatoryArg;
        protected string lastErrorMessage;
        public string ArgName { get; protected set; }
        public bool IsMandatoryArg => isMandatoryArg;
        public virtual int ArgCount => 1;
        public string LastErrorMessage => lastErrorMessage;
        protected ArgumentParserBase(string argName, bool isMandatoryArg) { ArgName = argName; this.isMandatoryArg = isMandatoryArg; }
        public abstract object GetValue();
        public abstract void SetValue(object data);
        public virtual void PreProcess(TextCommandCallingArgs args) { }
        public abstract EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null);
        protected string Fail(string message) { lastErrorMessage = message; return null; }
    }
}
