// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorTemporalStabilityAffected: a player's own temporal stability (0..1), kept in its watched attributes.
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
    /// <summary>
    /// Keeps stability only as a watched double defaulting to 1; unlike the game, nothing changes
    /// it over time.
    /// </summary>
    public class EntityBehaviorTemporalStabilityAffected : EntityBehavior
    {
        public EntityBehaviorTemporalStabilityAffected(Entity entity) : base(entity) { }
        public override string PropertyName() => "temporalstabilityaffected";
        public double OwnStability
        {
            get => entity.WatchedAttributes.GetDouble("temporalStability", 1);
            set { entity.WatchedAttributes.SetDouble("temporalStability", value); entity.WatchedAttributes.MarkPathDirty("temporalStability"); }
        }
    }
}
