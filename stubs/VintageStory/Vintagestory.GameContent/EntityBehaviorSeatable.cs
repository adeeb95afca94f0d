// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorSeatable: the behaviour that gives an entity its seats.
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
    public class EntityBehaviorSeatable : EntityBehavior, IMountable
    {
        public IMountableSeat[] Seats { get; set; } = Array.Empty<IMountableSeat>();
        public EntityPos Position => entity.SidedPos;
        public double StepPitch => 0;
        public bool AnyMounted() => Seats.Any(s => s?.Passenger != null);
        public Entity Controller => Seats.FirstOrDefault(s => s?.Passenger != null)?.Passenger;
        public Entity OnEntity => entity;
        public EntityControls ControllingControls => (Controller as EntityAgent)?.Controls;
        public EntityBehaviorSeatable(Entity entity) : base(entity) { }
        public override string PropertyName() => "seatable";
    }
}
