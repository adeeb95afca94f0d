/*
 * Two records describe a house module placed in a cell: one keeps its settings in a tree
 * attribute, the other as flat optional fields.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal sealed record LargeHouseModule(
    Guid Id,
    LargeHouseModuleKind Kind,
    LargeHouseCell Cell,
    int Rotation,
    bool Upper,
    TreeAttribute State,
    long StateRevision = 0,
    bool LegacyLocation = false)
{
    /// <summary>
    /// Upper modules read stackLevel from State, defaulting to 1 when absent; lower modules are
    /// level 0.
    /// </summary>
    internal int Level => Upper ? State.GetInt("stackLevel", 1) : 0;
}

internal readonly record struct LargeHouseModulePlacement(
    Guid Id,
    LargeHouseModuleKind Kind,
    LargeHouseCell Cell,
    int Rotation,
    bool Upper,
    string BlockCode = null,
    string ItemCode = null,
    string ContainerType = null,
    string Material = null,
    string Lining = null,
    string Glass = null,
    string RackTools = null,
    long RackRevision = 0,
    bool LegacyLocation = false,
    float Width = 1f,
    float Depth = 1f,
    int StackLevel = 0,
    long LampRevision = 0,
    string LabelText = null,
    int LabelColor = 0,
    float LabelFont = 20f,
    long LabelRevision = 0)
{
    /// <summary>
    /// Upper levels are clamped to at least 1, so the default StackLevel 0 yields 1.
    /// </summary>
    internal int Level => Upper ? Math.Max(1, StackLevel) : 0;
}
