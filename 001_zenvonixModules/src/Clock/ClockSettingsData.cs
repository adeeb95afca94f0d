using ProtoBuf;

namespace zenvonix.Modules.Clock;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClockSettingsData
{
    /// <summary>
    /// Must stay equal to DefaultEnabledHours so missing data means all hours.
    /// </summary>
    public int EnabledHours { get; set; } = 0xFFFFFF;
}
