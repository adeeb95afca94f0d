// Stand-in of the game's type Vintagestory.GameContent.DialogueComponent: one step of an NPC dialogue; reads and compares dialogue variables through its controller.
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
    public abstract class DialogueComponent
    {
        public string Code;
        public string Owner;
        public string Type;
        public string Trigger;
        public string JumpTo;
        protected DialogueController controller;
        protected ICoreAPI api;

        public virtual void Init(DialogueController controller, ICoreAPI api) { this.controller = controller; this.api = api; }

        /// <summary>Runs the step; returns the code of the next step, or null to wait for the player.</summary>
        public abstract string Execute();

        /// <summary>Whether the variable (scope.name: global, player or entity) equals the value; inverted on request.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool IsConditionMet(string variable, string isValue, bool invertCheck)
        {
            string value = controller?.GetVariable(variable);
            bool met = value == isValue || (value == null && string.IsNullOrEmpty(isValue));
            return invertCheck ? !met : met;
        }
    }
}
