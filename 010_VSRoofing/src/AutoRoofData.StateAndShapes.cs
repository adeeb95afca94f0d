/*
 * Holds the per-block roof state: slope, ridge and corner info, beam flags, hidden beams,
 * materials and the frame and roof variant names. It also holds the lookup tables used when
 * building roof geometry. Helpers check the fence block below the owner, pick and cache a roof
 * shape asset by slope and snow level, and derive a light level from the first material.
 * generateMesh then tiles prepared mesh pieces along a line between two points. The ridge arrays
 * start as shared static defaults until a setter replaces them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofData : IRotatable
    {
        /// <summary>
        /// Flag set; All (7) is Outer, Inner and InnerRidge combined, so values can be tested with
        /// bitwise AND.
        /// </summary>
        [Flags]
        public enum CornerMatch
        {
            None = 0,
            Outer = 1,
            Inner = 2,
            InnerRidge = 4,
            All = 7,
        }

        /// <summary>
        /// Used by generateMesh to size its end overlap in sixteenths of a block.
        /// </summary>
        const int BlocksPerTile = 16;

        public AutoSlopeInfo Info { get; protected set; } = new AutoSlopeInfo
        {
            Slope = 3,
            Placement = AutoSlopePlacement.Middle,
        };

        /// <summary>
        /// Defaults to one static four-slot array of nulls that every instance shares until the
        /// property is reassigned.
        /// </summary>
        public AutoSlopeInfo?[] RidgeInfo { get; protected set; } = EmptyRidgeInfo;

        private static readonly AutoSlopeInfo?[] EmptyRidgeInfo = new AutoSlopeInfo?[4];

        /// <summary>
        /// Same sharing as RidgeInfo: four (cw, ccw) pairs, all null, common to every instance
        /// until replaced.
        /// </summary>
        public (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)[] RidgeConnectInfo { get; protected set; } = EmptyRidgeConnectInfo;

        private static readonly (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)[] EmptyRidgeConnectInfo = new (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)[]
        {
            (null, null),
            (null, null),
            (null, null),
            (null, null),
        };

        public AutoRoofInfo RoofInfo { get; protected set; } = new AutoRoofInfo
        {
            LeftBeam = true,
            RightBeam = true,
            TopBeam = false,
            BottomBeam = true,
        };

        public List<string> HiddenBeams = new();

        /// <summary>
        /// Marked volatile so a replaced list reference is seen across threads.
        /// </summary>
        private volatile List<AutoRoofMaterialCollection> _materials = new();

        private int BuildNumber = -1;

        private static readonly string[] ConfigurationAttributes = new string[] { "Locked", "Info", "Type", "Frame", "Tool", "Offhand", "SideEaveVariant", "Materials", "Plant" };

        private string _frameVariant = "None";

        private string _roofVariant = "None";

        /// <summary>
        /// True only when the block below is a BlockFence that passes its type rule: bamboo fences
        /// only with type "empty", wattle with "empty" or a single cardinal side, any other fence
        /// always. For example, a wattle fence of type "ne" gives false.
        /// </summary>
        public bool IsAboveFence()
        {
            // Without an Api (not yet attached to a world) there is nothing to look up, so the
            // answer is false.
            if (Owner.Api is not { } api) return false;
            if (PosUtil.GetBlockBelow(api.World.BlockAccessor, Owner.Pos) is BlockFence fence)
            {
                switch (fence.FirstCodePart())
                {
                    case "fencebamboo":
                        if (fence.Variant["type"] == "empty")
                        {
                            return true;
                        }
                        break;
                    case "wattle":
                        if (fence.Variant["type"] == "empty" ||
                            fence.Variant["type"] == "n" ||
                            fence.Variant["type"] == "s" ||
                            fence.Variant["type"] == "e" ||
                            fence.Variant["type"] == "w")
                        {
                            return true;
                        }
                        break;
                    default:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ridge roofs always connect to a fence; slopes connect only when Slope is 3 or less, or
        /// the placement is Lower.
        /// </summary>
        private bool ShouldBuildFenceConnect()
        {
            return RoofType switch
            {
                AutoRoofType.Ridge => true,
                AutoRoofType.Slope => Info.Slope <= 3 || Info.Placement == AutoSlopePlacement.Lower,
                _ => false,
            };
        }

        /// <summary>
        /// Unlike IsAboveFence, returns any fence below, whatever its variant.
        /// </summary>
        private BlockFence? GetFenceBlock()
        {
            return Owner.Api?.World is { } world && PosUtil.GetBlockBelow(world.BlockAccessor, Owner.Pos) is BlockFence fence ? fence : null;
        }

        /// <summary>
        /// The three non-zero angles equal atan(1/3), atan(1/2) and atan(1) in degrees; the last
        /// two entries are zero.
        /// </summary>
        private static float[] TILT_LOOKUP = new float[] { 18.4f, 26.6f, 45, 00, 00 };

        private static readonly float[] SOD_SURFACE_HEIGHT_ABOVE_BEAM = { 0.12f, 0.135f, 0.23f, 0.000f, 0.000f };
        private static readonly float[] FLAT_FACE_LIFT = { 0.16f, 0.16f, 0.160f, 0.000f, 0.000f };

        private static readonly Dictionary<string, float> FENCE_BEAM_OFFSETS = new()
        {
            {"wattle", 0.050f},
            {"fence", 0.0625f},
            {"rough", 0.0625f},
        };

        /// <summary>
        /// For the first three entries, each value and its partner in
        /// RIDGE_ROOF_CONNECT_HEIGHT_OFFSET add up to about one block; the last two are equal in
        /// both tables.
        /// </summary>
        private static readonly float[] ROOF_CONNECT_HEIGHT_OFFSET = { 0.1665f, 0.25f, 0.5f, 1f, 1.5015f };

        private static readonly float[] RIDGE_ROOF_CONNECT_HEIGHT_OFFSET = { 0.8333f, 0.75f, 0.5f, 1f, 1.5015f };

        /// <summary>
        /// Five rows of three (depth, height) pairs: rows 0 and 1 hold only height offsets, rows 3
        /// and 4 only depth offsets, row 2 is all zero.
        /// </summary>
        private static readonly (float depth, float height)[,] COL_DEPTH_HEIGHT_OFFSET =
        {
            {(0f, 0f), (0f, 1f / 3), (0, 2f / 3) },
            {(0f, 0f), (0f, 0f),     (0, 1f / 2) },
            {(0f, 0f), (0f, 0f),     (0, 0f)     },
            {(0f, 0f), (0f, 0f),     (1f / 2, 0) },
            {(0f, 0f), (1f / 3, 0),  (2f / 3, 0) },
        };

        private static readonly int[,] HEIGHT_DEPTH_OFFSET =
        {
            { 0, 1, 2 },
            { 0, 0, 1 },
        };

        /// <summary>
        /// Slope indexes the variant's Slopes array as Slope - 1, so it must be at least 1.
        /// attachmentPointOffset chooses the Sections assets over the Main ones. Snow picks the
        /// highest snow stage that both reaches and exists: snow 3 with only two MainSnow entries
        /// falls to stage index 1. Snow 0 uses the plain asset.
        /// </summary>
        public static Shape GetOrCreateRoofShape(ICoreClientAPI capi, AutoRoofVariant variant, AutoSlopeInfo info, bool attachmentPointOffset, int snow)
        {
            AssetLocation location;
            if (attachmentPointOffset)
            {
                if (snow >= 3 && variant.Shape.Slopes[info.Slope - 1].MainSnow.Length > 2)
                {
                    location = variant.Shape.Slopes[info.Slope - 1].SectionsSnow[2];
                }
                else if (snow >= 2 && variant.Shape.Slopes[info.Slope - 1].MainSnow.Length > 1)
                {
                    location = variant.Shape.Slopes[info.Slope - 1].SectionsSnow[1];
                }
                else if (snow >= 1 && variant.Shape.Slopes[info.Slope - 1].MainSnow.Length > 0)
                {
                    location = variant.Shape.Slopes[info.Slope - 1].SectionsSnow[0];
                }
                else
                {
                    location = variant.Shape.Slopes[info.Slope - 1].Sections;
                }
            }
            else
            {
                if (snow >= 3 && variant.Shape.Slopes[info.Slope - 1].MainSnow.Length > 2)
                {
                    location = variant.Shape.Slopes[info.Slope - 1].MainSnow[2];
                }
                else if (snow >= 2 && variant.Shape.Slopes[info.Slope - 1].MainSnow.Length > 1)
                {
                    location = variant.Shape.Slopes[info.Slope - 1].MainSnow[1];
                }
                else if (snow >= 1 && variant.Shape.Slopes[info.Slope - 1].MainSnow.Length > 0)
                {
                    location = variant.Shape.Slopes[info.Slope - 1].MainSnow[0];
                }
                else
                {
                    location = variant.Shape.Slopes[info.Slope - 1].Main;
                }
            }
            // Results are cached in RoofBlock.RoofShapes by asset location; a missing asset stores
            // null, and later calls return that null without retrying.
            if (!RoofBlock.RoofShapes.TryGetValue(location, out var shape))
            {
                shape = RoofBlock.RoofShapes[location] = capi.Assets.TryGet(location)?.ToObject<Shape>();
            }
            return shape;
        }

        /// <summary>
        /// Only glass roofs whose first material is a luminous bricklayers glass glow. Its "light"
        /// variant maps faint to 70 and normal to 120, and any other value to 200. First() throws
        /// if the material list is empty.
        /// </summary>
        private int GetGlowLevel()
        {
            if (RoofVariant == "glass" && MaterialsReadOnly.First().Primary.Collectible.Code.BeginsWith("bricklayers", "glassluminous"))
            {
                switch (MaterialsReadOnly.First().Primary.Collectible.Variant["light"])
                {
                    case "faint":
                        return 70;

                    case "normal":
                        return 120;

                    default:
                        return 200;
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds one mesh along start→end from pieces about one block long. Each piece is a clone
        /// of one of origMeshes, picked by the piece's length in quarter-block steps, then
        /// stretched, rotated to the line's direction and appended.
        /// </summary>
        public static MeshData generateMesh(Vec3f start, Vec3f end, BlockFacing facing, MeshData[] origMeshes, float yOffset, float rotation = 0)
        {
			var compositeMesh = new MeshData(4, 6, false, true, true, true).WithRenderpasses().WithXyzFaces().WithColorMaps();
            
        	float[] matrix = new float[16];

			// xz part
			double xDiff = end.X - start.X;
			double yDiff = end.Y - start.Y;
			double zDiff = end.Z - start.Z;
			double totalLength = Math.Sqrt(zDiff * zDiff + yDiff * yDiff + xDiff * xDiff);
			double xzLen = Math.Sqrt(zDiff * zDiff + xDiff * xDiff);
			// For segments of one block or longer the multiplier is the unit direction; for
			// shorter ones it is the raw difference, so a step never passes the end point.
			double vertLineLen = 1 / Math.Max(1, totalLength);
			Vec3f multiplier = new Vec3f((float)(xDiff * vertLineLen), (float)(yDiff * vertLineLen), (float)(zDiff * vertLineLen));

			// Yaw from the xz difference and pitch from the horizontal versus vertical run, each
			// shifted by a quarter turn.
			float angleHor = (float)Math.Atan2(-xDiff, -zDiff) + GameMath.PIHALF;
			float angleVert = (float)Math.Atan2(xzLen, -yDiff) + GameMath.PIHALF;

			float cosSin = Math.Abs((float)(Math.Sin(angleHor) * Math.Cos(angleHor)));
			float cosSin2 = Math.Abs((float)(Math.Sin(angleVert) * Math.Cos(angleVert)));
			float maxCosSin = Math.Max(cosSin, cosSin2);

			// sin·cos is at most 0.5, so the overlap ranges from 0 on axis-aligned lines up to
			// 0.125 at 45°. It is added at both ends (loop starts at -fudge, length grows by
			// fudge) to close gaps on angled lines.
			float fudge = (1f / BlocksPerTile) * maxCosSin * 4;

			totalLength += fudge;

			for (float i = -fudge; i < totalLength; i++)
			{
				double length = Math.Min(1.0, totalLength - i);

				// Skips end slivers under 0.01 that would give degenerate pieces.
				if (length < 0.01f)
                {
					continue;
                }
                Vec3f start_pos = start + i * multiplier; // first position of the node

				int index;

				// A short line with several piece sizes is drawn as one piece; the extra increment
				// ends the loop after this pass.
				if (origMeshes.Length > 1 && totalLength < 1.125)
				{
					length = totalLength;
					i += 1; // skip another iteration, because we cover here extended section as one.
				}

				// Example with four meshes: length 1 gives round(0.75·4)=3, lenMul 1, scale 1;
				// length 0.5 gives index 1, lenMul 0.5, scale 1. With a single mesh, scale is the
				// raw length.
				index = GameMath.Clamp((int)Math.Round((length - .25f) * origMeshes.Length), 0, origMeshes.Length - 1);
			
				float lenMul = (index + 1) / 4f;
				float scale = origMeshes.Length == 1 ? (float)(length) : (float)length / lenMul;

				// The matrix is composed outside-in, so vertices are first shifted by (-1,
				// yOffset, -0.5), then scaled on x, optionally rolled, pitched, yawed, and finally
				// moved to the piece's start.
				Mat4f.Identity(matrix);
				Mat4f.Translate(matrix, matrix, start_pos.X, start_pos.Y, start_pos.Z);
				Mat4f.RotateY(matrix, matrix, angleHor);
				Mat4f.RotateZ(matrix, matrix, angleVert);

				if (rotation != 0)
                {
					// rotation is in degrees and is converted to radians here.
					Mat4f.RotateX(matrix, matrix, rotation * (MathF.PI / 180.0F));
                }

				Mat4f.Scale(matrix, matrix, new float [] { scale, 1, 1 });
				Mat4f.Translate(matrix, matrix, -1f, yOffset, -0.5f);

				// Working on a clone leaves the caller's source meshes untransformed for the next
				// piece.
				MeshData modifiedCopy = origMeshes[index].Clone();
				modifiedCopy.MatrixTransform(matrix);

				compositeMesh.AddMeshData(modifiedCopy);
				modifiedCopy.Dispose();
			}

			return compositeMesh;
		}
    }
}
