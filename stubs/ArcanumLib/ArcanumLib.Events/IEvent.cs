// Stand-in of the maker's type ArcanumLib.Events.IEvent: marker of a payload sent on the event bus.
namespace ArcanumLib.Events
{
    public interface IEvent
    {
    }
}
