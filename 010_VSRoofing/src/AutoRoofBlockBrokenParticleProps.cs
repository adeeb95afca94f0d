using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Particle effect properties for roof block break animation.
    /// Supports per-particle colour cycling from a pre-extracted rgbaColors array.
    /// </summary>
    public class AutoRoofBlockBrokenParticleProps : BlockBrokenParticleProps
    {
        /// <summary>
        /// Starts at 0 but is incremented before reading, so the first colour returned is index 1
        /// (index 0 when there is one colour).
        /// </summary>
        private int nextColorIndex = 0;
        public int[] rgbaColors = new int[0];

        /// <summary>
        /// Returns the next colour from rgbaColors, cycling through the array.
        /// Returns 0 when no colours are available.
        /// </summary>
        public override int GetRgbaColor(ICoreClientAPI capi)
        {
            if (rgbaColors.Length == 0)
            {
                return 0;
            }

            // Shared state: every call advances the cycle, so particles from one break get
            // successive colours.
            nextColorIndex = (nextColorIndex + 1) % rgbaColors.Length;
            return rgbaColors[nextColorIndex];
        }

        public override void ToBytes(BinaryWriter writer)
        {
            base.ToBytes(writer);
            // Written as a length prefix followed by the values; FromBytes must read in exactly
            // this order after the base data.
            writer.Write(rgbaColors.Length);
            foreach (var color in rgbaColors)
            {
                writer.Write(color);
            }
        }

        public override void FromBytes(BinaryReader reader, IWorldAccessor resolver)
        {
            base.FromBytes(reader, resolver);
            // Reallocates to the length that was written, so an empty array round-trips as length
            // 0.
            rgbaColors = new int[reader.ReadInt32()];
            for (int i = 0; i < rgbaColors.Length; i++)
            {
                rgbaColors[i] = reader.ReadInt32();
            }
        }
    }
}
