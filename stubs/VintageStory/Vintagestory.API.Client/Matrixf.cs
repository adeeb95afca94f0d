// Stand-in of the game's type Vintagestory.API.Client.Matrixf: a 4x4 column-major float matrix with chained transforms.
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
        public float[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public Matrixf() { }
        public Matrixf(float[] values) { Values = (float[])values.Clone(); }
        public Matrixf Identity() { Values = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; return this; }
        public Matrixf Set(float[] values) { Values = (float[])values.Clone(); return this; }
        /// <summary>
        /// The product goes into a new array, not into the old Values, so an array read from Values
        /// earlier keeps the old numbers, unlike the game, which writes into Values in place.
        /// </summary>
        private Matrixf MulRight(float[] b)
        {
            var a = Values; var r = new float[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++) s += a[k * 4 + row] * b[c * 4 + k];
                    r[c * 4 + row] = s;
                }
            Values = r; return this;
        }
        public Matrixf Mul(float[] matrix) => MulRight(matrix);
        public Matrixf Mul(Matrixf matrix) => MulRight(matrix.Values);
        public Matrixf Translate(float x, float y, float z) => MulRight(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });
        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Translate(Vec3f v) => Translate(v.X, v.Y, v.Z);
        public Matrixf Scale(float x, float y, float z) => MulRight(new float[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });
        public Matrixf RotateX(float rad) { float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad); return MulRight(new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 }); }
        public Matrixf RotateY(float rad) { float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad); return MulRight(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 }); }
        public Matrixf RotateZ(float rad) { float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad); return MulRight(new float[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        public Matrixf RotateXDeg(float deg) => RotateX(deg * GameMath.DEG2RAD);
        public Matrixf RotateYDeg(float deg) => RotateY(deg * GameMath.DEG2RAD);
        public Matrixf RotateZDeg(float deg) => RotateZ(deg * GameMath.DEG2RAD);
        public Matrixf Rotate(float radX, float radY, float radZ) => RotateX(radX).RotateY(radY).RotateZ(radZ);
        public Matrixf Rotate(Vec3f rad) => Rotate(rad.X, rad.Y, rad.Z);
        public Vec4f TransformVector(Vec4f v)
        {
            var m = Values;
            return new Vec4f(
                m[0] * v.X + m[4] * v.Y + m[8] * v.Z + m[12] * v.W,
                m[1] * v.X + m[5] * v.Y + m[9] * v.Z + m[13] * v.W,
                m[2] * v.X + m[6] * v.Y + m[10] * v.Z + m[14] * v.W,
                m[3] * v.X + m[7] * v.Y + m[11] * v.Z + m[15] * v.W);
        }
    }
}
