/*
 * Immutable description of one combat occurrence tied to a player uid. Only the type and uid are
 * required; Value defaults to 0 and Detail to null.
 */
using ArcanumLib.Assets;
using Newtonsoft.Json;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Combat
{
    public readonly struct CombatEvent
    {
        public CombatEventType Type { get; init; }
        public string PlayerUid { get; init; }
        public float Value { get; init; }
        public string Detail { get; init; }

        public CombatEvent(CombatEventType type, string playerUid, float value = 0f, string detail = null)
        {
            Type = type;
            PlayerUid = playerUid;
            Value = value;
            Detail = detail;
        }
    }
}
