namespace VSRoofing
{
    /// <summary>
    /// Which side of a roof piece carries an eave. The values follow the tool-mode menu
    /// (roofMode % 4): 0 none, 1 left, 2 right; Both marks a ridge end eaved on both sides.
    /// Straight is the name the ridge code uses for a corner without a side eave.
    /// </summary>
    public enum EaveVariant
    {
        None = 0,
        Left = 1,
        Right = 2,
        Both = 3,
        Straight = None,
    }
}
