/*
 * Keeps construction sites in a map keyed by ordinal site id, with a generation counter, and
 * writes each accepted change through the persist callback before adopting it. Every mutating
 * method copies the whole map, applies one change, checks it, and passes the copy to Publish,
 * which serializes the full save at the next generation, calls persist, and only then swaps the
 * map in. Reads hand out protobuf deep clones, so callers cannot alter stored state. Recover
 * methods replay payment and return checkpoints and throw InvalidDataException on conflict, while
 * the Try methods return false instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

sealed class ConstructionSiteRegistry
{
    /// <summary>
    /// Receives the complete serialized save on every publish. It runs before any field changes, so
    /// if it throws, sites and generation keep their old values.
    /// </summary>
    private readonly Action<byte[]> persist;
    /// <summary>
    /// Counts successful publishes from the loaded save; each write stores generation + 1, and
    /// writers refuse at long.MaxValue so the counter cannot wrap.
    /// </summary>
    private long generation;
    /// <summary>
    /// Replaced wholesale by Publish and never edited in place; the ordinal comparer treats ids
    /// that differ only by case as different sites.
    /// </summary>
    private Dictionary<string, ConstructionSiteState> sites = new(StringComparer.Ordinal);
    /// <summary>
    /// True only while Publish is running; mutating methods refuse to start while it is set.
    /// </summary>
    private bool committing;

    internal int Count => sites.Count;
    internal long Generation => generation;

    /// <summary>
    /// A null save starts an empty registry at generation 0. A save that fails Validate throws
    /// instead of starting empty, so a later Publish cannot overwrite the stored data.
    /// </summary>
    internal ConstructionSiteRegistry(byte[] saved, Action<byte[]> persist)
    {
        this.persist = persist ?? throw new ArgumentNullException(nameof(persist));
        if (saved == null) return;
        using MemoryStream stream = new(saved, false);
        ConstructionWorldSave data = ProtoBuf.Serializer.Deserialize<ConstructionWorldSave>(stream);
        if (!Validate(data)) throw new InvalidDataException("Invalid construction save; refusing to overwrite it.");
        // Validate has already rejected duplicate ids, so ToDictionary cannot fail on a repeated
        // key here.
        sites = data.Sites.ToDictionary(s => s.SiteId, StringComparer.Ordinal);
        generation = data.Generation;
    }

    /// <summary>
    /// Returns a detached deep clone, or null when the id is unknown.
    /// </summary>
    internal ConstructionSiteState? Find(string id) =>
        sites.TryGetValue(id, out ConstructionSiteState? site)
            ? ProtoBuf.Serializer.DeepClone(site)
            : null;
    /// <summary>
    /// Clones every site; the order follows dictionary enumeration and carries no meaning.
    /// </summary>
    internal ConstructionSiteState[] Snapshot() =>
        sites.Values.Select(s => ProtoBuf.Serializer.DeepClone(s)).ToArray();
    /// <summary>
    /// True only when the site exists and currently carries a Refund record.
    /// </summary>
    internal bool HasReturn(string id) =>
        sites.TryGetValue(id, out ConstructionSiteState? site) && site.Refund != null;

    /// <summary>
    /// Accepts only brand-new sites: the candidate must be valid, at revision 0, and use an unused
    /// id. It clashes with a stored site in the same dimension that still reserves its origin when
    /// the two share the exact origin or any placement cell. A candidate without Placement is
    /// checked by origin alone. A completed site at the same origin no longer blocks placement.
    /// </summary>
    internal bool CanPlace(ConstructionSiteState? candidate)
    {
        if (!ValidSite(candidate) || candidate!.Revision != 0 || sites.ContainsKey(candidate.SiteId))
            return false;
        // Null when the candidate has no Placement, which skips the cell-overlap test below.
        HashSet<BlockPos>? cells = candidate.Placement?.Positions(candidate).ToHashSet();
        return !sites.Values.Any(s => ReservesOrigin(s)
            && s.Dimension == candidate.Dimension
            && ((s.X == candidate.X && s.Y == candidate.Y && s.Z == candidate.Z)
                || (cells != null && s.Placement != null && s.Placement.Positions(s).Any(cells.Contains))));
    }
    /// <summary>
    /// Replays the initial placement payment. After must be a placement at revision 0 whose
    /// receipts are all prepaid.
    /// </summary>
    internal void RecoverPaidPlacement(ConstructionPaymentCheckpoint payment)
    {
        ConstructionSiteState after = payment.After;
        if (!payment.Placement || after.Placement == null || after.Revision != 0 || after.Built.Any(r => !r.Prepaid))
            throw new InvalidDataException("Invalid paid placement recovery.");
        // The site was already stored before the checkpoint was replayed. It must keep the same
        // placement and still hold every paid receipt, and then nothing is written.
        if (sites.TryGetValue(after.SiteId, out ConstructionSiteState? current))
        {
            if (!SamePlacement(current, after) || after.Built.Any(old =>
                !current.Built.Any(now => SamePayment(old, now))))
                throw new InvalidDataException("Paid placement conflicts with existing construction.");
            return;
        }
        // An expected revision of -1 is how TryCommit accepts a site that does not exist yet, and
        // it requires the candidate to be at revision 0.
        if (!CanPlace(after) || !TryCommit(after, -1))
            throw new InvalidDataException("Paid placement cannot be recovered safely.");
    }
    /// <summary>
    /// Replays one paid stage. The final receipt of After is the stage being paid for, and Before
    /// is the state the payment was taken from.
    /// </summary>
    internal void RecoverPaidStage(ConstructionPaymentCheckpoint payment)
    {
        if (committing || generation == long.MaxValue)
            throw new InvalidOperationException("Construction registry cannot recover payment now.");
        ConstructionSiteState before = payment.Before,
            after = payment.After;
        // Enumerable.Last throws InvalidOperationException if After has no receipts.
        ConstructionStageReceipt added =
            after.Built.Last();
        ConstructionSiteState recovered;
        // The stored site must still match Before's placement and hold all of Before's receipts,
        // or the payment cannot be tied to it.
        if (sites.TryGetValue(after.SiteId, out ConstructionSiteState? current))
        {
            if (!SamePlacement(current, before) || before.Built.Any(old =>
                !current.Built.Any(now => SamePayment(old, now))))
                throw new InvalidDataException(
                    "Paid construction source conflicts with the world.");
            // If the stage is already recorded with an identical payment, the checkpoint was
            // applied earlier and this is a no-op. A different payment for the same stage is
            // rejected.
            ConstructionStageReceipt? existing =
                current.Built.FirstOrDefault(r => r.StageCode == added.StageCode);
            if (existing != null)
            {
                if (!SamePayment(existing, added))
                    throw new InvalidDataException(
                        "Construction stage has two different payments.");
                return;
            }
            // Works on a clone so a failed check leaves the stored site unchanged. The stage is
            // only appended when it is the site's next stage.
            recovered = ProtoBuf.Serializer.DeepClone(current);
            if (recovered.NextStage()?.Code != added.StageCode
                || !recovered.TryRecordStage(recovered.Revision, added))
                throw new InvalidDataException(
                    "Paid construction stage cannot be safely resumed.");
            // Keeps the stored wear stamp when it has one and takes After's only when it is
            // missing.
            recovered.NativeWearLastDecayDays ??= after.NativeWearLastDecayDays;
        }
        else recovered = ProtoBuf.Serializer.DeepClone(after);
        Dictionary<string, ConstructionSiteState> next =
            new(sites, StringComparer.Ordinal) { [recovered.SiteId] = recovered };
        // Checks the whole resulting map, so the recovered site must be valid and must not take an
        // origin that another site already reserves.
        if (!Validate(new ConstructionWorldSave { Sites = next.Values.ToList() }))
            throw new InvalidDataException(
                "Recovered paid construction overlaps another saved site.");
        Publish(next);
    }
    /// <summary>
    /// Merges startup return checkpoints into the map. Each site may appear once, and no output
    /// entity id may appear in two checkpoints.
    /// </summary>
    internal void RecoverConfirmedReturns(
        IEnumerable<ConstructionReturnCheckpoint> checkpoints)
    {
        if (committing) throw new InvalidOperationException(
            "Construction registry is being committed.");
        Dictionary<string, ConstructionSiteState> next =
            new(sites, StringComparer.Ordinal);
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<long> outputs = new();
        bool changed = false;
        foreach (ConstructionReturnCheckpoint checkpoint in checkpoints)
        {
            ConstructionSiteState site = checkpoint.Site;
            if (!ValidSite(site) || site.Refund == null || !ids.Add(site.SiteId))
                throw new InvalidDataException(
                    "Conflicting construction return checkpoints.");
            if (site.Refund.Batch.Entities.Any(entity => !outputs.Add(entity.EntityId)))
                throw new InvalidDataException(
                    "Construction returns share native output identities.");
            if (next.TryGetValue(site.SiteId, out ConstructionSiteState? saved))
            {
                // Orders the stored and checkpoint copies by revision. On a tie, the stored copy
                // counts as the older one.
                ConstructionSiteState older = saved.Revision <= site.Revision
                    ? saved : site, newer = ReferenceEquals(older, saved) ? site : saved;
                // Rejects regression: placement must match, the phase cannot go back, the
                // completion operation id is fixed once the site leaves Building, and every older
                // receipt must survive.
                if (!SamePlacement(older, newer)
                    || newer.Phase < older.Phase
                    || (older.Phase != ConstructionCompletionPhase.Building
                        && older.CompletionOperationId != newer.CompletionOperationId)
                    || older.Built.Any(old => !newer.Built.Any(receipt => SamePayment(old, receipt))))
                    throw new InvalidDataException(
                        "Construction return source differs from saved construction.");
                if (older.Refund != null)
                {
                    // Cloned because the phase and batch may be rewritten below for comparison
                    // only.
                    ConstructionRefundState old = ProtoBuf.Serializer.DeepClone(older.Refund);
                    if (newer.Refund == null || !SameRefundSource(older, newer))
                        throw new InvalidDataException(
                            "Construction return cannot be undone on startup.");
                    // A jump from Prepared straight to Complete is compared as though the older
                    // refund were Delivered with a Batch.Copy(false), so CanFollow judges it
                    // against that intermediate step.
                    if (old.Phase == ConstructionRefundPhase.Prepared
                        && newer.Refund.Phase == ConstructionRefundPhase.Complete)
                    {
                        old.Phase = ConstructionRefundPhase.Delivered;
                        old.Batch = old.Batch.Copy(false);
                    }
                    if (!newer.Refund.CanFollow(old))
                        throw new InvalidDataException(
                            "Construction return identity or delivery regressed.");
                }
                // Equal revisions must serialize to identical bytes; the same revision with
                // different contents is treated as corruption.
                if (saved.Revision == site.Revision)
                {
                    using MemoryStream first = new();
                    using MemoryStream second = new();
                    ProtoBuf.Serializer.Serialize(first, saved);
                    ProtoBuf.Serializer.Serialize(second, site);
                    if (!first.ToArray().AsSpan().SequenceEqual(second.ToArray()))
                        throw new InvalidDataException(
                            "Equal construction revisions have different contents.");
                }
                // Only a strictly newer checkpoint replaces the stored site. For example, a stored
                // revision 4 against a checkpoint at revision 3 passes the checks above and is
                // then skipped.
                if (saved.Revision >= site.Revision) continue;
            }
            next[site.SiteId] = ProtoBuf.Serializer.DeepClone(site);
            changed = true;
        }
        // Runs even when nothing changed, so overlapping checkpoints still fail.
        if (!Validate(new ConstructionWorldSave { Sites = next.Values.ToList() }))
            throw new InvalidDataException(
                "Recovered construction returns overlap another site.");
        // Publishes only on a real change, so replaying already-applied checkpoints leaves the
        // generation alone.
        if (changed)
        {
            if (generation == long.MaxValue)
                throw new InvalidDataException("Construction generation exhausted.");
            Publish(next);
        }
    }
    /// <summary>
    /// Optimistic update: expectedRevision is the revision the caller read, or -1 for a new site,
    /// and the candidate must be exactly one higher. For example, stored revision 5 with expected 5
    /// accepts a candidate at 6 and rejects one at 7.
    /// </summary>
    internal bool TryCommit(ConstructionSiteState? candidate, long expectedRevision)
    {
        if (committing || !ValidSite(candidate) || generation == long.MaxValue) return false;
        ConstructionSiteState? current = sites.GetValueOrDefault(candidate!.SiteId);
        if (current == null && !CanPlace(candidate)) return false;
        // With an existing refund, the candidate must keep a refund that CanFollow it and must be
        // otherwise identical. A refund can only start as Prepared on an existing site with an
        // unchanged phase and receipt count. The phase may rise by at most one, and receipts are
        // only ever added.
        if ((current?.Revision ?? -1) != expectedRevision
            || candidate.Revision != expectedRevision + 1
            || current != null && !SamePlacement(current, candidate)
            || current?.Refund != null
                && (candidate.Refund == null || !candidate.Refund.CanFollow(current.Refund)
                    || !SameRefundSource(current, candidate))
            || current?.Refund == null && candidate.Refund != null
                && (current == null || candidate.Refund.Phase != ConstructionRefundPhase.Prepared
                    || candidate.Phase != current.Phase
                    || candidate.Built.Count != current.Built.Count)
            || current != null && current.Phase != ConstructionCompletionPhase.Building
                && current.CompletionOperationId != candidate.CompletionOperationId
            || current != null && (candidate.Phase < current.Phase
                || candidate.Phase > current.Phase + 1
                || candidate.Built.Count < current.Built.Count
                || current.Built.Any(old => !candidate.Built.Any(next => SamePayment(old, next)))))
            return false;
        // Stops the candidate from taking an origin already reserved by a different site, which
        // Validate would reject when the save is reloaded.
        if (ReservesOrigin(candidate) && sites.Values.Any(s =>
            ReservesOrigin(s) && s.SiteId != candidate.SiteId
                && s.X == candidate.X && s.Y == candidate.Y && s.Z == candidate.Z
                && s.Dimension == candidate.Dimension)) return false;
        // Stores a clone so later changes the caller makes to its candidate do not reach the
        // registry.
        Dictionary<string, ConstructionSiteState> next = new(sites, StringComparer.Ordinal)
        { [candidate.SiteId] = ProtoBuf.Serializer.DeepClone(candidate) };
        Publish(next);
        return true;
    }
    /// <summary>
    /// Removes a site when its stored revision matches expectedRevision; phase and refund state are
    /// not checked here.
    /// </summary>
    internal bool TryRetireConfirmed(string siteId, long expectedRevision)
    {
        if (committing || generation == long.MaxValue
            || !sites.TryGetValue(siteId, out ConstructionSiteState? current)
            || current.Revision != expectedRevision) return false;
        Dictionary<string, ConstructionSiteState> next =
            new(sites, StringComparer.Ordinal);
        next.Remove(siteId);
        Publish(next);
        return true;
    }
    /// <summary>
    /// Replaces a site with an undo state that ConstructionUndo.Matches accepts against the stored
    /// site. Unlike TryCommit, it imposes no revision + 1 rule of its own.
    /// </summary>
    internal bool TryUndoCommit(
        ConstructionSiteState candidate, long expectedRevision)
    {
        if (committing || generation == long.MaxValue
            || !sites.TryGetValue(candidate.SiteId, out ConstructionSiteState? current)
            || current.Revision != expectedRevision || !ValidSite(candidate)
            || !ConstructionUndo.Matches(current, candidate))
            return false;
        Publish(new Dictionary<string, ConstructionSiteState>(sites, StringComparer.Ordinal)
            { [candidate.SiteId] = ProtoBuf.Serializer.DeepClone(candidate) });
        return true;
    }
    /// <summary>
    /// Replays a confirmed undo. Before must still describe the stored site's placement.
    /// </summary>
    internal void RecoverPaidUndo(ConstructionPaymentCheckpoint payment)
    {
        if (!payment.Undo || !ConstructionUndo.Matches(payment.Before, payment.After)
            || committing || generation == long.MaxValue)
            throw new InvalidDataException("Invalid confirmed construction undo.");
        if (!sites.TryGetValue(payment.Before.SiteId, out ConstructionSiteState? current)
            || !SamePlacement(current, payment.Before))
            throw new InvalidDataException(
                "Undo source site is unavailable or moved.");
        // The stored site is already at or past the undo's revision. That is accepted only when
        // its receipts equal After's in order, and then nothing is written.
        if (current.Revision >= payment.After.Revision)
        {
            if (current.Built.Count != payment.After.Built.Count
                || current.Built.Where((receipt, index) =>
                    !SamePayment(receipt, payment.After.Built[index])).Any())
                throw new InvalidDataException(
                    "Confirmed undo conflicts with newer building progress.");
            return;
        }
        // Otherwise the stored site must be exactly Before: the same receipts in order, still
        // Building, and with no refund.
        if (current.Built.Count != payment.Before.Built.Count
            || current.Built.Where((receipt, index) =>
                !SamePayment(receipt, payment.Before.Built[index])).Any()
            || current.Phase != ConstructionCompletionPhase.Building
            || current.Refund != null)
            throw new InvalidDataException(
                "Confirmed undo conflicts with its original material receipts.");
        Publish(new Dictionary<string, ConstructionSiteState>(sites, StringComparer.Ordinal)
            { [payment.After.SiteId] = ProtoBuf.Serializer.DeepClone(payment.After) });
    }

    /// <summary>
    /// Order matters: serialize, persist, then swap the map and bump the generation. If persist
    /// throws, the exception propagates, the finally block clears committing, and the old state
    /// stays in place.
    /// </summary>
    private void Publish(Dictionary<string, ConstructionSiteState> next)
    {
        committing = true;
        try
        {
            ConstructionWorldSave save = new()
            {
                Generation = generation + 1,
                Sites = next.Values.ToList()
            };
            using MemoryStream stream = new();
            ProtoBuf.Serializer.Serialize(stream, save);
            persist(stream.ToArray());
            sites = next;
            generation++;
        }
        finally { committing = false; }
    }
    /// <summary>
    /// Compares the fields fixed when a site is placed. Revision, phase, receipts, refund,
    /// completion id and wear stamp are not compared, so those may change between revisions.
    /// </summary>
    private static bool SamePlacement(ConstructionSiteState a, ConstructionSiteState b) =>
        a.ProfileCode == b.ProfileCode
        && a.LegacyRefundRecipeVersion == b.LegacyRefundRecipeVersion
        && a.FullMaterialCost == b.FullMaterialCost
        && a.CreativeCompleteKit == b.CreativeCompleteKit
        && a.PlanRevision == b.PlanRevision
        && a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.Dimension == b.Dimension
        && a.Heading == b.Heading && a.OwnerUid == b.OwnerUid
        && a.StationId == b.StationId && a.StationSide == b.StationSide
        && a.PlannedPreviousId == b.PlannedPreviousId
        && a.MediumStyleValue == b.MediumStyleValue
        && a.UtilitySmallStation == b.UtilitySmallStation
        && a.UtilityMediumLoop == b.UtilityMediumLoop
        && a.UtilityStationX == b.UtilityStationX && a.UtilityStationY == b.UtilityStationY
        && a.UtilityStationZ == b.UtilityStationZ
        && ConstructionPlacementRecord.Same(a.Placement, b.Placement);

    /// <summary>
    /// Two receipts count as the same payment when their stage, variant, flags, time, wheel and
    /// every material stack match byte for byte and in order.
    /// </summary>
    private static bool SamePayment(ConstructionStageReceipt a, ConstructionStageReceipt b) =>
        a.StageCode == b.StageCode
        && a.MaterialVariant == b.MaterialVariant
        && a.Prepaid == b.Prepaid && a.Creative == b.Creative
        && a.InstalledAtHours == b.InstalledAtHours
        && a.WheelCode == b.WheelCode
        && a.WheelStack.SequenceEqual(b.WheelStack)
        && a.MaterialCodes.SequenceEqual(b.MaterialCodes)
        && a.MaterialStacks.Count == b.MaterialStacks.Count
        && a.MaterialStacks.Zip(b.MaterialStacks)
            .All(pair => pair.First.SequenceEqual(pair.Second));

    /// <summary>
    /// Compares two sites after clearing Revision and Refund on clones, using the protobuf bytes.
    /// Every other field, including phase and receipts, must therefore be identical.
    /// </summary>
    private static bool SameRefundSource(ConstructionSiteState a, ConstructionSiteState b)
    {
        ConstructionSiteState sourceA = ProtoBuf.Serializer.DeepClone(a),
            sourceB = ProtoBuf.Serializer.DeepClone(b);
        sourceA.Revision = sourceB.Revision = 0;
        sourceA.Refund = sourceB.Refund = null;
        using MemoryStream first = new();
        using MemoryStream second = new();
        ProtoBuf.Serializer.Serialize(first, sourceA);
        ProtoBuf.Serializer.Serialize(second, sourceB);
        return first.ToArray().AsSpan().SequenceEqual(second.ToArray());
    }

    /// <summary>
    /// A save is valid at schema 1 with a non-negative generation when every site is valid, ids are
    /// unique, and each (X, Y, Z, Dimension) origin is reserved by at most one site. Sites that no
    /// longer reserve an origin may share one.
    /// </summary>
    internal static bool Validate(ConstructionWorldSave? data)
    {
        if (data == null || data.Schema != 1 || data.Generation < 0 || data.Sites == null) return false;
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<(int, int, int, int)> origins = new();
        return data.Sites.All(s => ValidSite(s) && ids.Add(s.SiteId)
            && (!ReservesOrigin(s) || origins.Add((s.X, s.Y, s.Z, s.Dimension))));
    }
    /// <summary>
    /// A site releases its origin once its build is Complete or its refund is Complete.
    /// </summary>
    private static bool ReservesOrigin(ConstructionSiteState site) =>
        site.Phase != ConstructionCompletionPhase.Complete
        && site.Refund?.Phase != ConstructionRefundPhase.Complete;
    internal static bool ValidSite(ConstructionSiteState? site)
    {
        // Basic shape: schema 1, an id of 1 to 128 non-blank characters, a known profile, heading
        // 0 to 7, station side -1 to 1, and a defined phase.
        if (site == null || site.Schema != 1 || string.IsNullOrWhiteSpace(site.SiteId)
            || site.SiteId.Length > 128 || string.IsNullOrWhiteSpace(site.ProfileCode)
            || !ConstructionProfiles.TryFor(site, out ConstructionProfile profile)
            || site.Revision < 0 || site.Heading < 0 || site.Heading > 7
            || site.StationSide is < -1 or > 1
            || !Enum.IsDefined(site.Phase))
            return false;
        // A site cannot hold more receipts than its profile has stages.
        if (site.Built == null || site.Built.Count > profile.Stages.Count) return false;
        if (site.Placement is { } expectedPlacement && !expectedPlacement.Valid(site)) return false;
        // A legacy refund recipe version requires a placement and excludes creative kits and
        // utility flags.
        if (site.LegacyRefundRecipeVersion != 0
            && (site.Placement == null || site.CreativeCompleteKit
                || site.UtilitySmallStation || site.UtilityMediumLoop)) return false;
        // Creative complete kits are limited to medium-loop profiles, and every receipt must be
        // creative.
        if (site.CreativeCompleteKit
            && (!MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode)
                || site.Built.Any(r => !r.Creative))) return false;
        // A refund may exist only in the Building or Complete phase.
        if (site.Refund != null
            && (!site.Refund.Valid()
                || site.Phase is not (ConstructionCompletionPhase.Building
                    or ConstructionCompletionPhase.Complete))) return false;
        // A cabin-product refund needs a cabin profile that is still Building with every stage
        // built.
        if (site.Refund?.CabinProduct == true
            && (profile.Output != ConstructionOutput.Cabin
                || site.Phase != ConstructionCompletionPhase.Building
                || site.Built.Count != profile.Stages.Count)) return false;
        if (site.Refund?.LegacyCompleteStructure == true
            && (site.Phase != ConstructionCompletionPhase.Complete
                || site.Placement == null
                || site.ProfileCode is not ("tower" or "tower-ceiling"))) return false;
        // The wear stamp, when present, must be a finite value of at least zero.
        if (site.NativeWearLastDecayDays is { } wearStamp
            && (!double.IsFinite(wearStamp) || wearStamp < 0)) return false;
        if (site.UtilityMediumLoop
            && (!ConstructionUtilities.IsUtility(site.ProfileCode)
                || site.UtilitySmallStation || !site.FullMaterialCost
                || site.PlanRevision != 1)) return false;
        // Per-kind rules, tried in order: cabin, large single structure, medium loop, utility,
        // small profile, and otherwise a medium profile. The medium style must match the profile's
        // kit, except that tower also allows style 3.
        if (profile.Output == ConstructionOutput.Cabin
            ? site.Heading % 2 != 0 || site.MediumStyleValue != 0
                || site.UtilitySmallStation || site.UtilityMediumLoop
                || site.Phase != ConstructionCompletionPhase.Building
                || site.CreativeCompleteKit || site.LegacyRefundRecipeVersion != 0
                || site.StationId.Length != 0 || site.PlannedPreviousId.Length != 0
                || site.StationSide != 0 || site.NativeWearLastDecayDays != null
            : LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out LargeSingleStructureKind largeKind)
                ? site.MediumStyleValue != 0
                    || (LargeSingleStructureDesign.For(largeKind).HeadingCount == 4
                        && site.Heading % 2 != 0)
                    || site.UtilitySmallStation || site.UtilityMediumLoop
            : MediumLoopConstructionProfiles.TryKind(site.ProfileCode,
                out MediumLoopStructureKind mediumKind)
                ? site.MediumStyleValue != 0
                    || !MediumLoopGeometry.ValidHeading(new MediumLoopStructureRecord
                        { Kind = mediumKind, Heading = site.Heading,
                          StationId = site.StationId })
            : ConstructionUtilities.IsUtility(site.ProfileCode)
                ? string.IsNullOrEmpty(site.StationId)
                    || site.Heading % 2 != 0 || site.MediumStyleValue != 0
                    || !string.IsNullOrEmpty(site.PlannedPreviousId)
                    || site.ProfileCode == "large-single-control"
                        && !LargeSingleControls.Owns(new LargeSingleNode
                            { Id = site.StationId, Kind = LargeSingleStructureKind.RoofedStation,
                              X = site.UtilityStationX, Y = site.UtilityStationY,
                              Z = site.UtilityStationZ, Dimension = site.Dimension,
                              Heading = site.Heading }, site)
                : profile.Small
                    ? site.MediumStyleValue != 0
                    : site.Heading % 2 != 0
                        || site.MediumStyleValue != (int)StructureProfile.FromKitPath(profile.LegacyKitCode)
                            && !(profile.Code == "tower" && site.MediumStyleValue == 3))
                        return false;
        // CompletionOperationId must be present exactly when the phase is not Building.
        if (site.Phase == ConstructionCompletionPhase.Building
                != string.IsNullOrEmpty(site.CompletionOperationId))
            return false;
        HashSet<string> built = new(StringComparer.Ordinal);
        int lastPaid = -1;
        foreach (ConstructionStageReceipt receipt in site.Built)
        {
            // Each stage may be receipted once, must exist in the profile, and its prepaid flag
            // must agree with the stage.
            if (receipt == null || !built.Add(receipt.StageCode)) return false;
            int index = profile.Stages.ToList().FindIndex(s => s.Code == receipt.StageCode);
            if (index < 0) return false;
            ConstructionStage stage = profile.Stages[index];
            if (receipt.Prepaid != stage.IsPrepaid || receipt.MaterialStacks == null
                || receipt.WheelStack == null || receipt.MaterialCodes == null
                || receipt.WheelCode == null
                || receipt.MaterialCodes.Count != 0
                    && (receipt.MaterialCodes.Count != receipt.MaterialStacks.Count
                    || receipt.MaterialCodes.Any(string.IsNullOrWhiteSpace)))
                return false;
            // Prepaid receipts carry no materials, wheel or roller, and they are left out of the
            // ordering check.
            if (receipt.Prepaid)
            {
                if (receipt.MaterialStacks.Count != 0 || receipt.WheelStack.Length != 0
                    || receipt.Roller != null) return false;
                continue;
            }
            // Paid receipts must follow stage order, with every earlier paid stage already
            // present. For stages [a prepaid, b, c], the receipts [b, c] pass, while [c, b] fails
            // at c because b is not yet built.
            if (index <= lastPaid
                || profile.Stages.Take(index).Any(s => !s.IsPrepaid && !built.Contains(s.Code)))
                return false;
            lastPaid = index;
            if (ConstructionMaterials.NeedsVariant(stage.MainMaterial)
                && string.IsNullOrWhiteSpace(receipt.MaterialVariant)) return false;
            if (receipt.MaterialStacks.Any(bytes => bytes == null || bytes.Length == 0))
                return false;
            // Roller stages need a roller with finite durability, a finite non-negative install
            // time and a wheel stack, but no material stacks. Other paid stages need materials
            // unless the receipt is creative.
            if (stage.RollerCode != null)
            {
                if (receipt.Roller == null || !float.IsFinite(receipt.Roller.Durability)
                    || !double.IsFinite(receipt.InstalledAtHours) || receipt.InstalledAtHours < 0
                    || receipt.WheelStack.Length == 0 || receipt.MaterialStacks.Count != 0) return false;
            }
            else if (receipt.Roller != null || receipt.WheelStack.Length != 0
                || !receipt.Creative && receipt.MaterialStacks.Count == 0) return false;
        }
        // Every prepaid stage must be present, and a site past Building must have all of its
        // stages built.
        if (profile.Stages.Any(s => s.IsPrepaid && !built.Contains(s.Code))) return false;
        return site.Phase == ConstructionCompletionPhase.Building
            || built.Count == profile.Stages.Count;
    }
}
