/*
 * Keeps the list of control sites registered on a Large route's station node, along with the power
 * readings each one reports. Register and Remove edit a node's Controls and ControlPower. Sample
 * checks that a completed site is still registered, then SampleOwned merges its fresh power
 * reading with every other cached reading on the route to get the station's drive resistance. Each
 * change bumps the route's Revision and hands the value read before the bump to store.TryCommit.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

internal static class LargeSingleControlStore {
    /// <summary>
    /// True only when the site's station node exists and one of its control records accepts the
    /// site through Owns.
    /// </summary>
    internal static bool Has(LargeSingleRouteStore store, ConstructionSiteState site) {
        LargeSingleRouteRecord? owner = store.FindNode(site.StationId);
        return owner != null && owner.Nodes.Single(n => n.Id == site.StationId).Controls.Any(c => c.Owns(site));
    }
    internal static bool Register(LargeSingleRouteStore store, ConstructionSiteState site) {
        LargeSingleRouteRecord? owner = store.FindNode(site.StationId); LargeSingleNode? _node = owner == null ? null : owner.Nodes.Single(n => n.Id == site.StationId);
        // Only committed, still-valid sites with no pending refund, which LargeSingleControls
        // accepts for this node, may register.
        if (_node is not LargeSingleNode node || !CompletedConstructionData.Valid(site) || site.Phase < ConstructionCompletionPhase.Committed || site.Refund != null ||
            !LargeSingleControls.Owns(node, site)) return false;
        // Registering again is idempotent: an existing owning record counts as success without a
        // commit.
        if (node.Controls.Any(c => c.Owns(site))) return true;
        // A different record with the same id or the same block position blocks the add, as does a
        // node already at LargeSingleControls.Capacity.
        if (node.Controls.Any(c => c.Id == site.SiteId || c.X == site.X && c.Y == site.Y && c.Z == site.Z) || node.Controls.Count >= LargeSingleControls.Capacity) return false;
        node.Controls.Add(new LargeSingleControlRecord { Id = site.SiteId, Operation = site.CompletionOperationId, X = site.X, Y = site.Y, Z = site.Z });
        // TryCommit receives the revision read before the increment.
        long revision = owner!.Revision; owner.Revision++;
        return store.TryCommit(owner, revision);
    }
    internal static bool Remove(LargeSingleRouteStore store, ConstructionSiteState site) {
        LargeSingleRouteRecord? owner = store.FindNode(site.StationId); LargeSingleNode? _node = owner == null ? null : owner.Nodes.Single(n => n.Id == site.StationId);
        // With no station node there is nothing to remove, so it reports success.
        if (_node is not LargeSingleNode node) return true;
        LargeSingleControlRecord? existing = node.Controls.SingleOrDefault(c => c.Id == site.SiteId);
        // A record under this id that does not own the site belongs to another site and is left
        // alone.
        if (existing != null && !existing.Owns(site)) return false;
        // The single | runs both removals even when the first one hits. If neither the control nor
        // its cached power changed, no commit is made.
        if (!(node.Controls.RemoveAll(c => c.Owns(site)) != 0 | node.ControlPower.Remove(site.SiteId))) return true;
        long revision = owner!.Revision; owner.Revision++;
        return store.TryCommit(owner, revision);
    }
    internal static bool Sample(LargeSingleRouteStore store, ConstructionSiteState site, GondolaCableCarConfig config,
        bool connected, bool fullyLoaded, long network, float speed, long now, out float resistance) {
        // resistance starts at the idle value, so every false return still leaves a usable number.
        resistance = config.IdleStationResistance;
        // Uses RuntimeNodeOwner rather than FindNode, and the site must be fully Complete, not
        // merely Committed.
        LargeSingleRouteRecord? owner = store.RuntimeNodeOwner(site.StationId);
        LargeSingleNode? node = owner == null ? null : owner.Nodes.Single(n => n.Id == site.StationId);
        if (site.Phase != ConstructionCompletionPhase.Complete || site.Refund != null || node == null || !LargeSingleControls.Owns(node, site) ||
            !node.Controls.Any(c => c.Owns(site))) return false;
        return SampleOwned(store, owner!, node, site.SiteId, config, connected, fullyLoaded, network, speed, now, out resistance);
    }
    internal static bool SampleOwned(LargeSingleRouteStore store, LargeSingleRouteRecord route, LargeSingleNode node, string key,
        GondolaCableCarConfig config, bool connected, bool fullyLoaded, long network, float speed, long now,
        out float resistance) {
        // The cabin counts as gripping only when it exists and has a non-default Direction;
        // otherwise the idle resistance is returned.
        bool griping = route.Cabin.Exists && route.Cabin.Direction != default;
        StationPowerCache? existing = node.ControlPower.GetValueOrDefault(key);
        // The reading is taken on a clone, so the stored cache stays untouched unless the result
        // is committed below.
        StationPowerCache sample = existing?.DeepClone() ?? new StationPowerCache();
        bool measured = LargeSinglePower.Sample(sample, "bottom", config, connected, fullyLoaded, network, speed, griping, now);
        // Every cached reading on the route except this node's entry for key, plus the new sample,
        // feeds the shared drive load.
        IEnumerable<StationPowerCache> others = route.Nodes.SelectMany(n => n.ControlPower
            .Where(p => n.Id != node.Id || p.Key != key)
            .Select(p => p.Value)).Append(sample);
        resistance = griping ? SharedMechanicalDriveLoad.Resistance(LargeSinglePower.DriveResistance(config), others) :
            config.IdleStationResistance;
        // Resistance is already set, so a failed or unchanged measurement still reports it while
        // skipping the commit.
        if (!measured) return false;
        if (existing != null && SamePower(existing, sample)) return false;
        // The write goes into the store's current copy of the route, not into the route passed in.
        LargeSingleRouteRecord current = store.Find(route.Id)!; current.Nodes.Single(n => n.Id == node.Id).ControlPower[key] = sample;
        long revision = current.Revision; current.Revision++; return store.TryCommit(current, revision);
    }
    /// <summary>
    /// Order-insensitive match of port samples by key, network and loaded flag, with contributions
    /// within 1e-6. For example, 0.5 and 0.5000005 compare equal, so no commit happens.
    /// </summary>
    private static bool SamePower(StationPowerCache a, StationPowerCache b) => a.WasLiveWhenSaved == b.WasLiveWhenSaved &&
        a.PortSamples.Count == b.PortSamples.Count && a.PortSamples.All(p => b.PortSamples.Any(q => p.Key == q.Key && p.NetworkId == q.NetworkId &&
        Math.Abs(p.Contribution - q.Contribution) <= 1e-6 && p.HasLoadedDriveSample == q.HasLoadedDriveSample));
}
