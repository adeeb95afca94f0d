namespace VSRoofing
{
    /// <summary>
    /// Position of a piece within its slope step, in tool-mode order (index % 3): lower, middle,
    /// upper. The ridge code names the lower piece Left or Begin and the middle one Even.
    /// </summary>
    public enum AutoSlopePlacement
    {
        Lower = 0,
        Middle = 1,
        Upper = 2,
        Left = Lower,
        Begin = Lower,
        Even = Middle,
    }
}
