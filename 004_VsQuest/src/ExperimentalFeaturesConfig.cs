/*
 * Groups on/off switches for experimental gameplay features.
 */
namespace VsQuest;

/// <summary>
/// Experimental/early-access gameplay flags.
/// </summary>
public class ExperimentalFeaturesConfig
{
    /// <summary>
    /// Each flag starts false, so its feature stays off unless explicitly enabled.
    /// </summary>
    public bool EscortObjective { get; set; } = false;
    public bool SeasonPass { get; set; } = false;
    public bool ChaosArena { get; set; } = false;
    public bool WorldEvents { get; set; } = false;
}
