/*
 * Moves roller wear between a construction site's built receipts and a wear state keyed by part
 * slot. Read derives the state from receipts that hold a roller; Apply checks an incoming state
 * against Read's slots, does nothing when nothing changed, and otherwise copies each part back
 * into its receipt and raises the site's Revision. VisualKey condenses the fields that change a
 * site's look into one string.
 */
using System;
using System.IO;
using System.Linq;

namespace GondolaCableCar;

internal static class ConstructionWear
{
    /// <summary>
    /// Throws for a stage without a roller. Large single profiles get the mod-prefixed roller code,
    /// non-medium profiles the bare code, and medium profiles map turnaround to part code 0 and
    /// prefix the rest.
    /// </summary>
    internal static string Slot(ConstructionProfile profile, ConstructionStage stage)
    {
        var roller = stage.RollerCode
            ?? throw new InvalidDataException("Construction stage is not a roller.");
        if (LargeSingleConstructionAssembly.TryKind(profile.Code, out _))
            return "gondolacablecar:" + roller;
        if (!MediumLoopConstructionProfiles.ByCode.ContainsKey(profile.Code))
            return roller;
        return roller == "turnaround"
            ? RollerWearCodec.PartCode(0) : "gondolacablecar:" + roller;
    }

    internal static RollerWearState Read(ConstructionSiteState site)
    {
        var state = new RollerWearState
        {
            LastDecayUpdate = site.NativeWearLastDecayDays,
        };
        var profile = ConstructionProfiles.For(site);
        foreach (var receipt in site.Built.Where(r => r.Roller is not null))
        {
            // Single throws if the receipt's stage is missing or listed twice in the profile; Add
            // below throws if two receipts map to one slot.
            var stage = profile.Stages.Single(s => s.Code == receipt.StageCode);
            state.Parts.Add(Slot(profile, stage), receipt.Roller.DeepClone());
        }
        return state;
    }

    internal static bool Apply(ConstructionSiteState site, RollerWearState native)
    {
        // Refunded, non-pending and revision-saturated sites are left alone, so the increment
        // below cannot overflow.
        if (site.Refund is not null || site.Phase != ConstructionCompletionPhase.Pending
            || site.Revision == long.MaxValue) return false;
        // A null time is accepted; only negative or non-finite times are rejected.
        if (native.LastDecayUpdate is { } nativeTime
            && (!double.IsFinite(nativeTime) || nativeTime < 0))
            throw new InvalidDataException("Invalid native construction wear time.");
        var expected = Read(site);
        // Every installed slot must be present and finite in the incoming state; extra incoming
        // slots are ignored.
        foreach (var pair in expected.Parts)
            if (!native.Parts.TryGetValue(pair.Key, out var part) || !Valid(part))
                throw new InvalidDataException(
                    "Native construction wear is missing an installed wheel.");
        // With no rollers installed there is nothing to write back, though the checks above still
        // ran.
        if (expected.Parts.Count == 0) return false;
        // Equal time and exactly equal floats on every part mean no change and no revision bump.
        if (expected.LastDecayUpdate == native.LastDecayUpdate
            && !expected.Parts.Any(pair => !Same(
                pair.Value,
                native.Parts[pair.Key]))) return false;
        var profile = ConstructionProfiles.For(site);
        foreach (var receipt in site.Built.Where(r => r.Roller is not null))
        {
            var stage = profile.Stages.Single(s => s.Code == receipt.StageCode);
            receipt.Roller = native.Parts[Slot(profile, stage)].DeepClone();
        }
        site.NativeWearLastDecayDays = native.LastDecayUpdate;
        site.Revision++;
        return true;
    }

    private static bool Valid(RollerWearPart part) =>
        float.IsFinite(part.Durability)
        && float.IsFinite(part.RepairedDurability)
        && float.IsFinite(part.ProtectionModifier)
        && float.IsFinite(part.DecayModifier);

    private static bool Same(RollerWearPart a, RollerWearPart b) =>
        a.Durability == b.Durability && a.RepairedDurability == b.RepairedDurability
        && a.ProtectionModifier == b.ProtectionModifier
        && a.DecayModifier == b.DecayModifier;

    /// <summary>
    /// Includes the next stage and each receipt's stage, variant and broken flag, so any of these
    /// changing yields a different key.
    /// </summary>
    internal static string VisualKey(ConstructionSiteState site) =>
        site.SiteId + "|" + site.ProfileCode + "|" + site.Heading + "|"
        + site.MediumStyleValue + "|" + site.Phase + "|" + site.NextStage()?.Code + "|"
        + string.Join(";", site.Built.Select(r =>
            r.StageCode + ":" + r.MaterialVariant + ":" + (r.Roller?.IsBroken ?? false)));
}
