// Stand-in of the maker's library type ArcanumLib.Gui.Controls.GuiDialogArcanumDropdown: the open list of a dropdown, a small dialog of its own; at most one is open.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Controls
{
    public class GuiDialogArcanumDropdown : GuiDialog
    {
        static GuiDialogArcanumDropdown current;
        public readonly ArcanumDropdown Owner;
        public GuiDialogArcanumDropdown(ICoreClientAPI capi, ArcanumDropdown owner) : base(capi) { Owner = owner; }
        public override string ToggleKeyCombinationCode => null;
        public static GuiDialogArcanumDropdown Current => current;
        public override void OnGuiOpened() { if (current != null && current != this) current.TryClose(); current = this; }
        public override void OnGuiClosed() { if (current == this) current = null; }
        /// <summary>Closes the open dropdown list, if any; true when one was closed.</summary>
        public static bool CloseCurrent()
        {
            var c = current;
            if (c == null || !c.IsOpened()) { current = null; return false; }
            c.TryClose();
            return true;
        }
    }
}
