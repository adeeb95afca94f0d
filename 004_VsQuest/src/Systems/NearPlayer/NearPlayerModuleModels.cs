namespace VsQuest.Systems.NearPlayer
{
    /// <summary>How claims are tracked for a Near Player block entity.</summary>
    public enum NearPlayerScope
    {
        /// <summary>
        /// PerPlayer is 0, the default scope.
        /// </summary>
        PerPlayer = 0,
        Global = 1
    }

    /// <summary>When a block's proximity sweep should fire dialog triggers + effects.</summary>
    public enum NearPlayerTriggerMode
    {
        /// <summary>
        /// OnEnter is 0, the default trigger mode.
        /// </summary>
        OnEnter = 0,
        OnStay = 1
    }
}
