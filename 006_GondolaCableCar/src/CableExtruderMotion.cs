/*
 * Keeps a smoothed client copy of extruder progress and turns it into part poses. Observe adopts
 * the first reported total outright and afterwards stores only the gap to the local value. Advance
 * grows the local total by speed and eases that gap in, so reported jumps do not snap the
 * animation. The static helpers split each item at WireStart into a feed phase and a winding
 * phase.
 */
namespace GondolaCableCar;

using System;

internal sealed class CableExtruderMotion {
    /// <summary>
    /// Cumulative work over all items: completed × maximum plus the current item's work.
    /// </summary>
    internal double Work { get; private set; }
    internal const float FrontFeedZ = .378125f;
    internal const float RearFeedZ = .621875f;
    internal const float ReelFront = .321875f;
    internal const double WireStart = 0.3863636363636362;
    internal const int FeedRevolutions = 5;
    internal const int WireRevolutions = 8;
    double correction;
    bool initialized;
    CableExtruderPose pose;
    bool poseInitialized;

    internal void Observe(double work, long completed, double maximum)
    {
        var progress = completed * maximum + work;
        if (!initialized) {
            initialized = true;
            Work = progress;
        } else correction = progress - Work;
    }

    internal void Advance(double speed, double seconds, bool paused = false)
    {
        if (paused) return;
        seconds = Math.Clamp(seconds, 0, .1);
        Work += Math.Abs(speed) * seconds;
        // 1 − e^(−10s) removes about 63% of the remaining gap in a 0.1 s step, so corrections fade
        // in over a few frames.
        var step = correction * (1 - Math.Exp(-seconds * 10));
        Work = Math.Max(0, Work + step);
        correction -= step;
    }

    internal double Progress(long completed, double maximum)
        => Math.Clamp((Work - completed * maximum) / maximum, 0, 1);

    internal CableExtruderPose Pose(long completed, double maximum, bool paused)
    {
        // While paused, the pose computed before the pause is returned unchanged.
        if (!paused || !poseInitialized) {
            var progress = Progress(completed, maximum);
            pose = new(progress, FeedAngle(maximum), DrumAngle(progress), GuideOffset(progress));
            poseInitialized = true;
        }
        return pose;
    }

    internal float FeedAngle(double maximum)
        => (float)(Work / maximum * 8.8 / 1.5 % (2 * Math.PI));

    internal static float WindingAngle(double fill)
        => (float)(-Math.Clamp(fill, 0, 1) * WireRevolutions * 2 * Math.PI % (2 * Math.PI));

    internal static float DrumAngle(double progress)
    {
        progress = Math.Clamp(progress, 0, 1);
        // Only the fractional turn is kept; halfway to WireStart the drum has made 2.5 turns,
        // giving −π.
        var angle = -((progress < WireStart
            ? FeedRevolutions * progress / WireStart
            : FeedRevolutions + WireRevolutions * WireFill(progress)) % 1) * 2 * Math.PI;
        return (float)angle;
    }

    internal static float GuideOffset(double progress)
    {
        progress = Math.Clamp(progress, 0, 1);
        double oscillation;
        if (progress < WireStart) {
            var ramp = progress / WireStart;
            // Smoothstep falling from 1 to 0 meets WireFill's 0 at WireStart, so the guide does
            // not jump between phases.
            oscillation = 1 - ramp * ramp * (3 - 2 * ramp);
        } else oscillation = WireFill(progress);
        // Oscillation 0 gives −2.7/16 and 1 gives +2.7/16.
        return (float)((5.3 + 5.4 * oscillation - 8) / 16);
    }

    internal static int FillStage(double fill)
        => fill <= 0 ? 0 : fill <= 1.0 / 3 ? 1 : fill <= 2.0 / 3 ? 2 : 3;

    internal static (float y, float height) Ingot(double progress, int index)
    {
        var start = index == 0 ? 26.4 : 29.2;
        // Example: index 0 at progress 0 sits at 26.4/16 with height 2.6/16; by progress 1 both y
        // and top reach the 23 floor, so height is 0.
        var y = Math.Max(23, start - 8.8 * progress);
        var top = Math.Max(23, start + 2.6 - 8.8 * progress);
        return ((float)y / 16, (float)(top - y) / 16);
    }

    internal static double WireFill(double progress)
        => Math.Clamp((progress - WireStart) / (1 - WireStart), 0, 1);
}
