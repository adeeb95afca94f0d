namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Provides combat robustness settings used by built-in challenge handlers.
    /// </summary>
    public interface IChallengeConfigProvider
    {
        /// <summary>
        /// Handlers receive this provider as ResolveParams' coreConfig, which is called once per
        /// encounter, so these values are read at setup rather than per event.
        /// </summary>
        string[] PotionItemCodePatterns { get; }
        /// <summary>
        /// Kept as a separate list from the item-code patterns.
        /// </summary>
        string[] PotionAttributeSuffixes { get; }
        /// <summary>
        /// The provider takes no arguments, so this one flag applies to every encounter.
        /// </summary>
        bool NopotionsFailOnPreexisting { get; }
    }

    /// <summary>
    /// A challenge evaluator implemented outside the framework — typically in a content
    /// mod. The registry will be consulted on every challenge key the framework doesn't
    /// recognise as a built-in.
    /// </summary>
    /// <remarks>
    /// A handler shares a single instance across every active session and encounter; carry
    /// per-session / per-encounter state on <see cref="IChallengeParams"/> returned from
    /// <see cref="ResolveParams"/>, not as instance fields.
    /// </remarks>
    public interface IChallengeHandler
    {
        /// <summary>Challenge key this handler responds to (e.g. <c>"nopotions"</c>).</summary>
        string Key { get; }

        /// <summary>Starting status.</summary>
        ChallengeStatus InitialStatus { get; }

        /// <summary>
        /// Resolve an opaque <see cref="IChallengeParams"/> blob for one encounter
        /// instance. Called once per encounter at definition setup; the returned object
        /// is passed back into every <see cref="OnEvent"/>, <see cref="OnTick"/>, and
        /// <see cref="EvaluateFinal"/> call. This is where handlers own their param
        /// parsing (mod attributes, numeric casting, sensible defaults).
        /// </summary>
        IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition def, IChallengeConfigProvider coreConfig);

        /// <summary>
        /// Per-event hook. Return a non-null status to move the session's status for this
        /// key in either direction; keeping the same status (e.g. re-affirming
        /// <see cref="ChallengeStatus.OnTrack"/>) leaves it alone. Failure transitions
        /// take priority over pending and pass transitions.
        /// </summary>
        ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid);

        /// <summary>
        /// Per-tick hook. Use for conditions tied to wall-clock progress against the boss
        /// (e.g. a grace window ending). Returned transitions are intentionally one-way in
        /// practice: <see cref="ChallengeStatus.PendingEnd"/> → <see cref="ChallengeStatus.Passed"/>
        /// and any non-failure → <see cref="ChallengeStatus.Failed"/>. Returning
        /// <c>null</c> means “no change”.
        /// </summary>
        ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid);

        /// <summary>
        /// Last-chance check at encounter end / boss death. Returning <c>false</c> demotes
        /// the status from any pass to <see cref="ChallengeStatus.Failed"/>.
        /// </summary>
        bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid);

        /// <summary>Human-readable rejection reason. Only consulted when status is Failed.</summary>
        string GetFailureReason(FightSession session, IChallengeParams p, string playerUid);
    }
}
