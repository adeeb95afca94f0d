// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.ArcanumButtonStyle: the look of an Arcanum button.
namespace ArcanumLib.Gui.Controls
{
    public enum ArcanumButtonStyle
    {
        Default,
        Sacred,
    }
}
