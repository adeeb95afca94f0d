/*
 * Pairs a drop's item code with a quantity object that is created non-null with
 * EncounterDropQuantity's defaults.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Systems.EncounterEngine;

public class EncounterDropDefinition
{
    public string? code;
    public EncounterDropQuantity quantity = new EncounterDropQuantity();
}
