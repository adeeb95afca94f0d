// Stand-in of the game's type Vintagestory.API.Client.SurfaceDrawImage: draws a bitmap onto a Cairo surface, scaled to the given box.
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
    public static class SurfaceDrawImage
    {
        public static void Image(Cairo.ImageSurface surface, IBitmap bitmap, int xPos, int yPos, int width, int height)
        {
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0) return;
            using var src = new Cairo.ImageSurface(Cairo.Format.Argb32, bitmap.Width, bitmap.Height);
            byte[] raw = new byte[src.Stride * bitmap.Height];
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    BitConverter.GetBytes(bitmap.Pixels[y * bitmap.Width + x]).CopyTo(raw, y * src.Stride + x * 4);
            System.Runtime.InteropServices.Marshal.Copy(raw, 0, src.DataPtr, raw.Length);
            src.MarkDirty();
            using var ctx = new Cairo.Context(surface);
            ctx.Translate(xPos, yPos);
            ctx.Scale(width / (double)bitmap.Width, height / (double)bitmap.Height);
            ctx.SetSourceSurface(src, 0, 0);
            ctx.Paint();
        }
    }
}
