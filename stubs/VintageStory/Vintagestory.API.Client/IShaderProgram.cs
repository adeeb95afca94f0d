// Stand-in of the game's type Vintagestory.API.Client.IShaderProgram: a shader program; the stand-in draws nothing.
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
    /// <summary>
    /// Every call does nothing: uniforms are dropped and Use binds no program, unlike the game's
    /// GPU shader.
    /// </summary>
    public interface IShaderProgram : IDisposable
    {
        void Use() { }
        void Stop() { }
        void Uniform(string uniformName, float value) { }
        void Uniform(string uniformName, float x, float y, float z) { }
        void Uniform(string uniformName, int value) { }
        void Uniform(string uniformName, Vec2f value) { }
        void Uniform(string uniformName, Vec3f value) { }
        void Uniform(string uniformName, Vec4f value) { }
        void UniformMatrix(string uniformName, float[] matrix) { }
        void IDisposable.Dispose() { }
    }
}
