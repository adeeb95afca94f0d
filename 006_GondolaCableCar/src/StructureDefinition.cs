/*
 * Builds the block layouts of cable car stations, station guides and towers as offsets around a
 * structure origin, rotated by whole quarter turns. GetCells and GetReservedOffsets pick a layout
 * by version: from structure layout v3 on, a box sized by StructureProfile with collider tags;
 * below that, hand-built layouts with timber, beam and roof part kinds. Both then rotate each
 * local offset, and GetCells also rotates the part kind. Stations other than ceiling stations gain
 * a power port and a control lever cell. The other helpers place ports, levers, guide snap points
 * and controllers, and check that a support is attached to a ceiling station. The class holds no
 * state, and the layouts are lazy sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    internal static class StructureDefinition
    {
        /// <summary>
        /// Underground stations put the port on the floor at local (3,0,-3). Surface stations put
        /// it on the top layer straight above the origin; with a StationHeight of 7 that is local
        /// (0,6,0), before rotation.
        /// </summary>
        internal static BlockPos GetStationPowerPortOffset(
            int quarterTurns, GondolaCableCarConfig config,
            GondolaStructureStyle style = GondolaStructureStyle.Surface)
        {
            BlockPos local = style == GondolaStructureStyle.Underground
                ? new BlockPos(3, 0, -3)
                : new BlockPos(0, config.StationHeight - 1, 0);
            return GondolaUtil.RotateOffset(local, quarterTurns, 0);
        }

        internal static string GetStationPowerPortSide(
            int quarterTurns, GondolaStructureStyle style = GondolaStructureStyle.Surface)
        {
            // Each underground entry is the opposite side of the surface entry at the same index.
            // GameMath.Mod keeps the index in 0..3, so a quarterTurns of -1 reads index 3: "south"
            // on the surface, "north" underground.
            string[] sides = style == GondolaStructureStyle.Underground
                ? new[] { "east", "south", "west", "north" }
                : new[] { "west", "north", "east", "south" };
            return sides[GameMath.Mod(quarterTurns, 4)];
        }

        internal static BlockPos GetStationBottomPowerPortOffset(int quarterTurns)
        {
            // GetCells compares each rotated surface station cell with this rotated offset and
            // retags the cell found there as BottomPowerPort.
            BlockPos local = new BlockPos(4, 0, -3);
            return GondolaUtil.RotateOffset(local, quarterTurns, 0);
        }

        internal static BlockPos GetStationControlLeverOffset(
            int quarterTurns, GondolaStructureStyle style = GondolaStructureStyle.Surface)
        {
            // On the floor row z = -3, the underground lever sits one block in from that style's
            // power port at (3,0,-3).
            BlockPos local = style == GondolaStructureStyle.Underground
                ? new BlockPos(2, 0, -3) : new BlockPos(3, 0, -3);
            return GondolaUtil.RotateOffset(local, quarterTurns, 0);
        }

        internal static string GetStationControlLeverSide(
            int quarterTurns, GondolaStructureStyle style = GondolaStructureStyle.Surface)
        {
            string[] sides = style == GondolaStructureStyle.Underground
                ? new[] { "east", "south", "west", "north" }
                : new[] { "north", "east", "south", "west" };
            return sides[GameMath.Mod(quarterTurns, 4)];
        }

        internal static string GetGearState(GondolaGearDirection direction)
        {
            // Any direction other than Reverse or Forward maps to "neutral".
            return direction == GondolaGearDirection.Reverse ? "reverse" :
                direction == GondolaGearDirection.Forward ? "forward" : "neutral";
        }

        internal static int ClosestStationGuidePort(RouteNodeRecord station, BlockPos requestedPosition)
        {
            // The vector from the station to the request is projected onto port +1's horizontal
            // direction. A dot product of zero or more gives port +1, so a request on the
            // station's crosswise line also gets +1. Example: if port +1 points along +Z, a
            // request 3 blocks toward -Z gives -3 and so port -1.
            Vec3d travel = GetStationPortDirection(
                GondolaUtil.CardinalQuarterTurns(station.YawRadians), 1);
            double dx = requestedPosition.X - station.X;
            double dz = requestedPosition.Z - station.Z;
            return dx * travel.X + dz * travel.Z >= 0 ? 1 : -1;
        }

        internal static BlockPos GetStationGuideSnapPosition(
            RouteNodeRecord station, int port, GondolaCableCarConfig config)
        {
            int quarterTurns = GondolaUtil.CardinalQuarterTurns(station.YawRadians);
            // Diagonal and ceiling stations use a fixed distance of 4. Other stations round the
            // configured distance with Math.Round, which rounds halves to even, so 2.5 becomes 2.
            int distance = station.StructureStyle is GondolaStructureStyle.Diagonal
                or GondolaStructureStyle.Ceiling ? 4
                : (int)Math.Round(config.StationGuideSnapDistance);
            // Only the sign of port counts, so a port of 0 gives a zero offset and returns the
            // station's own position.
            BlockPos localOffset = GondolaUtil.RotateOffset(
                new BlockPos(0, 0, Math.Sign(port) * distance),
                quarterTurns, station.Dimension);
            return GondolaUtil.AddOffset(station.BlockPosition, localOffset);
        }

        internal static int GetStationGuideQuarterTurns(RouteNodeRecord station, int port)
        {
            // A guide on port +1 shares the station's quarter turns. A guide on port -1 is turned
            // half around. Example: a station at 3 quarter turns with port -1 gives (3 + 2) mod 4
            // = 1.
            return GameMath.Mod(GondolaUtil.CardinalQuarterTurns(station.YawRadians) +
                (port < 0 ? 2 : 0), 4);
        }

        internal static Vec3d GetStationPortDirection(int quarterTurns, int port)
        {
            // Gives the horizontal unit step toward the port side. ClosestStationGuidePort uses
            // port +1's step as the station's travel axis.
            BlockPos local = GondolaUtil.RotateOffset(new BlockPos(0, 0, Math.Sign(port)), quarterTurns, 0);
            return new Vec3d(local.X, 0, local.Z);
        }

        internal static IEnumerable<StructureCell> GetCells(
            GondolaNodeKind kind, int quarterTurns, GondolaCableCarConfig config,
            int layoutVersion = CableCarStructureConstants.StructureLayoutVersion3,
            GondolaStructureStyle style = GondolaStructureStyle.Surface,
            int compactLayoutVersion = CableCarStructureConstants.UndergroundStructureLayoutVersion6)
        {
            IEnumerable<StructureCell> localCells;
            // From structure layout v3 on, all node kinds share the profile-sized layout, where
            // most cells are Reserved. Older layouts come from the per-kind config dimensions.
            if (layoutVersion >= CableCarStructureConstants.StructureLayoutVersion3)
            {
                localCells = GetLargeModelCells(kind, config, style, compactLayoutVersion);
            }
            else
            {
                localCells = kind == GondolaNodeKind.Station
                    ? GetStationCells(config)
                    : kind == GondolaNodeKind.StationGuide
                        ? GetStationGuideCells(config)
                        : GetTowerCells(config);
            }

            foreach (StructureCell cell in localCells)
            {
                BlockPos rotated = GondolaUtil.RotateOffset(
                    cell.Offset, quarterTurns, 0);
                // Part kinds have to rotate with their offsets, so that beams and diagonals along
                // one axis stay aligned after an odd number of quarter turns.
                StructurePartKind kindForCell = RotatePartKind(cell.PartKind, quarterTurns);
                // Only surface stations get the bottom port retag, and only at the cell whose
                // rotated offset matches that of local (4,0,-3).
                if (kind == GondolaNodeKind.Station && style == GondolaStructureStyle.Surface &&
                    rotated.Equals(GetStationBottomPowerPortOffset(quarterTurns)))
                {
                    kindForCell = StructurePartKind.BottomPowerPort;
                }
                yield return new StructureCell(rotated, kindForCell);
            }
            if (kind == GondolaNodeKind.Station && style != GondolaStructureStyle.Ceiling)
            {
                // Stations other than ceiling stations carry a power port
                // and a control lever block.
                yield return new StructureCell(
                    GetStationPowerPortOffset(quarterTurns, config, style),
                    StructurePartKind.PowerPort);
                // These extra cells are not checked against the layout cells, so a consumer can
                // get a second entry at an offset the layout already covers.
                yield return new StructureCell(
                    GetStationControlLeverOffset(quarterTurns, style),
                    StructurePartKind.ControlLever);
            }
        }

        private static IEnumerable<StructureCell> GetLargeModelCells(
            GondolaNodeKind kind, GondolaCableCarConfig config,
            GondolaStructureStyle style, int compactLayoutVersion)
        {
            // The box spans x from -halfWidth to halfWidth, y from 0 to height-1, and z from
            // -halfLength to halfLength. A half width of 2, a height of 5 and a half length of 6
            // give 5 * 5 * 13 = 325 cells, before diagonal towers and v6 underground stations skip
            // some.
            StructureProfile profile = StructureProfile.Resolve(kind, style, config);
            int halfWidth = profile.HalfWidth;
            int halfLength = profile.HalfLength;
            int height = profile.Height;

            // Diagonal towers only occupy the cells of their diagonal footprint.
            for (int x = -halfWidth; x <= halfWidth; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int z = -halfLength; z <= halfLength; z++)
                    {
                        if (kind == GondolaNodeKind.Tower && style ==
                            GondolaStructureStyle.Diagonal && !TowerFeatures.InDiagonalFootprint(x, z))
                        {
                            continue;
                        }
                        // From layout v6, underground stations leave their
                        // slim boarding floor out.
                        if (kind == GondolaNodeKind.Station &&
                            style == GondolaStructureStyle.Underground &&
                            compactLayoutVersion >= CableCarStructureConstants.UndergroundStructureLayoutVersion6 &&
                            IsSlimBoardingFloorLocalOffset(new BlockPos(x, y, z))) continue;

                        // Cells that get no collider tag stay Reserved, so they still count as
                        // occupied space even though nothing collides there.
                        StructurePartKind part = StructurePartKind.Reserved;
                        // In diagonal and ceiling styles, stations and towers get no collider
                        // tags. Guides collide over the full height of both side columns.
                        if (style == GondolaStructureStyle.Diagonal ||
                            style == GondolaStructureStyle.Ceiling)
                        {
                            // Only the side posts of guide units collide.
                            if (kind == GondolaNodeKind.StationGuide &&
                                Math.Abs(x) == halfWidth)
                                part = StructurePartKind.ColliderPost;
                        }
                        else if (kind == GondolaNodeKind.Station)
                        {
                            // The whole station floor collides. Posts rise on the two long sides
                            // at the frame lines, except the middle line z = 0, and stop below the
                            // top layer.
                            if (y == 0) part = StructurePartKind.ColliderFloor;
                            else if (Math.Abs(x) == halfWidth && IsFrameLine(z, halfLength) &&
                                z != 0 && y < height - 1) part = StructurePartKind.ColliderPost;
                        }
                        // Towers collide only at their four corner posts.
                        else
                        {
                            // This branch also handles station guides in surface and underground
                            // styles. A corner column has a floor tag at y = 0 and post tags from
                            // y = 1 up to and including the top layer.
                            bool corner = Math.Abs(x) == halfWidth && Math.Abs(z) == halfLength;
                            if (corner && y == 0) part = StructurePartKind.ColliderFloor;
                            else if (corner) part = StructurePartKind.ColliderPost;
                        }
                        yield return new StructureCell(new BlockPos(x, y, z), part);
                    }
                }
            }
        }

        private static bool IsFrameLine(int z, int halfLength)
        {
            // Integer division truncates toward zero. A half length of 6 gives the lines -6, -3,
            // 0, 3, 6; a half length of 5 gives -5, -2, 0, 2, 5.
            return z == -halfLength || z == -halfLength / 2 || z == 0 ||
                z == halfLength / 2 || z == halfLength;
        }

        /// <summary>
        /// The default layout version here is route layout v2, while GetCells defaults to structure
        /// layout v3, so callers that rely on the defaults can get different layouts from the two
        /// methods.
        /// </summary>
        internal static IEnumerable<BlockPos> GetReservedOffsets(
            GondolaNodeKind kind, int quarterTurns, GondolaCableCarConfig config,
            int layoutVersion = CableCarStructureConstants.RouteLayoutVersion2,
            GondolaStructureStyle style = GondolaStructureStyle.Surface,
            int compactLayoutVersion = CableCarStructureConstants.UndergroundStructureLayoutVersion6)
        {
            if (layoutVersion >= CableCarStructureConstants.StructureLayoutVersion3)
            {
                // Every large-model cell is reserved, whatever its part kind, with the same
                // diagonal and slim-floor skips as in GetCells.
                foreach (StructureCell cell in GetLargeModelCells(kind, config, style, compactLayoutVersion))
                    yield return GondolaUtil.RotateOffset(
                        cell.Offset, quarterTurns, 0);
            }
            else
            {
                // The legacy branch takes its box from StructureProfile and reserves the whole
                // box, not the config dimensions that GetStationCells and related methods use.
                StructureProfile profile = StructureProfile.Resolve(kind, style, config);
                // Surface towers at route layout v1 or earlier use a fixed 7-wide, 10-high, 7-long
                // box: x and z run from -3 to 3 and y from 0 to 9, which gives 490 offsets.
                int halfWidth = kind == GondolaNodeKind.Tower &&
                    layoutVersion <= CableCarStructureConstants.RouteLayoutVersion1 &&
                    style == GondolaStructureStyle.Surface ? 3 : profile.HalfWidth;
                int halfLength = kind == GondolaNodeKind.Tower &&
                    layoutVersion <= CableCarStructureConstants.RouteLayoutVersion1 &&
                    style == GondolaStructureStyle.Surface ? 3 : profile.HalfLength;
                int height = kind == GondolaNodeKind.Tower &&
                    layoutVersion <= CableCarStructureConstants.RouteLayoutVersion1 &&
                    style == GondolaStructureStyle.Surface ? 10 : profile.Height;

                for (int x = -halfWidth; x <= halfWidth; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int z = -halfLength; z <= halfLength; z++)
                        {
                            BlockPos local = new BlockPos(x, y, z);
                            yield return GondolaUtil.RotateOffset(
                                local, quarterTurns, 0);
                        }
                    }
                }
            }
            // Keeps the reserved space in step with the two extra station cells that GetCells
            // appends.
            if (kind == GondolaNodeKind.Station && style != GondolaStructureStyle.Ceiling)
            {
                yield return GetStationPowerPortOffset(quarterTurns, config, style);
                yield return GetStationControlLeverOffset(quarterTurns, style);
            }
        }

        internal static BlockPos GetControllerOffset(
            GondolaNodeKind kind, int quarterTurns, GondolaStructureStyle style)
        {
            // Only underground stations move the controller, to the floor corner at local
            // (-3,0,-3). Every other node keeps it at the origin.
            BlockPos local = kind == GondolaNodeKind.Station && style == GondolaStructureStyle.Underground
                ? new BlockPos(-3, 0, -3) : new BlockPos(0, 0, 0);
            return GondolaUtil.RotateOffset(local, quarterTurns, 0);
        }

        internal static BlockPos GetControllerPosition(
            BlockPos structureOrigin, GondolaNodeKind kind,
            int quarterTurns, GondolaStructureStyle style)
        {
            return GondolaUtil.AddOffset(structureOrigin, GetControllerOffset(kind, quarterTurns, style));
        }

        // The current controller position first, then the logical origin
        // when it differs.
        internal static IEnumerable<BlockPos> GetCompatibleControllerPositions(RouteNodeRecord node)
        {
            BlockPos logicalOrigin = node.BlockPosition;
            BlockPos currentController = GetControllerPosition(
                logicalOrigin, node.Kind,
                GondolaUtil.CardinalQuarterTurns(node.YawRadians), node.StructureStyle);
            // Underground stations yield two positions. Other nodes have a zero controller offset,
            // so normally only the controller position is yielded.
            yield return currentController;
            if (!currentController.Equals(logicalOrigin)) yield return logicalOrigin.Copy();
        }

        // The 5x3 boarding floor on the controller's horizontal plane.
        internal static bool IsSlimBoardingFloorLocalOffset(BlockPos offset)
        {
            // The check uses unrotated local offsets. GetLargeModelCells applies it before
            // rotation to drop these 15 cells from v6 underground stations.
            return offset.Y == 0 && Math.Abs(offset.X) <= 2 && Math.Abs(offset.Z) <= 1;
        }

        internal static IEnumerable<BlockPos> GetSlimBoardingFloorOffsets(int quarterTurns)
        {
            // Yields the same 15 cells as IsSlimBoardingFloorLocalOffset accepts, rotated, with x
            // in the outer loop.
            for (int x = -2; x <= 2; x++)
                for (int z = -1; z <= 1; z++)
                    yield return GondolaUtil.RotateOffset(new BlockPos(x, 0, z), quarterTurns, 0);
        }

        private static IEnumerable<StructureCell> GetStationCells(GondolaCableCarConfig config)
        {
            int hw = config.StationHalfWidth;
            int hl = config.StationHalfLength;
            int height = config.StationHeight;
            // Legacy station layout: the first matching condition sets each cell, so the order of
            // the tests below decides which part wins where they overlap.
            for (int x = -hw; x <= hw; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int z = -hl; z <= hl; z++)
                    {
                        StructurePartKind part = StructurePartKind.Space;
                        // These are the same five z values as IsFrameLine.
                        bool frameLine = z == -hl || z == -hl / 2 || z == 0 || z == hl / 2 || z == hl;
                        // At y = height-3 the side frame lines are already posts from the test
                        // above, so only the side cells between them become BeamZ.
                        if (y == 0) part = StructurePartKind.Floor;
                        else if (y <= height - 3 && Math.Abs(x) == hw && frameLine) part = StructurePartKind.TimberPost;
                        else if (y == height - 3 && Math.Abs(x) == hw) part = StructurePartKind.BeamZ;
                        else if (y == height - 3 && frameLine) part = x == 0 ? StructurePartKind.RoofCenter : StructurePartKind.RoofLeft;
                        else if ((y == 2 || y == 4) && Math.Abs(x) == hw && !frameLine)
                            part = (z + hl) / Math.Max(1, hl / 2) % 2 == 0
                                ? StructurePartKind.DiagonalZNegative : StructurePartKind.DiagonalZPositive;
                        else if (y == 1 && Math.Abs(x) == hw && !frameLine) part = StructurePartKind.BeamZ;
                        else if (y >= height - 2 && x < 0) part = StructurePartKind.RoofLeft;
                        else if (y >= height - 2 && x > 0) part = StructurePartKind.RoofRight;
                        else if (y == height - 1 && x == 0) part = StructurePartKind.BeamZ;
                        // Cells matched by no test stay Space, which includes the centre cell at y
                        // = height-2.
                        yield return new StructureCell(new BlockPos(x, y, z), part);
                    }
                }
            }
        }

        private static IEnumerable<StructureCell> GetTowerCells(GondolaCableCarConfig config)
        {
            int hw = config.TowerHalfWidth;
            int hl = config.TowerHalfLength;
            int height = config.TowerHeight;
            // Legacy tower layout: the four corner columns have a floor at y = 0 and posts up to
            // height-2. Test order decides overlaps, so a beam level that lands on the top layer
            // turns its edge cells into beams and no roof part.
            for (int x = -hw; x <= hw; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int z = -hl; z <= hl; z++)
                    {
                        bool corner = Math.Abs(x) == hw && Math.Abs(z) == hl;
                        // Beam rings sit at y = 4, 8 and 12. On the end faces, where |z| is hl,
                        // they are BeamX; on the side faces they are BeamZ.
                        bool horizontal = y is 4 or 8 or 12;
                        StructurePartKind part = StructurePartKind.Space;
                        if (y == 0 && corner) part = StructurePartKind.Floor;
                        else if (y > 0 && y < height - 1 && corner) part = StructurePartKind.TimberPost;
                        else if (horizontal && Math.Abs(z) == hl) part = StructurePartKind.BeamX;
                        else if (horizontal && Math.Abs(x) == hw) part = StructurePartKind.BeamZ;
                        else if ((y == 2 || y == 6 || y == 10) && Math.Abs(z) == hl && Math.Abs(x) < hw)
                            part = x < 0 ? StructurePartKind.DiagonalXNegative : StructurePartKind.DiagonalXPositive;
                        else if ((y == 2 || y == 6 || y == 10) && Math.Abs(x) == hw && Math.Abs(z) < hl)
                            part = z < 0 ? StructurePartKind.DiagonalZNegative : StructurePartKind.DiagonalZPositive;
                        else if (y == height - 1)
                            part = x == 0 && z == 0 ? StructurePartKind.RoofCenter :
                                z == 0 ? StructurePartKind.RoofLeft : StructurePartKind.Reserved;
                        yield return new StructureCell(new BlockPos(x, y, z), part);
                    }
                }
            }
        }

        private static IEnumerable<StructureCell> GetStationGuideCells(GondolaCableCarConfig config)
        {
            int hw = config.StationGuideHalfWidth;
            int hl = config.StationGuideHalfLength;
            int height = config.StationGuideHeight;
            // Legacy guide layout: corner columns as on towers, but the beams at y = 3 and 6 and
            // the diagonals at y = 2 and 5 appear only on the two end faces.
            for (int x = -hw; x <= hw; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int z = -hl; z <= hl; z++)
                    {
                        bool corner = Math.Abs(x) == hw && Math.Abs(z) == hl;
                        bool horizontal = y == 3 || y == 6;
                        StructurePartKind part = StructurePartKind.Space;
                        if (y == 0 && corner) part = StructurePartKind.Floor;
                        else if (y > 0 && y < height - 1 && corner) part = StructurePartKind.TimberPost;
                        else if (horizontal && Math.Abs(z) == hl) part = StructurePartKind.BeamX;
                        else if ((y == 2 || y == 5) && Math.Abs(z) == hl && Math.Abs(x) < hw)
                            part = x < 0 ? StructurePartKind.DiagonalXNegative : StructurePartKind.DiagonalXPositive;
                        else if (y == height - 1)
                            part = x == 0 && z == 0 ? StructurePartKind.RoofCenter :
                                z == 0 ? StructurePartKind.RoofLeft : StructurePartKind.Reserved;
                        yield return new StructureCell(new BlockPos(x, y, z), part);
                    }
                }
            }
        }

        private static StructurePartKind RotatePartKind(StructurePartKind kind, int quarterTurns)
        {
            // Even quarter turns, negative ones included, leave the kind as it is.
            if (GameMath.Mod(quarterTurns, 2) == 0) return kind;
            switch (kind)
            {
                // An odd turn swaps the X and Z beam axes. Diagonals map X+ to Z+, X- to Z-, Z+ to
                // X- and Z- to X+. Roof, floor, post and collider kinds pass through.
                case StructurePartKind.BeamX: return StructurePartKind.BeamZ;
                case StructurePartKind.BeamZ: return StructurePartKind.BeamX;
                case StructurePartKind.DiagonalXPositive: return StructurePartKind.DiagonalZPositive;
                case StructurePartKind.DiagonalXNegative: return StructurePartKind.DiagonalZNegative;
                case StructurePartKind.DiagonalZPositive: return StructurePartKind.DiagonalXNegative;
                case StructurePartKind.DiagonalZNegative: return StructurePartKind.DiagonalXPositive;
                default: return kind;
            }
        }

        internal static bool IsCeilingStation(RouteNodeRecord node)
        {
            return node.Kind == GondolaNodeKind.Station &&
                node.StructureStyle == GondolaStructureStyle.Ceiling;
        }

        internal static bool IsCeilingCableSupport(RouteNodeRecord node)
        {
            // In this code an underground-style tower counts as the cable support of a ceiling
            // station.
            return node.Kind == GondolaNodeKind.Tower &&
                node.StructureStyle == GondolaStructureStyle.Underground;
        }

        internal static bool IsAssignedCeilingStationSupportPair(
            RouteNodeRecord first, RouteNodeRecord second,
            GondolaCableCarConfig config)
        {
            // The pair can be given in either order. If both are ceiling stations, the first is
            // taken as the station, and the second then fails the support check.
            RouteNodeRecord station = IsCeilingStation(first) ? first
                : IsCeilingStation(second) ? second : null;
            // When neither node is a ceiling station, support falls back to first, but the null
            // test that follows returns false first.
            RouteNodeRecord support = ReferenceEquals(station, first) ? second : first;
            if (station == null || !IsCeilingCableSupport(support) ||
                (support.StationPort != -1 && support.StationPort != 1) ||
                !string.Equals(support.AttachedStationNodeId, station.NodeId, StringComparison.Ordinal))
                return false;

            // The support must sit exactly on the station's guide snap point for its own port,
            // which must be -1 or +1.
            BlockPos expected = GetStationGuideSnapPosition(
                station, support.StationPort, config);
            // The support must also face the guide's quarter turns and have a cable anchor height
            // within 0.001 of the station's. Anchors at 120.0 and 120.0005 pass.
            return support.BlockPosition.Equals(expected) &&
                GondolaUtil.CardinalQuarterTurns(support.YawRadians) ==
                GetStationGuideQuarterTurns(station, support.StationPort) &&
                Math.Abs(support.CableAnchorY - station.CableAnchorY) <= 0.001;
        }
    }
}
