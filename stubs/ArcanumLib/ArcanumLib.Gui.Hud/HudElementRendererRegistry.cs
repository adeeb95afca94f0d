// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudElementRendererRegistry: maps HUD element types to their renderers.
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

namespace ArcanumLib.Gui.Hud
{
    public class HudElementRendererRegistry
    {
        private readonly Dictionary<string, IHudElementRenderer> byType = new Dictionary<string, IHudElementRenderer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers the renderer for each of its types; a later one replaces an earlier.</summary>
        public void Register(IHudElementRenderer renderer)
        {
            if (renderer?.SupportedTypes == null) return;
            foreach (var type in renderer.SupportedTypes)
                if (!string.IsNullOrEmpty(type)) byType[type] = renderer;
        }

        public IHudElementRenderer Get(string type)
            => type != null && byType.TryGetValue(type, out var r) ? r : null;
    }
}
