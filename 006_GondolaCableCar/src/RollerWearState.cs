/*
 * Stores per-part wheel wear keyed by part code, plus an optional last decay time, as ProtoBuf
 * contracts that can be deep-copied. A part is broken when its durability is zero or below, NaN or
 * infinite. A code with no entry counts as not broken.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ProtoBuf;

namespace GondolaCableCar {
    [ProtoContract]
    public sealed class RollerWearState {
        [ProtoMember(1)] public Dictionary<string, RollerWearPart> Parts { get; set; } = new();
        [ProtoMember(2)] public double? LastDecayUpdate { get; set; }

        /// <summary>
        /// The copy's dictionary always uses ordinal string comparison, whatever comparer the
        /// source used, and every part is copied.
        /// </summary>
        internal RollerWearState DeepClone() => new() {
            LastDecayUpdate = LastDecayUpdate,
            Parts = Parts.ToDictionary(
                p => p.Key, p => p.Value.DeepClone(), StringComparer.Ordinal)
        };

        // Whether a part's wheel is broken.
        internal bool IsBroken(string code) => Parts.TryGetValue(code, out var part) && part.IsBroken;
    }

    [ProtoContract]
    public sealed class RollerWearPart {
        /// <summary>
        /// DefaultValue 1 matches the initializer, so a durability of 1 is left out when written
        /// and reads back as 1.
        /// </summary>
        [ProtoMember(1), DefaultValue(1f)] public float Durability { get; set; } = 1f;
        [ProtoMember(2)] public float RepairedDurability { get; set; }
        [ProtoMember(3), DefaultValue(1f)] public float ProtectionModifier { get; set; } = 1f;
        [ProtoMember(4), DefaultValue(1f)] public float DecayModifier { get; set; } = 1f;
        internal bool IsBroken => !float.IsFinite(Durability) || Durability <= 0f;

        internal RollerWearPart DeepClone() => new() {
            Durability = Durability,
            RepairedDurability = RepairedDurability,
            ProtectionModifier = ProtectionModifier,
            DecayModifier = DecayModifier
        };
    }
}
