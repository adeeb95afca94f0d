using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UniversalDisplayLib.Reach;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

/// <summary>
/// Container block entity for the Universal Display.
/// </summary>
public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner
{
    /// <summary>Resolves a selection aimed at a guest box (Id "guest:dx,dy,dz:local") to the block behind it: returns true and sets <paramref name="forwarded"/> to a clone at the neighbour with the prefix stripped and HitPosition shifted into the neighbour's local space. Otherwise returns false and leaves <paramref name="forwarded"/> null.</summary>
    public static bool GuestSelection(BlockSelection sel, string boxId, out BlockSelection forwarded)
    {
        forwarded = null;
        string id = boxId ?? sel?.SelectionBoxId;
        if (sel?.Position == null || id == null || !id.StartsWith(GuestBoxPrefix, System.StringComparison.Ordinal)) return false;
        // The search starts after the prefix, so the colon that ends the offset is found rather
        // than one inside the prefix.
        int colon = id.IndexOf(':', GuestBoxPrefix.Length);
        if (colon < 0) return false;
        // The text between the prefix and the next colon must be exactly three invariant-culture
        // integers. "guest:1,0,-1:shelf" gives offset (1,0,-1) and local id "shelf".
        string[] offset = id.Substring(GuestBoxPrefix.Length, colon - GuestBoxPrefix.Length).Split(',');
        if (offset.Length != 3
            || !int.TryParse(offset[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dx)
            || !int.TryParse(offset[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dy)
            || !int.TryParse(offset[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int dz)) return false;
        forwarded = sel.Clone();
        forwarded.Position = sel.Position.AddCopy(dx, dy, dz);
        // HitPosition is block-local, so moving the selection by (dx,dy,dz) means shifting the hit
        // by the opposite amount. A hit at x 1.2 forwarded one block east (dx 1) lands at x 0.2 in
        // the neighbour.
        if (sel.HitPosition != null) forwarded.HitPosition = sel.HitPosition.AddCopy(-dx, -dy, -dz);
        forwarded.SelectionBoxId = id.Substring(colon + 1);
        // The index pointed into this block's box list and means nothing at the neighbour. The box
        // is named by its id from here on.
        forwarded.SelectionBoxIndex = 0;
        return true;
    }

    /// <summary>
    /// The selection actually aimed: converted to its owner block, then forwarded
    /// to the neighbour when it targets a guest box; otherwise passed through.
    /// </summary>
    public static BlockSelection WindowSelection(IBlockAccessor ba, BlockSelection sel)
    {
        // Converting to the owner first means a selection taken on a filler part is read against
        // the owner's boxes before any guest prefix is resolved.
        sel = BlockAutoBoxesFiller.ToOwner(ba, sel);
        return GuestSelection(sel, null, out BlockSelection forwarded) ? forwarded : sel;
    }

    /// <summary>The frame box a player's selection is aimed at: the selection's own box id where it carries one, else the id of the selection box at its index.</summary>
    public string AimedBoxId(BlockSelection sel)
    {
        if (sel == null) return null;
        if (sel.SelectionBoxId != null) return sel.SelectionBoxId;
        Cuboidf[] boxes = GetSelectionBoxes();
        return sel.SelectionBoxIndex >= 0 && sel.SelectionBoxIndex < boxes.Length ? (boxes[sel.SelectionBoxIndex] as CuboidfWithId)?.Id : null;
    }

    /// <summary>Server side only: has every live guest recompute its boxes shortly afterwards.</summary>
    private void FreeGuests()
    {
        if (Api?.Side != EnumAppSide.Server) return;
        foreach (BEUniversalDisplay guest in Guests())
        {
            // The delay lets the host finish its own change before the guests re-cut. The removal
            // check runs again when the callback fires, since the guest may be gone by then.
            if (!guest._removed) guest.RegisterDelayedCallback(_ => { if (!guest._removed) guest.AutoBoxesAngleChanged(); }, 50);
        }
    }

    /// <summary>True when fallback pane content is currently active for <paramref name="pane"/> (flagged fallback AND the block's auto boxes behaviour carries a fallback for it), so the pane logic can use the fallback's animation codes instead of the default.</summary>
    private bool UsesFallback(int pane)
        => pane < paneFallback.Length && paneFallback[pane] && Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane) != null;

    /// <summary>Enumerates the open panes' parts that fall into <paramref name="cell"/>, cut per cell.</summary>
    private IEnumerable<Cuboidf> OpenPartsIn(BlockPos cell)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? System.Array.Empty<FrameBoxGroup>();
        bool[] open = paneStates ?? System.Array.Empty<bool>();
        // With no pane open there is nothing to cut, and the shape measurement is skipped.
        if (Api == null || !open.Contains(true)) yield break;
        string[] anims = Enumerable.Range(0, groups.Length).Select(OpenAnimFor).ToArray();
        PaneBoxes measured = PaneBoxes.For(Api, MeasuredBlock()?.Shape, anims);
        if (measured == null) yield break;
        (int, int, int) offset = (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);
        for (int i = 0; i < open.Length && i < measured.OpenParts.Length; i++)
        {
            if (!open[i]) continue;
            foreach (Cuboidf part in measured.OpenParts[i])
            {
                // Parts are turned to the block's facing before being cut per cell. Only the piece
                // in the asked cell, keyed by its offset from this block, is yielded.
                if (AutoBoxes.Cut(Turned(part)).TryGetValue(offset, out Cuboidf piece)) yield return piece;
            }
        }
    }

    /// <summary>Open animation code for <paramref name="pane"/>: the active fallback's when <see cref="UsesFallback"/>, else the group's. Empty if unknown.</summary>
    private string OpenAnimFor(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? System.Array.Empty<FrameBoxGroup>();
        if (pane < 0 || pane >= groups.Length) return "";
        return UsesFallback(pane) ? Block.GetBehavior<BlockBehaviorUDAutoBoxes>().FallbackFor(pane).Value.Item1 : groups[pane].AnimOpen ?? "";
    }

    /// <summary>Close animation code, likewise fallback-overridden.</summary>
    private string CloseAnimFor(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? System.Array.Empty<FrameBoxGroup>();
        if (pane < 0 || pane >= groups.Length) return "";
        // A fallback without a close animation falls back to the group's own close.
        return UsesFallback(pane) ? Block.GetBehavior<BlockBehaviorUDAutoBoxes>().FallbackFor(pane).Value.Item2 ?? groups[pane].AnimClose : groups[pane].AnimClose;
    }

    /// <summary>Every animation a pane may play: open, close, and the fallback's open and (if any) close.</summary>
    private IEnumerable<string> AllAnimsFor(int pane)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? System.Array.Empty<FrameBoxGroup>();
        if (pane < 0 || pane >= groups.Length) yield break;
        yield return groups[pane].AnimOpen;
        yield return groups[pane].AnimClose;
        (string anim, string animClose)? fallback = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane);
        if (fallback == null) yield break;
        yield return fallback.Value.anim;
        if (fallback.Value.animClose != null) yield return fallback.Value.animClose;
    }

    /// <summary>Server side: picks one (or, with <paramref name="several"/>, two to four) filled bottom slots with nothing stacked above them and marks them floating for the clients; after <paramref name="floatMs"/> each lands in turn with a thud, staggered, and the last one clears the mark.</summary>
    public bool HauntFloat(System.Random rnd, int floatMs, bool several = false)
    {
        if (_removed || _floatSlotServer != null || Api?.Side != EnumAppSide.Server) return false;
        List<string> filled = SlotsSnapshot().Where(kv => !kv.Value.Empty).Select(kv => kv.Key).ToList();
        List<string> tops = filled.Where(id =>
        {
            DisplaySlotId loc = DisplaySlotId.Decode(id);
            // Only ground-level slots (Y 0 or less) with no other filled slot in the same surface
            // column may float. That keeps a stack from rising out from under items resting on it.
            if (loc == null || loc.Y > 0 ||
                       filled.Any(other => other != id
                           && DisplaySlotId.Decode(other) is { } o && o.SurfaceIndex == loc.SurfaceIndex && o.X == loc.X && o.Z == loc.Z)) return false;
            return true;
        }).ToList();
        if (tops.Count == 0) return false;
        // With several, 2 + Next(3) asks for 2 to 4 slots, capped at the number of candidates. The
        // random-key sort shuffles before taking.
        List<string> chosen = tops.OrderBy(_ => rnd.Next()).Take(several ? System.Math.Min(tops.Count, 2 + rnd.Next(3)) : 1).ToList();
        // The chosen ids are joined with '|' into one synced field, and the non-null field also
        // blocks a second float from starting. _floatSeq changes on every float so clients can
        // tell a new float from a resend and reseed the tilt.
        _floatSlotServer = string.Join("|", chosen);
        _floatSeq++; _floatMsServer = floatMs;
        MarkDirty(true);
        for (int i = 0; i < chosen.Count; i++)
        {
            bool last = i == chosen.Count - 1;
            // Landings are FloatStaggerMs apart. Only the last one clears the mark, so the earlier
            // slots are still listed while they land.
            RegisterDelayedCallback(_ => { if (last) { _floatSlotServer = null; MarkDirty(true); } Api.World.PlaySoundAt(new AssetLocation("game:sounds/thud"), Pos.X + .5, Pos.Y + .5, Pos.Z + .5, null, true, 16, .8f); }, floatMs + i * FloatStaggerMs);
        }
        return true;
    }

    /// <summary>Client side: starts the float render of a slot's stack, with a tilt derived from position, slot and sequence, and marks the block dirty so the static model leaves that slot out meanwhile.</summary>
    private void StartFloat(string slotId, int ms, int seq)
    {
        // A slot that is already floating is ignored, so repeated syncs of the same float don't
        // start a second renderer.
        if (capi == null || _removed || _floatingSlots.ContainsKey(slotId) || inv?.Api == null) return;
        inv.ResolveBlocksOrItems();
        if (!inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) || slot == null || slot.Empty || slot.Itemstack.Collectible?.Code == null) return;
        DisplayableAttributes idisp = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, DisplayCategoryFor(slotId));
        MeshData mesh = GetCachedItemMesh(slot) ?? (idisp == null ? null : GetOrCreateItemMesh(slot, idisp));
        float[] matrix = BuildSlotMatrix(slotId, slot, out DisplayableAttributes disp);
        if (mesh == null || matrix == null) return;
        // FNV-1a over position, slot and sequence gives each float a tilt that every client
        // computes alike without syncing it. angle is 0..60, so the tilt runs from 3 to 9 degrees.
        uint h = 2166136261;
        string s = Pos.X + "," + Pos.Y + "," + Pos.Z + "|" + slotId + "|" + seq;
        for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
        int angle = (int)(h % 61);
        if (!FloatingItemRenderer.TryStart(capi, this, slotId, slot.Itemstack, mesh, matrix, ms, 3f + angle / 10f)) return;
        // The slot is registered only after TryStart succeeds. Otherwise the static model would
        // leave out a slot that nothing is drawing.
        _floatingSlots[slotId] = 0;
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    /// <summary>Ends a slot's float; the dirty mark lets the static model draw the slot again.</summary>
    internal void EndFloat(string slotId)
    {
        if (!_floatingSlots.TryRemove(slotId, out _) || capi == null || _removed) return;
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    /// <summary>The stack held in a slot, or null.</summary>
    internal ItemStack StackIn(string slotId) => inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot slot) ? slot?.Itemstack : null;

    /// <summary>True once the display was removed.</summary>
    internal bool IsGone => _removed;

    /// <summary>Live server displays in the same dimension within <paramref name="range"/> blocks of <paramref name="pos"/>.</summary>
    public static List<BEUniversalDisplay> ServerWindowsNear(BlockPos pos, int range)
    {
        var near = new List<BEUniversalDisplay>();
        foreach (BEUniversalDisplay o in LiveServerInstances.Keys)
        {
            // The distance is compared only between displays in the same dimension, because their
            // coordinates are otherwise unrelated.
            if (o._removed || o.Pos == null || o.Pos.dimension != pos.dimension) continue;
            int dx = o.Pos.X - pos.X, dy = o.Pos.Y - pos.Y, dz = o.Pos.Z - pos.Z;
            // The squared distance is compared, so range forms a sphere. A range of 8 accepts
            // offset (4,4,4), since 48 ≤ 64.
            if (dx * dx + dy * dy + dz * dz <= range * range) near.Add(o);
        }
        return near;
    }

    /// <summary>A haunt rattling a closed pane: shakes it open and shut <paramref name="flaps"/> times at sub-second cadence, ending shut with the slam.</summary>
    public bool HauntRattle(System.Random rnd, int flaps)
    {
        FrameBoxGroup[] groups;
        if (_haunted || _removed || Api is not ICoreServerAPI || !CanOpen || (groups = SurfaceBehavior?.FrameBoxGroups) == null) return false;
        // Pane states shorter than the block's groups are padded first so indexing by group number
        // stays in range.
        if (paneStates.Length < groups.Length) ClampPaneStatesToBlock();
        int[] closed = Enumerable.Range(0, System.Math.Min(groups.Length, paneStates.Length)).Where(i => !string.IsNullOrEmpty(groups[i].AnimOpen) && !paneStates[i]).ToArray();
        if (closed.Length == 0) return false;
        int pane = closed[rnd.Next(closed.Length)];
        (string anim, string animClose)? fb = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane);
        // The pane's own open animation is preferred. The fallback is used only when the default
        // has no room, and the choice is stored so the open and close animation lookups stay
        // consistent.
        if (HasRoomToOpen(pane, groups[pane].AnimOpen)) SetFallback(pane, false);
        else if (fb != null && HasRoomToOpen(pane, fb.Value.anim)) SetFallback(pane, true);
        else return false;
        _haunted = true;
        _rattle = true;
        // Each flap is one open step and one close step. The steps alternate from open, so an even
        // count ends shut.
        RattleStep(rnd, pane, 0, flaps * 2);
        return true;
    }

    private void RattleStep(System.Random rnd, int pane, int step, int steps)
    {
        if (_removed) return;
        bool open = step % 2 == 0;
        // Someone else changed the pane, or a neighbour is in the way of closing: give up.
        if (pane >= paneStates.Length || paneStates[pane] != !open || (!open && OpenNeighbourInTheWay(pane)))
        {
            _haunted = false;
            // _rattle stays set for a short time after the rattle ends so the last animation and
            // sounds can finish under it.
            RegisterDelayedCallback(_ => _rattle = false, 600);
            return;
        }
        SetHauntedPane(pane, open);
        double x = Pos.X + .5, y = Pos.Y + .5, z = Pos.Z + .5;
        bool final = step == steps - 1;
        // Middle closes give a soft, randomly pitched knock, and only the final close plays the
        // full slam.
        if (!open && !final) Api.World.PlaySoundAt(new AssetLocation(SlamSound), x, y, z, null, SlamBodyPitch + (float)rnd.NextDouble() * 0.2f, 24, .7f);
        if (final)
        {
            PlaySlam(Api.World, x, y, z, SlamSound, SlamSnap, bodyPitch: SlamBodyPitch, bodyCopies: 4, snapCopies: 2);
            _haunted = false;
            RegisterDelayedCallback(_ => _rattle = false, 600);
            // The block's "open" variant is reset only once no sealing pane is left open.
            if (Block?.Variant["state"] == "open" && !IsAnySealingPaneOpen) SyncStateVariant();
        }
        else RegisterDelayedCallback(_ => RattleStep(rnd, pane, step + 1, steps), rnd.Next(180, 321));
    }

    /// <summary>A haunt forcing a door: a closed pane is opened server side, then slammed shut once its open animation has played and <paramref name="openMs"/> has passed.</summary>
    public bool Haunt(System.Random rnd, int openMs)
    {
        FrameBoxGroup[] groups;
        if (_haunted || _removed || Api is not ICoreServerAPI || !CanOpen || (groups = SurfaceBehavior?.FrameBoxGroups) == null) return false;
        if (paneStates.Length < groups.Length) ClampPaneStatesToBlock();
        int[] closed = Enumerable.Range(0, System.Math.Min(groups.Length, paneStates.Length)).Where(i => !string.IsNullOrEmpty(groups[i].AnimOpen) && !paneStates[i]).ToArray();
        if (closed.Length == 0) return false;
        int pane = closed[rnd.Next(closed.Length)];
        (string anim, string animClose)? fb = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(pane);
        if (HasRoomToOpen(pane, groups[pane].AnimOpen)) SetFallback(pane, false);
        else if (fb != null && HasRoomToOpen(pane, fb.Value.anim)) SetFallback(pane, true);
        else return false;
        _haunted = true;
        _hauntOpenPane = pane;
        SetHauntedPane(pane, true);
        // The wait is measured from the open animation at haunt speed, then openMs is added, so
        // the slam comes only after the door has fully swung open and stayed open.
        int openAnimMs = (int)(AnimSeconds(OpenAnimFor(pane), HauntOpenSpeedFactor) * 1000);
        RegisterDelayedCallback(_ => HauntSlam(pane, 0), openAnimMs + openMs);
        return true;
    }

    /// <summary>Plays a slam: <paramref name="bodyCopies"/> copies of the body sound and <paramref name="snapCopies"/> copies of the snap sound at its own pitch.</summary>
    public static void PlaySlam(IWorldAccessor world, double x, double y, double z, string body, (string snap, float pitch) snap, float bodyPitch = .7f, int bodyCopies = 2, int snapCopies = 1, float volume = 1f)
    {
        var bodyLoc = new AssetLocation(body);
        var snapLoc = new AssetLocation(snap.snap);
        for (int i = 0; i < bodyCopies; i++) world.PlaySoundAt(bodyLoc, x, y, z, null, bodyPitch, 48, volume);
        for (int i = 0; i < snapCopies; i++) world.PlaySoundAt(snapLoc, x, y, z, null, snap.pitch, 48, volume);
    }

    /// <summary>The slam's snap sound and pitch.</summary>
    public static (string snap, float pitch) SlamSnap => (SlamSound, 1.3f);

    /// <summary>Force-closes the pane and plays the slam once the close animation would have finished. Retries up to five times, a second apart, while an open neighbour is in the way.</summary>
    private void HauntSlam(int pane, int tries)
    {
        if (_removed) return;
        // If the pane was closed in the meantime, the haunt simply ends without a slam.
        if (pane >= paneStates.Length || !paneStates[pane]) { _haunted = false; _hauntOpenPane = -1; return; }
        if (OpenNeighbourInTheWay(pane))
        {
            // Retries end after five, one second apart, so a neighbour left open can't keep the
            // haunt alive forever.
            if (tries < 5) RegisterDelayedCallback(_ => HauntSlam(pane, tries + 1), 1000);
            else { _haunted = false; _hauntOpenPane = -1; }
            return;
        }
        // _slamFast stays set long enough for the close to play at slam speed, then clears.
        _slamFast = true;
        _hauntOpenPane = -1;
        SetHauntedPane(pane, false);
        _haunted = false;
        RegisterDelayedCallback(_ => _slamFast = false, 1500);
        double x = Pos.X + .5, y = Pos.Y + .5, z = Pos.Z + .5;
        // The slam sound waits until the close animation at speed 5 finishes, capped at one
        // second.
        int slamMs = (int)System.Math.Clamp(AnimSeconds(CloseAnimFor(pane), SlamSpeedFactor) * 1000, 0, 1000);
        RegisterDelayedCallback(_ => PlaySlam(Api.World, x, y, z, SlamSound, SlamSnap, bodyPitch: SlamBodyPitch, bodyCopies: 4, snapCopies: 2), slamMs);
        if (Block?.Variant["state"] == "open" && !IsAnySealingPaneOpen) SyncStateVariant();
    }

    /// <summary>True when at least one pane changed against <paramref name="before"/> and none of the changed panes seals the room.</summary>
    private bool ChangedPanesAreSolid(bool[] before)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
        if (groups == null || paneStates == null) return false;
        bool changed = false;
        for (int i = 0; i < paneStates.Length && i < groups.Length; i++)
        {
            // A missing or shorter before array counts as closed for those panes.
            bool wasOpen = before != null && i < before.Length && before[i];
            if (wasOpen == paneStates[i]) continue;
            // Any changed pane that seals the room makes the whole change count as not solid.
            if (groups[i].SealsRoom) return false;
            changed = true;
        }
        return changed;
    }

    /// <summary>Client side: plays a long hinge creak for a haunted pane, skipping its lead-in, and stops it once the pane's open animation would have ended.</summary>
    private void PlayHauntCreak(int pane)
    {
        if (capi == null || Pos == null) return;
        string[] pool = { "woodcreak_long1", "woodcreak_long2", "woodcreak_long3" };
        ILoadedSound sound = capi.World.LoadSound(new SoundParams
        {
            Location = new AssetLocation("game:sounds/block/creak/" + pool[capi.World.Rand.Next(pool.Length)]),
            Position = new Vec3f(Pos.X + .5f, Pos.Y + .5f, Pos.Z + .5f),
            DisposeOnFinish = true,
            Range = 24f,
            Volume = 1f,
            Pitch = 0.95f + (float)capi.World.Rand.NextDouble() * 0.1f
        });
        if (sound == null) return;
        StopHauntCreak();
        sound.Start();
        // Some sound backends may reject seeking, so a failure here just plays the creak from the
        // start.
        try { sound.PlaybackPosition = SqueakLeadInSeconds; }
        catch { }
        _creak = sound;
        _creakPane = pane;
        // The stop time is worked out in a callback one tick later. Presumably that lets the
        // pane's fallback flag arrive first so the right animation is measured; the code itself
        // does not show this.
        capi.Event.RegisterCallback(_ =>
        {
            float speed = (UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f) * HauntOpenSpeedFactor;
            int stopMs = (int)(AnimSeconds(OpenAnimFor(pane), speed) * 1000) + SqueakGraceMs;
            // The _creak == sound check keeps this callback from stopping a newer creak that
            // replaced this one. The stop comes no sooner than FloatStaggerMs.
            capi.Event.RegisterCallback(__ => { if (_creak == sound) StopHauntCreak(); }, System.Math.Max(FloatStaggerMs, stopMs));
        }, 0);
    }

    /// <summary>Client side: plays a short swoosh for a snapping pane and fades it out when the close animation would have ended.</summary>
    private void PlaySnapSwoosh(int pane)
    {
        if (capi == null || Pos == null) return;
        ILoadedSound sound = capi.World.LoadSound(new SoundParams
        {
            Location = new AssetLocation("game:sounds/effect/swoosh"),
            Position = new Vec3f(Pos.X + .5f, Pos.Y + .5f, Pos.Z + .5f),
            DisposeOnFinish = true,
            Range = 24f,
            Volume = 1f,
            Pitch = 1.3f
        });
        if (sound == null) return;
        sound.Start();
        float speed = (UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f) * SlamSpeedFactor;
        // The fade starts at least 60 ms and at most one second after the sound begins, even if
        // the animation length is odd or missing.
        int stopMs = (int)System.Math.Clamp(AnimSeconds(CloseAnimFor(pane), speed) * 1000, 60, 1000);
        capi.Event.RegisterCallback(_ =>
        {
            if (sound.IsDisposed) return;
            sound.FadeOutAndStop(0.03f);
            capi.Event.RegisterCallback(__ => { if (!sound.IsDisposed) sound.Dispose(); }, 150);
        }, stopMs);
    }

    /// <summary>Fades out and disposes the current haunt creak, if any.</summary>
    private void StopHauntCreak()
    {
        ILoadedSound sound = _creak;
        // The field is cleared before fading so a late stop callback can't match and stop a creak
        // started after this one.
        _creak = null;
        _creakPane = -1;
        if (sound != null && !sound.IsDisposed)
        {
            sound.FadeOutAndStop(0.08f);
            // Dispose is delayed until the fade has run, and skipped if DisposeOnFinish already
            // freed the sound.
            capi?.Event.RegisterCallback(_ => { if (!sound.IsDisposed) sound.Dispose(); }, 200);
        }
    }

    /// <summary>Server side: plays a random wood creak at the display, a short one four times in ten.</summary>
    public bool HauntCreak(System.Random rnd)
    {
        if (_removed || Api is not ICoreServerAPI || !CanOpen) return false;
        string[] pool = rnd.Next(10) < 4
            ? new[] { "woodcreak_1", "woodcreak_2", "woodcreak_3", "woodcreak_4" }
            : new[] { "woodcreak_long1", "woodcreak_long2", "woodcreak_long3" };
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/creak/" + pool[rnd.Next(pool.Length)]), Pos.X + .5, Pos.Y + .5, Pos.Z + .5, null, 0.85f + (float)rnd.NextDouble() * 0.25f, 20, .8f);
        return true;
    }

    /// <summary>One animation's play time in seconds at the given speed: frames / 30 fps / speed; 0.5s fallback when the asset or code can't be read.</summary>
    private float AnimSeconds(string code, float speed)
    {
        if (string.IsNullOrEmpty(code) || speed <= 0 || Api == null) return 0.5f;
        var loc = Block?.Shape?.Base?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
        Shape shape = loc == null ? null : Api.Assets.TryGet(loc, true)?.ToObject<Shape>();
        Animation anim = shape?.Animations?.FirstOrDefault(a => a.Code == code);
        // At 30 fps and speed 1, 45 frames take 1.5 s; at speed 5 they take 0.3 s.
        return anim == null ? 0.5f : anim.QuantityFrames / 30f / speed;
    }

    /// <summary>Sets a pane and pushes the change: collision boxes, meshes, client sync and listeners.</summary>
    private void SetHauntedPane(int index, bool open)
    {
        paneStates[index] = open;
        AutoBoxesAngleChanged();
        MarkMeshesDirty();
        MarkDirty(true);
        RaisePaneChanged(this, index, open);
    }

    public static event System.Action<BEUniversalDisplay, int, bool> PaneChanged;

    private static void RaisePaneChanged(BEUniversalDisplay be, int pane, bool open)
    {
        if (PaneChanged == null) return;
        // Each listener is called on its own so that one throwing listener doesn't stop the others
        // from hearing the change.
        foreach (System.Action<BEUniversalDisplay, int, bool> handler in PaneChanged.GetInvocationList()) // one faulting consumer must not deafen the rest
        {
            try { handler(be, pane, open); }
            catch (System.Exception ex) { be.Api?.Logger.Error("[UniversalDisplayLib] a PaneChanged listener failed: {0}", ex); }
        }
    }

    /// <summary>Plays the first changed pane's own open/close sound if it has one, else the shared slide sound.</summary>
    private void PlayOpenCloseSound(bool[] before)
    {
        FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? System.Array.Empty<FrameBoxGroup>();
        // Only the first changed pane decides. Its own sound is played if set, and otherwise the
        // loop breaks to the shared slide sound.
        for (int i = 0; i < paneStates.Length && i < groups.Length; i++)
        {
            bool wasOpen = before != null && i < before.Length && before[i];
            if (wasOpen == paneStates[i]) continue;
            string sound = paneStates[i] ? groups[i].OpenSound : groups[i].CloseSound;
            if (!string.IsNullOrWhiteSpace(sound)) { soundHandler?.PlayPaneSound(sound); return; }
            break;
        }
        soundHandler?.PlaySlideSound(ChangedPanesAreSolid(before));
    }

    /// <summary>Localized open/closed line: the first group's own state names where any are set, else plain "Open"/"Closed".</summary>
    private string StateLine()
    {
        FrameBoxGroup labelled = (SurfaceBehavior?.FrameBoxGroups ?? System.Array.Empty<FrameBoxGroup>()).FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.OpenState) || !string.IsNullOrWhiteSpace(g.ClosedState));
        // With no labelled group, "Open" counts sealing panes only, while labels count any open
        // pane.
        if (labelled == null) return IsAnySealingPaneOpen ? Lang.Get("Open") : Lang.Get("Closed");
        bool anyOpen = paneStates != null && paneStates.Any(s => s);
        string state = anyOpen ? labelled.OpenState : labelled.ClosedState;
        return Lang.Get(!string.IsNullOrWhiteSpace(state) ? state : anyOpen ? "Open" : "Closed");
    }
}
