/*
 * Works out what a gondola structure drops when broken and whether breaking may go ahead. Medium
 * node and small record paths both go through Prepare. Prepare uses the legacy material list when
 * no construction data exists, and otherwise needs a complete, unrefunded, valid record matching
 * the node id. The CanBreak checks run the legacy utility preflight, then either dry-run the drops
 * or ask the site system to prepare a finished return. Any exception becomes false plus a warning.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class ConstructionStructureDrops {
  /// <summary>
  /// Keyed weakly by source object, so each source logs only once while it is alive.
  /// </summary>
  private static readonly ConditionalWeakTable<object, Warned> warnings = [];

  internal static ItemStack[] Prepare(
    string nodeId,
    ConstructionSiteState? state,
    bool hasData,
    RollerWearState wear,
    bool creative,
    Func<AssetLocation, EnumItemClass, CollectibleObject?> resolve,
    Func<ItemStack?[]> legacy) {
    // State missing while hasData is true does not take the legacy path. It falls through to the
    // throw below.
    if (!hasData && state is null) return legacy();
    if (state is null || state.SiteId != nodeId || state.Phase != ConstructionCompletionPhase.Complete || state.Refund is not null || !CompletedConstructionData.Valid(state))
      throw new InvalidDataException("The completed structure material record is unavailable or still pending.");
    return ConstructionRefundMaterials.PrepareFinished(state, wear, creative, resolve);
  }

  internal static ItemStack[] Medium(IWorldAccessor world, BlockEntity? owner, IPlayer? player, Func<ItemStack?[]> legacy) {
    if (owner is not BlockEntityCableNode node) return [];
    // When the site system reports a return for this node, no items are produced here.
    if (node.Construction.HasData && GondolaCableCarModSystem.For(world)?.ConstructionSites?.HasReturn(node.NodeId) == true) return [];
    return Prepare(node.NodeId, node.Construction.State, node.Construction.HasData, node.WheelWear,
      player?.WorldData.CurrentGameMode == EnumGameMode.Creative,
      (code, type) => type == EnumItemClass.Block ? world.GetBlock(code) : world.GetItem(code),
      () => {
        // For legacy drops the profile comes from the node's kind and structure style.
        string profile = LegacyStructureMaterials.Profile(node.Kind, node.StructureStyle);
        return LegacyStructureMaterials.Prepare(profile, node.WheelWear, player?.WorldData.CurrentGameMode == EnumGameMode.Creative,
          (code, type) => type == EnumItemClass.Block ? world.GetBlock(code) : world.GetItem(code));
      });
  }

  internal static ItemStack[] Small(IWorldAccessor world, SmallStructureRecord record, bool creative) {
    // When the site system already holds a return for this record, the record yields no items.
    if (record.Construction is not null && GondolaCableCarModSystem.For(world)?.ConstructionSites?.HasReturn(record.Id) == true) return [];
    return Prepare(
      record.Id,
      record.Construction,
      record.Construction is not null,
      record.RollerWear,
      creative,
      (code, type) => type == EnumItemClass.Block ? world.GetBlock(code) : world.GetItem(code),
      () => LegacyStructureMaterials.Prepare(
        SmallStructureAssets.ShapeName(record.Kind, record.CeilingMounted),
        record.RollerWear,
        creative,
        (code, type) => type == EnumItemClass.Block ? world.GetBlock(code) : world.GetItem(code)));
  }

  internal static bool CanBreakMedium(IWorldAccessor world, BlockPos pos, IPlayer? player) {
    if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityCableNode node) {
      Warn(world, world.BlockAccessor, new InvalidDataException("The structure controller is unavailable."), player);
      return false;
    }
    try {
      LegacyUtilityReturns.PreflightMedium(world, node, player?.WorldData.CurrentGameMode == EnumGameMode.Creative);
      if (!node.Construction.HasData) {
        // The result is discarded. The call runs only so that bad data throws and the catch turns
        // it into false.
        Medium(world, node, player, () => []);
        return true;
      }
      // With data present but no state, this returns false without throwing, so no warning is
      // logged or sent.
      return node.Construction.State is { } state
        && GondolaCableCarModSystem.For(world)?.ConstructionSites?.PrepareFinishedReturn(state, node.WheelWear, player, pos) == true;
    } catch (Exception ex) { Warn(world, node, ex, player); return false; }
  }

  internal static bool CanBreakSmall(IWorldAccessor world, SmallStructureRecord record, IPlayer? player, BlockPos drop) {
    try {
      bool creative = player?.WorldData.CurrentGameMode == EnumGameMode.Creative;
      LegacyUtilityReturns.SmallAddons(world, record, creative);
      if (record.Construction is null) {
        // Same dry run as on the medium path: only an exception blocks the break.
        Small(world, record, creative);
        return true;
      }
      return GondolaCableCarModSystem.For(world)?.ConstructionSites?.PrepareFinishedReturn(
        record.Construction, record.RollerWear, player, drop) == true;
    } catch (Exception ex) {
      Warn(world, record, ex, player);
      return false;
    }
  }

  internal static void Warn(IWorldAccessor world, object source, Exception error, IPlayer? player = null) {
    // The player gets the in-game error on every call, but the log entry below is written once per
    // source.
    if (player is IServerPlayer server)
      server.SendIngameError("gondola-refund", Lang.GetL(server.LanguageCode, GondolaCableCarModSystem.Domain + ":construction-refund-unavailable"));
    if (warnings.TryGetValue(source, out _)) return;
    warnings.Add(source, new());
    world.Logger.Error("[GondolaCableCar] Structure retained because its construction returns could not be prepared: {0}", error);
  }

  /// <summary>
  /// Empty marker stored as the table value, where only the presence of a key matters.
  /// </summary>
  private sealed class Warned;
}
