/*
 * Toggles a Huge route's cabin between neutral and a route direction and saves the change with an
 * optimistic commit. There are two entry points: a completed control site that must own its
 * station's control, or the cabin entity itself, which must quote the current control revision.
 * Both funnel into Change. Change checks the cabin and the revisions, refuses to engage while
 * moving, refreshes the drive, and applies the direction. It then bumps both revisions and commits
 * against the previous revision, calling ConfirmStopped on the use state when the cabin is
 * stopped.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class LargeSingleControlCommands
{
    internal static bool TryChange(LargeSingleRouteStore store, ConstructionSiteState site,
        GondolaCableCarConfig config, LargeHouseUseState use, out string reason)
    {
        reason = "This Huge station control is not ready.";
        var route = store.FindNode(site.StationId);
        // Single expects exactly one node carrying the station id.
        var station = route?.Nodes.Single(node => node.Id == site.StationId);
        if (site.Phase != ConstructionCompletionPhase.Complete || site.Refund is not null ||
            station is null || !LargeSingleControls.Owns(station, site) ||
            !station.Controls.Any(control => control.Owns(site)))
        {
            return false;
        }
        return Change(store, route, config, use, out reason);
    }

    internal static bool TryChangeCabin(LargeSingleRouteStore store, Guid cabin, long entity,
        long expectedControlRevision, GondolaCableCarConfig config, LargeHouseUseState use,
        out string reason)
    {
        reason = "This Huge gondola is not bound to a completed route.";
        var route = store.FindCabin(cabin);
        if (route is null || entity <= 0 || route.Cabin.EntityId != entity)
        {
            return false;
        }
        // A cabin request built from an outdated control revision is refused rather than applied.
        if (expectedControlRevision != route.ControlRevision)
        {
            reason = "The Huge control has changed; wait for its current state.";
            return false;
        }
        return Change(store, route, config, use, out reason);
    }

    private static bool Change(LargeSingleRouteStore store, LargeSingleRouteRecord route,
        GondolaCableCarConfig config, LargeHouseUseState use, out string reason)
    {
        reason = "The Huge control change could not be saved; its previous state was retained.";
        if (!route.Cabin.Exists)
        {
            reason = "Place a Huge gondola on the completed route first.";
            return false;
        }
        // Both revisions are incremented below, so MaxValue would overflow.
        if (route.Revision == long.MaxValue || route.ControlRevision == long.MaxValue)
        {
            return false;
        }

        // A reversed house keeps the sign of the last non-neutral direction, otherwise it is
        // flipped. The requested direction is then the opposite of that. Example: last value 1,
        // not reversed, gives preferred -1, so RouteDirection gets 1. Any engaged cabin is instead
        // sent to Neutral.
        var preferred = route.Cabin.LastNonNeutralDirectionValue *
            (route.HouseFacingReversed ? 1 : -1);
        var requested = route.Cabin.Direction != GondolaGearDirection.Neutral
            ? GondolaGearDirection.Neutral
            : LargeSingleDrive.RouteDirection(route, preferred == 1 ? -1 : 1);
        // Only engaging needs a standstill; switching to neutral is allowed while moving.
        if (requested != GondolaGearDirection.Neutral && route.Cabin.Speed > 0)
        {
            reason = "Wait until the Huge gondola has stopped before changing direction.";
            return false;
        }
        var drive = new LargeSingleDrive(config);
        if (requested != GondolaGearDirection.Neutral && !drive.Refresh(route))
        {
            reason = drive.Reason;
            return false;
        }
        // Captured before TryDirection can change the cabin's direction.
        var wasCoasting = route.Cabin.Direction == GondolaGearDirection.Neutral &&
            route.Cabin.Speed == 0;
        if (!drive.TryDirection(route, requested,
                requested == GondolaGearDirection.Neutral ? null : use))
        {
            reason = "Wake sleeping passengers and finish loading the Huge gondola before starting.";
            return false;
        }
        var committed = false;
        try
        {
            // The store accepts the commit only against the revision read before the bump.
            var previous = route.Revision;
            route.Revision++;
            route.ControlRevision++;
            committed = store.TryCommit(route, previous);
            if (committed && requested == GondolaGearDirection.Neutral &&
                route.Cabin.Speed == 0)
            {
                use?.ConfirmStopped();
            }
            reason = committed
                ? string.Empty
                : "The Huge control change could not be saved; its previous state was retained.";
            return committed;
        }
        finally
        {
            // A failed or throwing commit from a stopped, neutral cabin still calls
            // ConfirmStopped.
            if (!committed && wasCoasting)
            {
                use?.ConfirmStopped();
            }
        }
    }
}
