// Stand-in of the game's type Vintagestory.Client.NoObf.GuiDialogTransformEditor: the transform editor dialog and its list of targets.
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
    /// <summary>
    /// Composes nothing, so opening it shows no controls; the game's editor shows transform
    /// sliders.
    /// </summary>
    public class GuiDialogTransformEditor : GuiDialog
    {
        public static List<TransformConfig> extraTransforms = new List<TransformConfig>();
        public GuiDialogTransformEditor(ICoreClientAPI capi) : base(capi) { }
        public override string ToggleKeyCombinationCode => "transformeditor";
    }
}
