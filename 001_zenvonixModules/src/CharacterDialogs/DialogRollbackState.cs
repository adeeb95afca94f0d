/*
 * Snapshots the local player's entity Attributes and WatchedAttributes when a character-class or
 * model dialog opens, and writes them back if the dialog is closed after Escape was pressed.
 * DialogOpenPatch captures after opening, DialogKeydownPatch sets the cancelled flag, and
 * DialogClosePatch triggers the restore, so the order the code relies on is open, then an optional
 * Escape, then close. Trees are copied by calling their ToBytes and FromBytes through reflection.
 * Every reflective step swallows failures, so a missing member only skips that part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.CharacterDialogs;

[HarmonyPatch]
public static class DialogOpenPatch
{
    /// <summary>
    /// A dialog that runs both Open and OnGuiOpened is captured twice, and the second capture
    /// replaces the first.
    /// </summary>
    public static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in DialogTypeDiscovery.GetGuiDialogDerivedTypes())
        {
            var onOpened = AccessTools.Method(type, "OnGuiOpened");
            if (onOpened != null) yield return onOpened;

            var open = AccessTools.Method(type, "Open");
            if (open != null) yield return open;
        }
    }

    /// <summary>
    /// A postfix, so the snapshot holds the player state as it is once the dialog has finished
    /// opening.
    /// </summary>
    public static void Postfix(object __instance)
    {
        DialogRollbackState.Capture(__instance);
    }
}

internal static class DialogRollbackState
{
    /// <summary>
    /// The table is keyed weakly by dialog instance, so an entry never keeps a discarded dialog
    /// alive and goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Snapshot> Snapshots = new();

    internal static void Capture(object? dialog)
    {
        if (dialog == null)
            return;

        // Capture, MarkCancelled and RestoreIfNotCommitted all apply this same name filter, so
        // other dialogs never get snapshots.
        if (!IsLikelyClassOrModelDialog(dialog.GetType()))
            return;

        var attributes = CaptureLocalPlayerAttributes(dialog);
        var watched = CaptureLocalPlayerWatchedAttributes(dialog);

        // Nothing is stored when neither tree could be serialised, so a later close finds no entry
        // and does nothing.
        if (attributes != null || watched != null)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the old snapshot of a
            // reopened dialog is removed first; the new snapshot starts uncancelled.
            Snapshots.Remove(dialog);
            Snapshots.Add(dialog, new Snapshot
            {
                PlayerAttributes = attributes,
                PlayerWatchedAttributes = watched,
                Cancelled = false
            });
        }
    }

    internal static void MarkCancelled(object? dialog)
    {
        if (dialog == null)
            return;

        if (!IsLikelyClassOrModelDialog(dialog.GetType()))
            return;

        // An Escape press before any snapshot exists is ignored, since there is nothing to roll
        // back.
        if (Snapshots.TryGetValue(dialog, out var snapshot))
        {
            snapshot.Cancelled = true;
        }
    }

    internal static void RestoreIfNotCommitted(object? dialog)
    {
        if (dialog == null)
            return;

        if (!IsLikelyClassOrModelDialog(dialog.GetType()))
            return;

        if (!Snapshots.TryGetValue(dialog, out var snapshot))
            return;

        // The entry is removed before the checks, so each snapshot is used once: when Close and
        // OnGuiClosed both fire for one closing, only the first of them sees it, cancelled or not.
        Snapshots.Remove(dialog);
        // A close with no prior Escape keeps the current attributes; only the cancelled case rolls
        // back.
        if (!snapshot.Cancelled || (snapshot.PlayerWatchedAttributes == null && snapshot.PlayerAttributes == null))
            return;

        // Restores both trees immediately, then schedules timed re-applications of the same bytes.
        RestoreLocalPlayerAttributes(dialog, snapshot.PlayerAttributes);
        RestoreLocalPlayerWatchedAttributes(dialog, snapshot.PlayerWatchedAttributes);
        ScheduleRepeatedRestore(dialog, snapshot.PlayerAttributes, snapshot.PlayerWatchedAttributes);
    }

    /// <summary>
    /// A case-insensitive test on the full type name. It must contain "dialog" and then, in effect,
    /// one of "class", "createcharacter" or "model", since the final check covers the
    /// character-plus-model and playermodel cases. For example, "GuiDialogCreateCharacter" passes
    /// through "createcharacter", while "GuiDialogTrader" fails.
    /// </summary>
    private static bool IsLikelyClassOrModelDialog(Type type)
    {
        var fullName = type.FullName ?? type.Name;
        if (fullName.IndexOf("dialog", StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        if (fullName.IndexOf("class", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (fullName.IndexOf("createcharacter", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (fullName.IndexOf("character", StringComparison.OrdinalIgnoreCase) >= 0 &&
            fullName.IndexOf("model", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (fullName.IndexOf("playermodel", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        return fullName.IndexOf("model", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns null when the API, world, player entity or tree cannot be reached, or when
    /// serialisation fails.
    /// </summary>
    private static byte[]? CaptureLocalPlayerWatchedAttributes(object? dialog)
    {
        var api = TryGetClientApi(dialog);
        var player = api?.World?.Player?.Entity;
        var watched = TryGetWatchedAttributes(player);
        if (watched == null)
            return null;

        return TryTreeAttributeToBytes(watched);
    }

    private static byte[]? CaptureLocalPlayerAttributes(object? dialog)
    {
        var api = TryGetClientApi(dialog);
        var player = api?.World?.Player?.Entity;
        var attributes = TryGetAttributes(player);
        if (attributes == null)
            return null;

        return TryTreeAttributeToBytes(attributes);
    }

    /// <summary>
    /// Looks up an instance ToBytes(BinaryWriter) on the runtime type, so any tree type with that
    /// method works. Flushing before ToArray puts any buffered bytes into the result. Any
    /// exception, including one thrown inside ToBytes, gives null instead of a partial buffer.
    /// </summary>
    private static byte[]? TryTreeAttributeToBytes(object tree)
    {
        try
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);

            var toBytes = tree.GetType().GetMethod("ToBytes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(BinaryWriter) }, null);
            if (toBytes == null)
                return null;

            toBytes.Invoke(tree, new object[] { writer });
            writer.Flush();
            return stream.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves the entity again through the dialog's API instead of reusing the one seen at
    /// capture. After loading the bytes it marks the tree dirty and asks for a shape refresh.
    /// </summary>
    private static void RestoreLocalPlayerWatchedAttributes(object? dialog, byte[]? data)
    {
        if (data == null)
            return;

        var api = TryGetClientApi(dialog);
        var player = api?.World?.Player?.Entity;
        var watched = TryGetWatchedAttributes(player);
        if (watched == null)
            return;

        TryTreeAttributeFromBytes(watched, data);
        TryMarkAttributesDirty(watched);
        TryForcePlayerModelRefresh(player);
    }

    private static void RestoreLocalPlayerAttributes(object? dialog, byte[]? data)
    {
        if (data == null)
            return;

        var api = TryGetClientApi(dialog);
        var player = api?.World?.Player?.Entity;
        var attributes = TryGetAttributes(player);
        if (attributes == null)
            return;

        TryTreeAttributeFromBytes(attributes, data);
        TryMarkAttributesDirty(attributes);
        TryForcePlayerModelRefresh(player);
    }

    /// <summary>
    /// Re-applies the snapshot at 0, 30, 100, 250 and 600 ms after the close, so writes to these
    /// trees made within that window are overwritten again. The player entity is taken now and
    /// reused by every callback.
    /// </summary>
    private static void ScheduleRepeatedRestore(object? dialog, byte[]? attrsBytes, byte[]? watchedBytes)
    {
        var api = TryGetClientApi(dialog);
        var player = api?.World?.Player?.Entity;
        if (api == null || player == null)
            return;

        int[] delays = { 0, 30, 100, 250, 600 };
        foreach (var ms in delays)
        {
            try
            {
                // Failures inside a callback, or while registering one, are swallowed, so one
                // failed delay does not stop the others.
                api.Event.RegisterCallback((float _) =>
                {
                    try
                    {
                        RestorePlayerAttributes(player, attrsBytes, watchedBytes);
                    }
                    catch { }
                }, ms);
            }
            catch { }
        }
    }

    /// <summary>
    /// Follows the same steps as the two dialog-based restore methods but works on an entity
    /// already known, with a single model refresh at the end instead of one per tree.
    /// </summary>
    private static void RestorePlayerAttributes(EntityPlayer player, byte[]? attrsBytes, byte[]? watchedBytes)
    {
        if (player == null)
            return;

        if (attrsBytes != null)
        {
            var attrs = TryGetAttributes(player);
            if (attrs != null)
            {
                TryTreeAttributeFromBytes(attrs, attrsBytes);
                TryMarkAttributesDirty(attrs);
            }
        }

        if (watchedBytes != null)
        {
            var watched = TryGetWatchedAttributes(player);
            if (watched != null)
            {
                TryTreeAttributeFromBytes(watched, watchedBytes);
                TryMarkAttributesDirty(watched);
            }
        }

        TryForcePlayerModelRefresh(player);
    }

    /// <summary>
    /// FromBytes is called on the existing tree object, so anything else holding that object sees
    /// the restored contents. A missing method does nothing, and exceptions are swallowed.
    /// </summary>
    private static void TryTreeAttributeFromBytes(object tree, byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var reader = new BinaryReader(stream);

            var fromBytes = tree.GetType().GetMethod("FromBytes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(BinaryReader) }, null);
            fromBytes?.Invoke(tree, new object[] { reader });
        }
        catch { }
    }

    /// <summary>
    /// Prefers MarkAllDirty and falls back to MarkDirty only when MarkAllDirty is absent. GetMethod
    /// without parameter types throws when a name is overloaded, and the catch absorbs that.
    /// </summary>
    private static void TryMarkAttributesDirty(object? tree)
    {
        if (tree == null)
            return;

        try
        {
            var markAllDirty = tree.GetType().GetMethod("MarkAllDirty", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (markAllDirty != null) { markAllDirty.Invoke(tree, null); return; }

            var markDirty = tree.GetType().GetMethod("MarkDirty", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            markDirty?.Invoke(tree, null);
        }
        catch { }
    }

    /// <summary>
    /// Two independent attempts, each in its own try, so a failing MarkShapeModified still lets the
    /// reflective MarkTesselationModified call run.
    /// </summary>
    private static void TryForcePlayerModelRefresh(EntityPlayer? player)
    {
        if (player == null)
            return;

        try
        {
            player.MarkShapeModified();
        }
        catch { }

        try
        {
            player.GetType()
                .GetMethod("MarkTesselationModified", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?.Invoke(player, null);
        }
        catch { }
    }

    /// <summary>
    /// Tries, in order, the non-public capi field declared on GuiDialog, then a capi or Capi field,
    /// then a capi or Capi property on the runtime type. The first non-null ICoreClientAPI found is
    /// returned.
    /// </summary>
    private static ICoreClientAPI? TryGetClientApi(object? dialog)
    {
        if (dialog == null)
            return null;

        if (dialog is GuiDialog guiDialog)
        {
            try
            {
                var capi = typeof(GuiDialog).GetField("capi", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(guiDialog) as ICoreClientAPI;
                if (capi != null)
                    return capi;
            }
            catch { }
        }

        try
        {
            var field = dialog.GetType().GetField("capi", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? dialog.GetType().GetField("Capi", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var capi = field?.GetValue(dialog) as ICoreClientAPI;
            if (capi != null)
                return capi;

            var prop = dialog.GetType().GetProperty("capi", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       ?? dialog.GetType().GetProperty("Capi", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return prop?.GetValue(dialog) as ICoreClientAPI;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers a WatchedAttributes property; only if none exists is a field named WatchedAttributes
    /// or watchedAttributes read. A property that returns null gives null without trying the
    /// fields.
    /// </summary>
    private static object? TryGetWatchedAttributes(Entity? entity)
    {
        if (entity == null)
            return null;

        try
        {
            var prop = entity.GetType().GetProperty("WatchedAttributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null)
                return prop.GetValue(entity);

            var field = entity.GetType().GetField("WatchedAttributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       ?? entity.GetType().GetField("watchedAttributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(entity);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same lookup order as TryGetWatchedAttributes, for Attributes or attributes.
    /// </summary>
    private static object? TryGetAttributes(Entity? entity)
    {
        if (entity == null)
            return null;

        try
        {
            var prop = entity.GetType().GetProperty("Attributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null)
                return prop.GetValue(entity);

            var field = entity.GetType().GetField("Attributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       ?? entity.GetType().GetField("attributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(entity);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A mutable holder, so MarkCancelled can set Cancelled on the stored instance without adding
    /// it to the table again.
    /// </summary>
    private sealed class Snapshot
    {
        /// <summary>
        /// Byte images produced by ToBytes; either may be null when that tree could not be reached
        /// at capture.
        /// </summary>
        public byte[]? PlayerAttributes;
        public byte[]? PlayerWatchedAttributes;
        public bool Cancelled;
    }
}
