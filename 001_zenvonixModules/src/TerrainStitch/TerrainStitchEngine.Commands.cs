/*
 * Starts, previews, cancels and undoes terrain stitches around a player's last tracked paste.
 * StitchPaste and ShowPreview share the same setup: clamp width and inner, fetch the footprint,
 * run CheckPaste, SeedFor and BuildGrid, so a preview outlines the same warped band the stitch
 * will use. StitchPaste then stores a PasteJob in the job field and registers OnPasteTick. That
 * field is the busy flag tested by Undo, Redo and StitchPaste, and EndJob or CancelPasteJob clear
 * it. Auto-stitch keeps a width and inner per player and replays StitchPaste after a paste
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TerrainStitch
{
    // Commands, preview and job setup of the hole stitcher. TerrainStitchEngine.cs holds the fields and the
    // grid; TerrainStitchEngine.Pipeline.cs holds the tick-driven pipeline and everything that reads or writes blocks.
    //
    // The paste pipeline is a state machine driven by a game tick listener; each tick does at most
    // TickBudgetMs of work:
    //   0 sampling  read the top, surface profile, ground cover and water of every candidate column
    //   1 solve     SOR Laplace relaxation of the height offset over the band
    //   2 relief    noise relief on every band cell
    //   3 erosion   thermal erosion passes, then targets, water and rocky slopes are planned
    //   4 writing   one rewritten column per changed cell, committed every tick, then the rivers are started
    public partial class TerrainStitchEngine
    {
        /// <summary>
        /// Negative coordinates count as unloaded, because integer division truncates toward zero:
        /// without the guard, x = -5 would look up chunk 0 instead of chunk -1.
        /// </summary>
        bool IsColumnLoaded(int x, int z)
            => x >= 0 && z >= 0 && sapi.WorldManager.GetMapChunk(x / GlobalConstants.ChunkSize, z / GlobalConstants.ChunkSize) != null;

        public void Undo(IServerPlayer player)
        {
            // Undo and redo are refused while a job runs, since the job writes through the same
            // accessor that holds the history.
            if (Busy) { Notify(player, Lang.Get("zenvonix:tms-busy")); return; }
            var a = Accessor;
            // CurrentHistoryState counts steps already undone from the newest state. Undo is
            // possible only while it is below AvailableHistoryStates, and ChangeHistoryState(1)
            // moves one step further back; Redo mirrors this with -1, down to 0.
            if (a.CurrentHistoryState >= a.AvailableHistoryStates) { Notify(player, Lang.Get("zenvonix:tms-nothing-undo")); return; }
            a.ChangeHistoryState(1);
            Notify(player, Lang.Get("zenvonix:tms-undo-done"));
        }

        public void Redo(IServerPlayer player)
        {
            if (Busy) { Notify(player, Lang.Get("zenvonix:tms-busy")); return; }
            var a = Accessor;
            if (a.CurrentHistoryState <= 0) { Notify(player, Lang.Get("zenvonix:tms-nothing-redo")); return; }
            a.ChangeHistoryState(-1);
            Notify(player, Lang.Get("zenvonix:tms-redo-done"));
        }

        // ---------------------------------------------------------------- paste pipeline

        public void SafeRun(IServerPlayer player, Action action)
        {
            // Any exception from the action is logged, the accessor's staged blocks are dropped so
            // a later commit cannot write a half-built stitch, and the player is told.
            try { action(); }
            catch (Exception e)
            {
                sapi.Logger.Error("[zenvonix] TerrainStitch failed: {0}", e);
                DiscardStaged();
                Notify(player, Lang.Get("zenvonix:tms-failed"));
            }
        }

        void DiscardStaged()
        {
            // If clearing throws, the accessor reference is dropped and the Accessor property
            // builds a fresh one on next use.
            try { ba?.StagedBlocks.Clear(); } catch (Exception) { ba = null; }
        }

        /// <summary>
        /// The largest distance the band can reach from the paste, plus two cells, because
        /// BuildGrid's limit is width times 0.7 to 1.3. Width 10 gives ceil(13) + 2 = 15 cells of
        /// margin on every side.
        /// </summary>
        static int Margin(int width) => (int)Math.Ceiling(width * (BandWarpMin + BandWarpRange)) + 2;

        public bool ToggleAuto(IServerPlayer player, int width, int inner)
        {
            bool on = !autoStitch.ContainsKey(player.PlayerUID);
            // The stored settings are clamped to the stitcher's limits, and StitchPaste clamps
            // them again when the stitch runs.
            if (on) autoStitch[player.PlayerUID] = (Math.Clamp(width, ItemTerrainStitcher.MinWidth, ItemTerrainStitcher.MaxWidth), Math.Clamp(inner, 0, ItemTerrainStitcher.MaxInner));
            else autoStitch.Remove(player.PlayerUID);
            Notify(player, Lang.Get(on ? "zenvonix:tms-auto-on" : "zenvonix:tms-auto-off", width));
            return on;
        }

        public bool IsAuto(string uid) => autoStitch.ContainsKey(uid);

        // Auto-stitch on paste: runs the stitch 1.5 s after the paste finished, if the player is still online.
        public void OnPasteCompleted(string uid)
        {
            if (!autoStitch.TryGetValue(uid, out var cfg)) return;
            // The width and inner captured here are the ones set at paste time. After 1500 ms the
            // player is looked up again because they may have left, and the stitch goes through
            // SafeRun so a failure is reported instead of thrown out of the callback.
            sapi.Event.RegisterCallback(_ =>
            {
                var p = sapi.World.PlayerByUid(uid) as IServerPlayer;
                if (p != null && p.ConnectionState == EnumClientState.Playing) SafeRun(p, () => StitchPaste(p, cfg.Width, cfg.Inner));
            }, 1500);
        }

        public void ShowPreview(IServerPlayer player, int width, int inner)
        {
            width = Math.Clamp(width, ItemTerrainStitcher.MinWidth, ItemTerrainStitcher.MaxWidth); inner = Math.Clamp(inner, 0, ItemTerrainStitcher.MaxInner);
            var fp = SchematicPasteTracker.Get(player.PlayerUID);
            if (fp == null) { Notify(player, Lang.Get("zenvonix:tms-no-paste")); return; }
            if (!CheckPaste(player, fp, width)) return;
            SeedFor(fp);
            var g = BuildGrid(fp, width);
            // Green: the paste's rim. Orange: the outer edge of the stitch band and how far it reaches into a wild paste.
            var list = new List<BlockPos>(); var colors = new List<int>();
            int coreRim = ColorUtil.ToRgba(140, 90, 255, 120), bandRim = ColorUtil.ToRgba(140, 255, 170, 60), innerLine = ColorUtil.ToRgba(140, 255, 160, 40);
            var acc = sapi.World.BlockAccessor;
            // Each cell gets at most one highlight. Core cells touching a non-core cell mark the
            // paste rim at the paste's own top. Core cells whose inward distance lies within half
            // a block of inner mark the inner line. Band cells touching a cell that is neither
            // band nor core mark the band's outer edge.
            for (int c = 0; c < g.N; c++)
            {
                int lx = c % g.W, lz = c / g.W, x = g.MinX + lx, z = g.MinZ + lz;
                if (g.Core[c])
                {
                    if (g.HasNeighbour(c, n => !g.Core[n])) { list.Add(new BlockPos(x, g.Anchor[c] + 1, z, fp.Dimension)); colors.Add(coreRim); }
                    else if (inner > 0 && g.DistIn[c] > inner - 0.5f && g.DistIn[c] <= inner + 0.5f)
                    { list.Add(new BlockPos(x, acc.GetRainMapHeightAt(x, z) + 1, z, fp.Dimension)); colors.Add(innerLine); }
                }
                else if (g.Band[c] && g.HasNeighbour(c, n => !g.Band[n] && !g.Core[n]))
                { list.Add(new BlockPos(x, acc.GetRainMapHeightAt(x, z) + 1, z, fp.Dimension)); colors.Add(bandRim); }
            }
            // Reusing one slot replaces the previous preview; ClearPreview sends an empty list to
            // the same slot.
            sapi.World.HighlightBlocks(player, HighlightSlot, list, colors, EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary, 1.0f);
            Notify(player, Lang.Get("zenvonix:tms-preview", width, inner));
        }

        public void ClearPreview(IServerPlayer player)
        {
            try { sapi.World.HighlightBlocks(player, HighlightSlot, new List<BlockPos>(), EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary); } catch (Exception) { }
        }

        bool CheckPaste(IServerPlayer player, PasteFootprint fp, int width)
        {
            // Checks run in this order and only the first failure is reported: a pending paste, a
            // dimension other than 0, no land columns, then grid size.
            if (fp.IsPending) { Notify(player, Lang.Get("zenvonix:tms-paste-pending")); return false; }
            if (fp.Dimension != 0) { Notify(player, Lang.Get("zenvonix:tms-paste-dimension")); return false; }
            if (fp.LandColumns == 0) { Notify(player, Lang.Get("zenvonix:tms-paste-noland")); return false; }
            int mm = Margin(width);
            // The product is computed in long so a huge footprint cannot wrap. A 1200 x 1200 paste
            // at width 10 (margin 15) gives 1230 * 1230 = 1,512,900 cells, which is over
            // MaxGridCells.
            long cells = (long)(fp.SizeX + 2 * mm) * (fp.SizeZ + 2 * mm);
            if (cells > MaxGridCells)
            { Notify(player, Lang.Get("zenvonix:tms-paste-toolarge")); return false; }
            return true;
        }

        void SeedFor(PasteFootprint fp)
        {
            // The noise seed depends only on the world seed and the paste's origin and size, so a
            // preview and a later stitch of the same paste draw the same warped band and relief.
            noiseSeed = sapi.World.Seed ^ (fp.OriginX * 73856093) ^ (fp.OriginZ * 19349663) ^ (fp.OriginY * 83492791) ^ (fp.SizeX * 2654435) ^ (fp.SizeZ * 40503);
        }

        Grid BuildGrid(PasteFootprint fp, int width)
        {
            var g = new Grid(fp, Margin(width));
            g.ComputeDistances();
            // Core cells keep Band false. Every other cell gets a limit of width * (0.7 + 0.6 *
            // fbm), with fbm in 0..1, and joins the band when its distance to the nearest core
            // cell is within that limit; width 10 and fbm 0.5 give a limit of 10. Wild core cells
            // join later, in SetupSolve.
            for (int c = 0; c < g.N; c++)
            {
                if (g.Core[c]) continue;
                int x = g.MinX + (c % g.W), z = g.MinZ + (c / g.W);
                double lim = width * (BandWarpMin + BandWarpRange * Fbm(x, z, 22, 3, 0.55, 11));
                g.Lim[c] = (float)lim;
                g.Band[c] = g.Dist[c] <= lim;
            }
            return g;
        }

        public void StitchPaste(IServerPlayer player, int width, int inner)
        {
            width = Math.Clamp(width, ItemTerrainStitcher.MinWidth, ItemTerrainStitcher.MaxWidth); inner = Math.Clamp(inner, 0, ItemTerrainStitcher.MaxInner);
            var fp = SchematicPasteTracker.Get(player.PlayerUID);
            if (fp == null) { Notify(player, Lang.Get("zenvonix:tms-no-paste")); return; }
            // Busy is tested before any state changes, so a second request never replaces a
            // running job.
            if (Busy) { Notify(player, Lang.Get("zenvonix:tms-busy")); return; }
            if (!CheckPaste(player, fp, width)) return;
            ClearPreview(player);
            SeedFor(fp);
            var g = BuildGrid(fp, width);
            job = new PasteJob
            {
                Player = player, Grid = g, Width = width, Inner = inner, Clock = Stopwatch.StartNew()
            };
            // Interval 0 runs OnPasteTick on every server tick until the listener is unregistered.
            job.ListenerId = sapi.Event.RegisterGameTickListener(OnPasteTick, 0);
            Notify(player, Lang.Get("zenvonix:tms-paste-start", width, inner));
        }

        void EndJob()
        {
            if (job == null) return;
            sapi.Event.UnregisterGameTickListener(job.ListenerId);
            job = null;
        }

        public void CancelPasteJob()
        {
            // Unlike EndJob, which runs after the writing phase has committed its columns,
            // cancelling also drops any staged blocks that were never committed.
            if (job == null) return;
            sapi.Event.UnregisterGameTickListener(job.ListenerId);
            job = null;
            DiscardStaged();
        }
    }
}
