/*
 * Keeps a finished construction state as serialized bytes in a tree attribute, together with a
 * decoded copy. Set accepts only complete, valid states and stores a deep clone. Read reloads the
 * bytes and decodes them again only when they differ from those held or a read error occurred. If
 * decoding or validation fails, State stays null while the bytes are kept.
 */
using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>Exact, versioned receipt recovered by a complete controller or secondary block. Independent of tree-attribute formatting support.</summary>
internal sealed class CompletedConstructionData
{
    internal const string TreeKey = "gondolaConstruction";
    private readonly ConstructionTreeBlob payload = new(TreeKey);
    internal ConstructionSiteState? State { get; private set; }
    internal bool HasData => payload.HasData;

    internal static bool Valid(ConstructionSiteState? state)
    {
        // A null state fails. A state counts as complete only when its built stages equal its
        // profile's stage count.
        return state?.LegacyRefundRecipeVersion == 0 &&
            ConstructionSiteRegistry.ValidSite(state) &&
            state.Built.Count == ConstructionProfiles.For(state).Stages.Count;
    }

    internal void Set(ConstructionSiteState state)
    {
        if (!Valid(state)) throw new InvalidDataException("Cannot finalize an incomplete construction receipt.");
        // Deep cloning detaches the stored state from the caller's instance before it is
        // serialized.
        State = Serializer.DeepClone(state);
        payload.Set(SerializerUtil.Serialize(State));
    }

    internal void Write(ITreeAttribute tree) => payload.Write(tree);

    internal bool Read(ITreeAttribute tree, ILogger logger)
    {
        var previous = payload.Bytes;
        payload.Read(tree);
        var current = payload.Bytes;
        // Identical bytes and no error mean nothing changed, so false is returned and State is
        // kept.
        if (payload.ReadError == null && (current == null && previous == null || current != null && previous != null && current.AsSpan().SequenceEqual(previous))) return false;
        State = null;
        if (payload.ReadError != null) logger.Error("[GondolaCableCar] Completed construction data preserved without modification: {0}", payload.ReadError);
        if (current != null)
        {
            try
            {
                var decoded = SerializerUtil.Deserialize<ConstructionSiteState>(current);
                if (!Valid(decoded)) throw new InvalidDataException("Invalid completed construction receipt.");
                State = decoded;
            }
            catch (Exception exception) { logger.Error("[GondolaCableCar] Completed construction data preserved without modification: {0}", exception); }
        }
        // True signals any change, even when decoding failed and State is null.
        return true;
    }
}
