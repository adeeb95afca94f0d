// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALGetSourcei: integer source values that can be read.
namespace OpenTK.Audio.OpenAL
{
    public enum ALGetSourcei
    {
        SourceState = 0x1010,
        BuffersQueued = 0x1015,
        BuffersProcessed = 0x1016,
    }
}
