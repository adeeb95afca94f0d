/*
 * Controls picking up a cabin item with a lifting tool so that it lands in an empty backpack slot
 * of the player who started the operation. TryPrepare, or Check, which also reports the error to
 * the player, validates the player and the held tool and builds a request. Stamp writes that
 * request onto the cabin stack. CanCollect and TryNativeCollect decide who may pick up the dropped
 * item, and Collected then charges tool durability and clears the stamp. The stamp's player, tool,
 * cost and operation keys are the state these steps share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
namespace GondolaCableCar;
/// <summary>
/// Identifies the picking player by UID, the lifting tool by its stored id, and the durability to
/// charge.
/// </summary>
internal sealed record CabinPickupRequest(string Player, string Tool, int Cost);
internal static class CabinPickupDelivery
{
    internal const string Attribute = "gondolaCabinPickup", ToolIdentity = "gondolaLiftingToolId";
    internal const int Maximum = 500;

    /// <summary>
    /// True when the player's feet fall inside a footprint block's X and Z cell, in the same
    /// dimension, and the span from the feet to 1.8 above them overlaps that block's height.
    /// Example: a block at Y 64 and a player at Y 62.5 give 64 &lt;= 64.3 and 62.5 &lt; 65, so the
    /// player is inside.
    /// </summary>
    internal static bool InsideConstructionArea(IEnumerable<Vintagestory.API.MathTools.BlockPos> footprint, EntityPos player, int dimension) =>
        player.Dimension == dimension && footprint.Any(c => c.X <= player.X && player.X < c.X + 1 && c.Z <= player.Z && player.Z < c.Z + 1 && c.Y <= player.Y + 1.8 && player.Y < c.Y + 1);
    /// <summary>
    /// Durability cost by cabin profile: Huge 30, Small 5, the viking model 15, anything else 10.
    /// An item code with no profile throws.
    /// </summary>
    internal static int Cost(string itemCode) =>
        !CabinConstructionProfiles.ByItem.TryGetValue(itemCode, out var profile) ? throw new ArgumentException("Unknown cabin pickup model.") : profile.Size == CabinConstructionSize.Huge ? 30 : profile.Size == CabinConstructionSize.Small ? 5 : profile.Model == "viking" ? 15 : 10;
    /// <summary>
    /// A stack without a durability attribute counts as full at 500, and stored values are clamped
    /// into 0..500.
    /// </summary>
    internal static int Remaining(ItemStack stack) =>
        Math.Clamp(stack.Attributes.GetInt("durability", Maximum), 0, Maximum);
    internal static ItemSlot FreeBackpack(IPlayer player) => SmallSpoolPayment.PlayerSlots(player).FirstOrDefault(s => s is ItemSlotBackpack && s.Empty);
    /// <summary>
    /// The backpack check runs first, so a full backpack is reported even when no tool is held. A
    /// missing tool gives the generic unavailable error. Creative players pay a cost of 0.
    /// </summary>
    internal static bool TryPrepare(IPlayer player, string itemCode, out CabinPickupRequest request, out string error)
    {
        request = null; error = "gondolacablecar:lifting-unavailable";
        if (FreeBackpack(player) is null) { error = "gondolacablecar:lifting-backpack"; return false; }
        var slot = player.InventoryManager.ActiveHotbarSlot;
        if (!(slot?.Itemstack?.Collectible is ItemGondolaLiftingTool)) return false;
        var cost = player.WorldData.CurrentGameMode == EnumGameMode.Creative ? 0 : Cost(itemCode);
        if (Remaining(slot.Itemstack) < cost) { error = "gondolacablecar:lifting-durability"; return false; }
        var id = slot.Itemstack.Attributes.GetString(ToolIdentity, null);
        // A missing or malformed id is replaced with a new 32-hex-digit GUID and written back to
        // the tool, so later steps can find this exact tool again.
        if (!Guid.TryParseExact(id, "N", out _)) { id = Guid.NewGuid().ToString("N"); slot.Itemstack.Attributes.SetString(ToolIdentity, id); slot.MarkDirty(); }
        request = new(player.PlayerUID, id, cost); error = string.Empty; return true;
    }
    internal static void Stamp(ItemStack stack, CabinPickupRequest request, string operation)
    {
        // Only cabin items in this mod's domain are stamped, and a null request leaves the stack
        // untouched.
        if (request is null || !CabinConstructionProfiles.ByItem.ContainsKey(stack.Collectible.Code.Path) || stack.Collectible.Code.Domain != "gondolacablecar") return;
        var data = new TreeAttribute();
        data.SetString("player", request.Player); data.SetString("tool", request.Tool); data.SetInt("cost", request.Cost); data.SetString("operation", operation);
        stack.Attributes[Attribute] = data;
    }
    /// <summary>
    /// Any lifting tool in the player's slots with enough durability qualifies. Sorting descending
    /// on the id match puts the tool that started the operation first and falls back to another
    /// tool.
    /// </summary>
    private static ItemSlot Tool(IPlayer player, string id, int cost) => SmallSpoolPayment.PlayerSlots(player).Where(s => s.Itemstack?.Collectible is ItemGondolaLiftingTool && Remaining(s.Itemstack) >= cost).OrderByDescending(s => s.Itemstack.Attributes.GetString(ToolIdentity, null) == id).FirstOrDefault();
    internal static bool CanCollect(EntityItem item, Entity collector)
    {
        // Unstamped items can be collected by anyone. A stamped item needs the stamping player, an
        // empty backpack slot, and either a cost of zero or a cost in 1..30, the range Cost
        // produces, that a usable tool can cover.
        var data = item.Itemstack?.Attributes.GetTreeAttribute(Attribute); if (data is null) return true;
        if (collector is not EntityPlayer e || e.Player is not { } player || player.PlayerUID != data.GetString("player") || FreeBackpack(player) is null) return false;
        var cost = data.GetInt("cost", -1); var slot = Tool(player, data.GetString("tool"), cost); return cost == 0 || cost is > 0 and <= 30 && slot?.Itemstack is not null && Remaining(slot.Itemstack) >= cost;
    }
    internal static void Collected(IPlayer player, ItemStack source)
    {
        var data = source.Attributes.GetTreeAttribute(Attribute); if (data?.GetString("player") != player.PlayerUID) return;
        // The stack has already moved into the inventory, so it is found again by its stamp's
        // operation value in a backpack slot. If no slot matches, nothing is charged.
        var operation = data.GetString("operation"); var slot = SmallSpoolPayment.PlayerSlots(player).FirstOrDefault(s => s is ItemSlotBackpack && s.Itemstack?.Attributes.GetTreeAttribute(Attribute)?.GetString("operation") == operation);
        if (slot?.Itemstack is null) return;
        var cost = data.GetInt("cost"); var keep = Tool(player, data.GetString("tool"), cost);
        // Damage goes to whichever tool Tool picks now, which may not be the tool that did the
        // stamping.
        if (cost > 0 && keep?.Itemstack?.Collectible is ItemGondolaLiftingTool kept) { kept.DamageItem(player.Entity.World, player.Entity, keep, cost); keep.MarkDirty(); }
        // Clearing the stamp turns the cabin back into an ordinary item, so a later drop can be
        // collected by anyone.
        slot.Itemstack.Attributes.RemoveAttribute(Attribute); slot.MarkDirty();
    }
    internal static void TryNativeCollect(Entity entity)
    {
        // Dead, locked or unstamped item entities are skipped, and the owner must be online and in
        // the item's dimension.
        if (entity is not EntityItem item || !item.Alive || VirtualTransportInteractionLocks.IsLocked(item)) return;
        if (item.Itemstack?.Attributes.GetTreeAttribute(Attribute) is not { } attributes) return;
        if (item.World?.PlayerByUid(attributes.GetString("player")) is not { Entity: { } newEntity } player ||
            newEntity.Pos.Dimension != item.Pos.Dimension || !CanCollect(item, newEntity))
        {
            return;
        }

        try
        {
            // Collected runs only when the player's collect behavior reports that it took the
            // item. Exceptions are logged and not propagated.
            if (newEntity.GetBehavior<Vintagestory.GameContent.EntityBehaviorCollectEntities>()
                ?.OnFoundCollectible(item) == true) Collected(player, item.Itemstack);
        }
        catch (Exception error)
        {
            item.Api?.Logger.Error("[GondolaCableCar] Native cabin pickup could not complete: {0}", error);
        }
    }
    internal static bool Check(IPlayer player, string itemCode)
    {
        // Only validates and discards the request. Server players receive the error key translated
        // into their language.
        if (TryPrepare(player, itemCode, out _, out var error)) return true;
        if (player is IServerPlayer human) human.SendIngameError("gondola-lifting", Lang.GetL(human.LanguageCode, error));
        return false;
    }
}
