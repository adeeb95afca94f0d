// Stand-in of the game's type Vintagestory.Client.NoObf.PickingRayUtil: the client's picking ray helper.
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

namespace Vintagestory.Client.NoObf
{
    public class PickingRayUtil
    {
        /// <summary>The ray from the player's eyes along the view direction.</summary>
        public Ray GetPickingRayByMouseCoordinates(ClientMain game)
        {
            var entity = game.Player?.Entity;
            if (entity == null) return null;
            var eye = entity.Pos.XYZ.Add(entity.LocalEyePos);
            return new Ray(eye, entity.Pos.GetViewVector().ToVec3d());
        }
    }
}
