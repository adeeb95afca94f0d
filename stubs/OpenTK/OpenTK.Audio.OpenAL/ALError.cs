// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.ALError: error codes.
namespace OpenTK.Audio.OpenAL
{
    public enum ALError
    {
        NoError = 0,
        InvalidName = 0xA001,
        InvalidEnum = 0xA002,
        InvalidValue = 0xA003,
        InvalidOperation = 0xA004,
    }
}
