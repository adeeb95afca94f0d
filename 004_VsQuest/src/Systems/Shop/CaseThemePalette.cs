namespace VsQuest.Systems.Shop;

/// <summary>
/// Color palette describing a case theme.
/// </summary>
public class CaseThemePalette
{
    /// <summary>
    /// Primary result color as 0xRRGGBB hex.
    /// </summary>
    public int PrimaryColor;

    /// <summary>
    /// Secondary result color as 0xRRGGBB hex.
    /// </summary>
    public int SecondaryColor;

    /// <summary>
    /// Spark/particle color as 0xRRGGBB hex.
    /// </summary>
    public int SparkColor;
}
