using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Pets.Data;

/// <summary>
/// One cosmetic pet definition, read from an entity type's <c>cosmeticPet</c> attribute block.
/// The block holds everything about being a pet — species (variants share one), movement type,
/// food and animations.
/// </summary>
public class PetDefinition
{
    public required string PetId { get; init; }
    public required AssetLocation EntityCode { get; init; }
    /// <summary>Shared identity of all skins of one pet.</summary>
    public required string Species { get; init; }
    public required string Variant { get; init; }
    /// <summary>
    /// Every skin this species ships — declared order first, completed by
    /// <see cref="PetCatalog.AssignVariantOrders"/>.
    /// </summary>
    public string[] Variants { get; set; } = System.Array.Empty<string>();
    public PetMovement Movement { get; init; }
    public int SortOrder { get; init; }
    public bool RestLands { get; init; }
    public bool RestPerch { get; init; }
    public bool Perchable { get; init; }
    public bool Unique { get; init; }
    public bool Legend { get; init; }
    public float? FollowDistance { get; init; }
    public double? AnimReferenceSpeed { get; init; }
    /// <summary>Items this pet will accept as food (wildcard patterns).</summary>
    public string[] Food { get; init; } = System.Array.Empty<string>();
    /// <summary>The variant's main idle; also the social fallback when no social animation is set.</summary>
    public string PetAnimation { get; init; } = "";
    /// <summary>Feeding animation.</summary>
    public string FeedAnimation { get; init; } = "";
    /// <summary>Rest animation.</summary>
    public string RestAnimation { get; init; } = "";
    /// <summary>Rare idles (game:-aware).</summary>
    public string[] RareAnimations { get; init; } = System.Array.Empty<string>();
    /// <summary>Locomotion animation.</summary>
    public string MoveAnimation { get; init; } = "walk";
    /// <summary>The variant's idle when its owner is near.</summary>
    public string SocialAnimation { get; init; } = "";
    /// <summary>Variant code → color string, from the variantColors object.</summary>
    public Dictionary<string, string> VariantColors { get; init; } = new();
    /// <summary>The variant's whole social pick list (game:-aware). Empty = the single SocialAnim.</summary>
    public string[] SocialAnimations { get; init; } = System.Array.Empty<string>();
    public float HoverHeight { get; init; } = 0.6f;

    /// <summary>Picked fresh on every social proximity entry: own list, else SocialAnim.</summary>
    public string PickSocialAnim(System.Random rand)
        => SocialAnimations.Length > 0 ? SocialAnimations[rand.Next(SocialAnimations.Length)] : SocialAnim;

    /// <summary>
    /// The social idle: the variant's own SocialAnimation when set, else PetAnimation, else the
    /// first rare animation.
    /// </summary>
    public string SocialAnim
        => !string.IsNullOrEmpty(SocialAnimation) ? SocialAnimation
           : !string.IsNullOrEmpty(PetAnimation) ? PetAnimation
           : (RareAnimations.Length > 0 ? RareAnimations[0] : "");

    /// <summary>
    /// The variant-agnostic stem of the entity code: <c>pet-white-fox-orange</c> →
    /// <c>pet-white-fox</c>. Ids that don't end in their variant (<c>pet-male-human</c>)
    /// return unchanged.
    /// </summary>
    public string BaseCode
    {
        // Example: PetId pet-white-fox-orange with Variant orange gives pet-white-fox.
        get
        {
            string suffix = "-" + Variant;
            // The match uses ordinal comparison and requires the dash, so Variant "x" does not
            // trim "pet-box".
            return !string.IsNullOrEmpty(Variant) && PetId.EndsWith(suffix, System.StringComparison.Ordinal)
                ? PetId.Substring(0, PetId.Length - suffix.Length)
                : PetId;
        }
    }

    /// <summary>
    /// Entity code of another skin: <c>&lt;BaseCode&gt;-&lt;skin&gt;</c> in the definition's domain;
    /// the own code for an empty or own skin.
    /// </summary>
    public AssetLocation EntityCodeForVariant(string skin)
        => string.IsNullOrEmpty(skin) || skin == Variant
            ? EntityCode
            : new AssetLocation(EntityCode.Domain, BaseCode + "-" + skin);

