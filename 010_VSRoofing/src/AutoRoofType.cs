namespace VSRoofing
{
    /// <summary>
    /// The kind of roof piece, in tool-mode order (roofMode / 4): 0 the plain slope, 1 the eave,
    /// 2 the ridge. The plain slope is also named Simple, Full, Main and Slope by the shape code.
    /// </summary>
    public enum AutoRoofType
    {
        Standard = 0,
        Eave = 1,
        Ridge = 2,
        Simple = Standard,
        Full = Standard,
        Main = Standard,
        Slope = Standard,
    }
}
