// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALSource3f: source parameters of three floats.
namespace OpenTK.Audio.OpenAL
{
    public enum ALSource3f
    {
        Position = 0x1004,
    }
}
