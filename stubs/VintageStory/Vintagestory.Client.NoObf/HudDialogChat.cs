// Stand-in of the game's type Vintagestory.Client.NoObf.HudDialogChat: the chat window: a HUD that is always open, a tab for each of the own player's chat groups over the chat history; it adds each chat line the client gets to its rich text and to the chat log.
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

namespace Vintagestory.Client.NoObf
{
    public class HudDialogChat : GuiDialog
    {
        readonly ClientMain game;
        readonly GuiElementRichtext chatText;
        readonly CairoFont font = CairoFont.WhiteSmallText();
        public List<string> Lines = new List<string>();
        public override string ToggleKeyCombinationCode => "chatdialog";
        public override EnumDialogType DialogType => EnumDialogType.HUD;

        public HudDialogChat(ICoreClientAPI capi) : base(capi)
        {
            game = (ClientMain)capi.World;
            capi.Event.ChatMessage += OnNewServerToClientChatLine;
            chatText = new GuiElementRichtext(capi, Array.Empty<RichTextComponentBase>());
            ComposeChatGuis();
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
        }

        /// <summary>Composes the window: a tab for each of the own player's groups, in the order of the client's groups by id, over the chat history.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ComposeChatGuis()
        {
            var tabs = game.OwnPlayerGroupsById.Values.Select(g => new GuiTab { DataInt = g.Uid, Name = g.Name }).ToArray();
            Composers["chat"] = new GuiComposer(capi, "chat").AddInteractiveElement(new GuiElementHorizontalTabs(capi, tabs, null), "tabs").AddInteractiveElement(chatText, "chathistory").Compose();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnNewServerToClientChatLine(int groupId, string message, EnumChatType chattype, string data)
        {
            Lines.Add(message);
            capi.Logger.Chat("{0}", message);
            chatText.SetNewText(string.Join("\n", Lines), font);
        }
    }
}
