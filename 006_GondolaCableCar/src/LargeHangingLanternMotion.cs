/*
 * Computes small tilt angles for lanterns hanging in a large gondola cabin and turns them into
 * render matrices. For gathers calendar time and wind rotated into cabin space, and, when the
 * client motion cache knows the cabin, its render clock, signed speed, route lean and local path
 * curvature; At blends these into a gust-modulated tilt; Matrix pivots the lantern model by that
 * tilt.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
namespace GondolaCableCar;
internal static class LargeHangingLanternMotion
{
    /// <summary>
    /// Limit applied to each tilt axis, in the same units passed to RotateX and RotateZ.
    /// </summary>
    internal const double Maximum = 0.210;
    internal readonly record struct Angle(double X,double Z);
    internal static Angle At(double seconds,long cabin,int mount,double windX,double windZ,double velocity,double acceleration,double curvature)
    {
        // Any non-finite input yields zero tilt, so NaN never reaches the matrix.
        if(!double.IsFinite(seconds)||!double.IsFinite(windX)||!double.IsFinite(windZ)||!double.IsFinite(velocity)||!double.IsFinite(acceleration)||!double.IsFinite(curvature))return default;
        // Per-cabin and per-mount phase keeps lanterns out of step; gust stays within -1 to 1.
        double phase=cabin%997*.017+mount*.71;double gust=.65*Math.Sin(seconds*2.35+phase)+.35*Math.Sin(seconds*3.17+phase*.83);
        // Turn term is centripetal: curvature 0.1, speed 5 gives 0.1*25/9.81*0.40 ≈ 0.102.
        double nominalZ=-windZ*(.04+.02*gust)+curvature*velocity*velocity/9.81*.40;
        double nominalX=windX*(.04+.02*gust)-acceleration/9.81*.65;
        nominalX+=Math.Min(.012,Math.Abs(velocity)*.003)*Math.Sin(seconds*2.65+phase);
        return new(Math.Clamp(nominalZ,-Maximum,Maximum),Math.Clamp(nominalX,-Maximum,Maximum));
    }
    internal static Angle For(EntityLargeGondolaCabin cabin,LargeHouseCell cell)
    {
        if(!LargeHouseLightMounts.Hanging(cell)||cabin.Api==null)return default;
        var api=cabin.Api;var calendar=api.World.Calendar;
        double speed=calendar.SpeedOfTime*calendar.CalendarSpeedMul;
        // Game seconds divided by time speed approximate real seconds; the floor of .001 avoids
        // dividing by zero.
        double now=calendar.TotalHours*3600/Math.Max(.001,speed);
        Vec3d localWind=LargeHousePicking.ToLocal(api.World.BlockAccessor.GetWindSpeedAt(cabin.Pos.XYZ),new Vec3d(),cabin.Pos.Yaw,true);
        double velocity=0,lean=0,curvature=0;
        var clientCache=GondolaCableCarModSystem.For(api)?.ClientLargeMotion;
        var motion=clientCache?.FindCabin(cabin.CabinIdentity,cabin.EntityId);
        if(motion!=null)
        {
            now=clientCache!.RenderSeconds;
            double facing=motion.FacingReversed?-1:1;
            velocity=motion.Paused?0:motion.Speed*motion.Direction*facing;
            lean=clientCache.LanternLean(motion.RouteId,now)*facing;
            if(!motion.Paused)
            {
                var path=clientCache.Path(motion.RouteId);
                if(path!=null)
                {
                    var before=RouteTopology.PoseAtDistance(path,Math.Max(0,motion.Distance-.6)).Tangent;
                    var after=RouteTopology.PoseAtDistance(path,Math.Min(path.TotalLength,motion.Distance+.6)).Tangent;
                    // Signed angle between tangents 0.6 before and after, over the 1.2 span, gives
                    // turn per unit distance.
                    curvature=Math.Atan2(before.X*after.Z-before.Z*after.X,before.X*after.X+before.Z*after.Z)/1.2*facing;
                }
            }
        }
        var angle=At(now,cabin.EntityId,cell.X-500,localWind.X,localWind.Z,velocity,0,curvature);
        // Lean is added after At's clamp, so it is clamped again.
        return angle with{Z=Math.Clamp(angle.Z+lean,-Maximum,Maximum)};
    }
    internal static float[] Matrix(Matrixf matrix,float dx,float dy,float dz,float yaw,LargeHouseModulePlacement module,Angle angle,EntityLargeGondolaCabin? cabin=null)
    {
        var mount=LargeHouseLightMounts.Get(module.Cell);
        // Pivots one block above the mount, rotates, then shifts back so the model hangs from that
        // pivot.
        return LargeCabinSway.Start(matrix,cabin,dx,dy,dz,yaw).Translate(mount.X,mount.Y+1,mount.Z).RotateX((float)angle.X).RotateZ((float)angle.Z)
            .Translate(-.5,-1,-.5).Values;
    }
}
