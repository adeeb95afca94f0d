/*
 * Builds a placeholder Shape that marks out a construction footprint. Floor sites get wooden
 * survey stakes joined by sagging ropes, and ceiling sites get metal mounting markers. The
 * elements are put together as anonymous objects in the shape JSON layout, serialized, and parsed
 * back into a Shape.
 */
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal static class ConstructionSiteMarkers
{
    internal static Shape Create(IEnumerable<CollisionCell> footprint, bool ceiling, double floorOffset = 0)
    {
        var cells = footprint.ToArray(); if (cells.Length == 0) throw new ArgumentException("Construction footprint is empty.");
        var boundaryMargin = 2;
        // Works in model units of 16 per block and pulls the outline 2 units inside the footprint.
        // For cells with X from 0 to 1, minX is 2 and maxX is 30.
        double minX = cells.Min(c => c.X) * 16 + boundaryMargin, maxX = (cells.Max(c => c.X) + 1) * 16 - boundaryMargin, minZ = cells.Min(c => c.Z) * 16 + boundaryMargin, maxZ = (cells.Max(c => c.Z) + 1) * 16 - boundaryMargin;
        // Floor markers are pushed half a block outwards instead. In the same example the X range
        // becomes -6 to 38.
        if (!ceiling) { minX -= 8; maxX += 8; minZ -= 8; maxZ += 8; }
        var elements = new List<object>();
        // Every face uses the same texture over the full 16 by 16 UV. Appending the running
        // element count keeps each element name distinct.
        void Box(string name, double x1, double y1, double z1, double x2, double y2, double z2, string texture)
        {
            var face = new { texture = "#" + texture, uv = new[] { 0, 0, 16, 16 } };
            elements.Add(new { name = name + " " + elements.Count, from = new[] { x1, y1, z1 }, to = new[] { x2, y2, z2 }, faces = new { north = face, east = face, south = face, west = face, up = face, down = face } });
        }
        // A rope is four straight segments. Each end height is 10 - 16·p·(1 - p), so the rope
        // drops from 10 at both ends to 7 at quarter points and 6 at the middle.
        void Rope(double x1, double z1, double x2, double z2)
        {
            const int steps = 4, height = 10;
            for (int i = 0; i < steps; i++)
            {
                double p = i / (double)steps, q = (i + 1) / (double)steps, y1 = height - 16 * p * (1 - p), y2 = height - 16 * q * (1 - q);
                double ax = x1 + (x2 - x1) * p, bx = x1 + (x2 - x1) * q, az = z1 + (z2 - z1) * p, bz = z1 + (z2 - z1) * q;
                double length = Math.Sqrt(Math.Pow(bx - ax, 2) + Math.Pow(bz - az, 2) + Math.Pow(y2 - y1, 2));
                var face = new { texture = "#rope", uv = new[] { 0, 0, 16, 0.6 } };
                // Each segment is a thin box laid along +X with the segment's length. It is turned
                // -90 degrees about Y when the rope runs along Z (x1 equal to x2), and tilted
                // about Z by the arcsine of its rise over its length.
                elements.Add(new { name = "Survey rope " + elements.Count, from = new[] { ax, y1 - .3, az - .3 }, to = new[] { ax + length, y1 + .3, az + .3 }, rotationOrigin = new[] { ax, y1, az }, rotationY = x1 == x2 ? -90 : 0, rotationZ = Math.Asin((y2 - y1) / length) * 180 / Math.PI, faces = new { north = face, east = face, south = face, west = face, up = face, down = face } });
            }
        }
        // One marker goes at each of the four outline corners. Ceiling markers hang from the top
        // of the block (Y 12 to 16), while floor stakes stand from just above Y 0 up to 12.
        foreach (var x in new[] { minX, maxX }) foreach (var z in new[] { minZ, maxZ })
            if (ceiling)
            {
                Box("Ceiling mounting marker", x - 1, 13, z - 1, x + 1, 16, z + 1, "metal");
                Box("Ceiling mounting tab", x - 2, 12, z - 1, x + 2, 13, z + 1, "metal");
            }
            else Box("Survey stake", x - .6, .1, z - .6, x + .6, 12, z + .6, "wood");
        if (!ceiling)
        {
            // Floor sites also get a stake at the middle of each edge. Each edge's rope is then
            // split into two spans at that stake.
            Box("Survey stake", (minX + maxX) / 2 - .6, .1, minZ - .6, (minX + maxX) / 2 + .6, 12, minZ + .6, "wood");
            Box("Survey stake", (minX + maxX) / 2 - .6, .1, maxZ - .6, (minX + maxX) / 2 + .6, 12, maxZ + .6, "wood");
            Box("Survey stake", minX - .6, .1, (minZ + maxZ) / 2 - .6, minX + .6, 12, (minZ + maxZ) / 2 + .6, "wood");
            Box("Survey stake", maxX - .6, .1, (minZ + maxZ) / 2 - .6, maxX + .6, 12, (minZ + maxZ) / 2 + .6, "wood");
            foreach (var z in new[] { minZ, maxZ })
            {
                Rope(minX, z, (minX + maxX) / 2, z);
                Rope((minX + maxX) / 2, z, maxX, z);
            }
            foreach (var x in new[] { minX, maxX })
            {
                Rope(x, minZ, x, (minZ + maxZ) / 2);
                Rope(x, (minZ + maxZ) / 2, x, maxZ);
            }
        }
        var shape = JsonObject.FromJson(JsonSerializer.Serialize(new { textureWidth = 16, textureHeight = 16, elements })).AsObject<Shape>();
        // The floor offset moves the Y of every element, together with its rotation origin, so
        // that the rotated rope segments stay in line. Ceiling markers are never moved.
        if (!ceiling && floorOffset != 0)
            foreach (var element in shape!.Elements)
            {
                element.From[1] += floorOffset;
                element.To[1] += floorOffset;
                if (element.RotationOrigin != null) element.RotationOrigin[1] += floorOffset;
            }
        return shape;
    }
}
