// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALSourceb: source parameters of type bool.
namespace OpenTK.Audio.OpenAL
{
    public enum ALSourceb
    {
        SourceRelative = 0x202,
        Looping = 0x1007,
    }
}
