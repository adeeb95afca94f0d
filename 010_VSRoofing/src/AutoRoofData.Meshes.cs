/*
 * Builds the render meshes for an automatic roof block and decides which of its beams to draw.
 * CalculateRoofInfo and CalculateRidgeRoofInfo read neighbouring roof blocks through
 * GetMatchingAutoSlopeInfo and block entities to choose beams and eave variants. AddRoofMeshes,
 * under a lock on the instance, lazily builds and caches three meshes (roof frame plus main shape,
 * fence connector, resting plant) and hands them to the terrain mesh pool. The plant mesh is
 * placed with SodSurfaceHeightAt, which gives the sod height along the slope's local x axis, bent
 * to the slope by the clipping helpers, and only then rotated to the block's side.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing {

    public partial class AutoRoofData : IRotatable {

        /// <summary>
        /// Calculates the RoofInfo for the roof block based on placement and surrounding blocks
        /// </summary>
        /// <returns>RoofInfo struct containing the calculated values</returns>
        protected AutoRoofInfo CalculateRoofInfo() {
            // Start from only a left beam; BottomBeam is left out here because both branches below
            // always assign it.
            AutoRoofInfo newInfo = new AutoRoofInfo(){
                LeftBeam = true,
                RightBeam = false,
                TopBeam = false,
                CornerRightBeam = false,
                LeftEdge = false,
                RightEdge = false
            };

            // All positions are taken relative to the block's "side" variant: left is the
            // counter-clockwise neighbour, right the clockwise one, front the block one step
            // toward the side, and the two "top" positions one block up.
            BlockPos leftPos = Owner.Pos.AddCopy(BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCCW());
            BlockPos rightPos = Owner.Pos.AddCopy(BlockFacing.FromCode(Owner.Block.Variant["side"]).GetCW());
            BlockPos frontPos = Owner.Pos.AddCopy(BlockFacing.FromCode(Owner.Block.Variant["side"]));
            BlockPos frontTopPos = Owner.Pos.AddCopy(BlockFacing.FromCode(Owner.Block.Variant["side"])).AddCopy(BlockFacing.UP);
            BlockPos topPos = Owner.Pos.AddCopy(BlockFacing.UP);

            // Despite their names, front is looked up ahead-and-above, back directly ahead,
            // frontFront directly above and frontRight directly behind; a null result means the
            // lookup found nothing for that position.
            AutoSlopeInfo? left = GetMatchingAutoSlopeInfo(leftPos, CornerMatch.All);
            AutoSlopeInfo? right = GetMatchingAutoSlopeInfo(rightPos, CornerMatch.All);
            AutoSlopeInfo? front = GetMatchingAutoSlopeInfo(frontTopPos, CornerMatch.All, false);
            AutoSlopeInfo? back = GetMatchingAutoSlopeInfo(frontPos, CornerMatch.All);
            AutoSlopeInfo? frontFront = GetMatchingAutoSlopeInfo(topPos, CornerMatch.All);
            // Unlike the other lookups, this one also passes the opposite of the block's side
            // code, so it only reports the ahead neighbour when it faces back toward this block.
            AutoSlopeInfo? frontLeft = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.FromCode(Owner.Block.Variant["side"])), BlockFacing.FromCode(Owner.Block.Variant["side"]).Opposite.Code, AutoRoofData.CornerMatch.All, false);
            AutoSlopeInfo? frontRight = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.FromCode(Owner.Block.Variant["side"]).Opposite), CornerMatch.All);
            AutoSlopeInfo? bottom = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.DOWN), CornerMatch.All);

            // A right eave variant suppresses the left beam before the neighbour checks run.
            if (SideEaveVariant == EaveVariant.Right) {
                newInfo.LeftBeam = false;
            }

            // When the left neighbour has the same slope and placement, LeftBeam keeps its earlier
            // value; otherwise it is true unless the eave variant is Right, which yields the same
            // outcome either way.
            if (left?.Slope == Info.Slope && left?.Placement == Info.Placement) {

            } else {
                newInfo.LeftBeam = !(SideEaveVariant == EaveVariant.Right);
            }
            // RightBeam stays false when the right neighbour continues the same slope and
            // placement; otherwise it is drawn unless the eave variant is Left.
            if (right?.Slope == Info.Slope && right?.Placement == Info.Placement) {

            } else {
                newInfo.RightBeam = !(SideEaveVariant == EaveVariant.Left);
            }

            // The top beam closes the upper end of the slope when nothing roofed lies ahead,
            // ahead-and-above or directly above.
            if (back == null 
                && front == null
                && frontLeft == null
                && frontFront == null) {
                newInfo.TopBeam = true;
            }

            // A facing neighbour ahead with nothing above it also gets a top beam, but only for
            // north and east sides, so that of two blocks facing each other only one of them draws
            // the shared beam.
            if (frontLeft != null
                && front == null
                && frontFront == null) {
                if (Owner.Block.Variant["side"] == "north"
                    || Owner.Block.Variant["side"] == "east") {
                    newInfo.TopBeam = true;
                }
            }

            // The bottom beam appears only when there is nothing below and nothing behind this
            // block.
            if (bottom == null && frontRight == null) {
                newInfo.BottomBeam = true;
            } else {
                newInfo.BottomBeam = false;
            }

            // Edges are marked wherever no left or right neighbour was found at all, regardless of
            // slope or placement.
            newInfo.LeftEdge = !left.HasValue;
            newInfo.RightEdge = !right.HasValue;

            // Only outer corners get the extra right corner beam, and only when they have no right
            // neighbour.
            if (RoofCornerType == AutoSlopeCornerType.Outer) {
                newInfo.CornerRightBeam = !right.HasValue;
            }

            return newInfo;
        }

        /// <summary>
        /// Returns one eave variant per horizontal direction; entries with no neighbour stay at the
        /// enum's default value.
        /// </summary>
        protected EaveVariant[] CalculateRidgeRoofInfo() {

            EaveVariant[] roofInfo = new EaveVariant[4];//ORDER: NESW

            IAutoRoofEntity below = Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(BlockFacing.DOWN)) as IAutoRoofEntity;

            // Stacked ridge blocks copy the ridge layout of the block beneath, so a column of
            // ridges shares one layout; missing entries fall back to default.
            if (below?.RoofType == AutoRoofType.Ridge) {
                for (int i = 0; i < roofInfo.Length; i++) {
                    roofInfo[i] = below?.RidgeRoofInfo?[i] ?? default;
                }
                return roofInfo;
            }

            // The first four entries of BlockFacing.ALLFACES supply the horizontal directions in
            // the array's order.
            for (int i = 0; i < 4; i++) {
                // A neighbour facing back toward this block is checked first at the same height,
                // then one block lower, so a ridge can take its eave variant from a slope that
                // ends beneath it.
                AutoSlopeInfo? info = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);//get side variant

                AutoSlopeInfo? infoBelow = GetMatchingAutoSlopeInfo(Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN), BlockFacing.ALLFACES[i].Opposite.Code, CornerMatch.All, false);//get side variant

                if (info != null) {
                    IAutoRoofEntity e = Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(BlockFacing.ALLFACES[i])) as IAutoRoofEntity;
                    roofInfo[i] = e.SideEaveVariant;
                } else if (infoBelow != null) {
                    IAutoRoofEntity e = Owner.Api?.World.BlockAccessor.GetBlockEntity(Owner.Pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN)) as IAutoRoofEntity;
                    roofInfo[i] = e.SideEaveVariant;
                }
            }

            return roofInfo;
        }

        public void AddRoofMeshes(ITerrainMeshPool mesher, ITesselatorAPI tesselator) {
            // The lock keeps concurrent calls from building the cached meshes twice; a mesh is
            // only generated while its field is null, so clearing a field forces a rebuild on the
            // next call.
            lock (this) {

                if (RoofMesh == null) { RoofMesh = GenerateRoofMesh(tesselator); }
                // The fence connector and plant meshes can come back null, in which case they are
                // attempted again on every call.
                if (FenceConnectMesh == null) { FenceConnectMesh = GenerateFenceConnectMesh(tesselator); }
                if (PlantMesh == null) { PlantMesh = GeneratePlantMesh(tesselator); }

                // Colour map data is only available on a client world; without it the roof mesh is
                // added untinted.
                ColorMapData? colorMapData = (Owner.Api?.World as IClientWorldAccessor)?.GetColorMapData(Owner.Block, Owner.Pos.X, Owner.Pos.Y, Owner.Pos.Z);

                if (colorMapData != null) {
                    mesher.AddMeshData(RoofMesh, (ColorMapData)colorMapData, 1);
                } else {
                    mesher.AddMeshData(RoofMesh, 1);
                }

                if (FenceConnectMesh != null) {
                    mesher.AddMeshData(FenceConnectMesh, 1);
                }

                if (PlantMesh != null) {
                    mesher.AddMeshData(PlantMesh, 1);
                }
            }
        }

        public MeshData GenerateRoofMesh(ITesselatorAPI tesselator) {
            // Combines the frame beams with the main shape; either part may be null, and the
            // result is null only when both are.
            MeshData result = GenerateFrameMeshData(tesselator);

            MeshData main = GenerateMainMeshData(tesselator);
            if (main != null) {
                // The main shape is shifted by a per-side translation before merging, while the
                // frame is used as generated.
                Vec3f shapeTranslation = RoofBlock.GetShapeTranslation(Owner.Block.Variant["side"]);

                if (shapeTranslation != null) {
                    main.Translate(shapeTranslation);
                }

                if (result != null) {
                    result.AddMeshData(main);
                    // Once its vertices have been appended to the frame mesh, the main mesh is no
                    // longer needed and is disposed.
                    main.Dispose();
                } else {
                    result = main;
                }
            }

            return result;
        }

        public MeshData GenerateFenceConnectMesh(ITesselatorAPI tesselator) {
            // A connector is built only when the block stands above a fence and
            // ShouldBuildFenceConnect agrees; the roof beams and fence post are merged into one
            // mesh when both exist, otherwise whichever exists is returned.
            if (IsAboveFence() && ShouldBuildFenceConnect()) {

                MeshData roof = GenerateFenceConnectRoofMeshData(tesselator);

                MeshData fenceConnect = GenerateFenceConnectMeshData(tesselator);

                if (roof != null && fenceConnect != null) {
                    roof.AddMeshData(fenceConnect);
                    return roof;
                } else if (roof != null) {
                    return roof;
                } else if (fenceConnect != null) {
                    return fenceConnect;
                }
            }

            return null;
        }

        public MeshData GeneratePlantMesh(ITesselatorAPI tesselator) {
            MeshData mesh = null;
            if (Plant != null) {
                // The plant is tesselated as a plain block and then positioned in a local frame
                // where the slope rises along x, before the final rotation turns it to the block's
                // side.
                tesselator.TesselateBlock(Plant.Block, out mesh);

                if (Plant.Block is BlockMushroom) {
                    //mushrooms are tilted as a whole along the slope
                    float ang = TILT_LOOKUP[Info.Slope - 1] * GameMath.DEG2RAD;
                    // Mushrooms are tilted rigidly around the z axis through the block centre
                    // instead of being clipped face by face.
                    mesh.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, 0f, ang);

                    //shapes 3 and up are shifted 1/16 sideways
                    float offsetForShapeAndPlacement = Info.Slope < 3 ? 0 : -1f / 16;
                    float plantBaseHeight = SodSurfaceHeightAt(0.5f + offsetForShapeAndPlacement);

                    //sits on top of the sod (see FLAT_FACE_LIFT)
                    mesh.Translate(new Vec3f(offsetForShapeAndPlacement, plantBaseHeight + FLAT_FACE_LIFT[Info.Slope - 1], 0f));
                } else {
                    //shapes 3 and up are shifted 1/16 sideways
                    float offsetForShapeAndPlacement = Info.Slope < 3 ? 0 : -1f / 16;
                    float plantBaseHeight = SodSurfaceHeightAt(0.5f + offsetForShapeAndPlacement);
                    // Other plants are lifted so their base sits on the sod at the block centre,
                    // then individual faces are conformed to the slope.
                    mesh.Translate(new Vec3f(offsetForShapeAndPlacement, plantBaseHeight, 0f));

                    ClipPlantMeshToSlope(mesh, plantBaseHeight);
                }

                //rotate plant so that it faces the proper side
                mesh.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0, RoofBlock.GetBaseRotation(Owner.Block.Variant["side"]) * GameMath.DEG2RAD, 0);
            }
            return mesh;
        }

        /// <summary>
        /// Height of the sod surface on the slope at the local position <paramref name="x"/>.
        /// </summary>
        float SodSurfaceHeightAt(float x) {
            // Slopes 1 to 3 rise slowly, so their height is scaled by slopeScale; slopes above 3
            // are steep, so the run is shortened by runScale instead.
            float slopeScale = 1f / Math.Max(4f - Info.Slope, 1f);
            float runScale = 1f / Math.Max(Info.Slope - 2f, 1f);
            float lowerGap = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0f;
            float upperGap = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0f;
            // Worked gradients: slope 1 gives slopeScale 1/3 and runScale 1, so gradient 1/3;
            // slope 2 gives 1/2; slope 3 gives 1; slope 4 gives runScale 1/2 and gradient 2; slope
            // 5 gives runScale 1/3 and gradient 3.
            float runStart = runScale * upperGap;
            // For slope 1 the height is lowerGap/3 plus the beam clearance plus x/3; for slope 5
            // the surface starts at runStart = upperGap/3 and rises 3 per block of x.
            float baseHeight = lowerGap * slopeScale + SOD_SURFACE_HEIGHT_ABOVE_BEAM[Info.Slope - 1];
            float gradient = slopeScale / runScale;
            return baseHeight + (x - runStart) * gradient;
        }

        #region mesh generation

        private MeshData GenerateFrameMeshData(ITesselatorAPI tesselator) {
            MeshData result = null;

            //Find each of the beams and generate a mesh for each one. Then consolidate them all into a single MeshData
            Dictionary<string, Beam[]> beamDict = GenerateBeams();

            // The snow cover value is read once and passed to every beam, so all beams of this
            // mesh share it.
            int snow = SnowCovered;

            foreach ((var beamType, var beams) in beamDict) {
                for (int i = 0; i < beams.Length; i++) {
                    if (IsBeamHidden(beams[i])) continue;
                    // The beam's index within its type array is passed along, so meshes can differ
                    // between beams of the same type.
                    MeshData part = GenerateBeamMesh(tesselator, _frameVariant, beamType, beams[i], i, snow);
                    if (result == null) {
                        result = part;
                    } else {
                        result.AddMeshData(part);
                    }
                }
            }

            return result;
        }

        private MeshData GenerateFenceConnectRoofMeshData(ITesselatorAPI tesselator) {
            MeshData result = null;
            Beam[] beams = GenerateFenceRoofBeams();

            for(int i = 0; i < beams.Length; i++) {
                // Fence-roof beams are always built as primary beams and without snow.
                MeshData part = GenerateBeamMesh(tesselator, _frameVariant, "primary", beams[i], i, 0);
                if(result == null) {
                    result = part;
                } else {
                    result.AddMeshData(part);
                }
            }

            return result;
        }

        private MeshData GenerateFenceConnectMeshData(ITesselatorAPI tesselator) {
            float yOffset = 0f;
            if (RoofType == AutoRoofType.Main) {
                // On main roofs the connector height grows with the lower gap for shallow slopes;
                // for example slope 2 adds half of its gap value to the table height, while slopes
                // 3 and up add nothing.
                float slopeOffsetMult = Info.Slope < 3 ? (1f / (4 - Info.Slope)) : 0f;
                float gap = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;

                yOffset = ROOF_CONNECT_HEIGHT_OFFSET[Info.Slope - 1];
                yOffset += slopeOffsetMult * gap;
            } else {
                int maxSlope = MaximumSlope();
                // Ridge roofs use the steepest adjoining slope, with slope 3 as the fallback when
                // MaximumSlope reports none.
                if (maxSlope < 1) { maxSlope = 3; }//fallback

                yOffset = RIDGE_ROOF_CONNECT_HEIGHT_OFFSET[maxSlope - 1];
            }
            
            // The connector is a vertical beam through the block centre, from the block's floor up
            // to the computed roof height.
            Beam fenceConnectBeam = new Beam() {
                Start = new Vec3f(0.5f, 0, 0.5f),
                End = new Vec3f(0.5f, yOffset, 0.5f),
            };

            Block fenceBlock = GetFenceBlock();
            if(fenceBlock == null) { return null; }

            // Fence types are keyed by the fence block's first code part, and unknown types
            // produce no connector.
            string fenceType = fenceBlock.FirstCodePart();
            if(!RoofBlock.Fences.TryGetValue(fenceType, out AutoFence AF)) {
                return null;
            }

            MeshData[] fenceMeshes = (Owner.Block as RoofBlock).GetOrCreateFenceMesh(tesselator, fenceType, fenceBlock);

            return generateMesh(fenceConnectBeam.Start, fenceConnectBeam.End, BlockFacing.ALLFACES[0], fenceMeshes, AF.offset, AF.rotation);
        }

        /// <summary>
        /// Whether <paramref name="ridgeSlope"/> is a shape 5 slope in the middle placement.
        /// </summary>
        private static bool IsSlope5SecondPiece(AutoSlopeInfo ridgeSlope) {
            return ridgeSlope.Slope == 5 && ridgeSlope.Placement == AutoSlopePlacement.Middle;
        }

        /// <summary>
        /// Whether <paramref name="ridgeSlope"/> carries a ridge beam: every slope does except
        /// a shape 5 slope in the begin placement.
        /// </summary>
        private static bool HasRidgeBeam(AutoSlopeInfo ridgeSlope) {
            return !(ridgeSlope.Slope == 5 && ridgeSlope.Placement == AutoSlopePlacement.Begin);
        }
        #endregion

        #region slope-conforming plant mesh

        /// <summary>
        /// Conforms a resting plant mesh to the sod surface of a plain main slope: flat faces near
        /// the ground are draped onto the slope, faces fully below the surface are collapsed, faces
        /// crossing it are clipped at the surface, and, unless the plant has a raised flat face,
        /// the faces are sheared halfway toward the slope.
        /// </summary>
        void ClipPlantMeshToSlope(MeshData mesh, float plantBaseHeight) {
            // Only plain main slopes are conformed; corners and ridges keep the plant mesh as
            // positioned.
            if (RoofType != AutoRoofType.Main || RoofCornerType != AutoSlopeCornerType.Middle) {
                return;
            }

            int verticesPerFace = mesh.VerticesPerFace;
            int faceCount = mesh.VerticesCount / verticesPerFace;

            // These scratch buffers are allocated once per call and reused for every face.
            float[] topParts = new float[verticesPerFace];
            float[] originalParts = new float[verticesPerFace * 3];
            float[] originalUv = new float[verticesPerFace * 2];

            //decided on the whole mesh, so all faces of one plant are treated alike
            bool flatFaceRaised = HasRaisedFlatFace(mesh, verticesPerFace, faceCount, plantBaseHeight);

            for (int face = 0; face < faceCount; face++) {
                int first = face * verticesPerFace;

                // Low flat faces such as leaf layers are draped onto the slope whole instead of
                // being clipped.
                if (IsFaceFlat(mesh, first) && IsFaceNearGround(mesh, first, verticesPerFace, plantBaseHeight)) {
                    DrapeFaceOnSlope(mesh, first, verticesPerFace, plantBaseHeight);
                    continue;
                }

                // The sod height at the face's average x serves as the reference surface for the
                // whole face.
                float centreX = FaceCentreX(mesh, first, verticesPerFace);
                float sodTop = SodSurfaceHeightAt(centreX);
                int below = 0;
                for (int j = 0; j < verticesPerFace; j++) {
                    // topParts holds each vertex's height above that surface; negative values
                    // count as below.
                    topParts[j] = mesh.xyz[(first + j) * 3 + 1] - sodTop;
                    if (topParts[j] < 0) {
                        below++;
                    }
                }

                // A face entirely under the sod cannot be seen, so it is collapsed to a point.
                if (below == verticesPerFace) {
                    CollapseFace(mesh, first, verticesPerFace);
                    continue;
                }

                if (below > 0) {
                    // The face's positions and UVs are copied first, so clipping interpolates from
                    // unmodified values even after earlier vertices of the same face have moved.
                    Array.Copy(mesh.xyz, first * 3, originalParts, 0, verticesPerFace * 3);
                    Array.Copy(mesh.Uv, first * 2, originalUv, 0, verticesPerFace * 2);
                    ClipFaceAlongEdges(mesh, first, verticesPerFace, topParts, originalParts, originalUv);
                }

                // A raised flat face anywhere in the plant disables shearing for every face,
                // keeping stacked parts aligned.
                if (!flatFaceRaised) {
                    ShearFaceTowardSlope(mesh, first, verticesPerFace, sodTop);
                }
            }
        }

        /// <summary>
        /// True when <paramref name="mesh"/> contains a flat face that lies higher than
        /// FLAT_FACE_DRAPE_MAX_HEIGHT above <paramref name="plantBaseHeight"/>.
        /// </summary>
        static bool HasRaisedFlatFace(MeshData mesh, int verticesPerFace, int faceCount, float plantBaseHeight) {
            for (int face = 0; face < faceCount; face++) {
                int first = face * verticesPerFace;
                // Only a flat face that fails the near-ground test counts, so draped ground layers
                // do not stop shearing.
                if (IsFaceFlat(mesh, first) && !IsFaceNearGround(mesh, first, verticesPerFace, plantBaseHeight)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shears each vertex of <paramref name="mesh"/>'s face starting at
        /// <paramref name="firstVertex"/> by half the difference between the sod surface at the
        /// vertex and <paramref name="faceSurfaceHeight"/>.
        /// </summary>
        void ShearFaceTowardSlope(MeshData mesh, int firstVertex, int verticesPerFace, float faceSurfaceHeight) {
            for (int v = 0; v < verticesPerFace; v++) {
                int offset = (firstVertex + v) * 3;
                float x = mesh.xyz[offset];
                // For example, on slope 3 (gradient 1) a vertex at x = 0.7 on a face whose surface
                // was taken at x = 0.5 rises by (0.2) * 0.5 = 0.1.
                mesh.xyz[offset + 1] += (SodSurfaceHeightAt(x) - faceSurfaceHeight) * 0.5f;
            }
        }

        /// <summary>
        /// True when the face is roughly horizontal: its normal, taken from the first three
        /// vertices, points mostly up or down.
        /// </summary>
        static bool IsFaceFlat(MeshData mesh, int firstVertex) {
            float[] xyz = mesh.xyz;
            int i = firstVertex * 3;
            int j = i + 3;
            // The normal is the cross product of the edges from the first vertex to the second and
            // third, so only those three vertices decide flatness.
            int k = firstVertex * 3 + 6;
            float e1x = xyz[j] - xyz[i], e1y = xyz[j + 1] - xyz[i + 1], e1z = xyz[j + 2] - xyz[i + 2];
            float e2x = xyz[k] - xyz[i], e2y = xyz[k + 1] - xyz[i + 1], e2z = xyz[k + 2] - xyz[i + 2];
            float nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
            float len2 = nx * nx + ny * ny + nz * nz;
            // Requiring ny² above half the squared length means the normal is within 45 degrees of
            // vertical; a horizontal triangle (0,0,0),(1,0,0),(1,0,1) gives normal (0,-1,0) and
            // passes, while degenerate faces with zero length fail.
            return len2 > 0 && ny * ny > 0.5f * len2;
        }

        static float FaceCentreX(MeshData mesh, int firstVertex, int verticesPerFace) {
            float sum = 0;
            for (int v = 0; v < verticesPerFace; v++) {
                sum += mesh.xyz[(firstVertex + v) * 3];
            }
            // The plain average of the vertices' x values is used, without weighting by area.
            return sum / verticesPerFace;
        }

        /// <summary>
        /// True for a face whose lowest vertex lies within FLAT_FACE_DRAPE_MAX_HEIGHT above
        /// plantBaseHeight — a layer close enough to the ground to be draped along the slope.
        /// </summary>
        static bool IsFaceNearGround(MeshData mesh, int firstVertex, int verticesPerFace, float plantBaseHeight) {
            float bottom = float.MaxValue;
            for (int v = 0; v < verticesPerFace; v++) {
                bottom = Math.Min(bottom, mesh.xyz[(firstVertex + v) * 3 + 1]);
            }
            // The comparison uses the lowest vertex, so a face qualifies when any part of it comes
            // close to the base.
            return bottom - plantBaseHeight < FLAT_FACE_DRAPE_MAX_HEIGHT;
        }

        /// <summary>
        /// Drapes each vertex of <paramref name="mesh"/>'s face starting at
        /// <paramref name="firstVertex"/> onto the sod surface (SodSurfaceHeightAt), lifted by
        /// FLAT_FACE_LIFT.
        /// </summary>
        void DrapeFaceOnSlope(MeshData mesh, int firstVertex, int verticesPerFace, float plantBaseHeight) {
            //sits on top of the sod (see FLAT_FACE_LIFT)
            float lift = FLAT_FACE_LIFT[Info.Slope - 1];

            for (int v = 0; v < verticesPerFace; v++) {
                int offset = (firstVertex + v) * 3;
                float x = mesh.xyz[offset];
                // The plant was already lifted to the surface at its base, so each vertex moves by
                // the surface's change from there; on slope 3 a vertex at x = 0.8 with its base at
                // 0.5 rises by 0.3 plus the lift.
                mesh.xyz[offset + 1] += SodSurfaceHeightAt(x) - plantBaseHeight + lift;
            }
        }

        /// <summary>
        /// Clips <paramref name="mesh"/>'s face starting at <paramref name="firstVertex"/> at the
        /// sod surface: each vertex below it is moved along an edge to where that edge crosses the
        /// surface, interpolating the UVs as well.
        /// </summary>
        static void ClipFaceAlongEdges(MeshData mesh, int firstVertex, int verticesPerFace, float[] heightsAboveSurface, float[] originalXyz, float[] originalUv) {
            for (int j = 0; j < verticesPerFace; j++) {
                if (heightsAboveSurface[j] >= 0) {
                    continue;
                }

                // Of the two neighbours along the face outline, the higher one is used as the clip
                // partner, since it is the one most likely above the surface.
                int ahead = (j + 1) % verticesPerFace;
                int behind = (j + verticesPerFace - 1) % verticesPerFace;
                int outside = heightsAboveSurface[ahead] > heightsAboveSurface[behind] ? ahead : behind;

                if (heightsAboveSurface[outside] < 0) {
                    //no neighbouring edge crosses the surface
                    continue;
                }

                // The ratio marks where height reaches zero along the edge; a vertex 0.2 below
                // with a partner 0.3 above gives 0.2 / 0.5 = 0.4 of the way toward the partner.
                float ratio = heightsAboveSurface[j] / (heightsAboveSurface[j] - heightsAboveSurface[outside]);
                int outPos = firstVertex + j;

                for (int c = 0; c < 3; c++) {
                    float a = originalXyz[j * 3 + c];
                    float b = originalXyz[outside * 3 + c];
                    // Positions are interpolated from the saved originals, not from already
                    // modified mesh values.
                    mesh.xyz[outPos * 3 + c] = a + (b - a) * ratio;
                }

                for (int c = 0; c < 2; c++) {
                    float a = originalUv[j * 2 + c];
                    float b = originalUv[outside * 2 + c];
                    mesh.Uv[outPos * 2 + c] = a + (b - a) * ratio;
                }
            }

            //a vertex below the surface whose neighbours are both below as well is collapsed onto the next vertex
            for (int j = 0; j < verticesPerFace; j++) {
                int ahead = (j + 1) % verticesPerFace;
                int behind = (j + verticesPerFace - 1) % verticesPerFace;

                // Only vertices whose own height and both neighbours' heights are negative reach
                // this step; the first pass left them unchanged because neither neighbouring edge
                // crosses the surface.
                if (heightsAboveSurface[j] >= 0 || heightsAboveSurface[ahead] >= 0 || heightsAboveSurface[behind] >= 0) {
                    continue;
                }

                int dst = firstVertex + j;
                // The next vertex's current position is copied, which may already be a clipped
                // point from the first pass.
                int src = firstVertex + ahead;

                for (int c = 0; c < 3; c++) {
                    mesh.xyz[dst * 3 + c] = mesh.xyz[src * 3 + c];
                }
                for (int c = 0; c < 2; c++) {
                    mesh.Uv[dst * 2 + c] = mesh.Uv[src * 2 + c];
                }
            }
        }

        /// <summary>
        /// Replaces <paramref name="mesh"/>'s face starting at <paramref name="firstVertex"/>
        /// by a degenerate face at its first vertex, for a face lying fully below the slope.
        /// </summary>
        static void CollapseFace(MeshData mesh, int firstVertex, int verticesPerFace) {
            // Only positions are collapsed; UVs are left as they were, which does not matter once
            // the face has no area.
            float x = mesh.xyz[firstVertex * 3];
            float y = mesh.xyz[firstVertex * 3 + 1];
            float z = mesh.xyz[firstVertex * 3 + 2];

            for (int j = 1; j < verticesPerFace; j++) {
                int offset = (firstVertex + j) * 3;
                mesh.xyz[offset] = x;
                mesh.xyz[offset + 1] = y;
                mesh.xyz[offset + 2] = z;
            }
        }
        #endregion
    }
}
