// Stand-in of the game's type Vintagestory.GameContent.DialogeTextElement: one line of a dialogue talk component (the game's own spelling): its text, jump target and conditions.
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
    public class DialogeTextElement
    {
        public string Value;
        public string JumpTo;
        public ConditionElement[] Conditions;
    }
}
