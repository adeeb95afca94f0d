// Stand-in of the game's type Vintagestory.API.Client.BitmapExternal: a bitmap in unmanaged memory.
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
    public class BitmapExternal : BitmapRef
    {
        readonly int width, height;
        IntPtr pixels;
        public BitmapExternal(int width, int height) { this.width = width; this.height = height; pixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(width * height * 4); }
        public override int Width => width;
        public override int Height => height;
        public IntPtr PixelsPtrAndLock => pixels;
        public override int[] Pixels { get { var r = new int[width * height]; System.Runtime.InteropServices.Marshal.Copy(pixels, r, 0, r.Length); return r; } }
        public override void Dispose() { if (pixels != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.FreeHGlobal(pixels); pixels = IntPtr.Zero; } }
    }
}
