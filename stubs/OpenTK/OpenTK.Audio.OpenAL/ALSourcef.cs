// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALSourcef: source parameters of type float.
namespace OpenTK.Audio.OpenAL
{
    public enum ALSourcef
    {
        ReferenceDistance = 0x1020,
        MaxDistance = 0x1023,
        RolloffFactor = 0x1021,
        Pitch = 0x1003,
        Gain = 0x100A,
        MinGain = 0x100D,
        MaxGain = 0x100E,
    }
}
