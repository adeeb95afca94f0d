using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;


namespace TalvoVex;

/// <summary>
/// Root of talvovex.json. Version drives the one-time upgrade in LoadOrCreate.
/// </summary>
public class AttireConfig
{
    public int Version { get; set; } = 2;
    public TailoringSettings Tailoring { get; set; } = new();
    public LootSettings Loot { get; set; } = new();
}

/// <summary>
/// Only this part of the config is sent to clients. Loot stays at its defaults there.
/// </summary>
public class TailoringSettings
{
    public double MasterworkBaseChance { get; set; } = 0.05;
    public double MasterworkStepChance { get; set; } = 0.05;
    public double MasterworkMaxChance { get; set; } = 0.3;
    public int CraftsPerStep { get; set; } = 3;
    public double TailorBonus { get; set; } = 0.05;
    public double TailorSpareUse { get; set; } = 0.5;
    public float MasterworkWearMult { get; set; } = 0.5f;
    //Scales how fast sewing steps progress.
    public float SewSpeed { get; set; } = 1.0f;
    //Share of the material cost that a repair asks for.
    public float RepairCostShare { get; set; } = 0.12f;
    //Cap on patches per material per repair.
    public int RepairMaxPerMaterial { get; set; } = 3;
    //Uses per pattern, by tier.
    public Dictionary<string, int> PatternUses { get; set; } = new()
    { ["simple"] = 8, ["fine"] = 5, ["grand"] = 3, ["legendary"] = 99 };
}

/// <summary>
/// Server-only settings that are applied by rewriting asset JSON while assets load.
/// </summary>
public class LootSettings
{
    public bool Enabled { get; set; } = true;
    public bool TradersEnabled { get; set; } = true;
    // loot vessels: chance per tier
    public Dictionary<string, double> VesselClothes { get; set; } = new() { ["simple"] = 0.30, ["fine"] = 0.12, ["grand"] = 0.03 };
    public Dictionary<string, double> VesselPatterns { get; set; } = new() { ["simple"] = 0.09, ["fine"] = 0.0375, ["grand"] = 0.009 };
    // trade lists
    public int ClothingTraderClothes { get; set; } = 8;
    public int ClothingTraderPatterns { get; set; } = 2;
    public int LuxuryTraderClothes { get; set; } = 4;
    public int LuxuryTraderPatterns { get; set; } = 3;
    // trader prices per tier: [avg, var]
    public Dictionary<string, int[]> PriceClothes { get; set; } = new() { ["simple"] = new[] { 5, 2 }, ["fine"] = new[] { 12, 4 }, ["grand"] = new[] { 30, 8 } };
    public Dictionary<string, int[]> PricePatterns { get; set; } = new() { ["simple"] = new[] { 20, 5 }, ["fine"] = new[] { 50, 10 }, ["grand"] = new[] { 120, 25 } };
}
