// Stand-in of the game's type Vintagestory.Client.NoObf.GuiDialogCharacter: the character dialog; composed on opening, its title bar names the player and the character class.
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
    public class GuiDialogCharacter : GuiDialog
    {
        public GuiDialogCharacter(ICoreClientAPI capi) : base(capi) { }
        public override string ToggleKeyCombinationCode => "characterdialog";
        public override void OnGuiOpened() => ComposeGuis();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ComposeGuis()
        {
            var player = capi.World.Player;
            string title = Lang.Get("characterdialog-title-nameandclass", player.PlayerName, Lang.Get("characterclass-" + player.Entity.WatchedAttributes.GetString("characterClass", "commoner")));
            // Only the title bar is composed here; the game's character dialog also holds the
            // character's clothing and gear slots.
            SingleComposer = capi.Gui.CreateCompo("playercharacter", ElementStdBounds.AutosizedMainDialog)
                .AddDialogTitleBar(title, () => TryClose(), null, null, "title")
                .Compose();
        }
    }
}
