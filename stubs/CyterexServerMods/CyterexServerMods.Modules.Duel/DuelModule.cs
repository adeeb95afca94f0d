// Stand-in of the maker's type CyterexServerMods.Modules.Duel.DuelModule: the duel module, holding its duel system.
namespace CyterexServerMods.Modules.Duel
{
    public class DuelModule
    {
        public DuelSystem DuelSystem { get; }

        public DuelModule(DuelSystem duelSystem) { DuelSystem = duelSystem; }
    }
}
