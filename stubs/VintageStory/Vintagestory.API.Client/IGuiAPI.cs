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
        void RegisterDialog(params GuiDialog[] dialogs);
        // Icons are not drawn by the stand-in: an SVG load gives an empty texture of the asked size.
        LoadedTexture LoadSvgWithPadding(AssetLocation loc, int textureWidth, int textureHeight, int padding = 0, int? color = 0) => new LoadedTexture(null, 0, textureWidth + 2 * padding, textureHeight + 2 * padding);
    }
}
