/*
 * Lets a player write on the front or rear plaque of a gondola cabin by adapting the game's entity
 * writing-surface behavior. Interactions and client packets go through only when the cabin is not
 * locked and the plaque's module slot is occupied. An open packet registers the player, so that
 * one later save or cancel from them is forwarded to the base handler. During tesselation the
 * plaque's own shape element briefly takes the vanilla element name for the base call and is then
 * renamed back. The element is dropped from the shape when no module is installed or the text is
 * blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public abstract class EntityBehaviorGondolaPlaqueWriting : EntityBehaviorWritingSurface
{
    private const int OpenPacket = 12311;
    private const int SavePacket = 12312;
    private const int CancelPacket = 12313;
    private const string VanillaTextElementName = "PlaqueLeftFrontText";
    private readonly string attachmentPointCode;
    private readonly string textElementName;
    private readonly int inventorySlotIndex;
    private readonly string propertyName;
    private bool loggedMissingTextElement;
    /// <summary>
    /// Maps each player UID to the world time, in milliseconds, of their last accepted open packet;
    /// the first save or cancel from that player consumes the entry.
    /// </summary>
    private readonly Dictionary<string, long> pendingEditors = new Dictionary<string, long>(StringComparer.Ordinal);
    private const int MaximumPendingEditors = 32;
    private const long PendingEditorLifetimeMs = 2 * 60 * 1000;

    protected EntityBehaviorGondolaPlaqueWriting(
        Entity entity,
        string attachmentPointCode,
        string textElementName,
        int inventorySlotIndex,
        string surfaceName,
        string propertyName)
        : base(entity)
    {
        this.attachmentPointCode = attachmentPointCode;
        this.textElementName = textElementName;
        this.inventorySlotIndex = inventorySlotIndex;
        this.propertyName = propertyName;
        SurfaceName = surfaceName;
    }

    public override void OnInteract(
        EntityAgent byEntity,
        ItemSlot itemslot,
        Vec3d hitPosition,
        EnumInteractMode mode,
        ref EnumHandling handled)
    {
        if (VirtualTransportInteractionLocks.IsLocked(entity))
        {
            handled = EnumHandling.PreventSubsequent;
            return;
        }
        // The click must hit the selection box whose code matches this plaque's attachment point,
        // so the front and rear behaviors on one cabin don't both respond.
        if (!IsSelectedAndInstalled(byEntity)) return;
        base.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
    }

    public override void OnReceivedClientPacket(
        IServerPlayer player,
        int packetid,
        byte[] data,
        ref EnumHandling handled)
    {
        if (VirtualTransportInteractionLocks.IsLocked(entity))
        {
            handled = EnumHandling.PreventSubsequent;
            return;
        }
        string playerUid = player.PlayerUID;
        if (packetid == OpenPacket)
        {
            PrunePendingEditors();
            if (!IsSelectedAndInstalled(player.Entity)) return;
            // At the 32-entry cap, a player not yet listed wipes every pending entry, which drops
            // other players' open edits; a player already listed only gets their timestamp
            // refreshed.
            if (pendingEditors.Count >= MaximumPendingEditors && !pendingEditors.ContainsKey(playerUid))
                pendingEditors.Clear();
            pendingEditors[playerUid] = entity.World.ElapsedMilliseconds;
            base.OnReceivedClientPacket(player, packetid, data, ref handled);
            return;
        }
        if (packetid != SavePacket && packetid != CancelPacket) return;
        // Remove both checks for and consumes the entry, so one open permits one save or cancel,
        // and a save sent without a matching open is ignored.
        if (!pendingEditors.Remove(playerUid)) return;
        base.OnReceivedClientPacket(player, packetid, data, ref handled);
    }

    public override void OnTesselation(
        ref Shape entityShape,
        string shapePathForLogging,
        ref bool shapeIsCloned,
        ref string[] willDeleteElements)
    {
        if (!IsInstalled())
        {
            // Without the module, the text element is queued for deletion; Distinct keeps it from
            // being listed twice if the list already holds it.
            willDeleteElements = (willDeleteElements ?? Array.Empty<string>())
                .Append(textElementName)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return;
        }
        var textElement = entityShape.GetElementByName(textElementName, StringComparison.Ordinal);
        if (textElement is null)
        {
            // The flag limits the error to one log line per behavior instance instead of one per
            // tesselation.
            if (!loggedMissingTextElement)
            {
                loggedMissingTextElement = true;
                entity.Api.Logger.Error("[GondolaCableCar] Missing plaque text element {0} on cabin {1}.",
                    textElementName,
                    entity.EntityId);
            }
            return;
        }
        // The base tesselation runs with this plaque's element under the vanilla name, and the
        // finally block renames it back even if the base call throws.
        textElement.Name = VanillaTextElementName;
        try { base.OnTesselation(ref entityShape, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements); }
        finally
        {
            // entityShape is passed by ref and may be replaced during the base call, so the
            // element is looked up again by name in the shape now held; the original reference is
            // renamed only when no such element is found.
            var active = entityShape.GetElementByName(VanillaTextElementName, StringComparison.Ordinal);
            if (active is not null) active.Name = textElementName;
            else textElement.Name = textElementName;
        }
        // Blank or whitespace-only text removes the element rather than rendering an empty plaque.
        if (!HasVisibleText(Text))
        {
            willDeleteElements = (willDeleteElements ?? Array.Empty<string>())
                .Append(textElementName)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
    }

    internal static bool HasVisibleText(string text) => !string.IsNullOrWhiteSpace(text);

    private bool IsSelectedAndInstalled(EntityAgent byEntity)
    {
        if (!IsInstalled() || entity is not EntityGondolaCabin cabin
            || byEntity is not EntityPlayer player) return false;
        // With no current selection the index becomes -1, which is still passed to SelectionCode
        // for the comparison.
        int boxIndex = player.EntitySelection?.SelectionBoxIndex ?? -1;
        return string.Equals(GondolaCabinModules.SelectionCode(cabin, boxIndex), attachmentPointCode, StringComparison.Ordinal);
    }

    private bool IsInstalled()
        => entity is EntityGondolaCabin cabin
           && GondolaCabinModules.IsSlotOccupied(cabin, inventorySlotIndex);

    private void PrunePendingEditors()
    {
        // Entries older than two minutes expire: at 500000 ms the cutoff is 380000, so an open at
        // 379999 is removed while one at 380000 stays.
        long cutoff = entity.World.ElapsedMilliseconds - PendingEditorLifetimeMs;
        // The expired keys are copied to an array first, because removing from the dictionary
        // while enumerating it would throw.
        foreach (string playerUid in pendingEditors.Where(entry => entry.Value < cutoff).Select(entry => entry.Key).ToArray())
            pendingEditors.Remove(playerUid);
    }

    public override string PropertyName() => propertyName;
}

public sealed class EntityBehaviorGondolaFrontPlaqueWriting : EntityBehaviorGondolaPlaqueWriting
{
    /// <summary>
    /// Front plaque: its attachment point, shape element, module slot 10, surface name and property
    /// name are passed to the base.
    /// </summary>
    public EntityBehaviorGondolaFrontPlaqueWriting(Entity entity)
        : base(entity, "front-plaque-ap", "GondolaFrontPlaqueText", 10,
            "gondolafrontplaque", "gondolafrontplaquewriting")
    {
    }
}

public sealed class EntityBehaviorGondolaRearPlaqueWriting : EntityBehaviorGondolaPlaqueWriting
{
    /// <summary>
    /// Rear plaque: same as the front one, but with its own attachment point and element, module
    /// slot 11 and its own names.
    /// </summary>
    public EntityBehaviorGondolaRearPlaqueWriting(Entity entity)
        : base(entity, "rear-plaque-ap", "GondolaRearPlaqueText", 11,
            "gondolarearplaque", "gondolarearplaquewriting")
    {
    }
}
