// Stand-in of the game's type Vintagestory.Client.NoObf.ClientPlayer: the player on the client.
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

namespace Vintagestory.Client.NoObf
{
    public class ClientPlayer : Vintagestory.Common.PlayerBase, IClientPlayer
    {
        public ClientMain Client;
        public EnumCameraMode CameraMode { get; set; } = EnumCameraMode.FirstPerson;
        public float CameraPitch { get; set; }
        public float CameraYaw { get; set; }
        public void ShowChatNotification(string message) => Client.Api.ShowChatMessage(message);
    }
}
