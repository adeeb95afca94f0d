/*
 * Eases the captain lever toward a -1, 0 or +1 direction over 180 ms and tilts its mesh by up to
 * pi/8 about a fixed pivot; the first Update snaps without animating.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class LargeCabinLeverAnimation
{
    private float value, from, target;
    private long start;
    private bool initialized;

    internal float Value => value;

    internal void Update(int direction, long now)
    {
        // Out-of-range directions collapse to the nearest end.
        var clamped = Math.Clamp(direction, -1, 1);
        if (!initialized)
        {
            value = from = target = clamped;
            start = now;
            initialized = true;
            return;
        }

        // Smoothstep 3t^2-2t^3; a changed direction restarts from the current value, so the lever
        // doesn't jump.
        var time = (float)Math.Clamp((now - start) / 180.0, 0, 1);
        value = from + (target - from) * time * time * (3 - 2 * time);
        if (clamped != target)
        {
            from = value;
            target = clamped;
            start = now;
        }
    }

    internal static float[] LocalMatrix(Matrixf matrix, float direction) =>
        matrix.Identity().Translate(-5.855f, 4.59f, 0).RotateZ(Math.Clamp(float.IsFinite(direction) ? direction : 0, -1, 1) * (float)Math.PI / 8).Translate(5.855f, -4.59f, 0).Values;
}
