/*
 * Holds a drop's average, variance and distribution name; the defaults are average 1, variance 0
 * and "uniform".
 */
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Systems.EncounterEngine;

public class EncounterDropQuantity
{
    public float avg = 1f;
    public float var = 0f;
    public string? dist = "uniform";
}
