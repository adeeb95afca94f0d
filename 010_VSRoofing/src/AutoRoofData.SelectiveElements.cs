using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSRoofing;

public partial class AutoRoofData : IRotatable
{
    // Generates SelectiveElements that toggle elements on/off to only render elements affected by chiselling
    private string[] GenerateEaveSelectiveElements()
    {
        List<string> result = new();

        // With no matching variant there is no grid to index, so nothing is selected.
        if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
        {
            return result.ToArray();
        }

        // Slope is 1-based, so Slope 1 reads Rows[0]; the row count depends on slope while the
        // column count is fixed for the shape.
        int Rows = roofVariant.Shape.Rows[Info.Slope - 1];
        int Columns = roofVariant.Shape.Columns;

        // For example, Rows 8 gives 5 eave rows, Rows 5 gives 2 and Rows 4 gives 2.
        int rows = Rows > 5 ? Rows / 2 + 1 : Rows / 2; // eave height varies from slope to slope
        switch (RoofCornerType)
        {
            case AutoSlopeCornerType.None:
                for (int j = 0; j < rows; j++)
                {
                    if (SideEaveVariant is EaveVariant.None) // if no side variant, paths only include rows
                    {
                        result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/*");
                        continue;
                    }

                    // Left takes the lower half of the columns and any other side variant takes
                    // the upper half; with 16 columns Left gives 0–7 and Right gives 8–15.
                    int halfColumns = Columns / 2;

                    int startX = SideEaveVariant is EaveVariant.Left ? 0 : halfColumns;
                    int limitX = SideEaveVariant is EaveVariant.Left ? halfColumns : Columns;

                    for (int i = startX; i < limitX; i++) // if side variant, paths include rows and half columns
                    {
                        result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                    }
                }

                break;
            case AutoSlopeCornerType.Outer:
            {
                // The null-conditional only guards the read; when CornerInfo is null the code code
                // looks up a null direction code.
                bool rotateCW = (BlockFacing.FromCode(CornerInfo?.Direction).GetCW() ==
                                 BlockFacing.FromCode(Owner.Block.Variant["side"])); // if facing is rotated CW relative to placement
                
                if (Info.Slope <= 3) // if upright or flat variant
                {
                    // Both operands are int, so the division truncates before the float is stored;
                    // 16 columns over 3 rows gives 5, not 5.33.
                    float multiplier = Columns / rows; // multiplier is colums / rows

                    for (int j = 0; j < rows; j++)
                    {
                        // For example, with 16 columns and 4 rows the multiplier is 4, so row 0
                        // gives round(2) = 2 and row 3 gives 8; Math.Round rounds halves to even,
                        // so 2.5 becomes 2.
                        int rounded = (int)Math.Round((j + 1) * multiplier / 2.0f); // element length for each row is based on multiplier 

                        // Clockwise corners fill from column 0 up to and including rounded;
                        // otherwise the same count plus one is taken from the right edge.
                        if (rotateCW)
                        {
                            for (int i = 0; i <= rounded; i++)
                            {
                                result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                            }
                        }
                        else
                        {
                            // Math.Max keeps the start at 0 when rounded reaches the column count,
                            // so the loop never produces negative indices here.
                            for (int i = Math.Max(Columns - rounded - 1, 0); i < Columns; i++)
                            {
                                result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                            }
                        }
                    }
                }
                else
                {
                    // For example, slope 4 with 16 columns and 4 eave rows gives 16 / (4 × 2) = 2.
                    float multiplier = Columns / (rows * (Info.Slope - 2.0f)); // multiplier is modified to fit array ratio

                    for (int j = 0; j < rows; j++)
                    {
                        // Dividing by Slope − 2 a second time slows growth on steeper slopes; with
                        // the numbers above, row j gives round(j + 1).
                        int rounded = (int)Math.Round((j + 1) * multiplier / (Info.Slope - 2.0f)); // element length for each row is based on multiplier 

                        if (rotateCW)
                        {
                            for (int i = 0; i <= rounded; i++)
                            {
                                result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                            }
                        }
                        else
                        {
                            for (int i = Math.Max(Columns - rounded - 1, 0); i < Columns; i++)
                            {
                                result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                            }
                        }
                    }
                }
                break;
            }
            case AutoSlopeCornerType.Inner:
            {
                // Inner corners require CornerInfo to have a value; Value throws if it is null.
                AutoSlopeCornerInfo cornerInfo = CornerInfo.Value;
                bool rotateCW = (BlockFacing.FromCode(cornerInfo.Direction).GetCW() == BlockFacing.FromCode(Owner.Block.Variant["side"]));
                    
                // The piece's own Info goes first and the corner info second here, the reverse
                // order of the corner generators below.
                var bounds = CalculateCornerBounds(Info, (AutoSlopeInfo)cornerInfo, Rows, Columns);
                float blockRowFactor = bounds.Item1;
                float scale = bounds.Item2; // multiplier for width
                float verticalOffset = bounds.Item3; // how many rows to skip
                float horizontalOffset = bounds.Item4;
                        
                int halfColumns = Columns / 2;

                int startX;
                int limitX;
                
                // These bounds only limit which columns are tested; the width test inside the loop
                // still decides each cell.
                switch (SideEaveVariant)
                {
                    case EaveVariant.None:
                        startX = 0;
                        limitX = Columns;
                        break;
                    case EaveVariant.Left:
                        startX = 0;
                        limitX = halfColumns;
                        break;
                    case EaveVariant.Right:
                        startX = halfColumns;
                        limitX = Columns;
                        break;
                    default:
                        startX = 0;
                        limitX = Columns;
                        break;
                }
                
                for (int j = 0; j < rows; j++)
                {
                    // Width shrinks as j rises; scale stretches it and verticalOffset shifts which row
                    // reaches zero. A negative width selects nothing on the left side.
                    float width = scale * (blockRowFactor - j - verticalOffset);

                    for (int i = startX; i < limitX; i++)
                    {
                        if (rotateCW)
                        {
                            // Rotated corners fill from the right edge, offset inward by horizontalOffset.
                            if (i >= Columns - width + horizontalOffset)
                            {
                                result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                            }
                        }
                        else
                        {
                            // Non-rotated corners keep columns strictly left of width −
                            // horizontalOffset, so a width of 5.0 with offset 1 keeps columns 0–3.
                            if (i < width - horizontalOffset)
                            {
                                result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                            }
                        }
                    }
                }

                break;
            }
        }

        return result.ToArray();
    }

    private string[] GenerateCornerSelectiveElements()
    {
        // Ridge pieces get no corner elements; any unlisted roof type falls back to the standard
        // corner rules.
        return RoofType switch
        {
            AutoRoofType.Standard => GenerateStandardCornerSelectiveElements(),
            AutoRoofType.Eave => GenerateEaveCornerSelectiveElements(),
            AutoRoofType.Ridge => Array.Empty<string>(),
            _ => GenerateStandardCornerSelectiveElements()
        };
    }
    
    
    // Generates SelectiveElements that toggle elements on/off to only render elements affected by chiselling        
    private string[] GenerateStandardCornerSelectiveElements()
    {
        List<string> result = new();

        if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
        {
            return result.ToArray();
        }

        if (RoofCornerType == AutoSlopeCornerType.Outer)
        {
            int Rows = roofVariant.Shape.Rows[Info.Slope - 1];
            int Columns = roofVariant.Shape.Columns;

            // Here the side variant is turned clockwise and compared with the corner direction,
            // the reverse of the eave generator's comparison.
            bool rotateCW = (BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW() ==
                             BlockFacing.FromCode(CornerInfo?.Direction));
            
            if (Info.Slope <= 3)
            {
                // The cast forces float division, so 16 columns over 8 rows gives 2 and row r
                // spans about 2(r + 1) cells.
                float multiplier = (float)Columns/Rows;

                for (int row = 0; row < Rows; row++)
                {
                    int rounded = (int)Math.Round((row + 1) * multiplier);
                    if (rotateCW)
                    {
                        for (int prow = 0; prow <= rounded; prow++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{prow}/*");
                        }
                    }
                    else
                    {
                        for (int prow = Math.Max(Columns - rounded - 1, 0); prow < Columns; prow++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{prow}/*");
                        }
                    }
                }
            }
            else
            {
                float multiplier = Columns / (Rows * (Info.Slope - 2.0f));

                for (int row = 0; row < Rows; row++)
                {
                    // The second term adds a placement offset on top of the row growth. For
                    // example, slope 4 with 16 columns adds (2 − p) × 16 / 4 for placement value
                    // p: 8 for p = 0, 0 for p = 2.
                    int rounded = (int)Math.Round((row + 1) * multiplier + (2 - (int)Info.Placement) * (float)Columns / (8 - Info.Slope));
                        
                    if (rotateCW)
                    {
                        for (int prow = 0; prow <= rounded; prow++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{prow}/*");
                        }
                    }
                    else
                    {
                        for (int prow = Math.Max(Columns - rounded - 1, 0); prow < Columns; prow++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{prow}/*");
                        }
                    }
                }
            }
        }
        else if (RoofCornerType == AutoSlopeCornerType.Inner)
        {
            AutoSlopeCornerInfo cornerInfo = CornerInfo.Value;
            
            // Inner corners take row count and placement from the corner info, not from Info, and
            // emit paths under the corner's placement.
            int Rows = roofVariant.Shape.Rows[cornerInfo.Slope - 1];
            int Columns = roofVariant.Shape.Columns;
            
            bool rotateCW = (BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW() ==
                             BlockFacing.FromCode(cornerInfo.Direction));
            
            var bounds = CalculateCornerBounds((AutoSlopeInfo)cornerInfo, Info, Rows, Columns);
            float blockRowFactor = bounds.Item1;
            float scale = bounds.Item2;
            float verticalOffset = bounds.Item3;
            float horizontalOffset = bounds.Item4;
            
            // With an eave inner corner only EaveRowCount(Rows) rows are walked; otherwise every
            // row of the shape is walked.
            int rows = HasEaveInnerCorner ? EaveRowCount(Rows) : Rows;

            
            for (int j = 0; j < rows; j++)
            {
                // Here horizontalOffset is subtracted before rounding to a whole column count. For
                // example, scale 2, factor 6, row 1, offsets 0 and 1 give round(10 − 1) = 9.
                int width = (int)Math.Round(scale * (blockRowFactor - j - verticalOffset) - horizontalOffset, 0);
            
                if (rotateCW)
                {
                    // Clockwise takes the last width columns; the other branch takes the first
                    // width. A width of 0 or less adds nothing in either branch.
                    for (int i = Columns - width; i < Columns; i++)
                    {
                        result.Add($"main/{cornerInfo.Placement.ToString().ToLower()}/{j}/{i}/*");
                    }
                }
                else
                {
                    for (int i = 0; i < width; i++)
                    {
                        result.Add($"main/{cornerInfo.Placement.ToString().ToLower()}/{j}/{i}/*");
                    }
                }
            }
        }

        return result.ToArray();
    }
    
    // Generates SelectiveElements that toggle elements on/off to only render elements affected by chiselling; normally just rows
    private string[] GenerateEaveCornerSelectiveElements()
    {
        List<string> result = new();

        if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
        {
            return result.ToArray();
        }

        if (RoofCornerType == AutoSlopeCornerType.Outer)
        {
            int Rows = roofVariant.Shape.Rows[Info.Slope - 1];
            int Columns = roofVariant.Shape.Columns;

            // Uses the same eave row rule as GenerateEaveSelectiveElements so corners line up with
            // the straight eave beside them.
            int rows = Rows > 5 ? Rows / 2 + 1 : Rows / 2; // eave height varies from slope to slope
            
            bool rotateCW = (BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW() ==
                             BlockFacing.FromCode(CornerInfo?.Direction));
            
            if (Info.Slope <= 3)
            {
                // Integer division again, as in the eave generator, so the outer eave corner cells
                // match it.
                float multiplier = Columns/rows;

                for (int j = 0; j < rows; j++)
                {
                    int rounded = (int)Math.Round((j + 1) * multiplier / 2.0f);

                    if (rotateCW)
                    {
                        for (int i = 0; i <= rounded; i++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                        }
                    }
                    else
                    {
                        for (int i = Math.Max(Columns - rounded - 1, 0); i < Columns; i++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                        }
                    }
                }
            }
            else
            {
                float multiplier = Columns / (rows * (Info.Slope - 2.0f));

                for (int j = 0; j < rows; j++)
                {
                    int rounded = (int)Math.Round((j + 1) * multiplier / (Info.Slope - 2.0f));
                        
                    if (rotateCW)
                    {
                        for (int i = 0; i <= rounded; i++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                        }
                    }
                    else
                    {
                        for (int i = Math.Max(Columns - rounded - 1, 0); i < Columns; i++)
                        {
                            result.Add($"main/{Info.Placement.ToString().ToLower()}/{j}/{i}/*");
                        }
                    }
                }
            }
        }
        else if (RoofCornerType == AutoSlopeCornerType.Inner)
        {
            AutoSlopeCornerInfo cornerInfo = CornerInfo.Value;
            
            float Rows = roofVariant.Shape.Rows[cornerInfo.Slope - 1];
            // Rows is kept as a float for the bounds call, but the eave row count is computed on
            // its integer value with the usual rule.
            int rows = (int)Rows > 5 ? (int)Rows / 2 + 1 : (int)Rows / 2;
            float Columns = roofVariant.Shape.Columns;
            
            bool rotateCW = (BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW() ==
                             BlockFacing.FromCode(cornerInfo.Direction));
            
            // Corner info goes first here, as in the standard inner corner, so bounds come from
            // the corner's slope.
            var bounds = CalculateCornerBounds((AutoSlopeInfo)cornerInfo, Info, (int)Rows, (int)Columns);
            float blockRowFactor = bounds.Item1;
            float scale = bounds.Item2;
            float verticalOffset = bounds.Item3;
            float horizontalOffset = bounds.Item4;
            
            int halfColumns = (int)Columns / 2;

            int startX;
            int limitX;
                
            // The column range follows the corner's own side eave variant, not this piece's
            // SideEaveVariant.
            switch (cornerInfo.SideEaveVariant)
            {
                case EaveVariant.None:
                    startX = 0;
                    limitX = (int)Columns;
                    break;
                case EaveVariant.Left:
                    startX = 0;
                    limitX = halfColumns;
                    break;
                case EaveVariant.Right:
                    startX = halfColumns;
                    limitX = (int)Columns;
                    break;
                default:
                    startX = 0;
                    limitX = (int)Columns;
                    break;
            }

            for (int j = 0; j < rows; j++)
            {
                float width = scale * (blockRowFactor - j - verticalOffset);
                
                for (int i = startX; i < limitX; i++)
                {
                    if (rotateCW)
                    {
                        // Unlike the straight eave, the thresholds here are truncated to int
                        // before the comparison.
                        if (i >= (int)(Columns - width + horizontalOffset))
                        {
                            result.Add($"main/{cornerInfo.Placement.ToString().ToLower()}/{j}/{i}/*");
                        }
                    }
                    else
                    {
                        // This test is inclusive, so width 3.7 with offset 0 keeps columns 0–3,
                        // one more than a strict test on 3 would.
                        if (i <= (int)(width - horizontalOffset))
                        {
                            result.Add($"main/{cornerInfo.Placement.ToString().ToLower()}/{j}/{i}/*");
                        }
                    }
                }
            }
        }

        return result.ToArray();
    }

    // Generates SelectiveElements that toggle elements on/off to only render elements affected by chiselling        
    private string[] GenerateRidgeSelectiveElements(AutoSlopeInfo info, AutoSlopeInfo? cw, AutoSlopeInfo? ccw, EaveVariant sideVariant)
    {
        List<string> result = new();

        if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
        {
            return result.ToArray();
        }

        float Rows = roofVariant.Shape.Rows[info.Slope - 1];
        float Columns = roofVariant.Shape.Columns;

        // Steep slopes divide by Slope − 2 so cells grow more slowly per row. For example, 16
        // columns, 8 rows and slope 2 give 2; slope 4 gives 1.
        float multiplier = info.Slope > 3 ? (Columns / (Rows * (info.Slope - 2.0f))) : (Columns / (Rows)); // multiplier just alters how element size progresses
        // Only slope 5 with placement value 0 gets a head start of Columns / 6, about 2.67 cells
        // for 16 columns.
        float extra = info.Slope == 5  && info.Placement == 0 ? (Columns / 6f) : 0f; // some elements need extra size due to ratio

        // Shallow slopes start halfway up the rows, and so does the slope 5 middle piece on the
        // next line; with 8 rows that is row 4.
        int startY = info.Slope > 3 ? 0 : (int)(Rows / 2f); // some varirants don't need to be positioned at the halfway Y point
        if (info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle) startY = (int)(Rows / 2f);
        

        for (int j = startY; j < Rows; j++)
        {
            // When nothing intersects, the whole row is toggled with one path instead of one per
            // column.
            if (cw is null && ccw is null && sideVariant is EaveVariant.None) // if no walls require inersection, single path
            {
                result.Add($"main/{info.Placement.ToString().ToLower()}/{j}/*");
                continue;
            }
            
            for (int i = 0; i < Columns; i++)
            {
                int relJ = j - startY; // starts at relevant Y offset
                float checkerA = 0;
                float checkerB = Columns;

                // With 16 columns, Left caps the upper bound at 7.5 (truncated to 7) and Right
                // raises the lower bound to 8, each keeping one half.
                if (sideVariant is EaveVariant.Left)
                {
                    checkerB = (Columns - 1f) / 2f;
                }
                else if (sideVariant is EaveVariant.Right)
                {
                    checkerA = Columns / 2f;
                }

                // These values depend only on the row, not on i. For example, 16 columns, 8 rows,
                // slope 2 and row 4 give rounded 2, halfCheckerB 10 and reverseCheckerA 5.
                int rounded = (int)Math.Round(extra + (relJ + 1) * multiplier); // size is determined by slope, allignment, and extra
                int halfCheckerB = (int)(Columns / 2f) + rounded;
                int reverseCheckerA = (int)Columns - 1 - halfCheckerB;
                
                // A ccw neighbour replaces the lower bound with the mirrored position and a cw
                // neighbour replaces the upper bound with halfCheckerB. With the numbers above, cw
                // alone keeps columns 0–10 and both keep 5–10.
                float reverseSideCheck = !ccw.HasValue ? checkerA : reverseCheckerA; // in case wall element is positioned at the opposite side
                float firstCheck = !cw.HasValue ? checkerB : halfCheckerB;
                
                if (i >= (int)reverseSideCheck && i <= (int)firstCheck)
                {
                    result.Add($"main/{info.Placement.ToString().ToLower()}/{j}/{i}/*");
                }
            }
        }

        return result.ToArray();
    }
    
    // Generates SelectiveElements that toggle elements on/off to only render elements affected by chiselling; this is special case for when there are no adjacent walls
    private string[] GenerateRidgeInnerSelectiveElements(AutoSlopeInfo info, AutoSlopeInfo? secondary, bool alternate = false)
    {
        List<string> result = new();

        if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
        {
            return result.ToArray();
        }

        float Rows = roofVariant.Shape.Rows[info.Slope - 1];
        int Columns = roofVariant.Shape.Columns;

        float halfColumns = Columns / 2f;
        
        float multiplier = info.Slope > 3 ? (halfColumns / (Rows * 2.0f)) : (halfColumns / (Rows)); // multiplier just alters how element size progresses
        int startY = info.Slope > 3 ? 0 : (int)(Rows / 2f); // some varirants don't need to be positioned at the halfway Y point
        
        // alternate selects the right half of the columns and otherwise the left half; with 16
        // columns that is 8–15 or 0–7.
        int startX = alternate ? (int)halfColumns : 0;
        int limitX = alternate ? Columns : (int)halfColumns;
        
        if (info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle) startY = (int)(Rows / 2f);
        
        // startX and limitX persist across rows, so each row shrinks the range by a further
        // round(multiplier × relJ). With 16 columns, 8 rows and slope 2 (multiplier 1), the
        // left-half limit goes 8, 7, 5, 2 over rows 4–7.
        for (int j = startY; j < Rows; j++)
        {
            int relJ = j - startY; // starts at relevant Y offset

            if (alternate)
            {
                startX += (int)Math.Round(multiplier * relJ, 0);
            }
            else
            {
                limitX -= (int)Math.Round(multiplier * relJ);
            }
                    
            for (int i = startX; i < limitX; i++)
            {
                result.Add($"main/{info.Placement.ToString().ToLower()}/{j}/{i}/*");
            }
        }

        return result.ToArray();
    }
    
    // Generates SelectiveElements that toggle elements on/off to only render elements affected by chiselling; this is special case for chiselling materials in one direction
    private string[] GenerateCornerInnerRidgeSelectiveElements(AutoSlopeCornerInfo cornerInfo)
    {
        List<string> result = new();

        if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
        {
            return result.ToArray();
        }

        int Rows = roofVariant.Shape.Rows[cornerInfo.Slope - 1];
        int Columns = roofVariant.Shape.Columns;
        
        // Steep corners start at row 0 unless IsSlope5SecondPiece holds; everything else starts at
        // the middle row.
        int startRow = cornerInfo.Slope > 3 && !IsSlope5SecondPiece((AutoSlopeInfo)cornerInfo) ? 0 : Rows / 2;
        
        // This comparison turns the side counter-clockwise, unlike the other corner generators,
        // which turn it clockwise.
        bool rotateCW = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(cornerInfo.Direction);
        
        var bounds = CalculateCornerBounds((AutoSlopeInfo)cornerInfo, Info, Rows, Columns);
        float blockRowFactor = bounds.Item1;
        float scale = bounds.Item2;
        float verticalOffset = bounds.Item3;
        float horizontalOffset = bounds.Item4;

        for (int j = startRow; j < Rows; j++)
        {
            int width = (int)Math.Round(scale * (blockRowFactor - j - verticalOffset) - horizontalOffset, 0);
            
            if (rotateCW)
            {
                for (int i = Columns - width; i < Columns; i++)
                {
                    string path = $"main/{cornerInfo.Placement.ToString().ToLower()}/{j}/{i}/*";
                    // The Contains check keeps each path at most once in the result.
                    if (!result.Contains(path))
                    {
                        result.Add(path);
                    }
                }
            }
            else
            {
                for (int i = 0; i < width; i++)
                {
                    string path = $"main/{cornerInfo.Placement.ToString().ToLower()}/{j}/{i}/*";
                    if (!result.Contains(path))
                    {
                        result.Add(path);
                    }
                }
            }
        }

        return result.ToArray();
    }

    // calculates chiselling parameters using slope for std roof shape
    private static (int, int, int, float, float) CalculateChiselStepParams(AutoSlopeInfo info, int factor)
    {
        // Depth steps shrink and height steps grow with slope. For example, with factor 1, slope 1
        // gives depth 3, height 1, subtract 3; slope 3 gives 1, 1, 1; slope 5 gives 1, 3, 3.
        int depthStep = Math.Max(4 - info.Slope, 1) * factor;
        int heightStep = Math.Max(info.Slope - 2, 1) * factor;
        int subtract = Math.Abs(info.Slope - 3) + 1;
        
        // The table is indexed by zero-based slope and placement value, and its block-unit offsets
        // are scaled to sixteenths.
        float startDepth = COL_DEPTH_HEIGHT_OFFSET[info.Slope - 1, (int)info.Placement].Item1 * 16;
        float startHeight = COL_DEPTH_HEIGHT_OFFSET[info.Slope - 1, (int)info.Placement].Item2 * 16;
        
        return (depthStep, heightStep, subtract, startDepth, startHeight);
    }
    
    // calculates 16x16x16 fract of a selection box for a single column element
    private static (float, float, float, float) CalculateChiselStepBox(AutoSlopeInfo info, int j, int depthStep, int heightStep, float startDepth, float startHeight, int factor, int stepSize, float depthCap)
    {
        // Results are fractions of a block from sixteenths. Shallow slopes start at j × depthStep
        // / 16; steep slopes add startDepth to that start.
        float start = info.Slope <= 3 ? (j * depthStep / 16f) : ((j * depthStep + startDepth) / 16f); // start point for depth is based on factor multiplier and if first iteration (j == 0)
        // For steep slopes the final step runs to depthCap. For example, factor 2 and stepSize 1
        // make j = (16 / 2 − 1) / 1 = 7 the last step; 16 / factor is integer division.
        float end = info.Slope <= 3 ? depthCap : j == ((16 / factor) - 1) / stepSize ? depthCap : (((j * depthStep + depthStep) + startDepth) / 16f); // end point for depth is depth cap if j is final iteration
        // On shallow slopes the first step starts at height 0 and later steps are lifted by
        // startHeight; steep slopes always start at 0.
        float low = info.Slope <= 3 ?  (j * heightStep + (j == 0 ? 0 : startHeight)) / 16f : 0; // start point for height is based on factor multiplier and if first iteration (j == 0)
        float high = info.Slope <= 3 ? (j * heightStep + heightStep + startHeight) / 16f : (j * heightStep + heightStep) / 16f; // end point for height is based on step multipliers
        
        if (info.Slope > 3)
        {
            // Caps height at the point matching depthCap on the step's slope. For example,
            // depthCap 0.5, startDepth 4, heightStep 3 and depthStep 1 give (8 − 4) × 3 / 16 =
            // 0.75.
            float stepped =  (depthCap * 16f - startDepth) * heightStep / depthStep / 16f; // take into consideration depth offset so bounding box cuts off at the proper deoth
            end = Math.Min(end, depthCap);
            high = Math.Min(high, stepped);
        }

        return (start, end, low, high);
    }
}