    /// <summary>True when the collectible matches any of the food patterns.</summary>
    public bool IsFood(CollectibleObject? collectible)
    {
        if (collectible == null) return false;
        foreach (string pat in Food)
            if (collectible.WildCardMatch(new AssetLocation(pat))) return true;
        return false;
    }

    /// <summary>
    /// Read a variant from its loaded entity type. Returns null when the type has no
    /// cosmeticPet block.
    /// </summary>
    public static PetDefinition? FromEntityType(EntityProperties props)
    {
        // The null-conditional on props only guards this line; props.Variant and props.Code below
        // are used without a check.
        JsonObject attrs = props?.Attributes?["cosmeticPet"];
        if (attrs == null || !attrs.Exists) return null;

        // An entity type with no skin variant group is treated as the single variant "default".
        string skin = props.Variant.TryGetValue("skin", out string? s) ? s : "default";
        // Any movement value other than "fly", including misspellings, becomes ground movement.
        string move = attrs["movement"].AsString("ground") ?? "ground";
        return new PetDefinition
        {
            PetId = props.Code.Path,
            EntityCode = props.Code,
            Species = attrs["species"].AsString(props.Code.Path) ?? props.Code.Path,
            Variant = skin,
            Variants = AsStrings(attrs["variants"], new[] { skin }),
            Movement = move == "fly" ? PetMovement.Fly : PetMovement.Ground,
            SortOrder = attrs["sortOrder"].AsInt(),
            Food = AsStrings(attrs["food"], System.Array.Empty<string>()),
            PetAnimation = attrs["petAnimation"].AsString("") ?? "",
            FeedAnimation = attrs["feedAnimation"].AsString("") ?? "",
            RestAnimation = attrs["restAnimation"].AsString("") ?? "",
            RareAnimations = AsStrings(attrs["rareAnimations"], System.Array.Empty<string>()),
            MoveAnimation = attrs["moveAnimation"].AsString("walk") ?? "walk",
            SocialAnimation = attrs["socialAnimation"].AsString("") ?? "",
            VariantColors = AsStringMap(attrs["variantColors"]),
            SocialAnimations = AsStrings(attrs["socialAnimations"], System.Array.Empty<string>()),
            // Flyers land to rest unless the file says otherwise.
            RestLands = attrs["restLands"].Exists ? attrs["restLands"].AsBool() : move == "fly",
            RestPerch = attrs["restPerch"].AsBool(),
            // Opt-in.
            Perchable = attrs["perchable"].AsBool(),
            HoverHeight = attrs["hoverHeight"].AsFloat(0.6f),
            Unique = attrs["unique"].AsBool(),
            Legend = attrs["legend"].AsBool(),
            FollowDistance = attrs["followDistance"].Exists ? attrs["followDistance"].AsFloat() : null,
            AnimReferenceSpeed = attrs["animReferenceSpeed"].Exists ? attrs["animReferenceSpeed"].AsDouble() : null,
        };
    }

    /// <summary>
    /// The string-valued entries of a "variantColors" object; other entries are skipped.
    /// </summary>
    static Dictionary<string, string> AsStringMap(JsonObject obj)
    {
        var map = new Dictionary<string, string>();
        if (obj?.Token is JObject jo)
            foreach (var kv in jo)
                if (kv.Value?.Type == JTokenType.String) map[kv.Key] = (string)kv.Value!;
        return map;
    }

    /// <summary>JSON string array → string[]; null/missing/non-array all fall back to the given default.</summary>
    static string[] AsStrings(JsonObject obj, string[] fallback)
    {
        // Passing "game" makes domainless entries in these arrays read in the game domain.
        string[] arr = obj?.AsArray<string>(null, "game");
        if (arr == null) return fallback;
        var list = new List<string>(arr.Length);
        // Null elements are dropped, so the result can be shorter than the json array.
        foreach (string s in arr) if (s != null) list.Add(s);
        return list.ToArray();
    }
}
