// Stand-in of the game's type Vintagestory.API.MathTools.Mat4f: 4x4 float matrix helpers over column-major float[16] arrays.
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

namespace Vintagestory.API.MathTools
{
    public static class Mat4f
    {
        public static float[] Identity(float[] output)
        {
            Array.Clear(output, 0, 16);
            output[0] = output[5] = output[10] = output[15] = 1;
            return output;
        }
        public static float[] Multiply(float[] output, float[] a, float[] b) => Mul(output, a, b);
        public static float[] Create() { var m = new float[16]; m[0] = m[5] = m[10] = m[15] = 1; return m; }

        /// <summary>output = a * b (column-major); returns output.</summary>
        public static float[] Mul(float[] output, float[] a, float[] b)
        {
            var r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
                    r[col * 4 + row] = sum;
                }
            Array.Copy(r, output, 16);
            return output;
        }
        public static float[] Translate(float[] output, float[] input, float x, float y, float z)
        {
            var t = Create(); t[12] = x; t[13] = y; t[14] = z;
            return Multiply(output, input, t);
        }
        public static float[] Scale(float[] output, float[] input, float[] v)
        {
            var s = Create(); s[0] = v[0]; s[5] = v[1]; s[10] = v[2];
            return Multiply(output, input, s);
        }
        public static float[] RotateX(float[] output, float[] input, float rad)
        {
            var r = Create(); float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            r[5] = c; r[6] = s; r[9] = -s; r[10] = c;
            return Multiply(output, input, r);
        }
        public static float[] RotateY(float[] output, float[] input, float rad)
        {
            var r = Create(); float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            r[0] = c; r[2] = -s; r[8] = s; r[10] = c;
            return Multiply(output, input, r);
        }
        public static float[] RotateZ(float[] output, float[] input, float rad)
        {
            var r = Create(); float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            r[0] = c; r[1] = s; r[4] = -s; r[5] = c;
            return Multiply(output, input, r);
        }
        public static void MulWithVec4(float[] matrix, Vec4f inVal, Vec4f outVal)
        {
            var r = MulWithVec4(matrix, new[] { inVal.X, inVal.Y, inVal.Z, inVal.W });
            outVal.X = r[0]; outVal.Y = r[1]; outVal.Z = r[2]; outVal.W = r[3];
        }
        public static float[] MulWithVec4(float[] matrix, float[] vec4)
        {
            var r = new float[4];
            for (int row = 0; row < 4; row++)
                r[row] = matrix[row] * vec4[0] + matrix[4 + row] * vec4[1] + matrix[8 + row] * vec4[2] + matrix[12 + row] * vec4[3];
            return r;
        }

        public static float[] MulWithVec4(float[] matrix, float[] vec4, float[] output)
        {
            var r = MulWithVec4(matrix, vec4);
            Array.Copy(r, output, 4);
            return output;
        }
    }
}
