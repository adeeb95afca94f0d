// Stand-in of the game's type Vintagestory.API.Client.Matrixf: a column-major 4x4 float matrix with chained transforms.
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
    public class Matrixf
    {
        public float[] Values = Mat4f.Create();

        public Matrixf() { }
        public Matrixf(float[] values) { Values = (float[])values.Clone(); }

        public Matrixf Identity() { Values = Mat4f.Create(); return this; }
        public Matrixf Set(float[] values) { Values = (float[])values.Clone(); return this; }
        public Matrixf Set(double[] values) { Values = values.Select(v => (float)v).ToArray(); return this; }
        public Matrixf Mul(float[] matrix) { Mat4f.Mul(Values, Values, matrix); return this; }
        public Matrixf Mul(Matrixf matrix) => Mul(matrix.Values);
        public Matrixf Clone() => new Matrixf(Values);

        public Matrixf Translate(float x, float y, float z)
        {
            var t = Mat4f.Create(); t[12] = x; t[13] = y; t[14] = z;
            return Mul(t);
        }
        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Translate(Vec3f v) => Translate(v.X, v.Y, v.Z);

        public Matrixf Scale(float x, float y, float z)
        {
            var s = Mat4f.Create(); s[0] = x; s[5] = y; s[10] = z;
            return Mul(s);
        }

        public Matrixf RotateX(float rad)
        {
            var r = Mat4f.Create(); float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            r[5] = c; r[6] = s; r[9] = -s; r[10] = c;
            return Mul(r);
        }
        public Matrixf RotateY(float rad)
        {
            var r = Mat4f.Create(); float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            r[0] = c; r[2] = -s; r[8] = s; r[10] = c;
            return Mul(r);
        }
        public Matrixf RotateZ(float rad)
        {
            var r = Mat4f.Create(); float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            r[0] = c; r[1] = s; r[4] = -s; r[5] = c;
            return Mul(r);
        }
        public Matrixf RotateXDeg(float deg) => RotateX(deg * GameMath.DEG2RAD);
        public Matrixf RotateYDeg(float deg) => RotateY(deg * GameMath.DEG2RAD);
        public Matrixf RotateZDeg(float deg) => RotateZ(deg * GameMath.DEG2RAD);
    }
}
