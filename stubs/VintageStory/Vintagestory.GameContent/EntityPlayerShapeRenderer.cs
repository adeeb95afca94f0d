// Stand-in of the game's type Vintagestory.GameContent.EntityPlayerShapeRenderer: draws a player's shape (nothing is drawn here).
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
    public class EntityPlayerShapeRenderer : EntityShapeRenderer
    {
        protected float smoothedBodyYaw;
        public EntityPlayerShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }
    }
}
