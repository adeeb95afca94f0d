// Stand-in of the maker's library type ArcanumLib.Gui.Hud.IHudSnapshot: a HUD state packet that can
// say "hide this HUD" (removal) instead of carrying a state.
namespace ArcanumLib.Gui.Hud
{
    public interface IHudSnapshot
    {
        void MarkRemoved();
        bool IsRemoved();
    }
}
