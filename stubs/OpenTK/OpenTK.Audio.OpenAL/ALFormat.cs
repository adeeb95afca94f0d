// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALFormat: sample formats of a buffer.
namespace OpenTK.Audio.OpenAL
{
    public enum ALFormat
    {
        Mono8 = 0x1100,
        Mono16 = 0x1101,
        Stereo8 = 0x1102,
        Stereo16 = 0x1103,
    }
}
