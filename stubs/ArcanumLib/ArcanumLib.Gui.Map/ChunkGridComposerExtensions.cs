// Stand-in of the maker's library type ArcanumLib.Gui.Map.ChunkGridComposerExtensions: adds a chunk grid to a composer and finds it again by key.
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

namespace ArcanumLib.Gui.Map
{
    public static class ChunkGridComposerExtensions
    {
        public static GuiComposer AddChunkGrid(this GuiComposer composer, ElementBounds bounds, Action<GuiElementChunkGrid> setup, string key = null)
        {
            var grid = new GuiElementChunkGrid(composer.Api, bounds);
            setup?.Invoke(grid);
            return composer.AddInteractiveElement(grid, key);
        }
        public static GuiElementChunkGrid GetChunkGrid(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementChunkGrid;
    }
}
