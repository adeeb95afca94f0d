namespace TalvoVex.Client;

/// <summary>One garment card offered by the tailoring loom's picker.</summary>
public sealed record GarmentChoice(string Code, Vintagestory.API.Common.ItemStack Stack, string Label);
