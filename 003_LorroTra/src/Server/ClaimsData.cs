using LorroTra.Shared;

namespace LorroTra.Server;

public class ClaimRecord
{
    /// <summary>
    /// Twelve hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string OwnerUid { get; set; } = "";
    /// <summary>
    /// Chunk keys from ChunkMath.Key.
    /// </summary>
    public List<long> Footprint { get; set; } = new();                 // chunk keys
    public Dictionary<string, ClaimCaps> Caps { get; set; } = new();
    public List<string> Trusted { get; set; } = new();
    public EveryoneFlags Everyone { get; set; }

    /// <summary>Leases by tenant uid; a claim can have several tenants.</summary>
    public Dictionary<string, Lease> Tenants { get; set; } = new();

    /// <summary>Id of the claim this one is a plot of.</summary>
    public string? ParentId { get; set; }

    /// <summary>Old save shape - folded into Tenants on load.</summary>
    public string? TenantUid { get; set; }
    public string? TenantName { get; set; }
    public long LeaseUntil { get; set; }
    public string? Price { get; set; }

    /// <summary>
    /// Moves the old single-tenant fields into Tenants the first time it runs and clears them, so
    /// they are folded in once only. A tenant with the same uid in Tenants is overwritten.
    /// </summary>
    public Dictionary<string, Lease> Leases()
    {
        if (TenantUid != null)
        {
            // With no saved name, the uid stands in as the name.
            Tenants[TenantUid] = new Lease { Name = TenantName ?? TenantUid, Until = LeaseUntil, Price = Price };
            TenantUid = TenantName = Price = null;
            LeaseUntil = 0;
        }
        return Tenants;
    }
}

public class Lease
{
    public string Name { get; set; } = "";
    public long Until { get; set; }
    public string? Price { get; set; }
}

/// <summary>Saved claim records.</summary>
public class ClaimsSaveData
{
    public List<ClaimRecord> Records { get; set; } = new();
    public Dictionary<string, int> BonusChunks { get; set; } = new();  // extra max chunks, per uid
}
