// Stand-in of the game's type Vintagestory.API.Common.IMountableSeat: a seat an entity can mount.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IMountableSeat
    {
        string SeatId { get; set; }
        SeatConfig Config { get; set; }
        Entity Passenger { get; }
        long PassengerEntityIdForInit { get; set; }
        IMountable MountSupplier { get; }
        Entity Entity { get; }
        EntityPos SeatPosition { get; }
        Matrixf RenderTransform { get; }
        AnimationMetaData SuggestedAnimation { get; }
        Vec3f LocalEyePos { get; }
        EnumMountAngleMode AngleMode { get; }
        float FpHandPitchFollow { get; }
        bool SkipIdleAnimation { get; }
        bool CanControl { get; }
        EntityControls Controls { get; }
        bool CanMount(EntityAgent entityAgent);
        bool CanUnmount(EntityAgent entityAgent);
        void DidMount(EntityAgent entityAgent);
        void DidUnmount(EntityAgent entityAgent);
        void MountableToTreeAttributes(TreeAttribute tree);
    }
}
