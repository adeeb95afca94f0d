// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALSourceState: states of a source.
namespace OpenTK.Audio.OpenAL
{
    public enum ALSourceState
    {
        Initial = 0x1011,
        Playing = 0x1012,
        Paused = 0x1013,
        Stopped = 0x1014,
    }
}
