// Stand-in of the maker's type ArcanumLib.Events.EventBusPriority: handlers of a higher priority run first.
namespace ArcanumLib.Events
{
    public enum EventBusPriority
    {
        Lowest = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Highest = 4
    }
}
