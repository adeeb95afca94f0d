// Stand-in of the game's type Vintagestory.GameContent.GuiDialogueDialog: the window of a dialogue with an NPC: the NPC's lines and the player's answers as rich text.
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
    public class GuiDialogueDialog : GuiDialog
    {
        protected EntityAgent npcEntity;
        protected ElementBounds clipBounds;
        protected GuiElementRichtext textElem;
        protected readonly List<RichTextComponentBase> allDialogue = new List<RichTextComponentBase>();
        protected float scrollValue;

        public GuiDialogueDialog(ICoreClientAPI capi, EntityAgent npcEntity) : base(capi) { this.npcEntity = npcEntity; }

        public override string ToggleKeyCombinationCode => null;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Compose()
        {
            ClearComposers();
            ElementBounds textBounds = ElementBounds.Fixed(0, 30, 400, 300);
            clipBounds = textBounds.ForkBoundingParent();
            ElementBounds bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            string name = npcEntity?.GetBehavior<EntityBehaviorNameTag>()?.DisplayName ?? npcEntity?.GetName() ?? "";
            SingleComposer = capi.Gui.CreateCompo("dialogue-" + npcEntity?.EntityId, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(name, () => TryClose())
                .AddRichtext("", CairoFont.WhiteSmallText(), textBounds, "dialogueText")
                .Compose();
            textElem = SingleComposer.GetElement("dialogueText") as GuiElementRichtext;
            textElem?.SetNewText(allDialogue.ToArray());
        }

        /// <summary>Adds the components a dialogue step emitted below the text shown so far.</summary>
        public void EmitDialogue(RichTextComponentBase[] cmps)
        {
            if (textElem != null) { allDialogue.Clear(); allDialogue.AddRange(textElem.Components); }
            allDialogue.AddRange(cmps ?? Array.Empty<RichTextComponentBase>());
            textElem?.SetNewText(allDialogue.ToArray());
            updateScrollbarBounds();
        }

        /// <summary>
        /// Only resets the scroll value here; the game's dialog resizes its scrollbar to the text
        /// and scrolls to the newest lines.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void updateScrollbarBounds() { scrollValue = 0; }

        protected void OnNewScrollbarValue(float value) { scrollValue = value; }
    }
}
