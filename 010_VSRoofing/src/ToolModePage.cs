namespace VSRoofing
{
    /// <summary>
    /// The page of the frame tool's tool-mode menu, stored on the stack as "vsroofing.page".
    /// </summary>
    public enum ToolModePage
    {
        Standard = 0,
        AdvancedFull = 1,
        AdvancedSlopes = 2,
    }
}
