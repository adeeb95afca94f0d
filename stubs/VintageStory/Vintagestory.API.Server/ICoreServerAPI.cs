// Stand-in of the game's type Vintagestory.API.Server.ICoreServerAPI: the server side's API.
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

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        IServerAPI Server { get; }
        IWorldManagerAPI WorldManager { get; }
        IPlayerDataManager PlayerData { get; }
        IPermissionManager Permissions { get; }
        IGroupManager Groups { get; }
        void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null);
        void SendMessageToGroup(int groupId, string message, EnumChatType chatType, string data = null);
        void BroadcastMessageToAllGroups(string message, EnumChatType chatType, string data = null);
        void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams);
        /// <summary>
        /// Here a discovery becomes a notification chat line, langparams ignored, and InjectConsole
        /// only logs; the game shows a discovery and runs the command.
        /// </summary>
        void SendIngameDiscovery(IServerPlayer plr, string discoveryCode, string text = null, params object[] langparams) => SendMessage(plr, 0, text ?? discoveryCode, EnumChatType.Notification);
        void InjectConsole(string message) => Server.LogNotification(message);
    }
}
