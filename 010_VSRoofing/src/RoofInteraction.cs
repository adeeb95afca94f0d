namespace VSRoofing
{
    /// <summary>
    /// Outcome of a right click on a roof block: handled, refused by the roof, or not a roof action.
    /// </summary>
    public enum RoofInteraction
    {
        NotARoofInteraction = 0,
        Done = 1,
        Rejected = 2,
    }
}
