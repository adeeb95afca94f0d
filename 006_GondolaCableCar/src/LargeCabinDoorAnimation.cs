/*
 * Eases eleven door openness channels, one per bit of a door mask, and turns each part's openness
 * into a rotation about its hinge. Update advances the channels each frame, Openness maps a model
 * part to its channel, and LocalMatrix builds the part's matrix from that value. Channels read 0
 * until Update first runs.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class LargeCabinDoorAnimation
{
    private readonly float[] value = new float[11], from = new float[11], target = new float[11];
    private readonly long[] start = new long[11];
    private bool initialized;

    internal void Update(LargeHouseCollision.Doors state, long milliseconds)
    {
        for (var index = 0; index < 11; index++)
        {
            // Bit n of the mask requests channel n open.
            var requested = (state.Mask & (1 << index)) != 0 ? 1f : 0f;
            // The first call snaps each channel to its requested state, so doors already open on
            // load don't swing.
            if (!initialized)
            {
                value[index] = from[index] = target[index] = requested;
                start[index] = milliseconds;
                continue;
            }

            // Eased from the current value, so interrupting a door remains continuous.
            var t = (float)Math.Clamp((milliseconds - start[index]) / (index < 2 ? 650.0 : 400), 0, 1);
            // Smootherstep over 650 ms for channels 0-1 and 400 ms otherwise; e.g. 325 ms into a
            // channel-0 ease, t = 0.5 and eased = 0.5, so the door is halfway.
            var eased = t * t * t * (t * (6 * t - 15) + 10);
            value[index] = from[index] + (target[index] - from[index]) * eased;
            // The value was just computed against the old target, so retargeting here causes no
            // jump this frame.
            if (requested != target[index])
            {
                from[index] = value[index];
                target[index] = requested;
                start[index] = milliseconds;
            }
        }
        initialized = true;
    }

    /// <summary>
    /// Both leaves of a double door share one channel; attic parts pair up from offset 14, e.g.
    /// part 17 reads channel 7 + 3/2 = 8.
    /// </summary>
    internal float Openness(LargeCabinModelPart part) => part switch
    {
        LargeCabinModelPart.LeftDoor or LargeCabinModelPart.LeftDoorSecond => value[0],
        LargeCabinModelPart.RightDoor or LargeCabinModelPart.RightDoorSecond => value[1],
        LargeCabinModelPart.CaptainDoor => value[2],
        LargeCabinModelPart.HatchLeft or LargeCabinModelPart.HatchRight => value[3],
        LargeCabinModelPart.BalconyDoor => value[4],
        LargeCabinModelPart.ForeBalconyDoor => value[5],
        LargeCabinModelPart.ForeHatch => value[6],
        _ when (int)part >= (int)LargeCabinModelPart.AtticUpstreamLeft => value[
            7 + ((int)part - 14) / 2],
        _ => 0,
    };

    /// <summary>
    /// Inverse of that pairing: attic door offset 2, leaf 1 gives part 14 + 4 + 1 = 19.
    /// </summary>
    internal static LargeCabinModelPart AtticPart(LargeHouseDoor door, int leaf) =>
        (LargeCabinModelPart)(14 + ((byte)door - (byte)LargeHouseDoor.AtticLeftFore) * 2 + leaf);

    /// <summary>
    /// Rotates about each part's hinge (translate, rotate, translate back); openness is clamped to
    /// 0..1, non-finite becomes 0, and unmatched parts get the identity matrix.
    /// </summary>
    internal static float[] LocalMatrix(Matrixf matrix, LargeCabinModelPart part, float openness)
    {
        var o = float.IsFinite(openness) ? Math.Clamp(openness, 0, 1) : 0;
        matrix.Identity();
        if (part is LargeCabinModelPart.LeftDoor or LargeCabinModelPart.RightDoor or
            LargeCabinModelPart.LeftDoorSecond or LargeCabinModelPart.RightDoorSecond)
        {
            bool left = part is LargeCabinModelPart.LeftDoor or LargeCabinModelPart.LeftDoorSecond, second = part is LargeCabinModelPart.LeftDoorSecond or LargeCabinModelPart.RightDoorSecond;
            // Main leaves swing 100 degrees about x = ±0.9; the left side and the second leaf each
            // flip the direction.
            var x = second ? .9f : -.9f;
            var z = left ? -3.2875f : 3.2875f;
            matrix.Translate(x, 3.5f, z).RotateY(o * GameMath.DEG2RAD * 100 * (left ? -1 : 1) * (second ? -1 : 1)).Translate(-x, -3.5f, -z);
        }
        else if (part == LargeCabinModelPart.CaptainDoor)
            matrix.Translate(-3.25f, 3.5f, -2.95f).RotateY(-o * (float)Math.PI / 2).Translate(3.25f, -3.5f, 2.95f);
        else if (part == LargeCabinModelPart.BalconyDoor)
            matrix.Translate(4.25f, 3.5f, 1.9f).RotateY(o * (float)Math.PI / 2).Translate(-4.25f, -3.5f, -1.9f);
        else if (part is LargeCabinModelPart.HatchLeft or LargeCabinModelPart.HatchRight)
            matrix.Translate(4.1875f, 6.5f, 0).RotateZ(-o * (float)Math.PI / 2).Translate(-4.1875f, -6.5f, 0);
        else if (part == LargeCabinModelPart.ForeBalconyDoor)
            matrix.Translate(-3.25f, 0, -.65f).RotateY(o * (float)Math.PI / 2).Translate(3.25f, 0, .65f);
        else if (part == LargeCabinModelPart.ForeHatch)
            matrix.Translate(-3.3125f, 6.5f, 0).RotateZ(-o * (float)Math.PI / 2).Translate(3.3125f, -6.5f, 0);
        else if (part >= LargeCabinModelPart.AtticUpstreamLeft)
        {
            // Attic offset bits: below 4 is upstream, bit 1 picks the column, bit 0 the right
            // leaf; e.g. 5 gives fixedX 0.4, hingeZ 3.375 and rotation sign +1.
            var local = (int)part - (int)LargeCabinModelPart.AtticUpstreamLeft;
            var upstream = local < 4;
            var leftColumn = local / 2 % 2 != 0;
            var right = local % 2 != 0;
            var fixedX = leftColumn
                ? right ? 4.125f : .6f
                : right ? .4f : -3.125f;
            var hingeZ = upstream ? -3.375f : 3.375f;
            matrix.Translate(fixedX, 6.5f, hingeZ)
                .RotateY(o * (float)Math.PI / 2 * (upstream ? 1 : -1) * (right ? -1 : 1))
                .Translate(-fixedX, -6.5f, -hingeZ);
        }
        return matrix.Values;
    }
}
