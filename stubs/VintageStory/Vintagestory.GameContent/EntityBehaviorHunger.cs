// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorHunger: the player's hunger behavior: saturation that abilities consume.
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
    /// Saturation is kept in the watched "hunger" tree, but MaxSaturation is a plain field here,
    /// unlike the game, which keeps it in that tree too.
    /// </summary>
    public class EntityBehaviorHunger : EntityBehavior
    {
        public float MaxSaturation = 1500f;
        public float Saturation
        {
            get => entity.WatchedAttributes.GetTreeAttribute("hunger")?.GetFloat("currentsaturation", MaxSaturation) ?? MaxSaturation;
            set { var t = entity.WatchedAttributes.GetOrAddTreeAttribute("hunger"); t.SetFloat("currentsaturation", GameMath.Clamp(value, 0, MaxSaturation)); entity.WatchedAttributes.MarkPathDirty("hunger"); }
        }
        public EntityBehaviorHunger(Entity entity) : base(entity) { }
        public virtual void ConsumeSaturation(float amount) => Saturation = Math.Max(0, Saturation - amount);
        public override string PropertyName() => "hunger";
    }
}
