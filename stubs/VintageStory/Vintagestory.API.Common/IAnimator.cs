// Stand-in of the game's type Vintagestory.API.Common.IAnimator: the animator of a shape.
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
    public interface IAnimator
    {
        RunningAnimation GetAnimationState(string code);
        /// <summary>The pose of the shape's attachment point (no shapes are animated here: null).</summary>
        AttachmentPointAndPose GetAttachmentPointPose(string code) => null;
        /// <summary>The pose of the shape element of that name; the stand-in loads no shapes, so none.</summary>
        ElementPose GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase) => null;
    }
}
