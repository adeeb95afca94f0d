// Stand-in of the game's type Vintagestory.GameContent.EntityShapeRenderer: the shape renderer of an entity; draws nothing.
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
    public class EntityShapeRenderer : EntityRenderer
    {
        public float xangle, yangle, zangle;
        public float[] ModelMat = Mat4f.Create();
        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }
        /// <summary>The model matrix of this frame: the entity's position.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void loadModelMatrix(Entity entity, float dt, bool isShadowPass)
        {
            // Translation only in this stub; the game's renderer also rotates and scales the model
            // and places it relative to the camera.
            Mat4f.Identity(ModelMat);
            Mat4f.Translate(ModelMat, ModelMat, (float)entity.Pos.X, (float)entity.Pos.Y, (float)entity.Pos.Z);
        }
        /// <summary>The point above the entity's head where its name tag goes.</summary>
        public Vec3d getAboveHeadPosition(EntityPlayer entityPlayer) => entity.Pos.XYZ.Add(0, (entity.SelectionBox?.Y2 ?? 1.75f) + 0.2, 0);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void TesselateShape() => TesselateShape(null, null);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void TesselateShape(Action<MeshData> onMeshDataReady, string[] overrideSelectiveElements = null)
        {
            // Hands back an empty mesh at once; the game's renderer tesselates the entity's shape
            // first.
            onMeshDataReady?.Invoke(new MeshData());
        }
    }
}
