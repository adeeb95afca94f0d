// Stand-in of the game's type Vintagestory.GameContent.DlgTalkComponent: a dialogue step that says lines (NPC) or offers answers (player); builds the rich text the dialogue window shows.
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
    public class DlgTalkComponent : DialogueComponent
    {
        public DialogeTextElement[] Text;
        protected HashSet<int> usedAnswers = new HashSet<int>();

        public override string Execute()
        {
            var comps = genText(Owner != "player");
            controller?.EmitDialogue(comps);
            if (Owner == "player") return null;
            return JumpTo;
        }

        protected bool conditionsMet(ConditionElement[] conds)
        {
            if (conds == null) return true;
            foreach (var c in conds) if (!IsConditionMet(c.Variable, c.IsValue, c.Invert)) return false;
            return true;
        }

        /// <summary>The lines whose conditions hold, each translated with Lang.Get: the player's as links (followed by a line break), the NPC's one picked line as text.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected RichTextComponentBase[] genText(bool selectRandom)
        {
            var capi = api as ICoreClientAPI;
            var comps = new List<RichTextComponentBase>();
            var lines = (Text ?? Array.Empty<DialogeTextElement>()).Where(t => t != null && conditionsMet(t.Conditions)).ToList();
            if (selectRandom && lines.Count > 0) lines = new List<DialogeTextElement> { lines[0] };
            foreach (var line in lines)
            {
                string text = Lang.Get(line.Value, Array.Empty<object>());
                if (Owner == "player")
                {
                    string jump = line.JumpTo;
                    comps.Add(new LinkTextComponent(capi, text, CairoFont.WhiteSmallText(), _ => controller?.JumpTo(jump)));
                    comps.Add(new RichTextComponent(capi, "\n", CairoFont.WhiteSmallText()));
                }
                else comps.Add(new RichTextComponent(capi, text + "\n", CairoFont.WhiteSmallText()));
            }
            return comps.ToArray();
        }
    }
}
