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
