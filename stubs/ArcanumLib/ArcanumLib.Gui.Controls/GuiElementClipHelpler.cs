// Stand-in of the maker's library type ArcanumLib.Gui.Controls.GuiElementClipHelpler: clipping of the elements added between BeginClip and EndClip (the stand-in draws nothing, so no clip is kept).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public static class GuiElementClipHelpler
    {
        public static GuiComposer BeginClip(this GuiComposer composer, ElementBounds bounds) => composer;
        public static GuiComposer EndClip(this GuiComposer composer) => composer;
    }
}
