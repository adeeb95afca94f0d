/*
 * Protobuf message carrying the chime-hour bitmask, with all 24 hours enabled by default.
 */
using System.ComponentModel;
using ProtoBuf;

namespace zenvonix.Modules.Clock;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClockSettingsData
{
    [DefaultValue(0xFFFFFF)]
    public int EnabledHours { get; set; } = 0xFFFFFF;
}
