/*
 * Registry contract whose single method performs its registrations.
 */
namespace VsQuest
{
    public interface IRegistry
    {
        void Register();
    }
}
