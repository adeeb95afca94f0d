// Stand-in of the game's type Vintagestory.GameContent.GuiElementMap: the world map element; it translates between world and view positions.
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

namespace Vintagestory.GameContent
{
    public class GuiElementMap : GuiElement
    {
        public Cuboidd CurrentBlockViewBounds = new Cuboidd();
        public float ZoomLevel = 1;
        public GuiElementMap(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
        public void TranslateWorldPosToViewPos(Vec3d worldPos, ref Vec2f viewPos)
        {
            viewPos ??= new Vec2f();
            viewPos.Set((float)((worldPos.X - CurrentBlockViewBounds.X1) * ZoomLevel), (float)((worldPos.Z - CurrentBlockViewBounds.Z1) * ZoomLevel));
        }
        public void TranslateViewPosToWorldPos(Vec2f viewPos, ref Vec3d worldPos)
        {
            worldPos ??= new Vec3d();
            worldPos.Set(CurrentBlockViewBounds.X1 + viewPos.X / ZoomLevel, 0, CurrentBlockViewBounds.Z1 + viewPos.Y / ZoomLevel);
        }
    }
}
