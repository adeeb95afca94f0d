// Stand-in of the game's type Vintagestory.API.Common.AttachmentPointAndPose: an attachment point with its current pose.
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
    public class AttachmentPointAndPose
    {
        public AttachmentPoint AttachPoint;
        public float[] AnimModelMatrix;
        public ElementPose CachedPose;
        /// <summary>Multiplies the matrix by the point's animated model matrix (uncentered).</summary>
        public void MulUncentered(Matrixf matrix)
        {
            if (AnimModelMatrix != null) matrix.Mul(AnimModelMatrix);
        }
    }
}
