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
