/*
 * Describes a single roof tile as a protobuf-serializable value: compass orientation, slope from 1
 * to 5, tile type, variant and sub-variant, placement within the slope, corner direction, fill,
 * side and an alternate-default flag. The constructors each take a different subset of these and
 * set the rest to none or false. ToString turns the fields into a slash-separated string, or
 * "default" for the alternate tile. CollisionBoxes builds boxes in block-local coordinates for the
 * east-facing shape, then rotates each one about the block centre to match the orientation. Both
 * methods only read the fields and keep no other state.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using ProtoBuf;

namespace oneroof.src;

/// <summary>
/// The ProtoMember numbers are the protobuf field tags, so changing or reusing one changes how
/// previously serialized elements decode; the two static lookup tables carry no tag and are not
/// serialized.
/// </summary>
[ProtoContract]
public struct OneRoofElement
{
    /// <summary>
    /// ToString writes the member names of these enums verbatim, so renaming a member changes the
    /// strings it produces.
    /// </summary>
    public enum Type { roof, ridge, eave }

    public enum Variant { none, main, corner, hip, connect, trim }

    /// <summary>
    /// CollisionBoxes casts Placement to int and subtracts one to pick an OffsetLookUp column, so
    /// lower, middle and upper must stay 1, 2 and 3.
    /// </summary>
    public enum Placement { none, lower, middle, upper }
    public enum CornerOrientation { none, cw, ccw }

    public enum Side { none, left, right, top, bottom, support }

    /// <summary>
    /// Compass direction: north, south, east or west
    /// </summary>
    [ProtoMember(1)]
    public string orientation;

    /// <summary>
    /// Should be 1 - 5
    /// </summary>
    [ProtoMember(2)]
    public int slope;

    /// <summary>
    /// Types are Roof, Ridge & Eave 
    /// </summary>
    [ProtoMember(3)]
    public Type type;

    /// <summary>
    /// Used in ridge tiles and roof tiles due to their connection pattern.
    /// </summary>
    [ProtoMember(4)]
    public Variant variant;

    /// <summary>
    /// Secondary variant for compound types such as hip tiles of connection tiles or trim connections
    /// </summary>
    [ProtoMember(5)]
    public Variant subVariant;

    /// <summary>
    /// Where in slope to place the tile
    /// </summary>
    [ProtoMember(6)]
    public Placement placement;

    /// <summary>
    /// Used for corner tiles of Eave, Roof and ridges but in the case of
    /// eave tiles also used for side indication
    /// </summary>
    [ProtoMember(7)]
    public CornerOrientation cornerOrientation;

    /// <summary>
    /// Special case...apply fill across rhe roof/ridge
    /// </summary>
    [ProtoMember(8)]
    public bool fill;

    /// <summary>
    /// Useful for side and outline tiles
    /// </summary>
    [ProtoMember(9)]
    public Side side;

    /// <summary>
    /// For alternate posed default
    /// </summary>
    [ProtoMember(10)]
    public bool alternateDefault;

    /// <summary>
    /// Math.Abs(3 - slope) picks the row: row 0 for slope 3, row 1 for slopes 2 and 4, row 2 for
    /// slopes 1 and 5. Placement picks the column: lower, middle or upper. Each entry counts steps
    /// and is multiplied by flowScale, so slope 1 upper gives 4 * 1/6 = 0.667 and slope 2 upper
    /// gives 2 * 1/4 = 0.5. A slope outside 1 to 5 gives a row index of 3 or more, and the lookup
    /// throws IndexOutOfRangeException.
    /// </summary>
    static readonly int[,] OffsetLookUp = new int[,]
    {
        { 0, 0, 0 }, // Flat
        { 0, 0, 2 }, // Slope 2
        { 0, 2, 4 }, // Slope 3
    };

    /// <summary>
    /// Indexed by slope - 1. Column 0 is the eave box's width along x and column 1 its height, both
    /// measured back from the far x edge and the top. For slope 1 the box spans x 0.35 to 1 and y
    /// 0.70 to 1.
    /// </summary>
    static readonly float[,] EaveSizeLookup = new float[,]
    {
        { 0.65f, 0.30f }, // Slope 1
        { 0.50f, 0.35f }, // Slope 2
        { 0.50f, 0.50f }, // Slope 3
        { 0.45f, 0.50f }, // Slope 4
        { 0.50f, 1.00f }, // Slope 5
    };

    /// <summary>
    /// Every value set here equals the field's zero default (null, 0, false or the first enum
    /// member), so def only changes alternateDefault.
    /// </summary>
    public OneRoofElement(bool def = false)
    {
        orientation = null;
        slope = 0;
        type = Type.roof;
        variant = Variant.none;
        subVariant = Variant.none;
        placement = Placement.none;
        cornerOrientation = CornerOrientation.none;
        fill = false;
        side = Side.none;
        alternateDefault = def;
    }

    /// <param name="orientation">Compass positioning of flat plane</param>
    /// <param name="slope">Steepness of the roof slope, 1 - 5</param>
    /// <param name="type">Roof, Ridge or Eave tile</param>
    /// <param name="variant">Used for differentiating main vs sub types of tile</param>
    /// <param name="placement">Where in roof slope a tile rests, lower, middle or upper</param>
    public OneRoofElement(string orientation, int slope, Type type, Variant variant, Placement placement)
    {
        // Each constructor assigns all ten fields; any field not taken as a parameter gets the
        // same none or false value as in the def constructor.
        alternateDefault = false;
        this.orientation = orientation;
        this.slope = slope;
        this.type = type;
        this.variant = variant;
        this.placement = placement;
        cornerOrientation = CornerOrientation.none;
        fill = false;
        side = Side.none;
        subVariant = Variant.none;
    }

    /// <summary>
    /// Adds cornerOrientation, which CollisionBoxes uses to trim corner roof and eave tiles and
    /// which ToString writes in place of side.
    /// </summary>
    public OneRoofElement(string orientation, int slope, Type type, Variant variant, Placement placement, CornerOrientation cornerOrientation)
    {
        alternateDefault = false;
        this.orientation = orientation;
        this.slope = slope;
        this.type = type;
        this.variant = variant;
        this.placement = placement;
        this.cornerOrientation = cornerOrientation;
        fill = false;
        side = Side.none;
        subVariant = Variant.none;
    }

    /// <summary>
    /// The only overload that sets side. Side reaches ToString only while cornerOrientation is
    /// none, as it is here.
    /// </summary>
    public OneRoofElement(string orientation, int slope, Type type, Variant variant, Variant subVariant, Placement placement, Side side = Side.none)
    {
        alternateDefault = false;
        this.orientation = orientation;
        this.slope = slope;
        this.type = type;
        this.variant = variant;
        this.placement = placement;
        cornerOrientation = CornerOrientation.none;
        this.side = side;
        fill = false;
        this.subVariant = subVariant;
    }

    /// <summary>
    /// Sets both subVariant and cornerOrientation and leaves side at none.
    /// </summary>
    public OneRoofElement(string orientation, int slope, Type type, Variant variant, Variant subVariant, Placement placement, CornerOrientation cornerOrientation)
    {
        alternateDefault = false;
        this.orientation = orientation;
        this.slope = slope;
        this.type = type;
        this.variant = variant;
        this.placement = placement;
        this.cornerOrientation = cornerOrientation;
        side = Side.none;
        fill = false;
        this.subVariant = subVariant;
    }

    /// <summary>
    /// Sets the fill field, which ToString renders as a -fill suffix on the variant.
    /// </summary>
    public OneRoofElement(string orientation, int slope, Type type, Variant variant, Placement placement, bool fill)
    {
        alternateDefault = false;
        this.orientation = orientation;
        this.slope = slope;
        this.type = type;
        this.variant = variant;
        this.placement = placement;
        cornerOrientation = CornerOrientation.none;
        this.fill = fill;
        side = Side.none;
        subVariant = Variant.none;
    }

    public OneRoofElement(string orientation, int slope, Type type, Variant variant, Placement placement, CornerOrientation cornerOrientation, bool fill)
    {
        alternateDefault = false;
        this.orientation = orientation;
        this.slope = slope;
        this.type = type;
        this.variant = variant;
        this.placement = placement;
        this.cornerOrientation = cornerOrientation;
        this.fill = fill;
        side = Side.none;
        subVariant = Variant.none;
    }

    /// <summary>
    /// MemberwiseClone boxes the struct and copies every field, so the result matches a plain
    /// assignment; the orientation string reference is shared, not duplicated.
    /// </summary>
    public OneRoofElement ShallowCopy()
    {
        return (OneRoofElement)MemberwiseClone();
    }

    public override string ToString()
    {
        // The alternate default tile gives the single string "default", whatever the other fields
        // hold.
        if (alternateDefault)
            return "default";

        string str = string.Format(orientation + "/slope-{0}/", slope);
        str += type.ToString() + "/";

        str += variant.ToString();

        if (fill)
            str += "-fill";

        str += "/";

        if (subVariant != Variant.none)
            str += subVariant.ToString() + "/";

        // Corner orientation takes precedence over side: a tile with both set writes only cw or
        // ccw.
        if (cornerOrientation != CornerOrientation.none)
            str += cornerOrientation.ToString() + "/";
        else if (side != Side.none)
            str += side.ToString() + "/";

        str += placement.ToString() + "/*";

        return str;
    }

    /// <summary>
    /// The fill used inside this method is the parameter, not the field: the roof passes true, the
    /// fill entity whether the block below is solid. Placement must not be none, because none gives
    /// column -1 in OffsetLookUp.
    /// </summary>
    public List<Cuboidf> CollisionBoxes(bool fill = false)
    {
        List<Cuboidf> boxes = new List<Cuboidf>();

        // Default tile is all slopes
        if (alternateDefault)
        {
            boxes.Add(new Cuboidf(0.25f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f));
            return boxes;
        }

        // If trim tile, no collision boxes since they're treated as decals.
        if (variant == Variant.trim)
            return boxes;

        // East, and any unmatched or null orientation, keeps 0 degrees. The boxes below are built
        // for the east-facing shape and rotated about the vertical axis for the other three
        // directions.
        float angle = 0;
        switch (orientation)
        {
            case "north":
                angle = 90;
                break;
            case "south":
                angle = 270;
                break;
            case "west":
                angle = 180;
                break;
            case "east":
                break;
        }

        // stepsPerBlock is the number of steps per block. Slopes 1 and 5 give 6, slopes 2 and 4 give 4, and
        // slope 3 gives 2. flowScale is therefore 1/6, 1/4 or 1/2.
        int stepsPerBlock = Math.Abs(3 - slope) * 2 + 2;
        float flowScale = (1.0f / stepsPerBlock);

        // Example: slope 1 middle gives OffsetLookUp[2, 1] = 2, times 1/6, so the steps start at
        // 0.333 (along y for shallow slopes, x for steep ones). Slope 3 always gives 0.
        float offset = OffsetLookUp[Math.Abs(3 - slope), (int)placement - 1] * flowScale;

        switch (type)
        {
            case Type.roof:
                {
                    for (int i = 0; i < 2; i++)
                    {
                        Cuboidf cuboid;
                        // Slopes 1 and 2 become two stacked steps, each flowScale high: the lower
                        // spans x 0 to 1 and the upper only x 0.5 to 1. For slope 2 upper the
                        // offset is 0.5, giving steps at y 0.5 to 0.75 and 0.75 to 1, so the
                        // surface rises toward +x before rotation.
                        if (slope < 3)
                        {
                            float bottom = (i * flowScale) + offset;
                            float left = i * 0.5f;

                            float top = offset + flowScale + (i * flowScale);
                            float front = 0f;
                            float back = 1f;
                            if (variant == Variant.corner)
                            {
                                // For cw the z range starts at left, so the lower step spans the
                                // whole depth and the upper keeps only z 0.5 to 1. For ccw the
                                // range runs from 1 - left to 0 instead.
                                front = cornerOrientation == CornerOrientation.cw ? left : 1f - left;
                                back = cornerOrientation == CornerOrientation.cw ? 1f : 0f;
                            }

                            // With fill, only the lower step is stretched down to y 0, closing the
                            // space beneath the tile.
                            if (fill && i == 0)
                            {
                                bottom = 0f;
                            }

                            cuboid = new Cuboidf(
                                left, bottom, front, 1f, top, back);
                        }
                        else
                        {
                            // Slopes 3 to 5 become two side-by-side columns, each flowScale wide:
                            // the first is 0.5 high and the second full height. For slope 3
                            // (flowScale 0.5, offset 0) the columns sit at x 0 to 0.5 and 0.5 to
                            // 1; for slope 5 lower they sit at x 0 to 1/6 and 1/6 to 1/3.
                            float left = offset + (i * flowScale);
                            float bottom = 0f;
                            float top = (i * 0.5f) + 0.5f;
                            float right = left + flowScale;

                            float front = 0f;
                            float back = 1f;
                            if (variant == Variant.corner)
                            {
                                front = cornerOrientation == CornerOrientation.cw ? left : 1f - left;
                                back = cornerOrientation == CornerOrientation.cw ? 1f : 0f;
                            }

                            // With fill, the taller column is widened out to x 1, filling the
                            // block behind the slope.
                            if (fill && i == 1)
                            {
                                right = 1f;
                            }

                            cuboid = new Cuboidf(
                               left, bottom, front, right, top, back
                            );
                        }

                        // Each box is rotated by angle degrees about the block centre, mapping the
                        // east-facing layout onto the tile's orientation.
                        boxes.Add(cuboid.RotatedCopy(0, angle, 0, new Vec3d(0.5, 0.5, 0.5)));
                    }
                }
                break;

            case Type.ridge:
                {
                    // Ridges are made up of half the units of the full slopes
                    if (slope < 3)
                    {
                        // Top Tile
                        int i = 0;
                        // Only the lower step is produced, using the roof formulas with i fixed at
                        // 0, so the box is flowScale high starting at offset; corner variants
                        // change nothing here.
                        float bottom = (i * flowScale) + offset;
                        float left = i * 0.5f;

                        float top = offset + flowScale + (i * flowScale);
                        float front = 0f;
                        float back = 1f;
                        if (fill && i == 0)
                        {
                            bottom = 0f;
                        }

                        Cuboidf cuboid = new Cuboidf(
                            left, bottom, front, 1f, top, back);

                        boxes.Add(cuboid.RotatedCopy(0, angle, 0, new Vec3d(0.5, 0.5, 0.5)));
                    }
                    else
                    {
                        // Slopes 4 and 5 produce both columns. Slope 3 skips i = 1 and keeps only
                        // the half-height column at x 0 to 0.5.
                        for (int i = 0; i < 2; i++)
                        {
                            // 45 Degree has only one tile
                            if (slope == 3 && i == 1)
                                continue;

                            float left = offset + (i * flowScale);
                            float bottom = 0f;
                            float top = (i * 0.5f) + 0.5f;
                            float right = left + flowScale;

                            float front = 0f;
                            float back = 1f;
                            if (variant == Variant.hip)
                            {
                                // Hip narrows each column in z by the column's own x start,
                                // equally on both sides. For slope 5 lower the first column spans
                                // z 0 to 1 and the second 1/6 to 5/6.
                                front = offset + (i * flowScale);
                                back = 1 - front;
                            }
                            else if (variant == Variant.connect)
                            {
                                // Connect builds one box from the first pass only, and none at all
                                // for slope 3, where flowScale is 0.5. For slope 4 lower that box
                                // is x 0.25 to 1, y 0 to 1, z 0.25 to 0.75.
                                if (i == 1 || flowScale == 0.5f)
                                    continue;

                                top = 1f;
                                right = 1f;

                                left = offset + flowScale;
                                front = flowScale;
                                back = 1f - flowScale;
                            }
                            else if (fill && i == 1)
                            {
                                // With fill, the second column's right edge is set to x 0.5. Hip
                                // and connect tiles never reach this branch because it comes after
                                // them.
                                right = 0.5f;
                            }

                            Cuboidf cuboid = new Cuboidf(
                               left, bottom, front, right, top, back
                            );
                            boxes.Add(cuboid.RotatedCopy(0, angle, 0, new Vec3d(0.5, 0.5, 0.5)));
                        }
                    }
                }
                break;

            case Type.eave:
                {
                    // Eave boxes sit at the top of the block on its +x side. Only slope sets their
                    // size, through slope - 1 into EaveSizeLookup; placement plays no part.
                    float left = 1 - EaveSizeLookup[slope - 1, 0];
                    float bottom = 1 - EaveSizeLookup[slope - 1, 1];
                    float front = 0f;
                    float right = 1f;
                    float top = 1f;
                    float back = 1f;

                    if (slope == 5)
                    {
                        // Slope 5 splits the eave into two quarter-wide columns. Left moves from
                        // 0.5 to 0.75, so the first box spans x 0.75 to 1 at full height, since
                        // bottom is 0.
                        left += EaveSizeLookup[slope - 1, 0] / 2;

                        if (variant == Variant.corner)
                        {
                            front = cornerOrientation == CornerOrientation.cw ? left : 1f - left;
                            back = cornerOrientation == CornerOrientation.cw ? 1f : 0f;
                        }

                        Cuboidf cf = new Cuboidf(
                                left, bottom, front, right, top, back);

                        boxes.Add(cf.RotatedCopy(0, angle, 0, new Vec3d(0.5, 0.5, 0.5)));

                        // The second box sits just inside the first, at x 0.5 to 0.75, and reaches
                        // only y 0.5, stepping down away from the edge.
                        right = left;
                        left = right - EaveSizeLookup[slope - 1, 0] / 2;
                        top = 0.5f;

                        if (variant == Variant.corner)
                        {
                            // Corner bounds are recomputed because left has changed; for cw the
                            // second box spans z 0.5 to 1.
                            front = cornerOrientation == CornerOrientation.cw ? left : 1f - left;
                            back = cornerOrientation == CornerOrientation.cw ? 1f : 0f;
                        }

                        cf = new Cuboidf(
                            left, bottom, front, right, top, back);

                        boxes.Add(cf.RotatedCopy(0, angle, 0, new Vec3d(0.5, 0.5, 0.5)));
                    }
                    else
                    {
                        // Outside slope 5, a cw corner spans z from left to 1 and a ccw corner
                        // from 1 - left to 0. Slope 1 cw therefore spans z 0.35 to 1.
                        if (variant == Variant.corner)
                        {
                            front = cornerOrientation == CornerOrientation.cw ? left : 1f - left;
                            back = cornerOrientation == CornerOrientation.cw ? right : 1f - right;
                        }

                        Cuboidf cf =
                            new Cuboidf(
                                left, bottom, front, right, top, back);

                        boxes.Add(cf.RotatedCopy(0, angle, 0, new Vec3d(0.5, 0.5, 0.5)));
                    }
                }
                break;

        }

        // A new list is built on every call, so changing the returned boxes does not affect later
        // results.
        return boxes;
    }
}
