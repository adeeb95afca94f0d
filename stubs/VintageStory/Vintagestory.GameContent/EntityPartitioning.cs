// Stand-in of the game's type Vintagestory.GameContent.EntityPartitioning: the world's grid of loaded entities for near-entity queries.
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

namespace Vintagestory.GameContent
{
    public class EntityPartitioning : ModSystem
    {
        /// <summary>The largest touch distance of the loaded creatures; queries widen their range by it.</summary>
        public double LargestTouchDistance;

        ICoreAPI api;
        public override void Start(ICoreAPI api) { this.api = api; }

        /// <summary>The nearest loaded entity within the radius that matches (creatures: living agents only).</summary>
        public Entity GetNearestEntity(Vec3d position, double radius, ActionConsumable<Entity> matches = null, EnumEntitySearchType searchType = EnumEntitySearchType.Creatures)
        {
            Entity best = null; double bestSq = radius * radius;
            foreach (var e in api?.World?.LoadedEntities?.Values ?? Enumerable.Empty<Entity>())
            {
                if (e == null || (searchType == EnumEntitySearchType.Creatures && !(e is EntityAgent && e.Alive))) continue;
                double sq = e.Pos.SquareDistanceTo(position);
                if (sq > bestSq || (matches != null && !matches(e))) continue;
                best = e; bestSq = sq;
            }
            return best;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PartitionEntities(ICollection<Entity> entities)
        {
            double max = 0;
            if (entities != null)
                foreach (var e in entities)
                    if (e != null && e.touchDistance > max) max = e.touchDistance;
            LargestTouchDistance = max;
        }
    }
}
