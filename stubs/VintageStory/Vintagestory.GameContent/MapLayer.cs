// Stand-in of the game's type Vintagestory.GameContent.MapLayer: one layer of the world map (drawing by the engine is not done).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Keeps the core API and map manager given to its constructor and starts active; rendering,
    /// mouse-move and disposal are empty hooks for subclasses.
    /// </summary>
    public abstract class MapLayer
    {
        public ICoreAPI api;
        public IWorldMapManager mapSink;
        public bool Active = true;
        public abstract string Title { get; }
        public abstract EnumMapAppSide DataSide { get; }
        public virtual string LayerGroupCode => Title;
        public virtual bool RequireChunkLoaded => true;
        protected MapLayer(ICoreAPI api, IWorldMapManager mapSink) { this.api = api; this.mapSink = mapSink; }
        public virtual void Render(GuiElementMap mapElem, float dt) { }
        public virtual void OnMouseMoveClient(MouseEvent args, GuiElementMap mapElem, StringBuilder hoverText) { }
        public virtual void Dispose() { }
    }
}
