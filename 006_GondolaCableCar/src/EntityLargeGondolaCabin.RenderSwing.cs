/*
 * Computes the cabin's client-side swing angle for rendering and caches it per render millisecond.
 * The sway target comes from LargeCabinSway.At, which takes a time base, the wind rotated into the
 * cabin's frame, and route lean from the client motion state when that state tracks this cabin.
 * swingX and swingZ then step toward that target.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin
{
    /// <summary>
    /// The pivot ranges from 10.75 to 11.75 as the clamped grip extension goes from 0 to 1.
    /// </summary>
    internal double RenderSuspensionPivot =>
        10.75 + Math.Clamp(WatchedAttributes
            .GetDouble("largeGripExtension"), 0d, 1d);

    internal LargeCabinSway.Angle RenderSwing
    {
        get
        {
            if (Api is not ICoreClientAPI client) return default;
            long time = client.InWorldEllapsedMilliseconds;
            // Repeated reads in the same millisecond return the cached angle, so the smoothers
            // step only once.
            if (time == renderSwingAt) return renderSwing;
            renderSwingAt = time;
            var calendar = client.World.Calendar;
            double scale = (double)calendar.SpeedOfTime * calendar.CalendarSpeedMul;
            // Without motion state, game hours are converted to render seconds by dividing by the
            // time-speed scale, which is clamped to at least 0.001 to avoid dividing by zero.
            double render = calendar.TotalHours * 3600 / Math.Max(0.001, scale);
            var fixedWind = LargeHousePicking.ToLocal(
                client.World.BlockAccessor.GetWindSpeedAt(Pos.XYZ),
                new Vec3d(), Pos.Yaw, true);
            double lean = 0;
            var motion = GondolaCableCarModSystem.For(client)?.ClientLargeMotion;
            var state = motion?.FindCabin(CabinIdentity, EntityId);
            if (state is not null)
            {
                render = motion!.RenderSeconds;
                // Lean is negated when the cabin faces backward on its route.
                lean = motion.HouseLean(state.RouteId, render)
                    * (state.FacingReversed ? -1 : 1);
            }
            var target = LargeCabinSway.At(render, EntityId, fixedWind.X,
                fixedWind.Z, lean);
            return renderSwing = new(swingX.Step(target.X, time),
                swingZ.Step(target.Z, time));
        }
    }
}
