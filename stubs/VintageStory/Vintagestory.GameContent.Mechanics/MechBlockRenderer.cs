// Stand-in of the game's type Vintagestory.GameContent.Mechanics.MechBlockRenderer: the renderer of one kind of mechanical power part; it draws nothing, and only fills the per-device buffer (each device's angle) that the engine would upload.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class MechBlockRenderer
    {
        public Dictionary<BlockPos, IMechanicalPowerRenderable> renderedDevices = new Dictionary<BlockPos, IMechanicalPowerRenderable>();
        public int quantityBlocks;
        public float[] customFloats = new float[0];

        public void AddDevice(BlockPos pos, IMechanicalPowerRenderable device) { renderedDevices[pos] = device; quantityBlocks = renderedDevices.Count; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCustomFloatBuffer()
        {
            customFloats = new float[quantityBlocks];
            int i = 0;
            foreach (var device in renderedDevices.Values) customFloats[i++] = device.AngleRad;
        }
    }
}
