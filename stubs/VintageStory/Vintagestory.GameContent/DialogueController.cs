// Stand-in of the game's type Vintagestory.GameContent.DialogueController: runs one player's dialogue with an NPC, step by step, and reads the dialogue variables.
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
    public class DialogueController
    {
        protected ICoreAPI api;
        public EntityPlayer PlayerEntity;
        public EntityAgent NPCEntity;
        public VariablesModSystem VarSys;
        protected DialogueComponent[] dialogue;
        protected DialogueComponent currentDialogueCmp;
        /// <summary>Text a step emits for the dialogue window.</summary>
        public event Action<RichTextComponentBase[]> DialogueEmitted;

        public DialogueController(ICoreAPI api, EntityPlayer playerEntity, EntityAgent npcEntity, DialogueComponent[] dialogue)
        {
            this.api = api; PlayerEntity = playerEntity; NPCEntity = npcEntity;
            this.dialogue = dialogue ?? Array.Empty<DialogueComponent>();
            VarSys = api?.ModLoader?.GetModSystem<VariablesModSystem>();
            foreach (var c in this.dialogue) c?.Init(this, api);
            currentDialogueCmp = this.dialogue.FirstOrDefault();
        }

        public void EmitDialogue(RichTextComponentBase[] comps) => DialogueEmitted?.Invoke(comps);

        public void JumpTo(string code)
        {
            waitingCmp = null;
            currentDialogueCmp = dialogue.FirstOrDefault(c => c?.Code == code);
            ContinueExecute();
        }

        /// <summary>The step that was shown and waits for the player; continuing goes on to its own JumpTo.</summary>
        protected DialogueComponent waitingCmp;

        /// <summary>Runs steps from the current one until a step waits (returns no next code).</summary>
        public void ContinueExecute()
        {
            if (currentDialogueCmp != null && currentDialogueCmp == waitingCmp)
            {
                waitingCmp = null;
                string jump = currentDialogueCmp.JumpTo;
                currentDialogueCmp = jump == null ? null : dialogue.FirstOrDefault(c => c?.Code == jump);
            }
            int guard = 0;
            while (currentDialogueCmp != null && guard++ < 100)
            {
                string next = currentDialogueCmp.Execute();
                if (next == null) { waitingCmp = currentDialogueCmp; return; }
                currentDialogueCmp = dialogue.FirstOrDefault(c => c?.Code == next);
            }
        }

        /// <summary>The value of "global.x", "player.x" or "entity.x" for this player and NPC.</summary>
        public string GetVariable(string variable)
        {
            if (VarSys == null || string.IsNullOrEmpty(variable)) return null;
            int dot = variable.IndexOf('.');
            string scope = dot > 0 ? variable.Substring(0, dot) : "global";
            string name = dot > 0 ? variable.Substring(dot + 1) : variable;
            switch (scope)
            {
                case "player": return VarSys.GetPlayerVariable(PlayerEntity?.PlayerUID, name);
                case "entity": return NPCEntity != null && VarSys.VarData.EntityVariables.TryGetValue(NPCEntity.EntityId, out var ev) ? ev[name] : null;
                default: return VarSys.VarData.GlobalVariables[name];
            }
        }
    }
}
