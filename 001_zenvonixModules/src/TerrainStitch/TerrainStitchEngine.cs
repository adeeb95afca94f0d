using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TerrainStitch
{
    // Reshapes the terrain around a pasted schematic. A band up to roughly `width` blocks wide outside the
    // paste is relaxed (SOR Laplace) so the paste meets the untouched land through an incline instead of a
    // step. The band then gets noise relief, thermal erosion, channels for the paste's outflowing rivers and
    // water where neighbouring water should continue. Finally it is written column by column through a
    // revertable accessor, so the whole stitch can be undone and redone.
    //
    // Grid coordinates are world (x,z) relative to the paste origin minus a margin on every side:
    //   x - MinX   //   z - MinZ
    public partial class TerrainStitchEngine
    {
        /// <summary>
        /// Materials that count as terrain when scanning a column downward. Wood, leaves, plants,
        /// snow and ice are stepped over, so a tree or snow cover does not become the top.
        /// </summary>
        static readonly HashSet<EnumBlockMaterial> TerrainMaterials = new HashSet<EnumBlockMaterial> {
            EnumBlockMaterial.Soil, EnumBlockMaterial.Sand, EnumBlockMaterial.Gravel,
            EnumBlockMaterial.Stone, EnumBlockMaterial.Ore, EnumBlockMaterial.Mantle
        };

        /// <summary>
        /// AboveScan limits how many blocks above the old top are carried along when a column is
        /// rewritten. ShapeEnd also keeps targets that far below the world top, so the carried
        /// stack still fits. ProfileDepth 6 gives a profile of seven ids: the top and six blocks
        /// below it. HistoryStates is the number of undo steps the accessor keeps.
        /// </summary>
        const int AboveScan = 96, ProfileDepth = 6, HistoryStates = 16;
        /// <summary>
        /// Limit on W*D. The grid allocates about thirty arrays of this length, so CheckPaste
        /// rejects a larger paste before anything is allocated.
        /// </summary>
        const int MaxGridCells = 1500000;
        // A core column counts as "wild" when nothing but logs, leaves, plants, snow and ice stand in the
        // blocks above its top. Its inner strip may then be relaxed too.
        const int InnerScan = 24;
        // Thermal erosion passes over the shaped band.
        const int   ErosionPasses = 20;
        /// <summary>
        /// Fraction of the excess over the talus that one neighbour exchange moves per pass.
        /// </summary>
        const double ErosionRate   = 0.25;
        /// <summary>
        /// Band reach per cell is width * (0.7 + 0.6 * fbm), which lies between 0.7 and 1.3 times
        /// width. For width 10 that is 7 to 13 blocks. Margin sizes the grid from the upper end.
        /// </summary>
        const double BandWarpMin = 0.7, BandWarpRange = 0.6;

        readonly ICoreServerAPI sapi;
        readonly BlockPos pos = new BlockPos(0, 0, 0);
        readonly Dictionary<string, (int Width, int Inner)> autoStitch
            = new Dictionary<string, (int Width, int Inner)>();  // players who asked for "stitch as soon as the paste lands"
        /// <summary>
        /// Keyed by 8x8 column block. TemperatureAt clears it once it passes 200000 entries.
        /// </summary>
        readonly Dictionary<long, float> tempCache = new Dictionary<long, float>();

        /// <summary>
        /// SeedFor reseeds this for each paste, so a preview and a stitch of the same paste draw
        /// the same noise and the same band.
        /// </summary>
        int noiseSeed;
        IBlockAccessorRevertable ba;

        /// <summary>
        /// ShowPreview and ClearPreview must use the same slot, or the clear leaves the preview
        /// standing.
        /// </summary>
        const int HighlightSlot = 5731;
        /// <summary>
        /// Wall-clock work allowed per tick. Each phase checks it between single cells or passes,
        /// so one step can run over.
        /// </summary>
        const double TickBudgetMs = 8;

        /// <summary>
        /// Only one job runs at a time. Busy is true while this is set.
        /// </summary>
        PasteJob job;

        public TerrainStitchEngine(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            noiseSeed = sapi.World.Seed;
        }

        IBlockAccessorRevertable Accessor
        {
            get
            {
                // Created lazily. It is set back to null after a failed clear or an empty
                // multi-edit, and rebuilt here on next use.
                if (ba == null)
                {
                    ba = sapi.World.GetBlockAccessorRevertable(true, true, false);
                    ba.QuantityHistoryStates = HistoryStates;
                    // Reads return staged, uncommitted blocks, so later steps in a tick see what
                    // earlier steps of the same tick wrote.
                    ba.ReadFromStagedByDefault = true;
                }
                return ba;
            }
        }

        void Notify(IServerPlayer player, string msg)
        {
            // Messages to players who are not playing are dropped. Send errors are swallowed so a
            // message can never abort a job.
            if (player == null || player.ConnectionState != EnumClientState.Playing) return;
            try { sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, msg, EnumChatType.Notification, null); } catch (Exception) { }
        }

        sealed class PasteJob
        {
            public IServerPlayer Player;
            public Grid Grid;
            /// <summary>
            /// Phase runs 0..4. Cursor indexes grid cells in phase 0, BandList in phase 2 and
            /// Changed in phase 4. Written counts rewritten band columns, Committed the size of the
            /// last commit.
            /// </summary>
            public int Width, Inner, Phase, Cursor, Iter, MaxIter, Pass, Written, Committed;
            public bool MultiEdit;
            public float Rough;
            public double FeatScale, Gain, SpurChance;
            /// <summary>
            /// H is the working height of every grid cell; it is NaN where no height is known.
            /// Talus is the per-cell slope a cell tolerates before erosion moves material. Delta is
            /// the erosion scratch buffer.
            /// </summary>
            public float[] H, Talus, Delta;
            public long ListenerId;
            public Stopwatch Clock;
            /// <summary>
            /// One entry per carved channel. After writing, a block update at (start, level) and
            /// (outlet, level) makes the water flow.
            /// </summary>
            public readonly List<(int Outlet, int Start, int Level)> RiverStarts = new List<(int, int, int)>();
        }

        // A block entity lifted off a column before it is rewritten; Offset = its offset above the old top.
        readonly struct BeRecord
        {
            /// <summary>
            /// Offset counts from 0 at the block directly above the old top.
            /// </summary>
            public readonly int Offset, BlockId;
            public readonly ITreeAttribute Tree;

            public BeRecord(int offset, int blockId, ITreeAttribute tree)
            {
                Offset = offset;
                BlockId = blockId;
                Tree = tree;
            }
        }

        sealed class Grid
        {
            public readonly int MinX, MinZ, W, D, N;
            // Core = the paste; Natural = core column whose every block above the top is terrain or growth;
            // Band = stitch region; Wet = outpainted water cell at its own level.
            public readonly bool[] Core, Natural, Band, Wet, Shore, Rocky, Channel, River, Flowing;
            /// <summary>
            /// Anchor is the paste's top, Cur the sampled top (-1 for an unloaded chunk, below 1
            /// for no terrain), Tgt the planned top. Near is the index of the nearest core cell,
            /// NearOut the nearest sampled outside cell; -1 means none.
            /// </summary>
            public readonly int[] Anchor, Near, NearOut, Cur, Tgt, PlantId;
            public readonly int[] WaterTop, WaterId, Level, Fluid, WetSrc;
            /// <summary>
            /// T is the position across the band: 0 at the paste edge, 1 at Lim, and negative
            /// inside the paste (down to -0.35). O is the solved height offset.
            /// </summary>
            public readonly float[] Dist, DistIn, Lim, T, O;
            public readonly Dictionary<int, int[]> Profiles = new Dictionary<int, int[]>();
            public readonly List<int> Changed = new List<int>();
            // Every band cell -- filled once the region is known, so the solver and the reliefs pass over the
            // band alone instead of all grid cells.
            public int[] BandList = Array.Empty<int>();

            public Grid(PasteFootprint fp, int m)
            {
                MinX = fp.OriginX - m; MinZ = fp.OriginZ - m;
                W = fp.SizeX + 2 * m; D = fp.SizeZ + 2 * m; N = W * D;
                Core = new bool[N]; Natural = new bool[N]; Band = new bool[N]; Wet = new bool[N]; Shore = new bool[N];
                Rocky = new bool[N]; Channel = new bool[N]; River = new bool[N]; Flowing = new bool[N];
                Anchor = new int[N]; Near = new int[N]; NearOut = new int[N]; Cur = new int[N]; Tgt = new int[N]; PlantId = new int[N];
                WaterTop = new int[N]; WaterId = new int[N]; Level = new int[N]; Fluid = new int[N]; WetSrc = new int[N];
                Dist = new float[N]; DistIn = new float[N]; Lim = new float[N]; T = new float[N]; O = new float[N];
                // -1 marks "no water" and "no source", because 0 is a valid cell index and height.
                Array.Fill(WaterTop, -1); Array.Fill(WetSrc, -1);

                for (int lz = 0; lz < fp.SizeZ; lz++)
                {
                    for (int lx = 0; lx < fp.SizeX; lx++)
                    {
                        int t = fp.Top[lz * fp.SizeX + lx];
                        if (t < 0) continue;                                 // hole inside the paste: no anchor, no territory
                        // The paste sits m cells in from every grid edge.
                        int i = ((lz + m) * W) + (lx + m);
                        Core[i] = true; Anchor[i] = t;
                    }
                }
            }

            // 4-neighbourhood within the grid, borders included.
            public bool HasNeighbour(int c, Func<int, bool> pred)
            {
                // k is the row, the z index.
                int x = c % W, k = c / W;
                return (x > 0 && pred(c - 1)) || (x < W - 1 && pred(c + 1)) || (k > 0 && pred(c - W)) || (k < D - 1 && pred(c + W));
            }

            // Distance from every grid cell to the nearest core cell (Near/Dist) and to the nearest cell outside
            // the core (DistIn), two raster sweeps each.
            public void ComputeDistances()
            {
                var nearOut = new int[N];
                for (int i = 0; i < N; i++)
                {
                    // Core cells are their own sources at distance 0. Every other cell starts
                    // unreached, with MaxValue and -1.
                    Near[i] = Core[i] ? i : -1; Dist[i] = Core[i] ? 0 : float.MaxValue;
                    nearOut[i] = Core[i] ? -1 : i; DistIn[i] = Core[i] ? float.MaxValue : 0;
                }
                Propagate(Near, Dist);          // distance towards the paste, sources = core cells
                Propagate(nearOut, DistIn);     // distance out of the paste, sources = every non-core cell
            }

            // Nearest sampled column outside the stitch region for every cell.
            public void ComputeNearOut()
            {
                var dist = new float[N];
                for (int i = 0; i < N; i++)
                {
                    bool outside = !Core[i] && !Band[i] && Cur[i] >= 1 && Profiles.ContainsKey(i);
                    NearOut[i] = outside ? i : -1; dist[i] = outside ? 0 : float.MaxValue;
                }
                Propagate(NearOut, dist);
            }

            // Two raster sweeps, each consulting only its causal half-grid; distances are Euclidean to the
            // source cell a neighbour already points at.
            public void Propagate(int[] near, float[] dist)
            {
                // Each cell takes over a neighbour's source when the exact Euclidean distance to
                // that source beats its own. Sweeping forward, then backward, carries sources
                // across the whole grid.
                for (int k = 0; k < D; k++)      // down-right half-grid
                    for (int i = 0; i < W; i++)
                    {
                        Relax(near, dist, i, k, -1, -1); Relax(near, dist, i, k, 0, -1);
                        Relax(near, dist, i, k, 1, -1); Relax(near, dist, i, k, -1, 0);
                    }

                for (int k = D - 1; k >= 0; k--)   // up-left half-grid
                    for (int i = W - 1; i >= 0; i--)
                    {
                        Relax(near, dist, i, k, 1, 1); Relax(near, dist, i, k, 0, 1);
                        Relax(near, dist, i, k, -1, 1); Relax(near, dist, i, k, 1, 0);
                    }
            }

            void Relax(int[] near, float[] dist, int i, int k, int di, int dk)
            {
                int ni = i + di, nk = k + dk;
                if (ni < 0 || nk < 0 || ni >= W || nk >= D) return;
                int n = near[(nk * W) + ni];
                // The neighbour has no source yet.
                if (n < 0) return;
                int c = (k * W) + i;
                int dx = (n % W) - i, dy = (n / W) - k;
                float d = MathF.Sqrt(dx * dx + dy * dy);
                if (d < dist[c]) { dist[c] = d; near[c] = n; }
            }
        }
    }
}
