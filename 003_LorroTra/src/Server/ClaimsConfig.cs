/*
 * Holds the claims settings as limits, gaps, map, window and rights sections with their defaults,
 * read by Newtonsoft.Json. Private write-only properties marked JsonProperty accept flat keys from
 * the older layout and write their values into the sections. Having no getter, they are never
 * written back, so a saved file holds only the sectioned form. If a file holds both an old key and
 * its section, the result depends on the order they are read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LorroTra.Server;

public class ClaimsConfig
{
    public class LimitsSection
    {
        public int DefaultChunks { get; set; } = 10;
        public Dictionary<string, int> ChunksByRole { get; set; } =
            new()
            {
                ["suvisitor"] = 0,
                ["suplayer"] = 10,
                ["crplayer"] = 10,
                ["sumod"] = 200,
                ["crmod"] = 200,
                ["admin"] = 100000,
                };
        public int MaxClaims { get; set; } = 0;
        public int MaxDistanceChunks { get; set; } = 16;
        public int MaxNameLength { get; set; } = 40;
    }

    public class GapsSection
    {
        public int ToPlayers { get; set; } = 5;
        public int ToVanilla { get; set; } = 5;
        public int ToTraders { get; set; } = 1;
        public int ToRuins { get; set; } = 1;
    }

    /// <summary>
    /// The section's own kinds act as defaults; ByRole holds per-role MapKinds.
    /// </summary>
    public class MapSection : MapKinds
    {
        public bool ShowOnWorldMap { get; set; } = true;
        public int NearbyRadiusChunks { get; set; } = 3;
        public Dictionary<string, MapKinds> ByRole { get; set; } = [];

        public MapSection()
        {
            // Set in the constructor because the properties are inherited; values read from JSON
            // then override them.
            Players = "Everyone";
            Vanilla = "Hidden";
            Traders = "Hidden";
            Ruins = "Hidden";
            TradersByEntityCode = [];
        }
    }

    /// <summary>
    /// All members are nullable, so a kind left out of a file stays null.
    /// </summary>
    public class MapKinds
    {
        public string? Players { get; set; }
        public string? Vanilla { get; set; }
        public string? Traders { get; set; }
        public string? Ruins { get; set; }
        public Dictionary<string, string>? TradersByEntityCode { get; set; }
    }

    /// <summary>
    /// Unlike MapSection, this sets no kinds, so they stay null unless configured.
    /// </summary>
    public class WindowSection : MapKinds
    {
        public int MaxViewRadiusChunks { get; set; } = 40;
    }

    public class RightsSection
    {
        public bool DelegatesCanGrantDelegate { get; set; } = false;
    }

    public LimitsSection Limits { get; set; } = new();
    public GapsSection Gaps { get; set; } = new();
    public MapSection Map { get; set; } = new();
    public WindowSection Window { get; set; } = new();
    public RightsSection Rights { get; set; } = new();

    // Pre-redesign keys.
    [JsonProperty] int DefaultMaxChunks { set => Limits.DefaultChunks = value; }
    /// <summary>
    /// Assigns the whole table, so default roles missing from the old value are dropped.
    /// </summary>
    [JsonProperty] Dictionary<string, int> MaxChunksByRole { set => Limits.ChunksByRole = value; }
    /// <summary>
    /// The top-level "MaxClaims" key, separate from the key of the same name inside "Limits".
    /// </summary>
    [JsonProperty("MaxClaims")] int OldMaxClaims { set => Limits.MaxClaims = value; }
    [JsonProperty] int MaxClaimDistanceChunks { set => Limits.MaxDistanceChunks = value; }
    [JsonProperty("MaxNameLength")] int OldMaxNameLength { set => Limits.MaxNameLength = value; }
    /// <summary>
    /// One old value fills two gaps; 8 sets both ToPlayers and ToVanilla to 8.
    /// </summary>
    [JsonProperty] int GapToForeignClaimsChunks { set { Gaps.ToPlayers = value; Gaps.ToVanilla = value; } }
    /// <summary>
    /// Two old names feed the same pair; if both appear, the one read later wins.
    /// </summary>
    [JsonProperty] int GapToCreatureClaimsChunks
    { set { Gaps.ToTraders = value; Gaps.ToRuins = value; } }
    [JsonProperty] int GapToTraderAndRuinClaimsChunks
    { set { Gaps.ToTraders = value; Gaps.ToRuins = value; } }
    /// <summary>
    /// Only "foreign", "creature" and "world" are used; other keys are ignored and Map.Vanilla is
    /// never set here.
    /// </summary>
    [JsonProperty] Dictionary<string, string> MapVisibility
    {
        set
        {
            if (value.TryGetValue("foreign", out var a)) Map.Players = a;
            if (value.TryGetValue("creature", out var b)) Map.Traders = b;
            if (value.TryGetValue("world", out var c)) Map.Ruins = c;
        }
    }
    /// <summary>
    /// Replaces the whole dictionary rather than merging, as does the key below.
    /// </summary>
    [JsonProperty] Dictionary<string, string> MapVisibilityByEntityCode
    { set => Map.TradersByEntityCode = value; }
    [JsonProperty] Dictionary<string, string> MapTraderClaimsByEntityCode
    { set => Map.TradersByEntityCode = value; }
    [JsonProperty] bool ShowClaimsOnWorldMap { set => Map.ShowOnWorldMap = value; }
    [JsonProperty] string MapPlayerClaims { set => Map.Players = value; }
    [JsonProperty] string MapVanillaClaims { set => Map.Vanilla = value; }
    [JsonProperty] string MapTraderClaims { set => Map.Traders = value; }
    [JsonProperty] string MapRuinClaims { set => Map.Ruins = value; }
    [JsonProperty] int MapNearbyChunks { set => Map.NearbyRadiusChunks = value; }
    [JsonProperty("MaxViewRadiusChunks")] int OldMaxViewRadiusChunks
    { set => Window.MaxViewRadiusChunks = value; }
    /// <summary>
    /// Explicit names map top-level keys onto members whose C# names differ.
    /// </summary>
    [JsonProperty("DelegatesCanGrantDelegate")] bool OldDelegates
    { set => Rights.DelegatesCanGrantDelegate = value; }
}
