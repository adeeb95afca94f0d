// Stand-in of the maker's library type ArcanumLib.Gui.Icons.IconFit: how an image icon is scaled into its square.
namespace ArcanumLib.Gui.Icons
{
    public enum IconFit
    {
        FitSize,
        FillCover,
        Contain,
        /// <summary>Scaled so its width fills the box.</summary>
        Width
    }
}
