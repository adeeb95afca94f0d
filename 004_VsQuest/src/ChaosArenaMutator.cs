/*
 * Enumerates rule modifiers for a chaos arena match. None, the zero default, means no mutator.
 */
namespace VsQuest
{
    public enum ChaosArenaMutator
    {
        None = 0,
        DoubleDamage = 1,
        DoubleSpeed = 2,
        Fragile = 3,
        NoHealing = 4,
        LowGravity = 5,
        FogOfWar = 6,
        SingleHazard = 7,
        Haste = 8,
        SuddenDeath = 9,
        LootFrenzy = 10,
    }
}
