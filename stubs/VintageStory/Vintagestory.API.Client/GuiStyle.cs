// Stand-in of the game's type Vintagestory.API.Client.GuiStyle: the game's GUI style constants.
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

namespace Vintagestory.API.Client
{
    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double TitleBarHeight = 31;
        public static double DialogToScreenPadding = 10;
        public static double[] ErrorTextColor = { 1, 0.5, 0.5, 1 };
        public static double ElementBGRadius = 1;
        public static double[] DialogLightBgColor = { 64 / 255.0, 53 / 255.0, 41 / 255.0, 0.75 };
        public static double[] DialogStrongBgColor = { 0.16, 0.13, 0.1, 0.93 };
        public static double[] DialogBorderColor = { 0, 0, 0, 0.3 };
    }
}
