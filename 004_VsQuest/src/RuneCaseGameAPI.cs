/*
 * Defines the data shapes for rune cases and rune builds: a plain open-check result, four
 * protobuf-contract network messages, and two in-memory containers for a resolved build and its
 * abilities. The ProtoMember numbers are the wire field tags, so they must stay stable for both
 * sides to read each other's messages.
 */
using System.Collections.Generic;
using ArcanumLib.Common;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Plain class without a protobuf contract, so it is not sent as one of the channel messages
    /// below.
    /// </summary>
    public class RuneCaseCanOpen
    {
        public bool   Allowed { get; set; }
        public string Reason  { get; set; }
    }

    // ------------------------------------------------------------------ //
    //  Network packets
    // ------------------------------------------------------------------ //

    [ProtoContract]
    public class RuneCaseOpenMessage
    {
        /// <summary>The rune item the player is using to open.</summary>
        [ProtoMember(1)] public string CaseRuneId { get; set; }
    }

    [ProtoContract]
    public class RuneCaseResult
    {
        /// <summary>
        /// New fields need fresh tag numbers; reusing or renumbering a tag changes how fields
        /// already in use are read.
        /// </summary>
        [ProtoMember(1)] public bool   Success      { get; set; }
        [ProtoMember(2)] public string Error        { get; set; }  // null on success
        [ProtoMember(3)] public string CaseRuneId   { get; set; }
        [ProtoMember(4)] public string RewardRuneId { get; set; }
        [ProtoMember(5)] public int    NewLevel     { get; set; }
        [ProtoMember(6)] public int    MaxLevel     { get; set; }
    }

    [ProtoContract]
    public class RuneSyncMessage
    {
        [ProtoMember(1)] public string   Core       { get; set; }
        /// <summary>
        /// protobuf-net does not write empty arrays, so a receiver gets null rather than an empty
        /// array for Shards, UnlockedIds, Levels and Currency and should treat null as empty.
        /// </summary>
        [ProtoMember(2)] public string[] Shards     { get; set; }
        [ProtoMember(3)] public string[] UnlockedIds { get; set; }
        [ProtoMember(4)] public int[]    Levels       { get; set; }
        [ProtoMember(5)] public int      EquipCooldownRemaining { get; set; }
        [ProtoMember(6)] public int[]    Currency     { get; set; }
    }

    [ProtoContract]
    public class RuneEquipMessage
    {
        [ProtoMember(1)] public string RuneId { get; set; }
        [ProtoMember(2)] public int    SlotIndex { get; set; }
    }

    /// <summary>
    /// No protobuf contract; the three lists start empty, so a new build never has null
    /// collections.
    /// </summary>
    public class ResolvedRuneBuild
    {
        public List<ResolvedAbility>      Abilities { get; set; } = new List<ResolvedAbility>();
        public List<RuneProcDef>          Procs     { get; set; } = new List<RuneProcDef>();
        public List<RuneAuraDef>          Auras     { get; set; } = new List<RuneAuraDef>();
        public int                        CoreLevel { get; set; }
    }

    public class ResolvedAbility
    {
        public string Id { get; set; }
        public string AbilityType { get; set; }
        public string NameLangKey { get; set; }
        public string DescriptionLangKey { get; set; }
        public string IconAsset { get; set; }
        public int    CooldownSeconds { get; set; }
        public float  CastTimeSec { get; set; }
        public float  Cost { get; set; }
        public string ParticleColor { get; set; }
        public string CastStyle { get; set; }
        public int    Charges { get; set; }
        public string EncounterId { get; set; }
        public List<string> EncounterIds { get; set; }
        public string DefId { get; set; }
        /// <summary>
        /// Initialized empty, like Effects and Sounds, so reads on a new instance need no null
        /// check.
        /// </summary>
        public Dictionary<string, float> Params { get; set; } = new Dictionary<string, float>();

        /// <summary>Params stored as parallel arrays (Keys/Values).</summary>
        public string[] ParamKeys { get; set; }
        /// <summary>
        /// ParamValues[i] belongs to ParamKeys[i], so both arrays must keep the same length and
        /// order.
        /// </summary>
        public float[]  ParamValues { get; set; }
        public string CastSound { get; set; }

        public List<AbilityEffect> Effects { get; set; } = new List<AbilityEffect>();

        public Dictionary<string, string> Sounds { get; set; } = new Dictionary<string, string>();
    }
}
