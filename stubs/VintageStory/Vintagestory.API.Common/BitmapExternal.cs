// Stand-in of the game's type Vintagestory.API.Common.BitmapExternal: a bitmap decoded from image file bytes (PNG, through Cairo).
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

namespace Vintagestory.API.Common
{
    public class BitmapExternal : BitmapRef
    {
        readonly int width, height;
        int[] pixels;
        // Unmanaged copy of the pixels, made on first PixelsPtrAndLock (or at once by the size constructor); it then holds the pixels.
        IntPtr native;

        /// <summary>An empty bitmap of the given size whose pixels are written through PixelsPtrAndLock.</summary>
        public BitmapExternal(int width, int height)
        {
            this.width = width; this.height = height;
            native = System.Runtime.InteropServices.Marshal.AllocHGlobal(checked(width * height * 4));
            System.Runtime.InteropServices.Marshal.Copy(new int[width * height], 0, native, width * height);
        }

        public BitmapExternal(byte[] data, int dataLength, ILogger logger)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "bitmap-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                File.WriteAllBytes(tmp, data.Take(dataLength).ToArray());
                using var surface = new Cairo.ImageSurface(tmp);
                if (surface.Status != Cairo.Status.Success) throw new InvalidDataException("Not a readable PNG image: " + surface.Status);
                width = surface.Width; height = surface.Height;
                pixels = new int[width * height];
                byte[] raw = surface.Data;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y * width + x] = BitConverter.ToInt32(raw, y * surface.Stride + x * 4);
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        public override int Width => width;
        public override int Height => height;
        public override int[] Pixels
        {
            get
            {
                if (native == IntPtr.Zero) return pixels;
                var copy = new int[width * height];
                System.Runtime.InteropServices.Marshal.Copy(native, copy, 0, copy.Length);
                return copy;
            }
        }
        /// <summary>Pointer to the pixels (ARGB ints, row by row), valid until Dispose.</summary>
        public IntPtr PixelsPtrAndLock
        {
            get
            {
                if (native == IntPtr.Zero)
                {
                    native = System.Runtime.InteropServices.Marshal.AllocHGlobal(checked(width * height * 4));
                    System.Runtime.InteropServices.Marshal.Copy(pixels, 0, native, pixels.Length);
                }
                return native;
            }
        }
        public override void Dispose()
        {
            if (native == IntPtr.Zero) return;
            pixels = Pixels;
            System.Runtime.InteropServices.Marshal.FreeHGlobal(native);
            native = IntPtr.Zero;
        }
    }
}
