namespace zenvonix.Modules.Pets.Data
{
    /// <summary>
    /// How a pet moves.
    /// </summary>
    public enum PetMovement
    {
        /// <summary>Moves on the ground.</summary>
        Ground = 0,

        /// <summary>Flies.</summary>
        Fly = 1,
    }
}
