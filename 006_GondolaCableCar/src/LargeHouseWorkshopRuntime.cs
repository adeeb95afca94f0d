/*
 * Builds and owns the server-side workshop services for one loaded large cabin, all sharing one
 * furnishing set. The constructor rejects bad arguments and checks every saved tool rack and table
 * before creating any service, then queues every module for loading. Advance prunes access, steps
 * the bellows and ticks workplaces in that order. Capture saves the furnishings. After Dispose,
 * Advance and Disconnect do nothing, and Capture throws.
 */
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal sealed class LargeHouseWorkshopRuntime : IDisposable
{
  private bool disposed;
  internal LargeHouseFurnishing Furnishings { get; }
  internal LargeLoadedWorkshops Workplaces { get; }
  internal LargeWorkshopSessionHost Sessions { get; }
  internal LargeHouseWorkshops Anvils { get; }
  internal LargeWorkplacePlacement Placement { get; }
  internal LargeWorkplacePickup Pickup { get; }
  internal LargeToolRackTransfer Racks { get; }
  internal LargeTableTransfer Tables { get; }
  internal LargeBellowsHost Bellows { get; }
  internal LargeHouseWorkshopRuntime(ICoreServerAPI api, Guid cabin,
    LargeHouseFurnishing furnishings,
    Func<IServerPlayer, Guid, bool> canInteract,
    LargeHouseUseState? use = null, Func<Guid, bool>? seatOccupied = null)
  {
    if (api == null || api.Side != Vintagestory.API.Common.EnumAppSide.Server
      || cabin == Guid.Empty)
      throw new ArgumentException("Invalid loaded Large cabin owner.");
    ArgumentNullException.ThrowIfNull(canInteract);
    Furnishings = furnishings ?? throw new ArgumentNullException(nameof(furnishings));
    // Saved rack and table state is checked before any service exists, so invalid state aborts
    // construction with nothing to dispose.
    foreach (var module in furnishings.Snapshot)
      if (module.Kind is LargeHouseModuleKind.ToolRack or LargeHouseModuleKind.Table)
      {
        bool tables = module.Kind == LargeHouseModuleKind.Table;
        if (!(tables ? LargeTableFurniture.ValidPrivate(module.State) : LargeToolRackFurniture.ValidPrivate(module.State)))
          throw new InvalidDataException("Invalid saved Large display.");
        // Resolves the item in every slot (four on a table, three on a rack) against the world.
        // The results are discarded.
        for (int slot = 0; slot < (tables ? 4 : 3); ++slot)
          if (tables) LargeTableFurniture.Item(module.State, slot, api.World);
          else LargeToolRackFurniture.GetTool(module.State, slot, api.World);
      }
    Workplaces = new LargeLoadedWorkshops(api, cabin, furnishings);
    // Bellows and Pickup take Workplaces, so it must be built first.
    Bellows = new LargeBellowsHost(api, furnishings, Workplaces);
    Anvils = new LargeHouseWorkshops(api, cabin, furnishings);
    Placement = new LargeWorkplacePlacement(api, cabin, furnishings);
    Pickup = new LargeWorkplacePickup(api, cabin, furnishings, Workplaces, use,
      seatOccupied);
    Racks = new LargeToolRackTransfer(api, furnishings);
    Tables = new LargeTableTransfer(api, furnishings);
    Sessions = new LargeWorkshopSessionHost(api, cabin, Workplaces, canInteract);
    // Loads are queued only after every service exists.
    foreach (var module in furnishings.Snapshot) Workplaces.QueueLoad(module.Id);
  }

  internal void Advance(float seconds, float? firepitSeconds = null)
  {
    // The disposed check comes before validation, so after disposal even out-of-range seconds
    // return quietly.
    if (disposed) return;
    // Step must lie in (0, 0.5]. For example, 0.6, 0, NaN or infinity throw.
    if (!float.IsFinite(seconds) || seconds <= 0 || seconds > .5f)
      throw new ArgumentOutOfRangeException(nameof(seconds));
    Sessions.PruneAccess();
    Bellows.Advance();
    Workplaces.Advance(seconds, firepitSeconds);
  }
  internal Vintagestory.API.Datastructures.TreeAttribute Capture()
  {
    ObjectDisposedException.ThrowIf(disposed, this);
    return Furnishings.Save();
  }

  internal void Disconnect(IServerPlayer player)
  {
    if (!disposed) Sessions.Disconnect(player);
  }

  public void Dispose()
  {
    if (disposed) return;
    // Only Sessions and Workplaces are disposed. The flag is set after both calls return.
    Sessions.Dispose(); Workplaces.Dispose(); disposed = true;
  }
}
