/*
 * Holds an activation's resolved target entities, primary target and position; Targets starts as
 * an empty array.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    public class AbilityTarget
    {
        public Entity[] Targets { get; set; } = System.Array.Empty<Entity>();

        public Entity PrimaryTarget { get; set; }

        public Vec3d Position { get; set; }
    }
}
