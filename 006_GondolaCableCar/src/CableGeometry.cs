/*
 * Shapes a cable span as a vertical parabola between two points and checks it against the
 * configured span and grade limits. TryCalculateSpan chooses a sag, sums the sampled length and
 * returns an edge record with clearance marked as not validated. The other helpers evaluate the
 * same curve for points, unit tangents, sample lists and poses, so all callers see one consistent
 * shape. The curve parameter t is clamped to 0 at the start and 1 at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.Config;

namespace GondolaCableCar;

internal static class CableGeometry
{
    internal static bool TryCalculateSpan(Vec3d start, Vec3d end, GondolaCableCarConfig config, out RouteEdgeRecord edge, out string reason, bool forceStraight = false)
    {
        var deltaX = end.X - start.X;
        var deltaZ = end.Z - start.Z;
        var horizontal = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
        var vertical = end.Y - start.Y;
        // Straight spans accept a shorter minimum, capped at 4 blocks, and get no sag.
        var minimum = forceStraight ? Math.Min(config.MinSpanBlocks, 4.0) : config.MinSpanBlocks;
        if (horizontal < minimum)
        {
            edge = new RouteEdgeRecord();
            reason = $"Span is too short ({horizontal:0.0} < {minimum:0.0}).";
            return false;
        }
        if (horizontal > config.MaxSpanBlocks)
        {
            edge = new RouteEdgeRecord();
            reason = $"Span is too long ({horizontal:0.0} > {config.MaxSpanBlocks:0.0}).";
            return false;
        }
        var directGrade = Math.Abs(vertical) / horizontal;
        // The chord grade is checked first, with a tiny tolerance so spans exactly at the limit
        // pass.
        if (directGrade > config.MaxGrade + 0.000001)
        {
            edge = new RouteEdgeRecord();
            reason = $"Grade is {directGrade * 100:0.0}%, maximum is {config.MaxGrade * 100:0.0}%.";
            return false;
        }
        // The requested sag grows with span length and is kept within the configured minimum and
        // maximum.
        var requestedSag = forceStraight ? 0.0 : Math.Clamp(horizontal * config.SagRatio, config.MinSagBlocks, config.MaxSagBlocks);
        // Parabolic tangents are zero at their endpoints and reach +/-4h/l for a chord slope h/l.
        // This keeps every sampled part of the cable below the configured grade.
        var gradeLimitedSag = Math.Max(0.0, (config.MaxGrade * horizontal - Math.Abs(vertical)) / 4.0);
        // The slope along the run is (vertical - 4*sag + 8*sag*t)/horizontal, so the steepest
        // point is (|vertical| + 4*sag)/horizontal. Example: horizontal 20, vertical 2 and
        // MaxGrade 0.5 give a limit of (10 - 2)/4 = 2. A requested sag of 3 becomes 2, and the
        // steepest slope is (2 + 8)/20 = 0.5.
        var sag = Math.Min(requestedSag, gradeLimitedSag);
        var length = 0.0;
        var previous = PointOnParabola(start, end, sag, 0);
        // Length is the sum of the chord pieces between samples. Spacing below 0.25 is raised to
        // 0.25 and at least 2 pieces are used, so a 20-block span at spacing 1 uses 20 pieces.
        var steps = Math.Max(2, (int)Math.Ceiling(horizontal / Math.Max(0.25, config.CableSampleSpacing)));
        for (var step = 1; step <= steps; step++)
        {
            var current = PointOnParabola(start, end, sag, step / (double)steps);
            length += current.DistanceTo(previous);
            previous = current;
        }
        // Re-evaluates the steepest slope for the chosen sag before the edge is built.
        var maximumTangent = (Math.Abs(vertical) + 4.0 * sag) / horizontal;
        if (maximumTangent > config.MaxGrade + 0.0001)
        {
            edge = new RouteEdgeRecord();
            reason = $"Cable tangent reaches {maximumTangent * 100:0.0}% grade.";
            return false;
        }
        edge = new RouteEdgeRecord
        {
            Sag = sag,
            HorizontalLength = horizontal,
            ApproximateLength = length,
            ClearanceValid = false,
            ClearanceMessage = "Not validated"
        };
        reason = string.Empty;
        return true;
    }

    internal static Vec3d PointOnParabola(Vec3d start, Vec3d end, double sag, double t)
    {
        // The dip 4*sag*t*(1-t) is zero at both ends and equals sag at the midpoint t = 0.5.
        t = Math.Clamp(t, 0.0, 1.0);
        return new Vec3d(
            start.X + (end.X - start.X) * t,
            start.Y + (end.Y - start.Y) * t - 4.0 * sag * t * (1.0 - t),
            start.Z + (end.Z - start.Z) * t);
    }

    internal static Vec3d TangentOnParabola(Vec3d start, Vec3d end, double sag, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        // This is the derivative of PointOnParabola with respect to t, normalized. With zero sag
        // it is just the chord direction.
        return new Vec3d(
            end.X - start.X,
            end.Y - start.Y - 4.0 * sag + 8.0 * sag * t,
            end.Z - start.Z).Normalize();
    }

    internal static IEnumerable<Vec3d> SampleSpan(Vec3d start, Vec3d end, double sag, double spacing)
    {
        var horizontal = Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Z - start.Z) * (end.Z - start.Z));
        // Yields steps + 1 points including both endpoints, with spacing floored at 0.2.
        var steps = Math.Max(2, (int)Math.Ceiling(horizontal / Math.Max(0.2, spacing)));
        for (var step = 0; step <= steps; step++) yield return PointOnParabola(start, end, sag, step / (double)steps);
    }

    internal static double HorizontalTurnDegrees(Vec3d incoming, Vec3d outgoing)
    {
        var a = new Vec2d(incoming.X, incoming.Z);
        var b = new Vec2d(outgoing.X, outgoing.Z);
        var aLength = a.Length();
        var bLength = b.Length();
        // Only the XZ components count, so a near-vertical or zero vector gives 0. Example:
        // (1,0,0) to (0,0,1) gives 90 degrees.
        if (aLength < 0.0001 || bLength < 0.0001) return 0.0;
        var cosine = Math.Clamp((a.X * b.X + a.Y * b.Y) / (aLength * bLength), -1.0, 1.0);
        return Math.Acos(cosine) * GameMath.RAD2DEG;
    }

    internal static RoutePose PoseOnSpan(Vec3d start, Vec3d end, double sag, double t)
    {
        var position = PointOnParabola(start, end, sag, t);
        var tangent = TangentOnParabola(start, end, sag, t);
        var horizontal = Math.Sqrt(tangent.X * tangent.X + tangent.Z * tangent.Z);
        // Pitch is the slope ratio rise over run, not an angle, and is 0 for a vertical tangent.
        // Yaw is 0 when the tangent points along +Z.
        var pitch = horizontal <= 0.0001 ? 0.0 : tangent.Y / horizontal;
        var yaw = Math.Atan2(tangent.X, tangent.Z);
        return new RoutePose(position, tangent, yaw, pitch);
    }
}
