// Stand-in of the game's type Vintagestory.API.MathTools.BlockFacing: the six block faces.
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

namespace Vintagestory.API.MathTools
{
    public class BlockFacing
    {
        public static BlockFacing FromNormal(Vec3f normal) => ALLFACES.OrderByDescending(f => f.Normali.X * normal.X + f.Normali.Y * normal.Y + f.Normali.Z * normal.Z).First();
        /// <summary>The face this one points to after rotating by the angles (radians) about X, then Y, then Z.</summary>
        public BlockFacing FaceWhenRotatedBy(float radX, float radY, float radZ)
        {
            double x = Normali.X, y = Normali.Y, z = Normali.Z;
            double cy = Math.Cos(radX), sy = Math.Sin(radX); (y, z) = (y * cy - z * sy, y * sy + z * cy);
            cy = Math.Cos(radY); sy = Math.Sin(radY); (x, z) = (x * cy + z * sy, -x * sy + z * cy);
            cy = Math.Cos(radZ); sy = Math.Sin(radZ); (x, y) = (x * cy - y * sy, x * sy + y * cy);
            return ALLFACES.OrderByDescending(f => f.Normali.X * x + f.Normali.Y * y + f.Normali.Z * z).First();
        }
        public const int indexNORTH = 0, indexEAST = 1, indexSOUTH = 2, indexWEST = 3, indexUP = 4, indexDOWN = 5;
        public const int NORTHINDEX = 0, EASTINDEX = 1, SOUTHINDEX = 2, WESTINDEX = 3, UPINDEX = 4, DOWNINDEX = 5;
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, 2, 1, new Vec3i(0, 0, -1), EnumAxis.Z);
        public static readonly BlockFacing EAST = new BlockFacing("east", 1, 3, 0, new Vec3i(1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, 0, 3, new Vec3i(0, 0, 1), EnumAxis.Z);
        public static readonly BlockFacing WEST = new BlockFacing("west", 3, 1, 2, new Vec3i(-1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing UP = new BlockFacing("up", 4, 5, -1, new Vec3i(0, 1, 0), EnumAxis.Y);
        public static readonly BlockFacing DOWN = new BlockFacing("down", 5, 4, -1, new Vec3i(0, -1, 0), EnumAxis.Y);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] HORIZONTALS_ANGLEORDER = { EAST, NORTH, WEST, SOUTH };
        public static readonly BlockFacing[] VERTICALS = { UP, DOWN };
        public static readonly string[] HorizontalCodes = { "north", "east", "south", "west" };
        readonly int oppositeIndex;
        public string Code { get; }
        public int Index { get; }
        public int HorizontalAngleIndex { get; }
        public Vec3i Normali { get; }
        /// <summary>
        /// Normalf and Normald build a new vector on every read in this stub, while the game's
        /// BlockFacing returns one vector stored for each face, so changing the returned vector
        /// here leaves the face unchanged.
        /// </summary>
        public Vec3f Normalf => new Vec3f(Normali.X, Normali.Y, Normali.Z);
        public Vec3d Normald => new Vec3d(Normali.X, Normali.Y, Normali.Z);
        public EnumAxis Axis { get; }
        public bool IsHorizontal => Index < 4;
        public bool IsVertical => Index >= 4;
        public BlockFacing Opposite => ALLFACES[oppositeIndex];
        BlockFacing(string code, int index, int opposite, int angleIndex, Vec3i normal, EnumAxis axis)
        { Code = code; Index = index; oppositeIndex = opposite; HorizontalAngleIndex = angleIndex; Normali = normal; Axis = axis; }
        public BlockFacing GetCW() => IsHorizontal ? HORIZONTALS[(Index + 1) % 4] : this;
        public BlockFacing GetCCW() => IsHorizontal ? HORIZONTALS[(Index + 3) % 4] : this;
        public BlockFacing GetHorizontalRotated(int angle) => IsHorizontal ? HORIZONTALS_ANGLEORDER[((HorizontalAngleIndex + angle / 90) % 4 + 4) % 4] : this;
        public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());
        public static BlockFacing FromFirstLetter(char c) => ALLFACES.FirstOrDefault(f => f.Code[0] == char.ToLowerInvariant(c));
        public static BlockFacing FromFirstLetter(string s) => string.IsNullOrEmpty(s) ? null : FromFirstLetter(s[0]);
        public static BlockFacing FromNormal(Vec3i n) => ALLFACES.FirstOrDefault(f => f.Normali.Equals(n));
        public static BlockFacing HorizontalFromAngle(float radians)
        {
            int index = GameMath.Mod((int)Math.Round(radians * GameMath.RAD2DEG / 90f), 4);
            return HORIZONTALS_ANGLEORDER[index];
        }
        public static BlockFacing HorizontalFromYaw(float yaw) => HorizontalFromAngle(yaw + GameMath.PIHALF);
        public override string ToString() => Code;
    }
}
