// Stand-in of the game's type Vintagestory.API.Client.GuiElement: the base of GUI elements; the GUI scale is 1.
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
    public abstract class GuiElement : IDisposable
    {
        /// <summary>Turns the drawn surface into a texture (the engine keeps none here; the texture object is kept or made).</summary>
        protected void generateTexture(Cairo.ImageSurface surface, ref LoadedTexture intoTexture, bool linearMag = true)
        {
            intoTexture ??= new LoadedTexture(api);
            // Only the surface's size is copied here, and a null surface gives 0 by 0; no pixels
            // reach a GPU texture, unlike the game, which uploads the drawn surface.
            intoTexture.Width = surface?.Width ?? 0;
            intoTexture.Height = surface?.Height ?? 0;
        }

        protected ICoreClientAPI api;
        protected GuiElement(ICoreClientAPI capi) { api = capi; }
        public virtual void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args) { }
        /// <summary>
        /// This stub scales by a plain static field that starts at 1, so scaled(40) gives 40 unless
        /// GuiScale is set, whereas the game scales by the player's GUI scale setting.
        /// </summary>
        public static double GuiScale = 1;
        public ElementBounds Bounds;
        public bool HasFocus { get; protected set; }
        public GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }
        public static double scaled(double value) => value * GuiScale;
        public static int scaledi(double value) => (int)(value * GuiScale);
        /// <summary>Adds a rounded rectangle path to the context.</summary>
        public static void RoundRectangle(Cairo.Context ctx, double x, double y, double width, double height, double radius)
        {
            double degrees = Math.PI / 180.0;
            ctx.NewPath();
            ctx.Arc(x + width - radius, y + radius, radius, -90 * degrees, 0 * degrees);
            ctx.Arc(x + width - radius, y + height - radius, radius, 0 * degrees, 90 * degrees);
            ctx.Arc(x + radius, y + height - radius, radius, 90 * degrees, 180 * degrees);
            ctx.Arc(x + radius, y + radius, radius, 180 * degrees, 270 * degrees);
            ctx.ClosePath();
        }
        public virtual void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface) { }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void OnKeyDown(ICoreClientAPI api, KeyEvent args) { }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual bool IsPositionInside(int posX, int posY) => Bounds != null && Bounds.PointInside(posX, posY);
        public virtual void OnMouseMove(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseDown(ICoreClientAPI api, MouseEvent mouse) { if (IsPositionInside(mouse.X, mouse.Y)) OnMouseDownOnElement(api, mouse); }
        public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args) { if (IsPositionInside(args.X, args.Y)) OnMouseUpOnElement(api, args); }
        public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
        public virtual void OnFocusGained() { HasFocus = true; }
        public virtual void OnFocusLost() { HasFocus = false; }
        public virtual void Dispose() { }
    }
}
