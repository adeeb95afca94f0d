/*
 * Runs a stitch job as a resumable state machine and holds every step that reads or writes blocks.
 * OnPasteTick advances job.Phase and keeps its progress in Cursor, Iter and Pass, so each phase
 * can stop at the tick budget and carry on next tick. The phases hand data forward through the
 * shared Grid and the job's arrays. Sampling fills Cur, Profiles and water; SetupSolve and
 * SorSweep produce the offset O; Relief, river and basin carving and erosion shape H; ShapeEnd
 * rounds H into Tgt and plans water and rocky cells; writing rebuilds each changed column through
 * ba. All noise derives from Hash01 and noiseSeed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TerrainStitch
{
    partial class TerrainStitchEngine
    {
        /// <summary>
        /// Returns the highest block at or below the rain map height whose material is soil, sand,
        /// gravel, stone, ore or mantle. It returns -1 when none is found down to y 2. Plants,
        /// logs, buildings and other non-terrain blocks on top are passed over.
        /// </summary>
        int ScanTerrainTop(IBlockAccessor acc, int x, int z)
        {
            int top = Math.Min(acc.GetRainMapHeightAt(x, z), acc.MapSizeY - 1);
            for (int y = top; y > 1; y--)
            {
                // pos is one shared field reused by every read and write in this class, so it is
                // set again before each use and no caller may rely on it across a call.
                var b = acc.GetBlock(pos.Set(x, y, z), BlockLayersAccess.Solid);
                if (b == null) continue;                        // chunk not loaded: callers treat it as absent
                if (b.Id == 0) continue;
                if (TerrainMaterials.Contains(b.BlockMaterial)) return y;
            }
            return -1;
        }

        // Block entities survive the column rewrite by tree attributes, restored when the same block
        // stands at the shifted position.
        private void RestoreBlockEntities(int x, int z, int newTop, List<BeRecord> bes)
        {
            foreach (var b in bes)
            {
                // Offset is counted from the block just above the old top, so an entity lifted at
                // offset 2 lands at newTop + 3. When another block now stands there, the record is
                // dropped.
                pos.Set(x, newTop + 1 + b.Offset, z);
                if (ba.GetBlock(pos, BlockLayersAccess.Solid)?.Id != b.BlockId) continue;
                ba.GetBlockEntity(pos)?.FromTreeAttributes(b.Tree, sapi.World);
            }
        }

        // ---------------------------------------------------------------- terrain noise

        double ValueNoise(double x, double z, double scale, int salt)
        {
            // Smoothed value noise in 0..1: the four lattice corners around (x / scale, z / scale)
            // are hashed and blended bilinearly with a smoothstep fade. For x = 15 and scale 10:
            // fx is 1.5, the corner ix is 1, tx is 0.5 and the fade is 0.5, an even blend.
            double fx = x / scale, fz = z / scale;
            int ix = (int)Math.Floor(fx), iz = (int)Math.Floor(fz);
            double tx = fx - ix, tz = fz - iz;
            double sx = tx * tx * (3 - 2 * tx), sz = tz * tz * (3 - 2 * tz);
            double a = Hash01(ix, iz, salt), b = Hash01(ix + 1, iz, salt), c = Hash01(ix, iz + 1, salt), d = Hash01(ix + 1, iz + 1, salt);
            return Lerp(Lerp(a, b, sx), Lerp(c, d, sx), sz);
        }

        double Fbm(double x, double z, double scale, int octaves, double gain, int salt)
        {
            // Each octave halves the scale, multiplies the amplitude by gain and uses a new salt.
            // Dividing by the summed amplitudes keeps the result in 0..1; three octaves at gain
            // 0.55 weigh 1, 0.55 and 0.3025 and divide by 1.8525.
            double s = 0, amp = 1, max = 0;
            for (int i = 0; i < octaves; i++)
            {
                s += ValueNoise(x, z, scale, salt + i * 7919) * amp;
                max += amp;
                amp *= gain;
                scale *= 0.5;
            }
            return s / max;
        }

        double Ridged(double x, double z, double scale, int octaves, int salt)
        {
            double s = 0, amp = 1, max = 0;
            for (int i = 0; i < octaves; i++)
            {
                // Folding the noise around 0.5 gives 1 at the middle value and 0 at either
                // extreme, and squaring sharpens those peaks into ridges. Amplitudes halve per
                // octave and the sum is normalised to 0..1.
                double v = 1 - Math.Abs(ValueNoise(x, z, scale, salt + i * 104729) * 2 - 1);
                s += v * v * amp;
                max += amp;
                amp *= 0.5;
                scale *= 0.5;
            }
            return s / max;
        }

        double Hash01(int gx, int gz, int salt = 0)
        {
            // Mixes cell, seed and salt with large multipliers and relies on int multiplication
            // wrapping, as it does in C#'s default unchecked context. Masking the sign bit and
            // dividing by int.MaxValue maps the hash to 0..1 inclusive. The same arguments and
            // noiseSeed always give the same value.
            int h = gx * 374761393 + gz * 668265263 + noiseSeed * 974711 + salt * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= h >> 16;
            return (h & 0x7fffffff) / 2147483647.0;
        }

        static double Lerp(double a, double b, double t) => a + (b - a) * t;

        static double SmoothStep(double edge0, double edge1, double v)
        {
            // Clamps v into the edge range, then applies the Hermite curve; SmoothStep(0.15, 0.85,
            // 0.5) gives t = 0.5 and returns 0.5.
            double t = Math.Clamp((v - edge0) / (edge1 - edge0), 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// True from StitchPaste until EndJob or CancelPasteJob runs.
        /// </summary>
        public bool Busy => job != null;

        public bool HasPaste(IServerPlayer player) => SchematicPasteTracker.Get(player.PlayerUID) != null;

        // ---------------------------------------------------------------- tick driver

        void OnPasteTick(float dt)
        {
            // The job is copied to a local so the rest of the tick, the catch block included,
            // works on one job even after EndJob clears the field.
            var j = job;
            if (j == null) return;
            // Each loop checks the elapsed time before taking another unit of work, so one unit (a
            // column, a sweep or an erosion pass) can still run past the budget.
            var watch = Stopwatch.StartNew();
            var acc = Accessor;
            var grid = j.Grid;
            try
            {
                switch (j.Phase)
                {
                    case 0:                  // sampling
                        while (j.Cursor < grid.N && watch.Elapsed.TotalMilliseconds < TickBudgetMs)
                        {
                            int c = j.Cursor++;
                            // The inner strip is sampled at least 2 deep because river seeds and
                            // basin sources are core water cells with DistIn up to 2. A further 3
                            // cells beyond the inner strip or the band limit are also sampled.
                            bool core = grid.Core[c];
                            // deep inside the paste or far outside the band: no later phase reads this cell
                            if (core ? grid.DistIn[c] > Math.Max(j.Inner, 2) + 3 : grid.Dist[c] > grid.Lim[c] + 3) continue;
                            int x = grid.MinX + (c % grid.W), z = grid.MinZ + (c / grid.W);
                            // Cur -1 marks an unloaded column. SetupSolve drops such band cells,
                            // and FixedHeight gives NaN for them outside the paste, so the solver
                            // and erosion skip them.
                            if (!IsColumnLoaded(x, z)) { grid.Cur[c] = -1; continue; }   // chunk not loaded
                            int top = ScanTerrainTop(acc, x, z);
                            if (core && (top < 1 || Math.Abs(top - grid.Anchor[c]) > 3)) top = grid.Anchor[c];   // the paste's own top where the scan finds none or an odd one
                            grid.Cur[c] = top;
                            // When no terrain is found, Cur stays -1 and the column gets no
                            // profile, ground cover or water.
                            if (top < 1) continue;
                            SampleSurface(acc, grid, c, x, z, top);
                            // Only core columns are tested for being wild; SetupSolve reads
                            // Natural to let them join the band.
                            if (core) grid.Natural[c] = IsNaturalColumn(acc, x, z, top);
                        }
                        // A Cursor short of N means the budget ran out, and the next tick resumes
                        // at the same cell.
                        if (j.Cursor < grid.N) return;
                        SetupSolve(j);
                        j.Phase = 1;
                        return;

                    case 1:                                 // Laplace relaxation, SOR omega 1.85, stops at dE < 0.02
                        while (watch.Elapsed.TotalMilliseconds < TickBudgetMs)
                        {
                            float delta = SorSweep(grid);
                            j.Iter++;
                            // The solve also ends after MaxIter sweeps, set to 60 + 6 * (width +
                            // inner), so width 10 and inner 4 allow 144. ShapeBegin needs the
                            // final offsets, and Cursor is reset for the relief pass.
                            if (delta < 0.02f || j.Iter >= j.MaxIter) { ShapeBegin(j); j.Cursor = 0; j.Phase = 2; break; }
                        }
                        return;

                    case 2:                                 // random relief on the band; one pass, cursored
                        while (j.Cursor < grid.BandList.Length && watch.Elapsed.TotalMilliseconds < TickBudgetMs)
                            Relief(j, grid.BandList[j.Cursor++]);
                        if (j.Cursor < grid.BandList.Length) return;
                        ShapeMid(j);
                        j.Phase = 3;
                        return;

                    case 3:                                 // erosion passes, then round to block targets
                        while (j.Pass < ErosionPasses && watch.Elapsed.TotalMilliseconds < TickBudgetMs)
                        {
                            ErodePass(grid, j.H, j.Talus, j.Delta);
                            j.Pass++;
                        }
                        if (j.Pass < ErosionPasses) return;
                        ShapeEnd(j);
                        j.Cursor = 0;
                        j.Phase = 4;
                        // The multi-edit is opened right before writing so the commits of every
                        // writing tick form one undo step. MultiEdit records that FinishMultiEdit
                        // must close it.
                        ba.BeginMultiEdit();
                        j.MultiEdit = true;
                        return;

                    case 4:                                 // writing: changed columns, committed every tick
                        // Changed lists band cells first, then the wild core and outside columns
                        // beside the band that ShapeEnd added. Those non-band columns are only
                        // sealed, never rebuilt.
                        var ordered = grid.Changed;
                        while (j.Cursor < ordered.Count && watch.Elapsed.TotalMilliseconds < TickBudgetMs)
                        {
                            int m = ordered[j.Cursor++];
                            int x = grid.MinX + (m % grid.W), z = grid.MinZ + (m / grid.W);
                            // A column whose chunk was unloaded since sampling is skipped but
                            // still counts as done.
                            if (!IsColumnLoaded(x, z)) continue;
                            if (!grid.Band[m])
                            {
                                if (grid.Core[m]) SealCoreEdge(grid, m, x, z);
                                else SealFaces(grid, m, x, z, grid.Cur[m] - 1);
                                continue;
                            }
                            ApplyColumn(grid, m, x, z);
                            j.Written++;
                        }
                        // Commit writes this tick's staged columns. Its count is kept only when a
                        // list comes back, and FinishMultiEdit uses it to tell an empty job from
                        // one that changed blocks.
                        j.Committed = ba.Commit()?.Count ?? j.Committed;
                        if (j.Cursor < ordered.Count) return;
                        // The multi-edit is closed before the rivers start, and StartRiverFlow
                        // works on blocks that are already committed.
                        FinishMultiEdit(j);
                        StartRiverFlow(j);
                        Notify(j.Player, Lang.Get("zenvonix:tms-paste-done", j.Written, j.Width, (int)j.Clock.Elapsed.TotalSeconds));
                        EndJob();
                        return;
                }
            }
            catch (Exception e)
            {
                sapi.Logger.Error("[zenvonix] TerrainStitch paste job failed: {0}", e);
                // On failure, uncommitted staged blocks are dropped and the multi-edit is closed.
                // If closing throws too, the accessor is discarded and rebuilt on next use.
                DiscardStaged();
                try { FinishMultiEdit(j); } catch (Exception) { ba = null; }
                Notify(j.Player, Lang.Get("zenvonix:tms-paste-failed"));
                EndJob();
            }
        }

        // Closes the multi-edit; an accessor that recorded nothing is dropped and rebuilt on next use.
        void FinishMultiEdit(PasteJob j)
        {
            // Clearing the flag first makes any second call do nothing.
            if (!j.MultiEdit) return;
            j.MultiEdit = false;
            if (j.Committed == 0 && ba.AvailableHistoryStates == 0) ba = null;
            else ba.EndMultiEdit();
        }

        // Fills air under a column down to its lowest neighbour so no open side face is left; standing water
        // is kept.
        void SealFaces(Grid g, int c, int x, int z, int fromY)
        {
            // seal becomes the lowest rounded top among the four neighbours, using band targets
            // and otherwise the fixed sampled height. Cells from fromY down to one below that top
            // are filled with the column's deepest profile block where they hold neither a block
            // nor a fluid. With fromY 69 and a neighbour at 66, y 69 to 65 are filled; a neighbour
            // at 71 or higher leaves nothing to do.
            int seal = int.MaxValue;
            foreach (int n in Neighbours4(g, c))
            {
                float h = g.Band[n] ? g.Tgt[n] : FixedHeight(g, n);
                if (!float.IsNaN(h) && h > 0) seal = Math.Min(seal, (int)Math.Round(h));
            }
            if (seal == int.MaxValue || seal - 1 > fromY) return;     // no neighbour below this column
            int mat = 0;
            if (g.Profiles.TryGetValue(c, out var prof)) mat = prof[ProfileDepth];
            if (mat == 0) return;
            var acc = ba;
            for (int y = fromY; y >= Math.Max(1, seal - 1); y--)
            {
                pos.Set(x, y, z);
                // An unreadable block counts as solid and is left alone; an unreadable fluid
                // counts as none.
                if ((acc.GetBlock(pos, BlockLayersAccess.Solid)?.Id ?? 1) != 0) continue;      // already terrain
                if ((acc.GetBlock(pos, BlockLayersAccess.Fluid)?.Id ?? 0) != 0) continue;      // standing water: keep the pool
                acc.SetBlock(mat, pos, BlockLayersAccess.Solid);
            }
        }

        // Fills the open side of a core column down towards its lowest band neighbour, at most 64 blocks.
        void SealCoreEdge(Grid g, int c, int x, int z)
        {
            if (!g.Profiles.TryGetValue(c, out var prof)) return;
            int mat = prof[ProfileDepth];
            if (mat == 0) return;
            var acc = ba;
            // low is the lowest of the column's own top and its band neighbours' targets. The walk
            // runs from just under the top down to the highest of low - 4, top - 64 and 1, filling
            // empty, water-free cells. It stops at an unloaded block or at ground below low - 1: a
            // top of 80 next to a band target of 72 gives bottom 68, and ground at y 70 ends the
            // fill.
            int low = g.Cur[c];
            foreach (int n in Neighbours4(g, c)) if (g.Band[n] && g.Tgt[n] > 0) low = Math.Min(low, g.Tgt[n]);
            int bottom = Math.Max(1, Math.Max(low - 4, g.Cur[c] - 64));
            for (int y = g.Cur[c] - 1; y >= bottom; y--)
            {
                pos.Set(x, y, z);
                var b = acc.GetBlock(pos, BlockLayersAccess.Solid);
                if (b == null) return;
                if (b.Id != 0)
                {
                    if (y < low - 1) return;
                    continue;
                }
                if ((acc.GetBlock(pos, BlockLayersAccess.Fluid)?.Id ?? 0) != 0) continue;
                acc.SetBlock(mat, pos, BlockLayersAccess.Solid);
            }
        }

        // ---------------------------------------------------------------- step 4 -- writing

        void ApplyColumn(Grid g, int c, int x, int z)
        {
            int donor = PickDonor(g, c, x, z);
            g.Profiles.TryGetValue(donor, out var donorProf);
            g.Profiles.TryGetValue(c, out var myProf);
            // A column whose height, water and surface material stay the same is not rewritten.
            bool unchanged = myProf != null && donorProf != null && myProf[0] == donorProf[0] && myProf[ProfileDepth] == donorProf[ProfileDepth];
            // Exempt also requires the target to equal the current top, no planned or existing
            // water and no rocky slope. Even then, SealFaces still runs, and so does the surface
            // dressing for a dry cell.
            bool exempt = g.Tgt[c] == g.Cur[c] && !g.Wet[c] && g.WaterTop[c] < 0 && !g.Rocky[c] && unchanged;

            if (!exempt)
            {
                // A water level and fluid are passed only for wet cells; -1 makes RewriteColumn
                // clear fluid above the new top instead of filling it.
                RewriteColumn(x, z, g.Cur[c], g.Tgt[c], donorProf, g.Rocky[c], g.Wet[c] ? g.Level[c] : -1, g.Wet[c] ? g.Fluid[c] : 0);
            }
            SealFaces(g, c, x, z, g.Tgt[c] - 1);
            // Wet cells get no dressing, since their top lies under water.
            if (!g.Wet[c]) FinishSurface(g, c, donor, x, z, g.Tgt[c]);
        }

        // The column is rebuilt from its own (or the donor's) surface profile up to the new top; whatever stood
        // above the old top is shifted along, block entities included, and water is filled up to waterLevel.
        void RewriteColumn(int x, int z, int curTop, int newTop, int[] donorProfile, bool rocky, int waterLevel, int waterId)
        {
            var a = ba;
            // The old top is the rain map height, capped at AboveScan blocks over the sampled top
            // and never below it. above is the number of blocks over the sampled top that move
            // with the surface.
            int oldTop = Math.Min(a.GetRainMapHeightAt(x, z), curTop + AboveScan);
            if (oldTop < curTop) oldTop = curTop;
            int above = oldTop - curTop;
            var stack = new int[above];
            var bes = new List<BeRecord>();
            for (int k = 0; k < above; k++)
            {
                pos.Set(x, curTop + 1 + k, z);
                var b = a.GetBlock(pos, BlockLayersAccess.Solid);
                // Ice is read as air, so it is not carried to the new height. Every other block
                // keeps its id, and any block entity is saved as tree attributes together with its
                // offset.
                stack[k] = b != null && b.BlockMaterial != EnumBlockMaterial.Ice ? b.Id : 0;
                if (stack[k] == 0) continue;
                var be = a.GetBlockEntity(pos);
                if (be != null)
                {
                    var tree = new TreeAttribute();
                    be.ToTreeAttributes(tree);
                    bes.Add(new BeRecord(k, stack[k], tree));
                }
            }

            var prof = new int[ProfileDepth + 1];
            int last = 0;
            // The profile is read again at write time from the column itself, each air gap copying
            // the block above it. An air top block leaves prof[0] at 0, and then the column is not
            // rewritten at all; otherwise any non-zero donor entries replace the column's own.
            for (int i = 0; i <= ProfileDepth; i++)
            {
                int id = curTop - i >= 1 ? a.GetBlock(pos.Set(x, curTop - i, z), BlockLayersAccess.Solid)?.Id ?? 0 : 0;
                if (id == 0) id = last;
                prof[i] = id;
                last = id;
            }
            if (prof[0] == 0) return;
            if (donorProfile != null)
                for (int i = 0; i <= ProfileDepth; i++) if (donorProfile[i] != 0) prof[i] = donorProfile[i];

            int fill = prof[ProfileDepth];
            // On a rocky cell with a stone fill, the top two layers become that stone so the slope
            // shows bare rock.
            if (rocky && sapi.World.Blocks[fill]?.BlockMaterial == EnumBlockMaterial.Stone) { prof[0] = fill; prof[1] = fill; }

            // Rewriting starts ProfileDepth - 1 blocks under the lower of the two tops and ends at
            // the new top; deeper blocks are kept. Lowering 70 to 66 rewrites y 61..66 with
            // prof[5]..prof[0]. Raising 66 to 70 rewrites y 61..70, with fill at y 61..64 where
            // the depth is 6 or more. Each rewritten block loses its fluid.
            int from = Math.Max(1, Math.Min(curTop, newTop) - ProfileDepth + 1);
            for (int y = from; y <= newTop; y++)
            {
                int d = newTop - y;
                pos.Set(x, y, z);
                a.SetBlock(d < ProfileDepth ? prof[d] : fill, pos, BlockLayersAccess.Solid);
                a.SetBlock(0, pos, BlockLayersAccess.Fluid);
            }
            // Up to four empty, water-free blocks right under the rewritten part are filled with
            // the fill block, so no hollow remains beneath it.
            for (int y = from - 1; y >= Math.Max(1, from - 4); y--)
            {
                pos.Set(x, y, z);
                if ((a.GetBlock(pos, BlockLayersAccess.Solid)?.Id ?? 1) != 0) continue;
                if ((a.GetBlock(pos, BlockLayersAccess.Fluid)?.Id ?? 0) != 0) continue;
                a.SetBlock(fill, pos, BlockLayersAccess.Solid);
            }

            // Above the new top, the carried blocks are laid back in order and the rest is
            // cleared. This runs up to the highest of the old top, the shifted stack's top and the
            // water level, capped at the map. Lowering 70 to 66 with an old top of 73 (above 3)
            // puts the stack at 67..69 and clears 70..73.
            int clearTo = Math.Max(Math.Max(oldTop, newTop + above), waterLevel);
            clearTo = Math.Min(clearTo, a.MapSizeY - 1);
            for (int y = newTop + 1; y <= clearTo; y++)
            {
                int k = y - newTop - 1;
                pos.Set(x, y, z);
                int id = k < above ? stack[k] : 0;
                if (id != 0 && y <= waterLevel && IsGroundCover(sapi.World.Blocks[id])) id = 0;   // no plants under water
                a.SetBlock(id, pos, BlockLayersAccess.Solid);
                a.SetBlock(y <= waterLevel ? waterId : 0, pos, BlockLayersAccess.Fluid);
            }
            // Entities are restored only after every block of the column is set, because
            // RestoreBlockEntities checks the block id at the shifted position.
            RestoreBlockEntities(x, z, newTop, bes);
        }

        // ---------------------------------------------------------------- terrain sampling

        // Surface profile (top and six blocks below), ground cover on top, and the water column above.
        void SampleSurface(IBlockAccessor a, Grid g, int c, int x, int z, int top)
        {
            var prof = new int[ProfileDepth + 1];
            int last = 0;
            // Index 0 is the top block and index ProfileDepth the deepest. Blocks with an entity
            // class or of ore material are treated as air and copy the block above, so copies
            // never clone entity blocks or ore. A profile is stored only when the top block itself
            // qualifies.
            for (int i = 0; i <= ProfileDepth; i++)
            {
                var b = top - i < 1 ? null : a.GetBlock(pos.Set(x, top - i, z), BlockLayersAccess.Solid);
                int id = b != null && b.EntityClass == null && b.BlockMaterial != EnumBlockMaterial.Ore ? b.Id : 0;
                if (id == 0) id = last;
                prof[i] = id;
                last = id;
            }
            if (prof[0] != 0) g.Profiles[c] = prof;

            var cover = a.GetBlock(pos.Set(x, top + 1, z), BlockLayersAccess.Solid);
            // Only ground cover directly on the top is remembered; FinishSurface copies it from
            // the donor.
            if (cover != null && cover.Id != 0 && IsGroundCover(cover)) g.PlantId[c] = cover.Id;

            // The fluid is walked upward from just above the top while it stays liquid; WaterTop
            // is its highest block and WaterId the last liquid met. A top of 62 with water at
            // 63..65 ends at y 66, giving WaterTop 65.
            int y = top + 1, fluid = 0;
            while (y < a.MapSizeY - 1)
            {
                var f = a.GetBlock(pos.Set(x, y, z), BlockLayersAccess.Fluid);
                if (f == null || f.Id == 0 || !f.IsLiquid()) break;
                fluid = f.Id;
                y++;
            }
            if (fluid != 0)
            {
                g.WaterTop[c] = y - 1;
                g.WaterId[c] = fluid;
                // A liquid whose code path lacks "-still-" counts as flowing, and only flowing
                // water can seed a river channel.
                g.Flowing[c] = !(sapi.World.Blocks[fluid]?.Code?.Path ?? "").Contains("-still-");
            }
        }

        // ---------------------------------------------------------------- relief passes

        static float FixedHeight(Grid g, int n) => g.Core[n] ? (g.Cur[n] >= 1 ? g.Cur[n] : g.Anchor[n]) : (g.Cur[n] >= 1 ? g.Cur[n] : float.NaN);

        static IEnumerable<int> Neighbours4(Grid g, int c)
        {
            // Yields west, east, then the cells at k - 1 and k + 1, leaving out any past the grid
            // border, so edge cells have fewer than four.
            int x = c % g.W, k = c / g.W;
            if (x > 0) yield return c - 1;
            if (x < g.W - 1) yield return c + 1;
            if (k > 0) yield return c - g.W;
            if (k < g.D - 1) yield return c + g.W;
        }

        void SetupSolve(PasteJob j)
        {
            var g = j.Grid;
            var bandCells = new List<int>();
            // Outside band cells get T = distance / limit, clamped to 0..1, so distance 5 with
            // limit 10 gives 0.5.
            for (int c = 0; c < g.N; c++)
            {
                if (g.Core[c])
                {
                    // A wild core column within `inner` of the paste edge joins the band, T running negative inward.
                    if (j.Inner > 0 && g.Natural[c] && g.Cur[c] >= 1 && g.WaterTop[c] < 0 && g.DistIn[c] <= j.Inner)
                    {
                        // The strip's T runs from 0 at the edge to -0.35 at depth inner, so inner
                        // 4 and DistIn 2 give -0.175. Only loaded, wild, dry columns qualify.
                        g.Band[c] = true; g.T[c] = -0.35f * g.DistIn[c] / j.Inner; bandCells.Add(c);
                    }
                }
                else if (g.Band[c])
                {
                    if (g.Cur[c] < 1 || g.Near[c] < 0) g.Band[c] = false;     // column never loaded, or no paste cell to lean on
                    else { bandCells.Add(c); g.T[c] = Math.Clamp(g.Dist[c] / Math.Max(1f, g.Lim[c]), 0, 1); }
                }
            }

            // BandList is frozen here, after unloaded band cells have left and wild core cells
            // have joined. ComputeNearOut runs after it, so outside columns are those beyond the
            // final region.
            g.BandList = bandCells.ToArray();
            g.ComputeNearOut();
            // outsideShare is the part of the height step taken up outside the paste: width 10 and
            // inner 5 give 0.667, and with no inner strip it is 1.
            float outsideShare = j.Inner <= 0 ? 1 : (float)j.Width / (j.Width + j.Inner);
            // For an outside cell, the guess is the step to the nearest paste column times
            // outsideShare, fading with T: paste 80, cell 70, share 1 and T 0.25 give 7.5.
            foreach (int c in g.BandList)
            {
                if (g.Core[c])
                {
                    int nn = g.NearOut[c];
                    float ex = nn >= 0 ? g.Cur[nn] - g.Cur[c] : 0;
                    // Initial guess only. At the paste edge (T 0) it is ex * (1 - outsideShare); at
                    // full depth (T -0.35) it is 0. SOR refines it.
                    g.O[c] = ex * (1 - outsideShare) * (1 + g.T[c] / 0.35f);
                }
                else g.O[c] = (FixedHeight(g, g.Near[c]) - g.Cur[c]) * outsideShare * (1 - g.T[c]);
            }
            j.MaxIter = 60 + 6 * (j.Width + j.Inner);
        }

        // One SOR sweep over the band's height offsets; returns the largest change.
        static float SorSweep(Grid g)
        {
            // Offsets are updated in place, so cells later in the same sweep read the new values
            // at once. Each cell moves toward the mean of its neighbours' contributions,
            // over-relaxed by 1.85; a cell with no usable neighbour is left as it is.
            float maxChange = 0;
            foreach (int c in g.BandList)
            {
                float sum = 0;
                int cnt = 0;
                int x = c % g.W, k = c / g.W;
                if (x > 0) Gather(c, c - 1, ref sum, ref cnt);
                if (x < g.W - 1) Gather(c, c + 1, ref sum, ref cnt);
                if (k > 0) Gather(c, c - g.W, ref sum, ref cnt);
                if (k < g.D - 1) Gather(c, c + g.W, ref sum, ref cnt);
                if (cnt == 0) continue;
                float o = g.O[c] + 1.85f * (sum / cnt - g.O[c]);
                maxChange = Math.Max(maxChange, Math.Abs(o - g.O[c]));
                g.O[c] = o;
            }
            return maxChange;

            void Gather(int c, int n, ref float sum, ref int cnt)
            {
                // Non-band neighbours contribute offset 0 and so pin the boundary, while an
                // outside neighbour with no height is skipped entirely. An outside band cell at 70
                // next to a fixed core column at 80 gathers 0 + 10, which pulls its offset toward
                // 10 so it meets the paste.
                float fixedH = FixedHeight(g, n);
                if (float.IsNaN(fixedH) && !g.Band[n]) return;
                float v = g.Band[n] ? g.O[n] : 0;
                // across the paste edge the offset carries the height step between the two sides
                if (g.Core[n] != g.Core[c]) v += (g.Band[n] ? g.Cur[n] : fixedH) - g.Cur[c];
                sum += v;
                cnt++;
            }
        }

        // Mean absolute Laplacian of the untouched land around the band, used to scale the relief.
        static float MeasureRoughness(Grid g)
        {
            double sum = 0;
            int count = 0;
            // Only loaded outside cells that are neither band nor core, lie off the grid border
            // and have all four neighbours loaded are measured; with none, the default is 0.4.
            // Neighbours 70, 71, 69 and 72 around 70 give |282 - 280| * 0.25 = 0.5.
            for (int c = 0; c < g.N; c++)
            {
                if (g.Core[c] || g.Band[c] || g.Cur[c] < 1) continue;
                int x = c % g.W, k = c / g.W;
                if (x == 0 || k == 0 || x == g.W - 1 || k == g.D - 1) continue;
                int w = g.Cur[c - 1], e = g.Cur[c + 1], n = g.Cur[c - g.W], s = g.Cur[c + g.W];
                if (w < 1 || e < 1 || n < 1 || s < 1) continue;
                sum += Math.Abs(w + e + n + s - 4 * g.Cur[c]) * 0.25;
                count++;
            }
            return count == 0 ? 0.4f : (float)(sum / count);
        }

        void ShapeBegin(PasteJob j)
        {
            var g = j.Grid;
            j.Rough = MeasureRoughness(g);
            // Feature scale 10..28, gain 0.45..0.65 and spur threshold 0.55..0.8 come from Hash01
            // at fixed points, so they change with noiseSeed from paste to paste but are the same
            // for every cell.
            j.FeatScale = 10 + 18 * Hash01(1, 2, 3);
            j.Gain = 0.45 + 0.2 * Hash01(4, 5, 6);
            j.SpurChance = 0.55 + 0.25 * Hash01(7, 8, 9);
            j.H = new float[g.N];
            // H starts at the current height for band cells and at the fixed height elsewhere (NaN
            // for unloaded outside columns), so later passes read every neighbour from one array.
            for (int c = 0; c < g.N; c++) j.H[c] = g.Band[c] ? g.Cur[c] : FixedHeight(g, c);
        }

        // Domain-warped fbm relief with occasional ridged spurs, strongest in the middle of the band.
        void Relief(PasteJob j, int c)
        {
            var g = j.Grid;
            int x = g.MinX + c % g.W, z = g.MinZ + c / g.W;
            float o = g.O[c];
            // t is the depth through the strip or band, in 0..1: -T / 0.35 for wild core cells and
            // T outside. The bell 4t(1 - t) is 0 at both ends and 1 at t = 0.5, weakened to 0.6
            // inside the paste; t = 0.25 gives 0.75.
            double t = g.Core[c] ? -g.T[c] / 0.35 : g.T[c];
            double bell = 4 * t * (1 - t) * (g.Core[c] ? 0.6 : 1);
            // The amplitude grows with the surrounding roughness and the solved offset and is
            // clamped to 0.4..5 before the bell. Roughness 0.5 and offset 10 give 0.5 + 1.1 + 1.2
            // = 2.8, and times 0.75 that is 2.1 blocks.
            double amp = Math.Clamp(0.5 + 2.2 * j.Rough + 0.12 * Math.Abs(o), 0.4, 5) * bell;
            // Coordinates are warped by up to 6 blocks either way before the relief noise is read.
            // The relief spans -amp..amp, and where the coarse noise passes SpurChance a ridged
            // spur adds up to 0.9 amp more.
            double wx = x + (Fbm(x, z, 31, 2, 0.5, 101) - 0.5) * 12;
            double wz = z + (Fbm(x, z, 31, 2, 0.5, 202) - 0.5) * 12;
            double relief = (Fbm(wx, wz, j.FeatScale, 4, j.Gain, 303) - 0.5) * 2 * amp;
            if (ValueNoise(x, z, 40, 404) > j.SpurChance) relief += Ridged(wx, wz, j.FeatScale * 1.6, 3, 505) * amp * 0.9;
            j.H[c] = (float)(g.Cur[c] + o + relief);
        }

        void ShapeMid(PasteJob j)
        {
            var g = j.Grid;
            // Rivers are planned before basins because basins skip River and Channel cells. Talus,
            // the slope a band cell tolerates before erosion moves material, is 0.8..2.4 blocks.
            PlanRivers(j);
            CarveEdgeBasins(g, j.H, j.Width);
            j.Talus = new float[g.N];
            j.Delta = new float[g.N];
            foreach (int c in g.BandList)
            {
                int x = g.MinX + c % g.W, z = g.MinZ + c / g.W;
                j.Talus[c] = (float)(0.8 + 1.6 * Fbm(x, z, 18, 2, 0.5, 707));
            }
        }

        void ShapeEnd(PasteJob j)
        {
            var g = j.Grid;
            var h = j.H;
            // maxTop leaves AboveScan + 2 blocks of headroom so the stack moved by RewriteColumn
            // fits under the map top.
            int maxTop = sapi.WorldManager.MapSizeY - AboveScan - 2;
            // far out in the band, land under existing water never rises
            foreach (int c in g.BandList)
                if (!g.Core[c] && g.WaterTop[c] >= 0 && g.T[c] > 0.5f && !g.Channel[c]) h[c] = Math.Min(h[c], g.Cur[c]);
            // Band targets are rounded and clamped to 2..maxTop. Other cells then take their
            // rounded fixed height, or -1 where it is unknown, so the water planning, MaxStep and
            // the sealing code read a single target array.
            foreach (int c in g.BandList) g.Tgt[c] = Math.Clamp((int)Math.Round(h[c]), 2, maxTop);
            for (int c = 0; c < g.N; c++)
                if (!g.Band[c]) g.Tgt[c] = float.IsNaN(h[c]) ? -1 : (int)Math.Round(h[c]);
            // Water is planned after the targets exist, since it compares them with water levels
            // and may raise shore cells.
            PlanWater(g);
            foreach (int c in g.BandList)
            {
                if (g.Wet[c] || g.Channel[c]) continue;
                int step = MaxStep(g, c);
                int x = g.MinX + c % g.W, z = g.MinZ + c / g.W;
                // Steps of 4 or more are always rocky, and steps of 2 or 3 are rocky with chance
                // 0.5 or 0.75. Wet and channel cells are never rocky.
                g.Rocky[c] = step >= 4 || (step >= 2 && Hash01(x, z, 606) < 0.25 * step);
            }
            // Band cells go first in Changed. Wild core columns within inner + 2 and loaded
            // outside columns touching the band follow, so the writing phase can seal their sides.
            g.Changed.AddRange(g.BandList);
            for (int c = 0; c < g.N; c++)
            {
                if (g.Core[c] && !g.Band[c] && g.Natural[c] && g.Cur[c] >= 1 && g.DistIn[c] <= j.Inner + 2) g.Changed.Add(c);
                else if (!g.Core[c] && !g.Band[c] && g.Cur[c] >= 1 && g.HasNeighbour(c, n => g.Band[n])) g.Changed.Add(c);
            }
        }

        static int MaxStep(Grid g, int c)
        {
            int x = c % g.W, k = c / g.W;
            // Targets of 0 or less are ignored, so a cell next to an unknown column gets no step
            // from it.
            int step = 0, t = g.Tgt[c];
            if (x > 0 && g.Tgt[c - 1] > 0) step = Math.Max(step, Math.Abs(t - g.Tgt[c - 1]));
            if (x < g.W - 1 && g.Tgt[c + 1] > 0) step = Math.Max(step, Math.Abs(t - g.Tgt[c + 1]));
            if (k > 0 && g.Tgt[c - g.W] > 0) step = Math.Max(step, Math.Abs(t - g.Tgt[c - g.W]));
            if (k < g.D - 1 && g.Tgt[c + g.W] > 0) step = Math.Max(step, Math.Abs(t - g.Tgt[c + g.W]));
            return step;
        }

        static void ErodePass(Grid g, float[] h, float[] talus, float[] delta)
        {
            // Deltas are collected over the whole band first and applied afterwards, so the
            // visiting order does not bias the result. Channel cells neither shed nor receive
            // material.
            foreach (int c in g.BandList) delta[c] = 0;
            foreach (int c in g.BandList)
            {
                if (g.Channel[c]) continue;
                int x = c % g.W, k = c / g.W;
                if (x > 0) Slide(c, c - 1);
                if (x < g.W - 1) Slide(c, c + 1);
                if (k > 0) Slide(c, c - g.W);
                if (k < g.D - 1) Slide(c, c + g.W);
            }
            foreach (int c in g.BandList) if (!g.Channel[c]) h[c] += delta[c];

            void Slide(int c, int n)
            {
                if (float.IsNaN(h[n])) return;
                float diff = h[c] - h[n];
                float abs = Math.Abs(diff);
                // Only the excess over the cell's talus moves, scaled by ErosionRate. With a band
                // neighbour both sides shift by a quarter of that; against a fixed or channel
                // neighbour, only this cell shifts, by half. Heights 75 and 70 with talus 1.5 and
                // a band neighbour move 0.25 * 3.5 * 0.25 = 0.219.
                if (abs <= talus[c]) return;
                bool movable = g.Band[n] && !g.Channel[n];
                float amount = (float)(ErosionRate * (abs - talus[c]) * (movable ? 0.25 : 0.5));
                if (diff > 0)
                {
                    delta[c] -= amount;
                    if (movable) delta[n] += amount;
                }
                else
                {
                    delta[c] += amount;
                    if (movable) delta[n] -= amount;
                }
            }
        }

        // ---------------------------------------------------------------- rivers and water

        // Every flowing water body at the paste edge gets one channel, starting at its lowest band neighbour.
        void PlanRivers(PasteJob j)
        {
            var g = j.Grid;
            var h = j.H;
            var seen = new bool[g.N];
            for (int s = 0; s < g.N; s++)
            {
                // Connected flowing water within two cells of the paste edge forms one body, found
                // by a stack-based flood fill. Each body cell is marked River so basins and water
                // planning leave it alone.
                if (seen[s] || !IsRiverSeed(g, s)) continue;
                var body = new List<int>();
                var stack = new Stack<int>();
                stack.Push(s);
                seen[s] = true;
                while (stack.Count > 0)
                {
                    int c = stack.Pop();
                    body.Add(c);
                    foreach (int n in Neighbours4(g, c))
                        if (!seen[n] && IsRiverSeed(g, n)) { seen[n] = true; stack.Push(n); }
                }
                int outlet = -1, start = -1;
                float lowest = float.MaxValue;
                // The outlet is the body cell beside the outside band cell with the lowest H, the
                // first one found on a tie. A body touching no outside band cell gets no channel.
                foreach (int c in body)
                {
                    g.River[c] = true;
                    foreach (int n in Neighbours4(g, c))
                        if (g.Band[n] && !g.Core[n] && h[n] < lowest) { lowest = h[n]; outlet = c; start = n; }
                }
                if (outlet >= 0) CarveChannel(j, outlet, start);
            }
        }

        static bool IsRiverSeed(Grid g, int c) => g.Core[c] && g.WaterTop[c] >= 0 && g.Flowing[c] && g.DistIn[c] <= 2;

        // Walks downhill from the outlet, lowering a bed under the water level, until it reaches water no higher
        // than the source or land low enough outside the band.
        void CarveChannel(PasteJob j, int outlet, int start)
        {
            var g = j.Grid;
            var h = j.H;
            int level = g.WaterTop[outlet];
            // The bed starts one below the source's water top, only ever descends with the land
            // and never goes below 2.
            float bed = level - 1;
            int c = start;
            int maxLen = 3 * j.Width + 8;
            var visited = new HashSet<int>();
            for (int step = 0; step < maxLen && c >= 0; step++)
            {
                visited.Add(c);
                int x = g.MinX + c % g.W, z = g.MinZ + c / g.W;
                bed = Math.Min(bed, h[c] - 1);
                bed = Math.Max(bed, 2);
                Cut(c, bed);
                // Where a coarse noise is high, some neighbours are cut to half a block above the
                // bed, which widens the channel unevenly.
                if (ValueNoise(x, z, 6, 1201) > 0.45)
                    foreach (int n in Neighbours4(g, c)) if (Hash01(n, 7, 1202) < 0.35) Cut(n, bed + 0.5f);
                if (g.WaterTop[c] >= 0 && g.WaterTop[c] <= level) break;

                int next = -1;
                float best = float.MaxValue;
                foreach (int n in Neighbours4(g, c))
                {
                    // A loaded outside neighbour at most one block over the bed means the water
                    // can drain there, and the MinValue sentinel stops the walk after this step.
                    // Otherwise the next cell is the unvisited outside band neighbour with the
                    // lowest H plus up to 2.5 of noise. With none, next stays -1 and the loop
                    // ends. maxLen is 3 * width + 8, which is 38 for width 10.
                    if (visited.Contains(n) || g.Core[n]) continue;
                    if (!g.Band[n])
                    {
                        if (g.Cur[n] >= 1 && g.Cur[n] <= bed + 1) { next = -1; best = float.MinValue; }
                    }
                    else
                    {
                        int nx = g.MinX + n % g.W, nz = g.MinZ + n / g.W;
                        float score = h[n] + (float)(ValueNoise(nx, nz, 9, 1203) * 2.5);
                        if (score < best) { best = score; next = n; }
                    }
                }
                if (best == float.MinValue) break;
                c = next;
            }
            // The start is recorded however the walk ended, so StartRiverFlow nudges every carved
            // channel.
            j.RiverStarts.Add((outlet, start, level));

            void Cut(int n, float depth)
            {
                // Cuts touch only outside band cells; marking Channel keeps erosion, water
                // planning and rocky marking off them.
                if (n < 0 || !g.Band[n] || g.Core[n]) return;
                if (h[n] > depth) h[n] = depth;
                g.Channel[n] = true;
            }
        }

        void StartRiverFlow(PasteJob j)
        {
            var g = j.Grid;
            var acc = sapi.World.BlockAccessor;
            foreach (var (outlet, start, level) in j.RiverStarts)
            {
                try
                {
                    // Neighbour updates at the water level over the channel start and the outlet
                    // let the liquid update into the committed channel. Failures are ignored, so
                    // one river cannot stop the rest.
                    acc.TriggerNeighbourBlockUpdate(new BlockPos(g.MinX + start % g.W, level, g.MinZ + start / g.W, 0));
                    acc.TriggerNeighbourBlockUpdate(new BlockPos(g.MinX + outlet % g.W, level, g.MinZ + outlet / g.W, 0));
                }
                catch (Exception) { }
            }
        }

        // Lowers the band next to still water at the paste edge into a shallow basin that meets the water.
        void CarveEdgeBasins(Grid g, float[] h, int width)
        {
            var near = new int[g.N];
            var dist = new float[g.N];
            bool any = false;
            for (int c = 0; c < g.N; c++)
            {
                // Sources are non-river water cells within two cells of the paste edge, and
                // Propagate gives every cell its nearest source and distance. With no source,
                // nothing is carved.
                bool src = g.Core[c] && g.WaterTop[c] >= 0 && g.DistIn[c] <= 2 && !g.River[c];
                near[c] = src ? c : -1;
                dist[c] = src ? 0 : float.MaxValue;
                any |= src;
            }
            if (!any) return;
            g.Propagate(near, dist);
            foreach (int c in g.BandList)
            {
                if (g.Core[c] || near[c] < 0 || g.Channel[c]) continue;
                int pool = near[c];
                int level = g.WaterTop[pool];
                int x = g.MinX + c % g.W, z = g.MinZ + c / g.W;
                // reach is width * 0.35..0.8, which is 5.75 for width 10 at mid noise. Within
                // reach, H is lowered toward a bottom that eases from the pool's ground at
                // distance 0 to one under its water top at reach. Cells up to 3 beyond reach are
                // raised to a rim one above the water, unless the nearest outside column holds
                // water at the same level.
                double reach = width * (0.35 + 0.45 * Fbm(x, z, 16, 2, 0.5, 808));
                double d = dist[c];
                if (d > reach + 3) continue;
                int outside = g.NearOut[c];
                bool sameWater = outside >= 0 && g.WaterTop[outside] == level;
                if (d <= reach)
                {
                    double bottom = Lerp(g.Cur[pool], level - 1, SmoothStep(0, reach, d));
                    h[c] = Math.Min(h[c], (float)bottom);
                }
                else if (!sameWater) h[c] = Math.Max(h[c], level + 1);   // a rim keeps the basin from draining
            }
        }

        // Floods band cells below neighbouring water, highest level first; a cell that cannot hold the water
        // is raised into a shore instead.
        void PlanWater(Grid g)
        {
            // Seeds are non-band water cells touching the band, and outside band cells whose
            // target drops below the water already standing on them. River cells are never seeds.
            var fixedSeeds = new List<int>();
            var bandSeeds = new List<int>();
            for (int c = 0; c < g.N; c++)
            {
                if (g.WaterTop[c] < 0 || g.River[c]) continue;
                if (!g.Band[c])
                {
                    if (g.HasNeighbour(c, n => g.Band[n])) fixedSeeds.Add(c);
                }
                else if (!g.Core[c] && g.Tgt[c] < g.WaterTop[c]) bandSeeds.Add(c);
            }
            // Fixed seeds flood first, and band seeds then fill only cells that are still dry.
            Flood(fixedSeeds, true);
            Flood(bandSeeds, false);

            // A dry outside band cell whose target is at most one over adjacent water becomes
            // shore. It takes the source of the highest neighbouring water, so PickDonor can copy
            // that profile.
            foreach (int c in g.BandList)
            {
                if (g.Wet[c] || g.Core[c]) continue;
                int x = c % g.W, k = c / g.W;
                int lvl = -1, src = -1;
                Consider(x > 0 ? c - 1 : -1);
                Consider(x < g.W - 1 ? c + 1 : -1);
                Consider(k > 0 ? c - g.W : -1);
                Consider(k < g.D - 1 ? c + g.W : -1);
                if (lvl >= 0 && g.Tgt[c] <= lvl + 1)
                {
                    g.Shore[c] = true;
                    if (src >= 0) g.WetSrc[c] = src;
                }

                void Consider(int n)
                {
                    if (n < 0) return;
                    int w = WaterLevelOf(n);
                    if (w > lvl) { lvl = w; src = g.Band[n] ? g.WetSrc[n] : n; }
                }
            }

            int WaterLevelOf(int n) => g.Band[n] ? (g.Wet[n] ? g.Level[n] : -1) : g.WaterTop[n];

            void Flood(List<int> seeds, bool seedIsFixed)
            {
                // Seeds are taken one level at a time, highest first, and each level's flood runs
                // out before the next starts, so higher water claims shared cells. Fixed seeds
                // only record their level, the still fluid and themselves as source. Band seeds
                // must pass TryWet and are skipped when already wet or shore.
                seeds.Sort((p, r) => g.WaterTop[r].CompareTo(g.WaterTop[p]));   // highest water first
                var queue = new Queue<int>();
                int next = 0;
                while (next < seeds.Count || queue.Count > 0)
                {
                    if (queue.Count == 0)
                    {
                        int level = g.WaterTop[seeds[next]];
                        while (next < seeds.Count && g.WaterTop[seeds[next]] == level)
                        {
                            int s = seeds[next++];
                            if (seedIsFixed)
                            {
                                g.Level[s] = level;
                                g.Fluid[s] = StillFluid(g.WaterId[s]);
                                g.WetSrc[s] = s;
                            }
                            else if (g.Wet[s] || g.Shore[s] || !TryWet(s, level, StillFluid(g.WaterId[s]), s)) continue;
                            queue.Enqueue(s);
                        }
                    }
                    else
                    {
                        int c = queue.Dequeue();
                        int x = c % g.W, k = c / g.W;
                        if (x > 0) Spread(c, c - 1);
                        if (x < g.W - 1) Spread(c, c + 1);
                        if (k > 0) Spread(c, c - g.W);
                        if (k < g.D - 1) Spread(c, c + g.W);
                    }
                }

                void Spread(int from, int c)
                {
                    // Water spreads only into band cells and carries its level, fluid and source
                    // unchanged.
                    if (!g.Band[c] || g.Wet[c] || g.Shore[c]) return;
                    if (TryWet(c, g.Level[from], g.Fluid[from], g.WetSrc[from])) queue.Enqueue(c);
                }
            }

            bool TryWet(int c, int lvl, int fluid, int src)
            {
                // A cell must lie below the level and outside any channel. If WallNeeded reports a
                // leak, the cell is raised to that wall height and becomes shore instead of water.
                if (g.Tgt[c] >= lvl || g.Channel[c]) return false;
                int wall = WallNeeded(c, lvl);
                if (wall >= 0)
                {
                    g.Tgt[c] = Math.Max(g.Tgt[c], wall);
                    g.Shore[c] = true;
                    g.WetSrc[c] = src;
                    return false;
                }
                g.Wet[c] = true;
                g.Level[c] = lvl;
                g.Fluid[c] = fluid;
                g.WetSrc[c] = src;
                return true;
            }

            // Height a cell must be raised to so water at lvl cannot leak past it; -1 when it can hold the water.
            int WallNeeded(int c, int lvl)
            {
                int x = c % g.W, k = c / g.W;
                int need = -1;
                Check(x > 0 ? c - 1 : -1);
                Check(x < g.W - 1 ? c + 1 : -1);
                Check(k > 0 ? c - g.W : -1);
                Check(k < g.D - 1 ? c + g.W : -1);
                return need;

                void Check(int n)
                {
                    // The grid border, dry land outside the band that is lower than the level or
                    // unknown, and water at another level all demand a wall, as high as the higher
                    // of the two levels. Water at the same level and dry band cells do not. Level
                    // 64 beside an outside target of 62 raises the cell to 64.
                    if (n < 0) { need = Math.Max(need, lvl); return; }
                    int w = WaterLevelOf(n);
                    if (w >= 0)
                    {
                        if (w != lvl) need = Math.Max(need, Math.Max(w, lvl));
                        return;
                    }
                    if (g.Band[n]) return;
                    if (g.Tgt[n] < 0 || g.Tgt[n] < lvl) need = Math.Max(need, lvl);
                }
            }
        }

        // The still variant ("<liquid>-still-7") of a flowing liquid block.
        int StillFluid(int fluidId)
        {
            // Ids of 0 or less and ids that are already still come back unchanged, as does any id
            // whose still block cannot be found. The part before the first dash names the liquid.
            if (fluidId <= 0) return fluidId;
            var b = sapi.World.Blocks[fluidId];
            string path = b?.Code?.Path;
            if (path == null || path.Contains("-still-")) return fluidId;
            int dash = path.IndexOf('-');
            if (dash <= 0) return fluidId;
            var still = sapi.World.GetBlock(new AssetLocation(b.Code.Domain, path.Substring(0, dash) + "-still-7"));
            return still != null ? still.Id : fluidId;
        }

        // Column whose surface profile a band cell copies: the water's source for wet cells and most shores,
        // otherwise a jittered nearest paste or outside column, outside ones more likely farther out.
        int PickDonor(Grid g, int c, int x, int z)
        {
            // Wet cells, and shore cells with chance 0.7, copy their water source when it has a
            // profile.
            if ((g.Wet[c] || (g.Shore[c] && Hash01(x, z, 909) < 0.7)) && g.WetSrc[c] >= 0 && g.Profiles.ContainsKey(g.WetSrc[c])) return g.WetSrc[c];
            // Otherwise the cell is jittered by about three cells each way, clamped to the grid,
            // and reads the nearest outside or paste column of that spot. The outside one is
            // chosen with chance SmoothStep(0.15, 0.85, T ± 0.25), so T 0.5 at mid noise gives
            // 0.5. It falls back to the other kind, then to the cell itself.
            int jx = Math.Clamp(c % g.W + (int)(Hash01(x * 3 + 1, z, 1001) * 7) - 3, 0, g.W - 1);
            int jz = Math.Clamp(c / g.W + (int)(Hash01(x, z * 3 + 7, 1002) * 7) - 3, 0, g.D - 1);
            int j = jz * g.W + jx;
            double outward = SmoothStep(0.15, 0.85, g.T[c] + (Fbm(x, z, 14, 2, 0.5, 1003) - 0.5) * 0.5);
            bool fromOutside = Hash01(x, z, 1004) < outward;
            int d = fromOutside ? g.NearOut[j] : g.Near[j];
            if (d < 0 || !g.Profiles.ContainsKey(d)) d = fromOutside ? g.Near[j] : g.NearOut[j];
            return d >= 0 && g.Profiles.ContainsKey(d) ? d : c;
        }

        bool IsNaturalColumn(IBlockAccessor a, int x, int z, int top)
        {
            // Scans up to InnerScan blocks above the top. Unreadable and air blocks are skipped,
            // so an unloaded stretch counts as wild.
            for (int y = top + 1; y <= top + InnerScan && y < a.MapSizeY - 1; y++)
            {
                var b = a.GetBlock(pos.Set(x, y, z), BlockLayersAccess.Solid);
                if (b == null || b.Id == 0) continue;             // air, or chunk not loaded yet
                if (b.EntityClass != null) return false;          // a block entity means something built
                switch (b.BlockMaterial)
                {
                    // What a wild top holds between the terrain and the open sky.
                    case EnumBlockMaterial.Leaves: case EnumBlockMaterial.Snow:
                    case EnumBlockMaterial.Ice: case EnumBlockMaterial.Plant:
                        break;
                    case EnumBlockMaterial.Wood:
                        if ((b.Code?.Path ?? "").StartsWith("log")) break;             // logs only: other wood means a building
                        return false;
                    default:
                        return false;
                }
            }
            return true;
        }

        // Snow layers, loose stones, grass, flowers, ferns, small berry bushes and mushrooms.
        static bool IsGroundCover(Block b)
        {
            if (b.BlockMaterial == EnumBlockMaterial.Snow) return true;
            string p = b.Code?.Path ?? "";
            if (p.StartsWith("loose") && !p.StartsWith("looseores") && !p.StartsWith("loosegears")) return true;
            return b.BlockMaterial == EnumBlockMaterial.Plant && (p.StartsWith("tallgrass") || p.StartsWith("flower") || p.StartsWith("fern") || p.StartsWith("tallfern") || p.StartsWith("smallberrybush") || p.StartsWith("mushroom"));
        }

        static bool IsSoftGround(Block b)
        {
            // Soil, gravel or sand without a block entity; only such tops receive copied cover and
            // snow layers.
            var m = b.BlockMaterial;
            return (m == EnumBlockMaterial.Soil || m == EnumBlockMaterial.Gravel || m == EnumBlockMaterial.Sand) && b.EntityClass == null;
        }

        // Step 4 dress, for a land cell: grass coverage fades towards the outside land's, then the donor's
        // ground cover, loose stones on rocky slopes, or a snow layer where it is cold.
        void FinishSurface(Grid g, int c, int donor, int x, int z, int top)
        {
            if (top < 1) return;
            var a = ba;
            var world = sapi.World;
            var surface = a.GetBlock(pos.Set(x, top, z), BlockLayersAccess.Solid);
            if (surface == null || surface.Id == 0) return;

            int outside = g.NearOut[c];
            // The surface's grass coverage moves to the nearest outside column's with chance
            // SmoothStep(-0.35, 0.3, T ± 0.2). That is about 0.56 at the paste edge at mid noise,
            // certain from the band's middle outward, and lower inside a wild strip.
            if (outside >= 0 && g.Profiles.TryGetValue(outside, out var outProf) && surface.Variant?["grasscoverage"] != null)
            {
                string want = world.Blocks[outProf[0]]?.Variant?["grasscoverage"];
                double chance = SmoothStep(-0.35, 0.3, g.T[c] + (ValueNoise(x, z, 9, 1301) - 0.5) * 0.4);
                if (want != null && want != surface.Variant["grasscoverage"] && Hash01(x, z, 1302) < chance)
                {
                    var grassy = world.GetBlock(surface.CodeWithVariant("grasscoverage", want));
                    if (grassy != null)
                    {
                        a.SetBlock(grassy.Id, pos.Set(x, top, z), BlockLayersAccess.Solid);
                        surface = grassy;
                    }
                }
            }

            pos.Set(x, top + 1, z);
            var over = a.GetBlock(pos, BlockLayersAccess.Solid);
            // Dressing needs an empty, water-free block on top of the surface.
            if (over == null || over.Id != 0 || (a.GetBlock(pos, BlockLayersAccess.Fluid)?.Id ?? 0) != 0) return;

            float temp = TemperatureAt(x, top, z);
            bool snowy = temp < -4;
            string rock = RockOf(g, c, donor);
            int plant = g.PlantId[donor];
            // Donor cover is placed with chance 0.8 on soft ground. Snow cover goes only where it
            // is below -4, and plants other than tall grass only where it is not below 0. A
            // successful placement ends the dressing.
            if (plant != 0 && Hash01(x, z, 1101) < 0.8 && IsSoftGround(surface))
            {
                var cover = world.Blocks[plant];
                bool flowering = cover.BlockMaterial == EnumBlockMaterial.Plant && !(cover.Code?.Path ?? "").StartsWith("tallgrass");
                if (cover.BlockMaterial == EnumBlockMaterial.Snow && !snowy) cover = null;
                else if (flowering && temp < 0) cover = null;
                if (cover != null && Place(AdaptCover(cover, rock, snowy))) return;
            }

            // Rocky cells with a known rock get boulders at 4 % and stones at 12 %. Other soft
            // ground below -4 gets a snow layer at 90 %.
            if (g.Rocky[c] && rock != null)
            {
                double roll = Hash01(x, z, 1401);
                if (roll < 0.04) Place(world.GetBlock(new AssetLocation("game", "looseboulders-" + rock + "-" + (snowy ? "snow" : "free"))));
                else if (roll < 0.16) Place(world.GetBlock(new AssetLocation("game", "loosestones-" + rock + "-" + (snowy ? "snow" : "free"))));
            }
            else if (snowy && IsSoftGround(surface) && Hash01(x, z, 1501) < 0.9) Place(world.GetBlock(new AssetLocation("game", "snowlayer-1")));

            bool Place(Block b)
            {
                // Returns false for a missing block, so the plant case falls through to the rocky
                // or snow case.
                if (b == null || b.Id == 0) return false;
                a.SetBlock(b.Id, pos.Set(x, top + 1, z), BlockLayersAccess.Solid);
                return true;
            }
        }

        // Turns a copied ground cover into the local rock and the local snow state.
        Block AdaptCover(Block b, string rock, bool snowy)
        {
            var api = sapi.World;
            // Variants are swapped only where the block has them and the swapped block exists;
            // otherwise the copy is kept.
            if (rock != null && b.Variant?["rock"] != null && b.Variant["rock"] != rock) b = api.GetBlock(b.CodeWithVariant("rock", rock)) ?? b;
            string want = snowy ? "snow" : "free";
            if (b.Variant?["cover"] != null && b.Variant["cover"] != want) b = api.GetBlock(b.CodeWithVariant("cover", want)) ?? b;
            return b;
        }

        // Rock type from the deepest profile block that has one: donor first, then the cell, then the outside.
        string RockOf(Grid g, int c, int donor)
        {
            // Each profile is searched from its deepest block upward, so deeper stone wins over a
            // surface block with a rock variant.
            foreach (int n in new[] { donor, c, g.NearOut[c] })
            {
                if (n < 0 || !g.Profiles.TryGetValue(n, out var prof)) continue;
                for (int i = ProfileDepth; i >= 0; i--)
                {
                    string rock = sapi.World.Blocks[prof[i]]?.Variant?["rock"];
                    if (rock != null) return rock;
                }
            }
            return null;
        }

        // Climate temperature, cached per 8x8 column block.
        float TemperatureAt(int x, int y, int z)
        {
            // The key packs x >> 3 into the high 32 bits and z >> 3 into the low 32 bits; the uint
            // cast keeps a negative z from filling the high bits. The cache is emptied once it
            // passes 200000 entries, and a missing climate counts as 10.
            long key = ((long)(x >> 3) << 32) | (uint)(z >> 3);
            if (tempCache.TryGetValue(key, out float t)) return t;
            if (tempCache.Count > 200000) tempCache.Clear();
            var climate = sapi.World.BlockAccessor.GetClimateAt(new BlockPos(x, y, z, 0), EnumGetClimateMode.NowValues, 0);
            t = climate != null ? climate.Temperature : 10f;
            tempCache[key] = t;
            return t;
        }
    }
}
