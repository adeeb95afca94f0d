// Stand-in of the game's type Vintagestory.API.Common.ModelTransform: a model's transform (translation, rotation, origin, scale).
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

namespace Vintagestory.API.Common
{
    public class ModelTransform
    {
        public Vec3f Translation;
        public Vec3f Rotation;
        public Vec3f Origin = new Vec3f(0.5f, 0.5f, 0.5f);
        public Vec3f ScaleXYZ = new Vec3f(1, 1, 1);
        public bool Rotate = true;
        public float Scale { get => ScaleXYZ.X; set => ScaleXYZ = new Vec3f(value, value, value); }
        public static ModelTransform NoTransform => new ModelTransform().EnsureDefaultValues();
        public ModelTransform EnsureDefaultValues()
        {
            Translation ??= new Vec3f();
            Rotation ??= new Vec3f();
            Origin ??= new Vec3f(0.5f, 0.5f, 0.5f);
            ScaleXYZ ??= new Vec3f(1, 1, 1);
            return this;
        }
        public ModelTransform Clone() => new ModelTransform
        {
            Translation = Translation?.Clone(), Rotation = Rotation?.Clone(), Origin = Origin?.Clone(), ScaleXYZ = ScaleXYZ?.Clone(), Rotate = Rotate
        };
    }
}
