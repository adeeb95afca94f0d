// Stand-in of the maker's karma levels (namespace CyterexServerMods.Modules.Karma.Data), best first, as the karma tab orders them.
namespace CyterexServerMods.Modules.Karma.Data
{
    public enum KarmaLevel
    {
        Divine = 0,
        White = 1,
        Blue = 2,
        Green = 3,
        Yellow = 4,
        Red = 5,
        Black = 6
    }
}
