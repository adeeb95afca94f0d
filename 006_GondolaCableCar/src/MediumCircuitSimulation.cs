/*
 * Integrates loop speed and progress in fixed sub-steps, capping speed so that every cabin can
 * brake to 1 before its next slow zone. Afterwards it records each cabin's segment, distance along
 * that segment and yaw.
 */
using System;

namespace GondolaCableCar;
internal static class MediumCircuitSimulation {
    internal static double SpeedLimit(MediumCircuitRecord circuit,SmallCircuitPath path,double braking,GondolaCableCarConfig config){
        double limit=MediumCircuitRules.MaximumSpeed(config,circuit.Cabins);int sign=circuit.Speed<0?-1:circuit.Speed>0?1:Math.Sign(circuit.Direction);
        if(sign==0)return 0;
        // The cap comes from v²=1+2·braking·distance. With braking 0.5 and 8 blocks to the zone,
        // the cap is 3. A zero sign, meaning no speed and no direction, gives 0.
        foreach(var cabin in circuit.Cabins){var head=SmallCircuitRules.Wrap(circuit.Progress+cabin.Offset,path.Length);var distance=path.DistanceToSlowZone(head,sign);limit=Math.Min(limit,Math.Sqrt(1+2*braking*distance));}
        return limit;
    }
    internal static void Tick(MediumCircuitRecord circuit,SmallCircuitPath path,double power,double elapsedSeconds,GondolaCableCarConfig config){
        if(!double.IsFinite(elapsedSeconds)||elapsedSeconds<=0)return;
        if(circuit.Cabins.Count==0||circuit.NeedsRedistribution||circuit.MotionPaused){circuit.Speed=0;return;}
        if(!double.IsFinite(power)||power<0)power=0;
        double acceleration=Math.Max(0.01,config.TravelAcceleration);
        double braking=Math.Max(0.01,config.TravelBraking);
        double fullPower=MediumCircuitRules.FullSpeedPower(config,circuit.Cabins);
        double powerScale=fullPower>0?Math.Clamp(power/fullPower,0,1):0;
        double cruise=MediumCircuitRules.MaximumSpeed(config,circuit.Cabins);
        // At most 0.25 s is simulated per call, in steps of 0.025 s. For example, 0.06 s runs
        // steps of 0.025, 0.025 and 0.01, while 1 s runs only ten steps.
        double remaining=Math.Min(elapsedSeconds,0.25);
        while(remaining>0.000001){double h=Math.Min(0.025,remaining);remaining-=h;double limit=Math.Min(cruise*powerScale,SpeedLimit(circuit,path,braking,config))*Math.Sign(circuit.Direction);if(circuit.Speed*limit<0)limit=0;double rate=Math.Abs(limit)<Math.Abs(circuit.Speed)?braking:acceleration;double previous=circuit.Speed;circuit.Speed+=Math.Clamp(limit-circuit.Speed,-rate*h,rate*h);
            circuit.Progress=SmallCircuitRules.Wrap(circuit.Progress+(previous+circuit.Speed)*0.5*h,path.Length);}
        // On a reversed segment, the distance is converted into the segment's own orientation.
        foreach(var cabin in circuit.Cabins){double head=SmallCircuitRules.Wrap(circuit.Progress+cabin.Offset,path.Length);var at=path.At(head);cabin.SegmentId=at.Segment.Id;double distance=head-at.Start;cabin.SegmentDistance=at.Reversed?at.Segment.Length-distance:distance;cabin.StoppedYaw=MediumCabinBinding.Pose(path,head).Yaw;}
    }
}
