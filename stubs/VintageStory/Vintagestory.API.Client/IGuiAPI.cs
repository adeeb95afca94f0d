// Stand-in of the game's type Vintagestory.API.Client.IGuiAPI: the client's GUI (dialogs are recorded as open; drawing by the engine is not done).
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

namespace Vintagestory.API.Client
{
    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        List<GuiDialog> LoadedGuis { get; }
        IconUtil Icons => new IconUtil();
        void RegisterDialog(params GuiDialog[] dialogs);
        /// <summary>Opens the link in the player's browser.</summary>
        void OpenLink(string href);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1) { }
        // Icons are not drawn by the stand-in: an SVG load gives an empty texture of the asked size.
        LoadedTexture LoadSvgWithPadding(AssetLocation loc, int textureWidth, int textureHeight, int padding = 0, int? color = 0) => new LoadedTexture(null, 0, textureWidth + 2 * padding, textureHeight + 2 * padding);
        /// <summary>Rasterizes the SVG asset with the engine's SvgLoader and paints it onto the surface at the given box.</summary>
        void DrawSvg(IAsset svgAsset, Cairo.ImageSurface intoSurface, int posx, int posy, int width, int height, int? color)
        {
            if (svgAsset == null || width <= 0 || height <= 0) return;
            byte[] pixels = new Vintagestory.Client.NoObf.SvgLoader(this as ICoreClientAPI).rasterizeSvg(svgAsset, width, height, width, height, color);
            using var src = new Cairo.ImageSurface(pixels, Cairo.Format.Argb32, width, height, width * 4);
            using var ctx = new Cairo.Context(intoSurface);
            ctx.SetSourceSurface(src, posx, posy);
            ctx.Paint();
        }
        /// <summary>No sound device: a GUI sound plays nowhere.</summary>
        void PlaySound(AssetLocation soundname, bool randomizePitch = false, float volume = 1f) { }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(this as ICoreClientAPI, dialogName) { Bounds = bounds };
        TextTextureUtil TextTexture => new TextTextureUtil(this as ICoreClientAPI);
        /// <summary>No graphics card: the texture only takes the surface's size.</summary>
        /// <summary>No graphics card: the texture id is 0.</summary>
        int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag) => 0;
        void LoadOrUpdateCairoTexture(Cairo.ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(this as ICoreClientAPI);
            intoTexture.Width = surface.Width; intoTexture.Height = surface.Height;
        }
    }
}
