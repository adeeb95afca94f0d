/*
 * Enumerates chat notification scopes: default, all, nearby, or off.
 */
namespace VsQuest
{
    public enum ChatNotifyMode
    {
        Default = 0,
        All = 1,
        Nearby = 2,
        Off = 3,
    }
}
