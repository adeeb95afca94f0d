// Stand-in of the game's type Vintagestory.API.Client.LinkTextComponent: a clickable piece of rich text.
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

namespace Vintagestory.API.Client
{
    public class LinkTextComponent : RichTextComponent
    {
        public Action<LinkTextComponent> onLinkClicked;
        public CairoFont Font { get => font; set => font = value; }
        public LinkTextComponent(ICoreClientAPI api, string displayText, CairoFont font, Action<LinkTextComponent> onLinkClicked) : base(api, displayText, font) { this.onLinkClicked = onLinkClicked; }
        /// <summary>
        /// Only the callback runs here; without one, Href is not followed, unlike the game, which
        /// then handles the link itself.
        /// </summary>
        public void Trigger() => onLinkClicked?.Invoke(this);
        public string Href;
        public bool Clickable = true;

        public LinkTextComponent SetHref(string href) { Href = href; return this; }
    }
}
