namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Opaque per-encounter parameters a challenge handler resolves once and gets back on every call.
    /// </summary>
    public interface IChallengeParams
    {
    }
}
