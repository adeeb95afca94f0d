// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorEmotionStates: an entity's emotion states (e.g. aggressive after being hurt), each held for a while.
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
    public class EntityBehaviorEmotionStates : EntityBehavior
    {
        /// <summary>Active states and the world time (ms) they end at.</summary>
        public readonly Dictionary<string, long> ActiveStates = new Dictionary<string, long>();
        public EntityBehaviorEmotionStates(Entity entity) : base(entity) { }
        public override string PropertyName() => "emotionstates";
        public bool IsInEmotionState(string statecode)
            => statecode != null && ActiveStates.TryGetValue(statecode, out long until) && (entity.World == null || entity.World.ElapsedMilliseconds <= until);
        public bool TryTriggerState(string statecode, long durationMs = 10000)
        {
            if (statecode == null) return false;
            ActiveStates[statecode] = (entity.World?.ElapsedMilliseconds ?? 0) + durationMs;
            return true;
        }
    }
}
