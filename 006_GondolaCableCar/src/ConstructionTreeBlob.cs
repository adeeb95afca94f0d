/*
 * Stores a byte array in a tree attribute, either as one byte field under the key or, above 32767
 * bytes, as a segmented manifest under key + "Parts" holding format, length, count and 16 KiB
 * segments named by their decimal index. Read checks whichever layout is present and loads it into
 * Bytes; a bad receipt sets ReadError instead of throwing. Read also keeps clones of the raw
 * attributes, so Write restores them unchanged when Bytes was never filled. Set replaces the
 * contents and forgets those originals, and Clear resets everything.
 */
using System;
using System.Globalization;
using System.IO;
using Vintagestory.API.Datastructures;
namespace GondolaCableCar;

internal sealed class ConstructionTreeBlob {
    internal const int PartSize = 16 * 1024;
    internal const int MaximumSize = 8 * 1024 * 1024;
    private readonly string key, partsKey;
    /// <summary>
    /// Raw clones from the last Read, written back only while Bytes is null, so a receipt that
    /// failed to parse survives a read and write round trip.
    /// </summary>
    private IAttribute original, originalParts;

    internal byte[] Bytes { get; private set; }
    /// <summary>
    /// True after a failed Read too, because the raw attributes are still held.
    /// </summary>
    internal bool HasData =>
        Bytes != null || original != null || originalParts != null;
    internal string ReadError { get; private set; }

    internal ConstructionTreeBlob(string key) {
        this.key = key;
        partsKey = key + "Parts";
    }

    internal void Clear() {
        Bytes = null;
        original = originalParts = null;
        ReadError = null;
    }

    internal void Set(byte[] data) {
        if (data.Length > MaximumSize)
            throw new InvalidDataException("Construction receipt exceeds its bounded storage size.");
        // Set throws on oversize input rather than using ReadError, and stores a copy so later
        // changes to the caller's array do not reach the receipt.
        Bytes = (byte[])data.Clone();
        original = originalParts = null;
        ReadError = null;
    }

    internal void Read(ITreeAttribute tree) {
        original = tree[key]?.Clone();
        originalParts = tree[partsKey]?.Clone();
        Bytes = null;
        ReadError = null;
        try {
            if (originalParts == null) {
                if (original == null) return;
                var attribute = original as ByteArrayAttribute;
                if (attribute == null || attribute.value.Length > MaximumSize)
                    throw new InvalidDataException(
                        "Invalid native construction receipt field.");
                Bytes = (byte[])attribute.value.Clone();
                return;
            }
            // Having both keys counts as ambiguous, and the parts entry must be a tree with format
            // 1.
            if (original != null ||
                !(originalParts is ITreeAttribute parts) ||
                parts.GetInt("format") != 1) {
                throw new InvalidDataException(
                    "Unknown or ambiguous segmented construction receipt.");
            }
            var length = parts.GetInt("length");
            var count = parts.GetInt("count");
            // Lengths of 32767 or less are rejected because Write stores those inline. For
            // example, length 40000 requires count (40000 + 16383) / 16384 = 3, with segments of
            // 16384, 16384 and 7232 bytes.
            if (length <= 32767 || length > MaximumSize ||
                count != (length + PartSize - 1) / PartSize) {
                throw new InvalidDataException(
                    "Invalid segmented construction receipt length.");
            }
            var result = new byte[length];
            for (var i = 0; i < count; i++) {
                var segment = parts.GetBytes(
                    i.ToString(CultureInfo.InvariantCulture));
                var required = Math.Min(PartSize, length - i * PartSize);
                // A missing segment gives null, which never equals required, so it fails like a
                // truncated one.
                if (segment?.Length != required)
                    throw new InvalidDataException(
                        "Missing or truncated construction receipt segment.");
                segment.CopyTo(result, i * PartSize);
            }
            Bytes = result;
        } catch (Exception error) when (
            error is InvalidDataException || error is InvalidCastException) {
            // Only these two exception types become ReadError, and other exceptions leave Read. On
            // failure Bytes stays null, so Write re-emits the originals.
            ReadError = error.Message;
        }
    }

    internal void Write(ITreeAttribute tree) {
        // Both keys are cleared first so the tree never holds both layouts, which Read would
        // reject as ambiguous.
        tree.RemoveAttribute(key);
        tree.RemoveAttribute(partsKey);
        if (Bytes == null) {
            if (original != null) tree[key] = original.Clone();
            if (originalParts != null) tree[partsKey] = originalParts.Clone();
            return;
        }
        // This threshold matches the lower length bound that Read enforces for segmented data.
        if (Bytes.Length <= 32767) {
            tree.SetBytes(key, (byte[])Bytes.Clone());
            return;
        }
        var manifest = new TreeAttribute();
        var count = (Bytes.Length + PartSize - 1) / PartSize;
        manifest.SetInt("format", 1);
        manifest.SetInt("length", Bytes.Length);
        manifest.SetInt("count", count);
        for (var i = 0; i < count; i++)
            manifest.SetBytes(
                i.ToString(CultureInfo.InvariantCulture),
                Bytes.AsSpan(i * PartSize,
                    Math.Min(PartSize, Bytes.Length - i * PartSize)).ToArray());
        tree[partsKey] = manifest;
    }
}
