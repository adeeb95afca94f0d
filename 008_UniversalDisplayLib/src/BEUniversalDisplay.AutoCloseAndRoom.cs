/*
 * Handles automatic closing of display panes on the server and checks whether a pane has room to
 * swing open or shut. ScheduleAutoClose arms a delayed AutoClose; AutoClose retries while another
 * display's boxes block the closing path and then calls TogglePane. A per-pane sequence number in
 * _openSeq ties each callback to one opening, so later openings make earlier callbacks stale.
 * HasRoomToOpen and OpenNeighbourInTheWay both take the pane's swept and end boxes, rotate them,
 * cut them into block cells and test each cell with Overlaps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UniversalDisplayLib.Reach;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner
{
    public static readonly HashSet<BEUniversalDisplay> LiveClientInstances = new HashSet<BEUniversalDisplay>();

    private static readonly ConcurrentDictionary<string, Block> _blockBehindItem = new ConcurrentDictionary<string, Block>();

    /// <summary>
    /// A ConditionalWeakTable holds no strong reference to its MeshData keys, so cached extents do
    /// not keep meshes alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MeshData, float[]> meshExtents = new ConditionalWeakTable<MeshData, float[]>();

    /// <summary>
    /// Used as a thread-safe set; the byte values carry no data.
    /// </summary>
    private static readonly ConcurrentDictionary<BEUniversalDisplay, byte> LiveServerInstances = new ConcurrentDictionary<BEUniversalDisplay, byte>();

    public static readonly (string, float)[] SnapCandidates =
    {
        ("game:sounds/effect/latch", 1.1f),
        ("game:sounds/block/wood-tool", 1.3f),
        ("game:sounds/block/barrelclose", 1f),
        ("game:sounds/block/stickhit", 1f),
        ("game:sounds/block/chestclose", 1.1f)
    };

    public static readonly string[] SlamCandidates =
    {
        "game:sounds/block/wood-tool",
        "game:sounds/block/chop3",
        "game:sounds/block/door",
        "game:sounds/effect/crusher-impact1",
        "game:sounds/block/largedoor-close",
        "game:sounds/thud"
    };

    /// <summary>
    /// Per-cell boxes keyed by integer block offsets from the display.
    /// </summary>
    private sealed class AutoLayout
    {
        public Dictionary<(int, int, int), Cuboidf[]> Selection = new Dictionary<(int, int, int), Cuboidf[]>();
        public Dictionary<(int, int, int), Cuboidf[]> Collision = new Dictionary<(int, int, int), Cuboidf[]>();

        /// <summary>
        /// One shared instance, so anything added to its dictionaries would be seen by every user
        /// of Empty.
        /// </summary>
        public static readonly AutoLayout Empty = new AutoLayout();
    }

    /// <summary>
    /// Runs only on the server and only for panes whose AutoCloseSeconds is positive.
    /// </summary>
    private void ScheduleAutoClose(int pane)
    {
        if (Api?.Side != EnumAppSide.Server) return;

        var fbg = SurfaceBehavior?.FrameBoxGroups;
        if (fbg is null || pane < 0 || pane >= fbg.Length || fbg[pane].AutoCloseSeconds <= 0)
            return;

        // Bumping the counter makes earlier callbacks for this pane fail the seq check in
        // AutoClose. The delay has a 100 ms floor: 2.5 s gives 2500 ms, and 0.05 s gives 50, which
        // is raised to 100.
        if (_openSeq.Length <= pane) Array.Resize(ref _openSeq, pane + 1);
        int seq = ++_openSeq[pane];
        RegisterDelayedCallback(_ => AutoClose(pane, seq, 0),
            Math.Max(100, (int)(fbg[pane].AutoCloseSeconds * 1000)));
    }

    /// <summary>
    /// Does nothing if the block was removed, the pane is already shut, or the pane was reopened
    /// after this callback was armed.
    /// </summary>
    private void AutoClose(int pane, int seq, int tries)
    {
        if (_removed || pane >= paneStates.Length || !paneStates[pane]
            || pane >= _openSeq.Length || _openSeq[pane] != seq) return;

        if (OpenNeighbourInTheWay(pane))
        {
            // Retries once a second. Calls with tries 0 to 29 reschedule, so after 30 retries it
            // gives up and the pane stays open.
            if (tries < 30)
                RegisterDelayedCallback(_ => AutoClose(pane, seq, tries + 1), 1000);
            return;
        }

        TogglePane(pane, null);
    }

    private void SetFallback(int pane, bool on)
    {
        if (paneFallback.Length <= pane) Array.Resize(ref paneFallback, pane + 1);
        paneFallback[pane] = on;
    }

    /// <summary>
    /// Returns false as soon as one cell is blocked. Out-of-range panes or panes with no open box
    /// count as having room.
    /// </summary>
    private bool HasRoomToOpen(int pane, string animOpen, IPlayer byPlayer = null)
    {
        var fbg  = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        var anims = System.Linq.Enumerable.Range(0, fbg.Length).Select(OpenAnimFor).ToArray();

        if (pane < 0 || pane >= anims.Length) return true;
        // Swaps in the requested animation so the boxes reflect the state being tested; the other
        // panes keep their current animations.
        anims[pane] = animOpen ?? "";

        var pb = PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims);
        var open = pb?.Open[pane];
        if (open is null) return true;

        // Prefers the swept portions so that the whole path of motion is checked, not only the
        // final open pose.
        var portions = (pane < pb.Sweep.Length && pb.Sweep[pane].Length > 0)
            ? pb.Sweep[pane] : new[] { open };

        var ba = Api.World.BlockAccessor;

        foreach (var portion in portions)
            foreach (var (cell, box) in AutoBoxes.Cut(Turned(portion)))
            {
                if (cell == (0,0,0)) continue; // 足元はパネルの下地

                var np = Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3);

                // The claim check runs only when a player is given.
                if (byPlayer is not null
                    && Api.World.Claims.TestAccess(byPlayer, np, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted)
                    return false;

                var be = ba.GetBlockEntity(np) as BEAutoBoxesFiller;

                if (be is not null)
                {
                    // A filler that this display already owns or shares never blocks it.
                    if (be.Owner?.Equals(Pos) == true || be.HasSharer(Pos))
                        continue;

                    // Room exists only if the filler has at least one owner and every owner is a
                    // display whose boxes in this cell stay clear of ours.
                    bool any = false;

                    foreach (var p in be.AllOwners())
                    {
                        if (ba.GetBlockEntity(p)
                            is not BEUniversalDisplay ud) return false; // 持たせる先がいない

                        any = true;

                        var theirs = ud.AutoCollisionAt(np).Concat(ud.OpenPartsIn(np));

                        if (theirs.Any(c => Overlaps(box, c))) return false;
                    }

                    if (!any) return false;

                    continue;
                }

                if (ba.GetBlock(np, BlockLayersAccess.Fluid).Id != 0) return false;

                var nb = ba.GetBlock(np, BlockLayersAccess.SolidBlocks);

                // Air, and blocks whose Replaceable is 6000 or more, count as free space.
                if (nb.Id == 0 || nb.Replaceable >= 6000) continue;

                foreach (var c in OccupiedIn(ba, np, nb, Pos)) if (Overlaps(box, c)) return false;
            }

        return true;
    }

    /// <summary>
    /// The shortest of the three axis overlaps must exceed RoomOverlap. For example, X ranges 0–1
    /// and 0.9–2 overlap by 0.1; if Y and Z overlap more, 0.1 is compared.
    /// </summary>
    private static bool Overlaps(Cuboidf a, Cuboidf b)
    {
        return new[] { Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1),
                        Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1),
                        Math.Min(a.Z2, b.Z2) - Math.Max(a.Z1, b.Z1) }.Min() > RoomOverlap;
    }

    private static Cuboidf[] OccupiedIn(IBlockAccessor ba, BlockPos at, Block block, BlockPos asker)
    {
        // A neighbouring display reports its collision boxes without those it holds for asker, so
        // a display is not blocked by its own boxes. Other blocks use selection boxes, and null
        // becomes an empty array.
        var boxes = ba.GetBlockEntity(at) is BEUniversalDisplay ud
            ? ud.CollisionExcept(asker)
            : block.GetSelectionBoxes(ba, at);
        return boxes ?? Array.Empty<Cuboidf>();
    }

    /// <summary>
    /// Used when a pane closes. It checks the swept portions plus the shut box against other
    /// displays near each cell.
    /// </summary>
    private bool OpenNeighbourInTheWay(int pane)
    {
        var fbg  = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
        var anims = System.Linq.Enumerable.Range(0, fbg.Length).Select(OpenAnimFor).ToArray();

        var pb = (pane < 0 || pane >= anims.Length)
            ? null : PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims);
        var shut = pb?.Shut[pane];
        if (shut is null) return false;

        var portions = pane < pb.Sweep.Length
            ? ArrayExtensions.Append(pb.Sweep[pane], shut).ToArray() : new[] { shut };

        var ba = Api.World.BlockAccessor;

        foreach (var portion in portions)
            foreach (var (xyz, bbox) in AutoBoxes.Cut(Turned(portion)))
            {
                var np = Pos.AddCopy(xyz.Item1, xyz.Item2, xyz.Item3);
                // Reset for each cell, so one display can be tested again for a different cell.
                var seen = new HashSet<BlockPos>();

                // Scans the 3×3×3 block around the cell, because a display's open parts can reach
                // into neighbouring cells.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            var near = ba.GetBlockEntity(np.AddCopy(dx, dy, dz));

                            // A filler is resolved to its owning block entities.
                            IEnumerable<BlockEntity> candidates = near is BEAutoBoxesFiller filler
                                ? filler.AllOwners().Select(p => ba.GetBlockEntity(p))
                                : new[] { near };

                            foreach (var candidate in candidates)
                            {
                                if (candidate is not BEUniversalDisplay ud
                                    || ud.Pos.Equals(Pos) || !seen.Add(ud.Pos)) continue;

                                foreach (var c in ud.AutoCollisionAt(np).Concat(ud.OpenPartsIn(np)))
                                    if (Overlaps(bbox, c)) return true;
                            }
                        }
            }

        return false;
    }
}
