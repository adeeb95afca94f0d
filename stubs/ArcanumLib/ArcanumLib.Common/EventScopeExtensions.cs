// Stand-in of the maker's type ArcanumLib.Common.EventScopeExtensions: api.CreateEventScope().
using Vintagestory.API.Common;

namespace ArcanumLib.Common
{
    public static class EventScopeExtensions
    {
        public static EventScope CreateEventScope(this ICoreAPI api) => new EventScope();
    }
}
