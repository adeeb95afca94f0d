// Stand-in of the game's type Vintagestory.API.Common.Privilege: privilege codes.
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

namespace Vintagestory.API.Common
{
    public static class Privilege
    {
        public const string build = "build", useblock = "useblock", useblockseverywhere = "useblockseverywhere", buildblockseverywhere = "buildblockseverywhere", attackcreatures = "attackcreatures", attackplayers = "attackplayers";
        public const string chat = "chat", give = "give", gamemode = "gamemode", controlserver = "controlserver", root = "root", commandplayer = "commandplayer", worldedit = "worldedit", time = "time";
        public const string claimland = "claimland", setspawn = "setspawn", tp = "tp", kick = "kick", ban = "ban", announce = "announce", pickingrange = "pickingrange", selfkill = "selfkill", grantrevoke = "grantrevoke";
        /// <summary>
        /// Only these 23 codes are listed here, while the game's Privilege also defines others,
        /// such as readlists and setwelcome.
        /// </summary>
        public static readonly string[] AllCodes = { build, useblock, useblockseverywhere, buildblockseverywhere, attackcreatures, attackplayers, chat, give, gamemode, controlserver, root, commandplayer, worldedit, time, claimland, setspawn, tp, kick, ban, announce, pickingrange, selfkill, grantrevoke };
    }
}
