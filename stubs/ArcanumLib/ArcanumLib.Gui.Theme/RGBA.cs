// Stand-in of the maker's library type ArcanumLib.Gui.Theme.RGBA: a colour with red, green, blue and alpha from 0 to 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Theme
{
    public struct RGBA
    {
        public double R, G, B, A;
        public RGBA(double r, double g, double b, double a = 1) { R = r; G = g; B = b; A = a; }
        /// <summary>From 0-255 channels and a 0-1 alpha.</summary>
        public static RGBA From(int r, int g, int b, double a = 1) => new RGBA(r / 255.0, g / 255.0, b / 255.0, a);
        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA" (the # is optional); null when it is not a colour.</summary>
        public static RGBA? ParseHexColor(string hex)
        {
            hex = hex?.Trim().TrimStart('#');
            if (hex == null || (hex.Length != 6 && hex.Length != 8)) return null;
            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return null;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            return new RGBA(((v >> 24) & 0xFF) / 255.0, ((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0);
        }
        public RGBA WithAlpha(double a) => new RGBA(R, G, B, a);
        public static implicit operator RGBA(Cairo.Color c) => new RGBA(c.R, c.G, c.B, c.A);
        /// <summary>The colour t of the way from this one to other (t clamped to 0..1).</summary>
        public RGBA Lerp(RGBA other, double t)
        {
            t = Math.Clamp(t, 0, 1);
            return new RGBA(R + (other.R - R) * t, G + (other.G - G) * t, B + (other.B - B) * t, A + (other.A - A) * t);
        }
        public void Apply(Context ctx) => ctx.SetSourceRGBA(R, G, B, A);
        public double[] ToArray() => new[] { R, G, B, A };
    }
}
