/*
 * Records one foundation build attempt on an untouched large single roofed station and logs it
 * once when disposed. Begin returns null for any other site, so callers hold an optional instance.
 * During the attempt, Held, Reject and Complete fill in the held stack and the result. Dispose
 * writes a single notification through a per-API gate that drops repeats, and swallows any
 * exception so a logging failure does not propagate.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal sealed class FoundationBuildDiagnostic : IDisposable
{
    private static readonly ConditionalWeakTable<ICoreAPI, FoundationDiagnosticLogGate> Gates = new();
    private readonly ICoreAPI api;
    private readonly string context;
    private readonly string siteId;
    private bool disposed;
    private string outcome = "unclassified";
    private string detail = "";
    private string held = "not-checked";

    /// <summary>
    /// True only for that station profile in the default phase, with no refund set and nothing
    /// built.
    /// </summary>
    internal static bool Relevant(ConstructionSiteState? site)
        => site is not null && site.ProfileCode == "large-single-roofed-station" &&
           site.Phase == default && site.Refund is null && site.Built.Count == 0;

    internal static FoundationBuildDiagnostic? Begin(
        ICoreAPI api, ConstructionSiteState? site, BlockSelection selection)
        => Relevant(site) ? new FoundationBuildDiagnostic(api, site!, selection) : null;

    private FoundationBuildDiagnostic(ICoreAPI api, ConstructionSiteState site, BlockSelection selection)
    {
        this.api = api;
        siteId = site.SiteId;
        context = $"side={api.Side} site={site.SiteId} origin={site.X},{site.Y},{site.Z} " +
            $"dimension={site.Dimension} heading={site.Heading} plan={site.PlanRevision} " +
            $"revision={site.Revision} hitBlock={selection.Position} hit={selection.HitPosition}";
    }

    internal void Held(ItemStack? stack)
    {
        held = stack is null ? "empty" : $"{stack.Collectible?.Code} count={stack.StackSize}";
    }

    /// <summary>
    /// The first classification wins; later rejections are ignored.
    /// </summary>
    internal void Reject(string reason)
    {
        if (outcome != "unclassified") return;
        outcome = "rejected";
        detail = reason;
    }

    /// <summary>
    /// A result starting with server-paid replaces any earlier outcome; other results only fill an
    /// unclassified one.
    /// </summary>
    internal void Complete(string result)
    {
        if (outcome != "unclassified" && !result.StartsWith("server-paid", StringComparison.Ordinal))
            return;
        outcome = result;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            // One gate per API instance, held weakly so it goes away with the API.
            if (Gates.GetValue(api, _ => new FoundationDiagnosticLogGate())
                .Allow(api.World.ElapsedMilliseconds, siteId, outcome, detail))
                api.Logger.Notification(
                    "[GondolaCableCar][FoundationDiagnostic] {0} held={1} result={2} detail={3}",
                    context, held, outcome, detail);
        }
        catch
        {
        }
    }
}

internal sealed class FoundationDiagnosticLogGate
{
    private long at;
    private bool written;
    private string last = "";

    /// <summary>
    /// Drops a repeat of the same site, outcome and detail within 2000 ms of the last allowed
    /// entry: allowed at 1000, the same key is dropped at 2500 and allowed again at 3100. A clock
    /// earlier than the stored time lets it through.
    /// </summary>
    internal bool Allow(long now, string site, string outcome, string detail)
    {
        string key = site + "|" + outcome + "|" + detail;
        if (written && key == last && now >= at && now - at < 2000)
            return false;
        last = key;
        at = now;
        written = true;
        return true;
    }
}
