using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofData : IRotatable
    {
        /// <summary>
        /// Only Standard roofs yield beams; Eave and Ridge return an empty array. Every beam runs
        /// along Z at X = 0.5 at one height, and is then rotated about the block centre to a
        /// facing.
        /// </summary>
        Beam[] GenerateFenceRoofBeams()
        {
            var beams = new List<Beam>();
            switch (RoofType)
            {
                case AutoRoofType.Standard:
                    // The multiplier is 1/3 for slope 1 and 1/2 for slope 2. For slope 3 and up,
                    // both it and the gap are 0, so HEIGHT_DEPTH_OFFSET is only read for slopes 1
                    // and 2.
                    float slopeOffsetMult = Info.Slope < 3 ? 1f / (4 - Info.Slope) : 0;
                    float gap = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
                    // Slope is used as a 1-based index here, so it must be at least 1. Example: at
                    // slope 2 the height is ROOF_CONNECT_HEIGHT_OFFSET[1] plus half of
                    // HEIGHT_DEPTH_OFFSET[1, placement].
                    float yOffset = ROOF_CONNECT_HEIGHT_OFFSET[Info.Slope - 1];
                    yOffset += slopeOffsetMult * gap;


                    // An edge with no corner, or an eave inner corner, gets one beam. It spans the
                    // full edge, or only one half of it when a side eave is present. Non-eave
                    // inner and inner-ridge corners add no beam at all.
                    if (RoofCornerType == AutoSlopeCornerType.None || HasEaveInnerCorner)
                    {
                        float startZ = 0f;
                        float endZ = 1f;
                        if (SideEaveVariant == EaveVariant.Left)
                        {
                            endZ = 0.5f;
                        }
                        else if (SideEaveVariant == EaveVariant.Right)
                        {
                            startZ = 0.5f;
                        }

                        var beam = new Beam() { Start = new Vec3f(0.5f, yOffset, startZ), End = new Vec3f(0.5f, yOffset, endZ) };
                        // Both endpoints must be rotated by the same base rotation of the block's
                        // side, or the beam would skew across the block.
                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));

                        beams.Add(beam);
                    }
                    else if (RoofCornerType == AutoSlopeCornerType.Outer)
                    {
                        BlockFacing other = BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW();
                        // cornerIsCcw is true when the corner lies on the counter-clockwise side. The two
                        // half beams then swap which half of the edge each one spans.
                        bool cornerIsCcw = other == BlockFacing.FromCode(CornerInfo?.Direction);

                        Beam beam = new Beam() { Start = new Vec3f(0.5f, yOffset, cornerIsCcw ? 0f : 0.5f), End = new Vec3f(0.5f, yOffset, cornerIsCcw ? 0.5f : 1f) };
                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]));
                        beams.Add(beam);

                        // The second half beam covers the remaining half of the edge. It is
                        // rotated to the corner's direction instead of the block's side, so the
                        // two halves meet at the corner.
                        beam = new Beam() { Start = new Vec3f(0.5f, yOffset, !cornerIsCcw ? 0f : 0.5f), End = new Vec3f(0.5f, yOffset, !cornerIsCcw ? 0.5f : 1f) };
                        beam.Start = Utils.RotateAboutCenter(beam.Start, RoofBlock.GetBaseRotation(CornerInfo?.Direction));
                        beam.End = Utils.RotateAboutCenter(beam.End, RoofBlock.GetBaseRotation(CornerInfo?.Direction));
                        beams.Add(beam);
                    }
                    break;

                case AutoRoofType.Eave:
                    break;

                case AutoRoofType.Ridge:
                    break;
            }

            return beams.ToArray();
        }

        /// <summary>
        /// Applying snow coverage, baking the roof beam
        /// </summary>
        MeshData GenerateBeamMesh(ITesselatorAPI tesselator, string type, string beamType, Beam beam, int beamIndex, int snowCovered)
        {
            // The base beam meshes are fetched from the owning RoofBlock, keyed by type, beam
            // type, Frame and snow state. They are then fitted to this beam's endpoints.
            MeshData[] mds = (Owner.Block as RoofBlock).GetOrCreateBeamMesh(tesselator, type, beamType, Frame, snowCovered);
            return BuildBeamMesh(mds, beam, beamIndex);
        }

        MeshData BuildBeamMesh(MeshData[] meshDatas, Beam beam, int beamIndex)
        {
            // The beam endpoints, a fixed vertical offset of -0.125, and the first facing in
            // BlockFacing.ALLFACES are handed to generateMesh, which builds the mesh from the
            // fetched pieces.
            float yOffset = -0.125f;
            MeshData meshData = generateMesh(beam.Start, beam.End, BlockFacing.ALLFACES[0], meshDatas, yOffset, 0f);

            // A small position-based jitter per beam. MurmurHash3Mod gives 0..499, and dividing by
            // 500000 keeps each axis shift under 0.001 blocks. Mixing in the beam index gives
            // each beam of one block its own shift. Being hashed from the position, the shift
            // stays the same on every rebuild.
            float jitterX = GameMath.MurmurHash3Mod(-Owner.Pos.X * 100, (Owner.Pos.Y + beamIndex) * 100, Owner.Pos.Z * 100, 500) / 500000f;
            // Each axis hashes a different mix of coordinates and beam index, so the three shifts
            // do not move together. Example: if the hash returns 250, that axis moves by 250 /
            // 500000 = 0.0005 blocks.
            float jitterY = GameMath.MurmurHash3Mod((Owner.Pos.Y - beamIndex) * 100, -Owner.Pos.Y * 100, Owner.Pos.Z * 100, 500) / 500000f;
            float jitterZ = GameMath.MurmurHash3Mod(Owner.Pos.X * 100, (Owner.Pos.Y + beamIndex) * 100, -Owner.Pos.Z * 100, 500) / 500000f;
            meshData.Translate(jitterX, jitterY, jitterZ);
            return meshData;
        }

        MeshData GenerateMainMeshData(ITesselatorAPI tesselator)
        {
            // The Eave and Standard arms share one builder. It picks eave or standard selective
            // elements internally, based on RoofType.
            return RoofType switch
            {
                AutoRoofType.Eave => GenerateStandardMainMeshData(tesselator),
                AutoRoofType.Standard => GenerateStandardMainMeshData(tesselator),
                AutoRoofType.Ridge => GenerateRidgeMainMeshData(tesselator),
                _ => GenerateStandardMainMeshData(tesselator),
            };
        }

        MeshData TesselateRoofShape(ITesselatorAPI tesselator, ITexPositionSource texSource, Shape shape, string direction, string[] selectiveElements, AutoRoofVariant variant, bool applyShapeTranslation)
        {
            // The shape is rotated about Y by the base rotation of the given direction during
            // tesselation. Only elements matching selectiveElements are emitted.
            tesselator.TesselateShape("vsroofing", shape, out MeshData data, texSource, new Vec3f(0f, RoofBlock.GetBaseRotation(direction), 0f), GetGlowLevel(), 0, 0, null, selectiveElements);
            // The per-direction shape translation is applied after rotation, and only when
            // requested. A null translation for the direction leaves the mesh in place.
            if (applyShapeTranslation)
            {
                Vec3f shapeTranslation = RoofBlock.GetShapeTranslation(direction);
                if (shapeTranslation != (Vec3f)null)
                {
                    data.Translate(shapeTranslation);
                }
            }

            if (variant.Shape.Offset.Length() != 0f)
            {
                // The variant offset is defined unrotated, so it is turned by the same Y rotation
                // as the mesh. This keeps it pointing the same way relative to the roof. A
                // zero-length offset skips this work.
                Vec3f offset = variant.Shape.Offset.RotatedCopy(RoofBlock.GetBaseRotation(direction));
                data.Translate(offset);
            }

            return data;
        }

        /// <summary>
        /// The first piece is adopted as the accumulator itself. Later pieces are appended and then
        /// disposed, since their data now lives in the accumulator. If no piece is ever added, the
        /// caller's accumulator stays null.
        /// </summary>
        static void AddPiece(ref MeshData accumulated, MeshData piece)
        {
            if (accumulated == null)
            {
                accumulated = piece;
            }
            else
            {
                accumulated.AddMeshData(piece);
                piece.Dispose();
            }
        }

        MeshData GenerateStandardMainMeshData(ITesselatorAPI tesselator)
        {
            // { Read-only }
            List<AutoRoofMaterialCollection> collection = MaterialsReadOnly.ToList();
            // Returns null when there are no materials, when the variant code is not registered,
            // or when the variant lacks slope support. The caller gets no mesh in any of these
            // cases.
            if (collection.Count > 0 && RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant variant) && HasSlopeSupport(_roofVariant))
            {
                ICoreClientAPI api = Owner.Api as ICoreClientAPI;
                ITexPositionSource texSource = new MaterialsTextureSource(api, collection, variant, Owner.Pos, SnowCovered);

                bool cornerOrSideEave = RoofCornerType != AutoSlopeCornerType.None || SideEaveVariant != EaveVariant.None;

                //  Main Pieces
                Shape shape = GetOrCreateRoofShape(api, variant, Info, cornerOrSideEave, SnowCovered);
                // The main piece is tesselated facing the block's side, without the per-direction
                // shape translation. The corner flag is passed to the shape builder in the
                // attachment point offset position.
                MeshData accumulated = TesselateRoofShape(tesselator, texSource, shape, Owner.Block.Variant["side"], RoofType == AutoRoofType.Standard ? GenerateStandardSelectiveElements() : GenerateEaveSelectiveElements(), variant, applyShapeTranslation: false);


                // Both corner branches append to the main piece, which is never null here because
                // the main piece is tesselated first.
                if (RoofCornerType == AutoSlopeCornerType.Outer || RoofCornerType == AutoSlopeCornerType.Inner)
                {
                    // Relies on CornerInfo being set whenever the corner type is Outer or Inner.
                    // Value on an empty nullable throws.
                    AutoSlopeCornerInfo cornerInfo = CornerInfo.Value;
                    // An outer corner reuses the main shape, only rotated to the corner's
                    // direction. An inner corner builds a separate shape from the corner's own
                    // slope info.
                    Shape cornerShape = (RoofCornerType == AutoSlopeCornerType.Inner) ? GetOrCreateRoofShape(api, variant, (AutoSlopeInfo)cornerInfo, attachmentPointOffset: true, SnowCovered) : shape;

                    MeshData piece = TesselateRoofShape(tesselator, texSource, cornerShape, cornerInfo.Direction, RoofType == AutoRoofType.Standard ? GenerateCornerSelectiveElements() : GenerateEaveCornerSelectiveElements(), variant, applyShapeTranslation: false);
                    accumulated.AddMeshData(piece);
                    piece.Dispose();
                }
                else if (RoofCornerType == AutoSlopeCornerType.InnerRidge)
                {
                    // { Main & Ridge Pieces }

                    for (int j = 0; j < 2; j++)
                    {
                        // Each of the two ridge corners is optional, and a missing one is skipped.
                        // Item1 is drawn facing clockwise of the block's side, and Item2
                        // counter-clockwise.
                        if ((j == 0 ? RidgeCornerInfo?.Item1 : RidgeCornerInfo?.Item2) is AutoSlopeCornerInfo ridgeCornerInfo)
                        {
                            Shape ridgeCornerShape = GetOrCreateRoofShape(api, variant, (AutoSlopeInfo)ridgeCornerInfo, attachmentPointOffset: true, SnowCovered);
                            BlockFacing dir = BlockFacing.FromCode(Owner.Block.Variant["side"]);
                            string direction = j == 0 ? dir.GetCW().Code : dir.GetCCW().Code;

                            // Unlike the main piece, inner-ridge pieces apply the per-direction
                            // shape translation.
                            MeshData partialCorner = TesselateRoofShape(tesselator, texSource, ridgeCornerShape, direction, GenerateCornerInnerRidgeSelectiveElements(ridgeCornerInfo), variant, applyShapeTranslation: true);
                            accumulated.AddMeshData(partialCorner);
                            partialCorner.Dispose();
                        }
                    }
                }

                return accumulated;
            }
            return null;
        }

        MeshData GenerateRidgeMainMeshData(ITesselatorAPI tesselator)
        {
            // Same guard as the standard path: without materials, a registered variant and slope
            // support, the result is null.
            List<AutoRoofMaterialCollection> collection = MaterialsReadOnly.ToList();
            if (collection.Count > 0 && RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant variant) && HasSlopeSupport(_roofVariant))
            {
                MeshData accumulated = null;

                ICoreClientAPI api = Owner.Api as ICoreClientAPI;
                ITexPositionSource texSource = new MaterialsTextureSource(api, collection, variant, Owner.Pos, SnowCovered);

                // Visits the four horizontal faces. A face with its own ridge info gets a ridge
                // piece; otherwise the face's connection pair may add inner pieces. When no piece
                // is added, accumulated stays null and null is returned.
                for (int i = 0; i < 4; i++)
                {
                    if (RidgeInfo[BlockFacing.ALLFACES[i].Index] is AutoSlopeInfo)
                    {
                        AutoSlopeInfo item = RidgeInfo[BlockFacing.ALLFACES[i].Index].Value;
                        AutoSlopeInfo? cCW = RidgeInfo[BlockFacing.ALLFACES[i].GetCCW().Index];
                        AutoSlopeInfo? cW = RidgeInfo[BlockFacing.ALLFACES[i].GetCW().Index];
                        // A ridge side counts as a ridge end when a perpendicular ridge side
                        // exists, or when the eave variant lies strictly between None and Both. This
                        // relies on the enum order of EaveVariant.
                        bool ridgeEnd = cCW.HasValue || cW.HasValue || RidgeRoofInfo[i] > EaveVariant.None && RidgeRoofInfo[i] < EaveVariant.Both;
                        Shape shape = GetOrCreateRoofShape(api, variant, item, attachmentPointOffset: ridgeEnd, SnowCovered);

                        // The piece is rotated to face the opposite of the ridge side it
                        // represents.
                        string rotpoint = BlockFacing.ALLFACES[i].Opposite.Code;

                        MeshData piece = TesselateRoofShape(tesselator, texSource, shape, rotpoint, GenerateRidgeSelectiveElements(item, cCW, cW, RidgeRoofInfo[i]), variant, applyShapeTranslation: true);

                        AddPiece(ref accumulated, piece);
                    }
                    else
                    {
                        var (first, second) = RidgeConnectInfo[i];
                        // A connection is drawn only when its direction has no ridge info of its
                        // own.
                        if (first.HasValue && RidgeInfo[BlockFacing.FromCode(first.Value.Direction).Index] is null)
                        {
                            // The neighbour for the first connection is read from Item2 of the
                            // pair stored at that connection's direction. The second connection
                            // reads Item1 instead and passes alternate: true.
                            AutoSlopeInfo? cCW = RidgeConnectInfo[BlockFacing.FromCode(first.Value.Direction).Index].Item2 is AutoSlopeCornerInfo connected ? (AutoSlopeInfo)connected : null;
                            string rotpoint = BlockFacing.FromCode(first.Value.Direction).Opposite.Code;
                            Shape shape = GetOrCreateRoofShape(api, variant, (AutoSlopeInfo)first.Value, attachmentPointOffset: true, SnowCovered);

                            MeshData piece = TesselateRoofShape(tesselator, texSource, shape, rotpoint, GenerateRidgeInnerSelectiveElements((AutoSlopeInfo)first.Value, cCW), variant, applyShapeTranslation: true);
                            AddPiece(ref accumulated, piece);
                        }
                        if (second.HasValue && RidgeInfo[BlockFacing.FromCode(second.Value.Direction).Index] is null)
                        {
                            AutoSlopeInfo? cCW = RidgeConnectInfo[BlockFacing.FromCode(second.Value.Direction).Index].Item1 is AutoSlopeCornerInfo connected ? (AutoSlopeInfo)connected : null;
                            string rotpoint = BlockFacing.FromCode(second.Value.Direction).Opposite.Code;
                            Shape shape = GetOrCreateRoofShape(api, variant, (AutoSlopeInfo)second.Value, attachmentPointOffset: true, SnowCovered);

                            MeshData piece = TesselateRoofShape(tesselator, texSource, shape, rotpoint, GenerateRidgeInnerSelectiveElements((AutoSlopeInfo)second.Value, cCW, alternate: true), variant, applyShapeTranslation: true);
                            AddPiece(ref accumulated, piece);
                        }
                    }
                }
                return accumulated;
            }
            return null;
        }

        /// <summary>
        /// Material coverage of the roof slope based on the rows and columns of the variant, the corner direction, and the direction of the slope.
        /// Returns (blockRowFactor, scale, verticalOffset, horizontalOffset)
        /// </summary>
        static (float, float, float, float) CalculateCornerBounds(AutoSlopeInfo rowSide, AutoSlopeInfo columnSide, int blockRows, int blockCols)
        {
            // The rows covered by the row side scale with slope: slope 1 gives rows × 3, slope 2
            // gives rows × 2, and slope 3 or more gives rows × 1.
            float blockRowFactor = blockRows * Math.Max(4 - rowSide.Slope, 1);
            // Example: rows 4, columns 8, row side slope 2 Upper, column side slope 2 not Upper.
            // blockRowFactor = 8, scale = 8 × 2 / 8 = 2, verticalOffset = 0, horizontalOffset = 8.
            float scale = (columnSide.Slope > 3 ? (float)blockCols / (columnSide.Slope - 2) : blockCols * (4 - columnSide.Slope)) / blockRowFactor;

            float verticalOffset = 0;
            if (rowSide.Slope == 1)
            {
                // For slope 1 the offset depends on the numeric value of Placement.
                verticalOffset = (float)blockRows * (float)(2 - (int)rowSide.Placement);
            }
            else if (rowSide.Slope == 2)
            {
                verticalOffset = rowSide.Placement == AutoSlopePlacement.Upper ? 0 : blockRows;
            }

            float horizontalOffset = columnSide.Slope switch
            {
                1 => (int)columnSide.Placement * (float)blockCols,
                2 => (columnSide.Placement == AutoSlopePlacement.Upper) ? 0 : blockCols,
                3 => 0,
                4 => (columnSide.Placement == AutoSlopePlacement.Upper) ? 0 : -(float)blockCols / 2,
                5 => -(int)columnSide.Placement * (float)blockCols / 3,
                _ => 0,
            };

            return (blockRowFactor, scale, verticalOffset, horizontalOffset);
        }

        /// <summary>
        /// Check if this roof block is an Eave with an inner corner so we can use full slope selection.
        /// </summary>
        bool HasEaveInnerCorner => RoofCornerType == AutoSlopeCornerType.Inner && CornerInfo?.SourceRoofType == AutoRoofType.Eave;

        /// <summary>
        /// Helper method to get the row count of an Eave.
        /// </summary>
        static int EaveRowCount(int rows)
        {
            // Integer division applies. Example: 5 rows give 2, 6 rows give 4, and 7 rows give 4.
            return rows <= 5 ? rows / 2 : rows / 2 + 1;
        }

        void AddFullStandardSelectiveElements(List<string> elements, AutoRoofVariant roofVariant)
        {
            if (SideEaveVariant == EaveVariant.None)
            {
                // Without a side eave, one wildcard selects the whole placement group instead of
                // individual cells.
                elements.Add("main/" + Info.Placement.ToString().ToLower() + "/*");
            }
            else
            {
                // Handle side eave variant selective elements.
                int rows = roofVariant.Shape.Rows[Info.Slope - 1];
                int columns = roofVariant.Shape.Columns;
                // Integer halving gives the odd middle column to the right half. Example: with 5
                // columns, Left selects columns 0 and 1, and Right selects columns 2 to 4.
                int halfColumns = columns / 2;

                int colStart = SideEaveVariant == EaveVariant.Left ? 0 : halfColumns;
                int colEnd = SideEaveVariant == EaveVariant.Left ? halfColumns : columns;

                for (int r = 0; r < rows; r++)
                {
                    for (int c = colStart; c < colEnd; c++)
                    {
                        elements.Add($"main/{Info.Placement.ToString().ToLower()}/{r}/{c}/*");
                    }
                }
            }
        }

        string[] GenerateStandardSelectiveElements()
        {
            List<string> elements = new List<string>();
            // { Read-Only }
            List<AutoRoofMaterialCollection> materials = MaterialsReadOnly.ToList();

            // With an unregistered variant the result is an empty array, so tesselation gets an
            // empty element list.
            if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out AutoRoofVariant roofVariant))
            {
                return elements.ToArray();
            }

            switch (RoofCornerType)
            {
                case AutoSlopeCornerType.None:
                    AddFullStandardSelectiveElements(elements, roofVariant);
                    break;

                case AutoSlopeCornerType.Outer:
                    {
                        int rows = roofVariant.Shape.Rows[Info.Slope - 1];
                        int columns = roofVariant.Shape.Columns;
                        // The corner counts as left when turning its direction clockwise gives the
                        // block's side.
                        bool isLeftCorner = BlockFacing.FromCode(CornerInfo?.Direction).GetCW() == BlockFacing.FromCode(Owner.Block.Variant["side"]);

                        if (Info.Slope <= 3)
                        {
                            // On shallow slopes the covered width grows linearly by row.
                            // Math.Round rounds halves to even, so 2.5 becomes 2.
                            float coverage = (float)columns / rows;
                            for (int row = 0; row < rows; row++)
                            {
                                // Example: 8 columns and 4 rows give coverage 2. Row 0 covers 2,
                                // so left takes columns 0 to 2 inclusive and right starts at 8 − 2
                                // − 1 = 5. Row 1 covers 4, so left takes columns 0 to 4.
                                int coveredRow = (int)Math.Round((row + 1) * coverage);
                                if (isLeftCorner)
                                {
                                    for (int col = 0; col <= coveredRow; col++)
                                    {
                                        elements.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                    }
                                }
                                else
                                {
                                    for (int col = Math.Max(columns - coveredRow - 1, 0); col < columns; col++)
                                    {
                                        elements.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Steeper slopes spread the same width over more block heights, so
                            // coverage per row shrinks by the factor slope − 2.
                            float coverage = columns / ((float)rows * (Info.Slope - 2));
                            for (int row = 0; row < rows; row++)
                            {
                                // The second term shifts coverage by placement. Example: at slope
                                // 4 with 8 columns and 4 rows, coverage is 1, and row 0 covers
                                // round(1 + (2 − p) × 2) for placement value p.
                                int coveredRow = (int)Math.Round((row + 1) * coverage + (2 - (int)Info.Placement) * (float)columns / (8 - Info.Slope));
                                if (isLeftCorner)
                                {
                                    for (int col = 0; col <= coveredRow; col++)
                                    {
                                        elements.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                    }
                                }
                                else
                                {
                                    for (int col = Math.Max(columns - coveredRow - 1, 0); col < columns; col++)
                                    {
                                        elements.Add($"main/{Info.Placement.ToString().ToLower()}/{row}/{col}/*");
                                    }
                                }
                            }
                        }
                    }
                    break;

                case AutoSlopeCornerType.Inner:
                    if (HasEaveInnerCorner)
                    {
                        // Eave inner corners use full shape — no corner-specific elements.
                        AddFullStandardSelectiveElements(elements, roofVariant);
                    }
                    else
                    {
                        AutoSlopeCornerInfo other = CornerInfo.Value;
                        int rows = roofVariant.Shape.Rows[Info.Slope - 1];
                        int columns = roofVariant.Shape.Columns;

                        // Clockwise corners fill cells from the right edge, and others fill from
                        // column 0.
                        bool isCW = BlockFacing.FromCode(other.Direction).GetCW() == BlockFacing.FromCode(Owner.Block.Variant["side"]);
                        (float blockRowFactor, float scale, float voffset, float hoffset) = CalculateCornerBounds(Info, (AutoSlopeInfo)other, rows, columns);

                        for (int r = 0; r < rows; r++)
                        {
                            // Example from the bounds above: covered = round(2 × (8 − r) − 8),
                            // giving 8, 6, 4 and 2 cells for rows 0 to 3. The clamp keeps the
                            // count within 0 to columns.
                            int covered = Math.Clamp((int)Math.Round(scale * (blockRowFactor - r - voffset) - hoffset, 0), 0, columns);
                            int start = isCW ? columns - covered : 0;
                            for (int c = start; c < start + covered; c++)
                            {
                                elements.Add($"main/{Info.Placement.ToString().ToLower()}/{r}/{c}/*");
                            }
                        }
                    }
                    break;

                case AutoSlopeCornerType.InnerRidge:
                    // Both ridge corners write into the same list, so their coverage is unioned.
                    for (int i = 0; i < 2; i++)
                    {
                        AutoSlopeCornerInfo? ridgeCornerInfo = i == 0 ? RidgeCornerInfo?.Item1 : RidgeCornerInfo?.Item2;
                        if (ridgeCornerInfo is AutoSlopeCornerInfo ridgeCorner)
                        {
                            int rows = roofVariant.Shape.Rows[Info.Slope - 1];
                            int columns = roofVariant.Shape.Columns;

                            // The second corner (Item2) fills from the right edge and the first
                            // from the left.
                            bool cw = i == 1;
                            (float blockRowFactor, float scale, float voffset, float hoffset) = CalculateCornerBounds(Info, (AutoSlopeInfo)ridgeCorner, rows, columns);

                            for (int r = 0; r < rows; r++)
                            {
                                // This count is not clamped. A negative value adds no cells in
                                // either direction.
                                int covered = (int)Math.Round(scale * (blockRowFactor - r - voffset) - hoffset, 0);
                                if (cw)
                                {
                                    for (int c = columns - covered; c < columns; c++)
                                    {
                                        string element = $"main/{Info.Placement.ToString().ToLower()}/{r}/{c}/*";
                                        // The two corners can cover the same cells, and the
                                        // Contains check keeps each path listed once.
                                        if (!elements.Contains(element))
                                        {
                                            elements.Add(element);
                                        }
                                    }
                                }
                                else
                                {
                                    for (int c = 0; c < covered; c++)
                                    {
                                        string element = $"main/{Info.Placement.ToString().ToLower()}/{r}/{c}/*";
                                        if (!elements.Contains(element))
                                        {
                                            elements.Add(element);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
            }


            return elements.ToArray();
        }
    }
}
