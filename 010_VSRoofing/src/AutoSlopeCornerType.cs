namespace VSRoofing
{
    /// <summary>
    /// The corner a roof piece forms with its neighbours. Middle is the shape code's name for a
    /// piece with no corner; a corner against a perpendicular neighbour is an inner corner.
    /// </summary>
    public enum AutoSlopeCornerType
    {
        None = 0,
        Outer = 1,
        Inner = 2,
        InnerRidge = 3,
        Middle = None,
        InnerPerpendicular = Inner,
    }
}
