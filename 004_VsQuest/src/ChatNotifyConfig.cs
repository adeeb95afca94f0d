/*
 * Holds the data behind a chat-notification filter: categories read from JSON, a config file with
 * an optional radius, a per-event scope built by chained calls, and a protobuf packet for a
 * player's mode change. The first time a scope's Category is read, it is resolved through
 * ChatNotifyPrefs.Resolve and then cached. Fields set on the scope after that first read do not
 * change its category.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;

namespace VsQuest {
/// <summary>
/// One category for the chat-notify filter.
/// </summary>
public class ChatNotifyCategoryDef {
    public string code;
    public string name;
    /// <summary>
    /// The JSON key "default" maps here, and a category that omits it gets "all".
    /// </summary>
    [JsonProperty("default")] public string defaultMode = "all";
    public bool nearby = true;
    public int order;
    public int priority;
    public List<ChatNotifyMatch> matches;

    /// <summary>Parsed from <see cref="defaultMode"/>.</summary>
    [JsonIgnore] internal ChatNotifyMode Default;
}

public class ChatNotifyMatch {
    public string[] events;
    public string[] entityTags;
    public string[] targetIds;
    public string[] encounterIds;
}

/// <summary>
/// The chat-notify configuration file.
/// </summary>
public class ChatNotifyConfigFile {
    /// <summary>
    /// Nullable, so a file that omits the radius can be told apart from one that sets it to zero.
    /// </summary>
    public double? nearbyRadius;
    public List<ChatNotifyCategoryDef> categories;
}

public sealed class ChatNotifyScope {
    public readonly string Event;
    /// <summary>The entity it involves, if any.</summary>
    public Entity Source;
    /// <summary>The encounter it belongs to, if any.</summary>
    public string EncounterId;
    /// <summary>Where it happens.</summary>
    public Vec3d Origin;
    public int Dimension;
    public ICollection<string> InvolvedUids;

    public ChatNotifyScope(string eventCode) {
        Event = eventCode;
    }

    public ChatNotifyScope At(Vec3d origin, int dimension) {
        Origin = origin; Dimension = dimension; return this;
    }

    /// <summary>From an entity — its position and dimension.</summary>
    public ChatNotifyScope At(Entity entity) {
        Source = entity;
        // A null entity or position still records Source but leaves Origin and Dimension as they
        // were.
        if (entity?.Pos != null) At(entity.Pos.XYZ, entity.Pos.Dimension);
        return this;
    }

    public ChatNotifyScope ForEncounter(string encounterId) {
        EncounterId = encounterId;
        return this;
    }

    public ChatNotifyScope With(ICollection<string> uids) { InvolvedUids = uids; return this; }
    /// <summary>
    /// Wraps the single uid in a one-element array so both overloads store a collection.
    /// </summary>
    public ChatNotifyScope With(string uid) => With(new[] { uid });

    internal ChatNotifyCategoryDef Category {
        get {
            // A flag is used rather than a null check, so a null result is cached too and Resolve
            // runs at most once per scope.
            if (!resolved) { category = ChatNotifyPrefs.Resolve(this); resolved = true; }
            return category;
        }
    }
    bool resolved;
    ChatNotifyCategoryDef category;
}

/// <summary>
/// A player's change to one category's mode.
/// </summary>
[ProtoContract]
public class ChatNotifySetPacket {
    /// <summary>
    /// Tags 1 and 2 fix the wire layout, so both sides must agree on them.
    /// </summary>
    [ProtoMember(1)] public string Category;
    [ProtoMember(2)] public int Mode;
}
}
