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
        /// <summary>The ray from the player's eyes through the mouse's point on the screen (a 70° vertical field of view), as long as the player's picking range.</summary>
        public Ray GetPickingRayByMouseCoordinates(ClientMain game)
        {
            var entity = game.Player?.Entity;
            if (entity == null) return null;
            var capi = (ICoreClientAPI)game.Api;
            double focal = capi.Render.FrameHeight / 2.0 / Math.Tan(35 * Math.PI / 180);
            double sx = (capi.Input.MouseX - capi.Render.FrameWidth / 2.0) / focal, sy = (capi.Render.FrameHeight / 2.0 - capi.Input.MouseY) / focal;
            var forward = entity.Pos.GetViewVector().ToVec3d();
            // The screen's right (forward × world up) and up (right × forward).
            var right = new Vec3d(-forward.Z, 0, forward.X).Normalize();
            var up = new Vec3d(-forward.X * forward.Y, forward.X * forward.X + forward.Z * forward.Z, -forward.Z * forward.Y).Normalize();
            var dir = (forward + right * sx + up * sy).Normalize() * game.Player.WorldData.PickingRange;
            return new Ray(entity.Pos.XYZ.Add(entity.LocalEyePos), dir);
        }
    }
}
