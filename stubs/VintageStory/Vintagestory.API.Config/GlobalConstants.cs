// Stand-in of the game's type Vintagestory.API.Config.GlobalConstants: game constants.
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

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const string DefaultDomain = "game";
        public static AssetLocation DefaultBuildSound => new AssetLocation("sounds/block/build");
        public const int ChunkSize = 32;
        public const int ChunkSizeMinusOne = ChunkSize - 1;
        public static string[] IgnoredStackAttributes = new string[] { "temperature" };
        public const float PhysicsFrameTime = 1 / 30f;
        public const int MaxWorldSizeXZ = 1024000000;
        public static string CurrentLangCode = "en";
        /// <summary>The upward push of a jump.</summary>
        public static float BaseJumpForce = 8.2f;
        public static Dictionary<string, double[]> playerColorByEntitlement = new Dictionary<string, double[]>();
        public const string playerPrivilegeGroupName = "player";
        public const int GeneralChatGroup = 0;
        public const int AllChatGroups = -1;
        public const int CurrentChatGroup = -3;
        public const int ServerInfoChatGroup = -2;
        public const int ConsoleGroup = -3;
        public const int DamageLogChatGroup = -5;
        public const int InfoLogChatGroup = -6;
        public const string WorldSaveExtension = ".vcdbs";
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const string characterInvClassName = "character";
        public const string creativeInvClassName = "creative";
        public const string craftingInvClassName = "craftinggrid";
        public const string groundInvClassName = "ground";
        public const string mousecursorInvClassName = "mouse";
    }
}
