using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace UniversalDisplayLib.Materials;

public sealed class MaterialDefinition
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public Dictionary<string, string> Textures { get; set; } = [];

    /// <summary>Additional shape elements per key.</summary>
    public Dictionary<string, string[]> Overlays { get; set; } = [];

    /// <summary>Show this material's stack but build no recipe variant from it.</summary>
    public bool ListedOnly { get; set; }

    /// <summary>Which mod's materials folder this came from.</summary>
    public string? Source { get; set; }

    /// <summary>The explicit item identifier, when given.</summary>
    public string? Item { get; set; }

    /// <summary>A "*" definition made concrete for one code, with "{code}" filled in.</summary>
    public MaterialDefinition For(string code) =>
        Code != "*" ? this : new MaterialDefinition
        {
            Code = code,
            Name = Name?.Replace("{code}", code),
            Item = Item?.Replace("{code}", code),
            Source = Source,
            Textures = Textures.ToDictionary(kv => kv.Key, kv => kv.Value?.Replace("{code}", code)),
            Overlays = Overlays.ToDictionary(kv => kv.Key, kv => kv.Value?.Select(o => o.Replace("{code}", code)).ToArray())
        };

    /// <summary>The translated name when one is given, else the code with its first letter
    /// capitalised.</summary>
    public string DisplayName() =>
        !string.IsNullOrEmpty(Name) && Lang.HasTranslation(Name, true)
            ? Lang.Get(Name)
            : string.IsNullOrEmpty(Code) ? Code! : char.ToUpperInvariant(Code[0]) + Code.Substring(1);
}

/// <summary>
/// Which vanilla and modded entries are shown for a kit.
/// </summary>
public sealed class ShowRule
{
    public string Vanilla = "all", Modded = "none";
    public static ShowRule Parse(JsonObject json, ShowRule? fallback = null)
    {
        fallback ??= new ShowRule();
        if (json == null || !json.Exists) return fallback;
        // A plain value such as "all" sets only Vanilla; an object sets each field, with missing
        // ones from the fallback.
        return json.Token is not Newtonsoft.Json.Linq.JValue
            ? new() { Vanilla = json["vanilla"].AsString(fallback.Vanilla), Modded = json["modded"].AsString(fallback.Modded) }
            : new() { Vanilla = json.AsString(fallback.Vanilla), Modded = fallback.Modded };
    }
}
