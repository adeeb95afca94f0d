/*
 * Drives a construction site's completion through its phases, checking each world effect before
 * applying it. Resume reads the site and starts completion when the phase is None. It then falls
 * through the phase blocks in order, so one call can carry a site all the way to Complete. Each
 * block checks or applies the effects interface's work and advances the phase through a save that
 * receives the pre-advance revision. CompletedSnapshot previews the final state on a deep clone
 * and never saves.
 */
using System;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>Drives a construction site through its completion phases. Each world effect
/// is checked before it is applied, so an interrupted completion can be resumed.</summary>
internal static class ConstructionCompletion
{
    /// <summary>Returns a copy of the site as it will look once complete, or null when its
    /// construction is not valid or has not yet registered its route.</summary>
    internal static ConstructionSiteState CompletedSnapshot(ConstructionSiteState state)
    {
        // Invalid completion data yields null whatever the phase.
        if (!CompletedConstructionData.Valid(state))
        {
            return null;
        }
        if (state.Phase == ConstructionCompletionPhase.Complete)
        {
            // protobuf-net's DeepClone returns a separate copy, so the caller cannot alter the
            // state it was given.
            return Serializer.DeepClone(state);
        }
        if (state.Phase != ConstructionCompletionPhase.RouteRegistered)
        {
            return null;
        }
        // The advance is applied to the clone only. A refused transition yields null rather than a
        // half-advanced copy.
        ConstructionSiteState grant = Serializer.DeepClone(state);
        return grant.AdvanceCompletion(grant.CompletionOperationId, grant.Phase,
            ConstructionCompletionPhase.Complete)
            ? grant
            : null;
    }

    internal static bool Resume(string siteId, Func<string, ConstructionSiteState> read,
        Func<ConstructionSiteState, long, bool> save, IConstructionCompletionEffects effects)
    {
        ConstructionSiteState state = read(siteId);
        // Captures the revision before advancing and passes it to save with the advanced state.
        // Both the transition and the save must succeed.
        bool Advance(ConstructionCompletionPhase target)
        {
            long before = state.Revision;
            return state.AdvanceCompletion(state.CompletionOperationId, state.Phase, target) && save(state, before);
        }
        // A refunded, missing or invalid site, or one the effects refuse, is left untouched.
        if (state == null || state.Refund != null
            || !CompletedConstructionData.Valid(state) || !effects.CanContinue(state))
        {
            return false;
        }
        if (state.Phase == ConstructionCompletionPhase.Complete)
        {
            // An already complete site is repaired without changing its phase. Blocks and route
            // are applied only when missing, and their presence is checked again afterwards, so a
            // true result from Install or Register alone is not enough.
            if (!effects.HasInstalledBlocks(state) && !effects.InstallBlocks(state)
                || !effects.HasInstalledBlocks(state))
            {
                return false;
            }
            return (effects.HasRegisteredRoute(state) || effects.RegisterRoute(state))
                && effects.HasRegisteredRoute(state) && effects.ConfirmOwnershipTransfer(state);
        }
        // Begins with the operation id siteId + ":completion", so site "a1" uses "a1:completion".
        // That change is then saved under the original revision.
        if (state.Phase == ConstructionCompletionPhase.None)
        {
            long revision = state.Revision;
            if (!state.TryBeginCompletion(revision, siteId + ":completion") || !save(state, revision))
            {
                return false;
            }
        }
        // These are separate ifs rather than else-ifs, so each successful advance falls into the
        // next phase's block within the same call.
        if (state.Phase == ConstructionCompletionPhase.Prepared)
        {
            if (!effects.HasInstalledBlocks(state) && !effects.InstallBlocks(state)
                || !effects.HasInstalledBlocks(state) || !Advance(ConstructionCompletionPhase.BlocksInstalled))
            {
                return false;
            }
        }
        if (state.Phase == ConstructionCompletionPhase.BlocksInstalled)
        {
            // Earlier effects are re-checked here, because the world may have changed since the
            // phase was saved.
            if (!effects.HasInstalledBlocks(state) && !effects.InstallBlocks(state)
                || !effects.HasInstalledBlocks(state)
                || !effects.HasRegisteredRoute(state) && !effects.RegisterRoute(state)
                || !effects.HasRegisteredRoute(state) || !Advance(ConstructionCompletionPhase.RouteRegistered))
            {
                return false;
            }
        }
        if (state.Phase == ConstructionCompletionPhase.RouteRegistered)
        {
            // Ownership transfer is confirmed only after both effects are present again. If the
            // final Advance fails, the phase stays RouteRegistered, so a later Resume repeats this
            // block.
            if (!effects.HasInstalledBlocks(state) && !effects.InstallBlocks(state)
                || !effects.HasInstalledBlocks(state)
                || !effects.HasRegisteredRoute(state) && !effects.RegisterRoute(state)
                || !effects.HasInstalledBlocks(state) || !effects.HasRegisteredRoute(state)
                || !effects.ConfirmOwnershipTransfer(state) || !Advance(ConstructionCompletionPhase.Complete))
            {
                return false;
            }
        }
        // True only when the site actually reached Complete.
        return state.Phase == ConstructionCompletionPhase.Complete;
    }
}
