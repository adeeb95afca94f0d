/*
 * Holds one primary roof material plus any number of additional ones and formats them as text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// A group of materials: one primary + optional additional.
    /// </summary>
    public class AutoRoofMaterialInfoCollection
    {
        public AutoRoofMaterialInfo Primary;
        /// <summary>
        /// Starts empty, so ToString can loop without a null check.
        /// </summary>
        public List<AutoRoofMaterialInfo> Additional = new List<AutoRoofMaterialInfo>();

        public override string ToString()
        {
            string output = $"Main: {Primary} ";

            foreach (var additional in Additional)
            {
                // Each additional entry is followed by ", ", so an empty list leaves only "Main: "
                // and the primary.
                output += $"{additional}, ";
            }

            return output;
        }
    }
}
