// Stand-in of the game's type Vintagestory.API.Client.IClientPlayer: the player on the client.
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

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer
    {
        EnumCameraMode CameraMode { get; }
        float CameraPitch { get; set; }
        float CameraYaw { get; set; }
        void ShowChatNotification(string message);
        /// <summary>
        /// Plays no first-person animation here, unlike the game.
        /// </summary>
        void TriggerFpAnimation(EnumHandInteract anim) { }
    }
}
