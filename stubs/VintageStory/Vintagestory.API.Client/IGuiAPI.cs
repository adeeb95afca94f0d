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
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(this as ICoreClientAPI, dialogName) { Bounds = bounds };
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1) { }
    }
}
