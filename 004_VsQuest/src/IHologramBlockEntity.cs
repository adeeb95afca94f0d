namespace VsQuest
{
    /// <summary>
    /// Hologram text and display settings for a block entity; IEncounterMode declares these same
    /// six members.
    /// </summary>
    public interface IHologramBlockEntity
    {
        string GetHologramText();
        int HologramRange { get; }
        double[]? HologramColor { get; }
        float HologramYOffset { get; }
        bool HologramVisible { get; }
        bool HologramVisibleThroughWalls { get; }
    }
}
