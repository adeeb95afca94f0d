// Stand-in of the game's type Vintagestory.GameContent.BlockEntityBed: the bed block entity, a seat a player sleeps in.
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
    public class BlockEntityBed : BlockEntity
    {
        BlockFacing facing = BlockFacing.NORTH;
        float y2 = 0.3125f;
        double hoursTotal;
        float sleepEfficiency = 0.5f;
        public EntityAgent MountedBy;
        /// <summary>Rests the sleeper for the hours passed since the last rest: tiredness falls by those hours over the bed's
        /// sleep efficiency; a rested sleeper gets up.</summary>
        void RestPlayer(float dt)
        {
            double hours = Api.World.Calendar.TotalHours - hoursTotal;
            if (hours > 0 && MountedBy?.GetBehavior("tiredness") is EntityBehaviorTiredness tiredness)
            {
                tiredness.Tiredness = Math.Max(0f, tiredness.Tiredness - (float)hours / sleepEfficiency);
                if (tiredness.Tiredness <= 0) MountedBy.TryUnmount();
            }
            hoursTotal = Api.World.Calendar.TotalHours;
        }
        public EntityPos SeatPosition => new EntityPos(Pos?.X + 0.5 ?? 0, (Pos?.Y ?? 0) + y2, Pos?.Z + 0.5 ?? 0);
        public AnimationMetaData SuggestedAnimation => null;
        public Vec3f LocalEyePos => new Vec3f(0, 0.3f, 0);
        public EnumMountAngleMode AngleMode => EnumMountAngleMode.FixateYaw;
        public float FpHandPitchFollow => 1;
        public bool SkipIdleAnimation => false;
    }
}
