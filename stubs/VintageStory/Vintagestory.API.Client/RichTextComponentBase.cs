// Stand-in of the game's type Vintagestory.API.Client.RichTextComponentBase: one piece of a rich text (text, icon...) that lays itself out and draws itself.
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
    public abstract class RichTextComponentBase
    {
        protected ICoreClientAPI api;
        public LineRectangled[] BoundsPerLine = Array.Empty<LineRectangled>();
        public double PaddingLeft;
        public double PaddingRight;
        /// <summary>The cursor the mouse shows over the component (null: the default).</summary>
        public virtual string MouseOverCursor { get; protected set; }
        protected RichTextComponentBase(ICoreClientAPI api) { this.api = api; }
        public abstract EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX);
        public virtual void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ) { }
        public virtual void OnMouseMove(MouseEvent args) { }
        public virtual void OnMouseDown(MouseEvent args) { }
        public virtual void OnMouseUp(MouseEvent args) { }
        /// <summary>Whether the mouse over the component shows the link cursor.</summary>
        public virtual bool UseMouseOverCursor(ElementBounds richtextBounds) => false;
    }
}
