// Stand-in of the game's type Vintagestory.API.Client.EntityRenderer: the base of an entity renderer.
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
    public abstract class EntityRenderer
    {
        public Entity entity;
        public ICoreClientAPI capi;
        public EntityRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
        public virtual void DoRender3DOpaque(float dt, bool isShadowPass) { }
        public virtual void Dispose() { }
        public virtual void DoRender3DAfterOIT(float dt, bool isShadowPass) { }
    }
}
