/*
 * Two value records for workshop client messages: an address made of cabin, module and session
 * ids, and a command that carries that address with a sequence number, a packet id and a raw
 * payload.
 */
using System;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal readonly record struct LargeWorkshopClientAddress(
    Guid Cabin, Guid Module, Guid Session);

internal sealed record LargeWorkshopClientCommand(
    LargeWorkshopClientAddress Address, long Sequence, int PacketId, byte[] Data);
