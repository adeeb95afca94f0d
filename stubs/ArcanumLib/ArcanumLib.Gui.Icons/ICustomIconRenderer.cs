// Stand-in of the maker's library type ArcanumLib.Gui.Icons.ICustomIconRenderer: draws one vector icon with Cairo.
using Cairo;

namespace ArcanumLib.Gui.Icons
{
    public interface ICustomIconRenderer
    {
        void Draw(Context ctx, double cx, double cy, double radius);
    }
}
