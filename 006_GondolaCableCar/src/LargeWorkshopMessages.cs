using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

/// <summary>A client's request to open a mobile workshop of a cabin module (LargeWorkshopWire.EncodeOpen).</summary>
internal readonly record struct LargeWorkshopOpenRequest(Guid Cabin, Guid Module, Guid Request);

/// <summary>
/// What an opened workshop session shows the client: its address, kind, inventory id, the
/// workplace's saved state and the dialog values.
/// </summary>
internal sealed record LargeWorkshopOpenSnapshot(Guid Cabin, Guid Module, Guid Session, LargeHouseModuleKind Kind,
    string InventoryId, TreeAttribute State, TreeAttribute DialogValues);

/// <summary>The server's answer to an open request; only Opened carries a snapshot.</summary>
internal sealed record LargeWorkshopOpenReply(Guid Request, LargeWorkshopOpenStatus Status, LargeWorkshopOpenSnapshot Snapshot, LargeHouseCell Cell);

/// <summary>Progress values of an open workshop session at a revision.</summary>
internal sealed record LargeWorkshopProgress(LargeWorkshopClientAddress Address, long Revision, TreeAttribute Values);

/// <summary>A workshop session open on the client (quern, firepit or container view).</summary>
internal interface ILargeInventoryClientSession : IDisposable
{
    LargeWorkshopClientAddress Address { get; }
    bool Closed { get; }
    bool TryOpen();
    bool ApplyInventory(LargeWorkshopInventorySnapshot snapshot);
    bool ApplyProgress(LargeWorkshopClientAddress address, long revision, TreeAttribute values);
}
