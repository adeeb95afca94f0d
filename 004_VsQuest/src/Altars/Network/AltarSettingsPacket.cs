using ProtoBuf;
using Vintagestory.API.MathTools;

namespace VsQuest.Altars.Network
{
    [ProtoContract]
    public class AltarToggleRequest
    {
        /// <summary>
        /// Field numbers are the wire format; renumbering breaks clients and servers on different
        /// builds.
        /// </summary>
        [ProtoMember(1)]
        public BlockPos BlockPos { get; set; } = null!;

        [ProtoMember(2)]
        public bool Activate { get; set; }
    }

    [ProtoContract]
    public class AltarFuelRequest
    {
        [ProtoMember(1)]
        public BlockPos BlockPos { get; set; } = null!;

        [ProtoMember(2)]
        public int Amount { get; set; }
    }

    /// <summary>
    /// Server→client snapshot of altar state shown in the altar's GUI. Carries every
    /// per-altar configuration field (fuel cap/rate, edge soft-shutoff, "running
    /// low" warning threshold) so the GUI works identically for any altar type
    /// without per-altar client wiring.
    /// </summary>
    [ProtoContract]
    public class AltarGuiSnapshot
    {
        [ProtoMember(1)] public BlockPos BlockPos { get; set; } = null!;
        [ProtoMember(2)] public bool IsActive { get; set; }
        /// <summary>
        /// Defaults apply when the server leaves a field unset, e.g. an altar without fuel still
        /// shows radius 32.
        /// </summary>
        [ProtoMember(3)] public float Radius { get; set; } = 32f;
        /// <summary>
        /// Compared with LowFuelThreshold (same unit, days) to choose the "running low" message.
        /// </summary>
        [ProtoMember(4)] public double DaysRemaining { get; set; }
        [ProtoMember(5)] public double MaxDays { get; set; } = 1100.0;
        [ProtoMember(6)] public double DaysPerFuelItem { get; set; } = 7.0;
        [ProtoMember(7)] public string Message { get; set; } = "";

        /// <summary>The placed slab's block code — the GUI icon region derives
        /// "{blockcode}-full" from this so it works for every altar type.
        /// Empty = leave the icon element blank (no orphan image).</summary>
        [ProtoMember(8)] public string BlockCode { get; set; } = "";

        /// <summary>Display name of this altar. Empty when
        /// the server doesn't know the type.</summary>
        [ProtoMember(9)] public string Name { get; set; } = "";

        /// <summary>Light stream colour packed as ARGB int for the client's particle
        /// system. Stored as int because protobuf-net doesn't serialise Vintagestory's
        /// ColorRGBA natively.</summary>
        [ProtoMember(10)] public int ParticleColor { get; set; }
        = Constants.Colors.AltarDefault;

        /// <summary>True when this altar requires fuel — false for altars that work
        /// without fuel. The GUI hides the burn-rate row when false.</summary>
        [ProtoMember(11, IsRequired = true)] public bool HasFuelSystem { get; set; } = true;

        /// <summary>Edge soft-shutoff: percent drain reduction applied at the
        /// coverage boundary (peak HP).</summary>
        [ProtoMember(12)] public float DrainReductionPercent { get; set; } = 100f;

        /// <summary>Time-remaining below which the GUI swaps its "lit" message for
        /// the localisable "running low" one.</summary>
        [ProtoMember(13)] public float LowFuelThreshold { get; set; } = 7f;

        /// <summary>Localisation domain of the mod that owns this altar's block —
        /// the GUI resolves block/BE keys from here rather than from the
        /// network handler's own domain, which is whatever mod registered the
        /// packet id (a shared library emits the id under its own name).</summary>
        [ProtoMember(14)] public string LocalizationDomain { get; set; } = "";
    }
}
