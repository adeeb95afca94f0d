namespace UniversalDisplayLib.Materials;

/// <summary>
/// The fixed names and switches the materials support runs on.
/// </summary>
public static class KitSettings
{
    /// <summary>
    /// What the behavior is registered under. Keep it put: kits already saved in a world
    /// refer to this name.
    /// </summary>
    public const string BehaviorName = "UDMaterials";

    /// <summary>Under which folder the materials are read from.</summary>
    public const string Folder = "config/universaldisplay/materials/";

    /// <summary>The grid recipe key that a kit's materials ride in.</summary>
    public const string RecipeKey = "udMaterials";

    /// <summary>The lang domain carrying the material names.</summary>
    public const string LangDomain = "universaldisplaylib";

    /// <summary>Whether to read every mod's materials folder, or only the listed ones.</summary>
    public static readonly bool AllDomains = true;

    /// <summary>Folders to read first.</summary>
    public static readonly string[] FirstDomains = ["windowdisplay"];

    /// <summary>Whether blocks that place other blocks are handled too.</summary>
    public static readonly bool HandlesPlacedBlocks = false;
}
