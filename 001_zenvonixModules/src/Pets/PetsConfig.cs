/*
 * Holds the tunable values for the pets feature as settable properties with defaults, so a loader
 * can overwrite any subset and leave the rest at these values. Nothing here checks ranges or
 * ordering. The default distances form a ladder: stop 3.5, follow-start 14, run 18, teleport 26,
 * despawn 96. Moving one value past its neighbour changes which behaviour a given distance falls
 * into. Each instance gets its own FriendshipThresholds array of five ascending tiers, 0 to 700.
 * Changing its length changes how many tiers exist. SocialDurationMs is only kept so configs that
 * carry it still load.
 */
namespace zenvonix.Modules.Pets;

/// <summary>
/// Tunable values for <see cref="PetsModule"/>. Exposed via
/// <c>[ConfigProperty] PetsConfig Pets</c> so the value appears under
/// <c>modules.Pets.*</c> in <c>backdrop-modconfig.json</c>. Hand-edit
/// the JSON and use the Backdrop menu's reload button to apply.
/// </summary>
public class PetsConfig
{
    /// <summary>Distance (blocks) the pet attempts to maintain when following.</summary>
    public float FollowDistance { get; set; } = 3f;

    /// <summary>Distance (blocks) beyond which the pet engages its follow behaviour.
    /// Below this, the pet stops chasing and passively holds still.</summary>
    public float FollowStartDistance { get; set; } = 14f;

    /// <summary>Distance (blocks) at which the pet stops walk/run — the "arrived" deadband. Must be
    /// tighter than the start radius so the pet settles within it.</summary>
    public float FollowStopDistance { get; set; } = 3.5f;

    /// <summary>Distance (blocks) beyond which the pet sprints toward the owner.</summary>
    public float RunDistance { get; set; } = 18f;
    /// <summary>Multiplier applied when the pet sprints.</summary>
    public float RunSpeedMultiplier { get; set; } = 1.7f;

    /// <summary>Horizontal radius around the owner within which the pet wanders.</summary>
    public float WanderRadius { get; set; } = 13f;
    /// <summary>Seconds the owner must stand still before the pet stops shadowing them and
    /// starts the higher-variety idle state.</summary>
    public float WanderOwnerIdleSeconds { get; set; } = 2f;
    /// <summary>Minimum wander idle duration, in seconds, before the pet picks its next spot.</summary>
    public float WanderMinPauseSeconds { get; set; } = 6f;
    /// <summary>Maximum wander idle duration, in seconds, before the pet picks its next spot.</summary>
    public float WanderMaxPauseSeconds { get; set; } = 15f;
    /// <summary>Probability (0..1) per pause to turn + emit a soft call.</summary>
    public float LookAtOwnerChance { get; set; } = 0.4f;

    /// <summary>Radius bounds for fly-pet hover waypoints relative to owner.</summary>
    public float FlyHoverRadiusMin { get; set; } = 1.2f;
    /// <summary>
    /// This is the upper bound paired with FlyHoverRadiusMin, so by default waypoints sit between
    /// 1.2 and 3.5 blocks from the owner. As with the other min/max pairs here
    /// (WanderMin/MaxPauseSeconds, FlyHoverMin/MaxSeconds), nothing stops Min from exceeding Max.
    /// Keep each pair ordered by hand when editing the JSON.
    /// </summary>
    public float FlyHoverRadiusMax { get; set; } = 3.5f;
    /// <summary>Vertical jitter applied around the owner's eye for fly-pet hovering.</summary>
    public float FlyHoverHeightJitter { get; set; } = 0.9f;
    /// <summary>Minimum hover dwell time, in seconds, between fly-pet waypoint changes.</summary>
    public float FlyHoverMinSeconds { get; set; } = 3f;
    /// <summary>Maximum hover dwell time, in seconds, between fly-pet waypoint changes.</summary>
    public float FlyHoverMaxSeconds { get; set; } = 8f;

    /// <summary>Leash distance (blocks) for the pet.</summary>
    public float LeashDistance { get; set; } = 7f;
    /// <summary>Distance (blocks) beyond which the pet teleports next to the owner.</summary>
    public float TeleportDistance { get; set; } = 26f;
    /// <summary>Distance (blocks) beyond which the pet despawns and persists to the player's attrs.</summary>
    public float DespawnDistance { get; set; } = 96f;

    /// <summary>Per-tick ground walk speed.</summary>
    public float GroundMoveSpeed { get; set; } = 0.02f;
    /// <summary>Global multiplier on every travel speed so the whole pack moves proportionally
    /// slower without hand-picking each value. 1 = unscaled.</summary>
    public float SpeedScale { get; set; } = 0.7f;
    /// <summary>Fly-pet travel speed multiplier.</summary>
    public float FlySpeed { get; set; } = 0.12f;
    /// <summary>Reference speed for the entity-shape walk/run animation rate-scale.</summary>
    public float AnimReferenceSpeed { get; set; } = 0.024f;

    /// <summary>Minimum owner-still seconds before the pet picks a sit or low-wander rest.</summary>
    public float RestAfterOwnerIdleSeconds { get; set; } = 15f;
    /// <summary>Cooldown (seconds) for the pet-petting interaction (right-click on pet).</summary>
    public float PetCooldownSeconds { get; set; } = 3f;
    /// <summary>Cooldown (hours) for the feed interaction (right-click with the favorite item).</summary>
    public float FeedCooldownHours { get; set; } = 1f;

    /// <summary>Initial happiness assigned to a freshly-bound pet.</summary>
    public float StartHappiness { get; set; } = 50f;
    /// <summary>Happiness gained per petting.</summary>
    public float HappinessPerPet { get; set; } = 1f;
    /// <summary>Happiness gained when the favorite item is fed.</summary>
    public float HappinessPerFeed { get; set; } = 8f;
    /// <summary>Happiness decay per hour.</summary>
    public float HappinessDecayPerHour { get; set; } = 0.5f;

    /// <summary>Per-minute chance of rare idle behaviour.</summary>
    public float RareIdleBaseChancePerMinute { get; set; } = 0.5f;
    /// <summary>Multiplier applied to the rare-idle chance at max happiness.</summary>
    public float RareIdleHappyMultiplier { get; set; } = 3f;

    /// <summary>
    /// Forward offset, in blocks, from the owner's eye to the pet's
    /// shoulder position when perched.
    /// </summary>
    public float PerchShoulderForward { get; set; } = 0.16f;
    /// <summary>Vertical shoulder offset, in blocks, applied above the owner's eye while perched.</summary>
    public float PerchShoulderUp { get; set; } = 0.13f;
    /// <summary>Horizontal shoulder offset, in blocks, applied along the right axis while perched.</summary>
    public float PerchShoulderRight { get; set; } = 0.27f;
    /// <summary>Vertical offset for the alternate "on owner's head" perch.</summary>
    public float PerchHeadUp { get; set; } = 0.13f;

    /// <summary>Maximum length, in characters, allowed for a pet's chosen name.</summary>
    public int MaxNameLength { get; set; } = 24;

    /// <summary>
    /// Distance from anchor beyond which a "stay" command releases the
    /// pet back to normal follow mode.
    /// </summary>
    public float StayMaxDistance { get; set; } = 32f;

    /// <summary>Cooldown (seconds) for the pet trick.</summary>
    public float TrickCooldownSeconds { get; set; } = 2f;

    /// <summary>Friendship points gained per feed.</summary>
    public int FriendshipPerFeed { get; set; } = 10;
    /// <summary>Friendship points gained per pet.</summary>
    public int FriendshipPerPet { get; set; } = 2;
    /// <summary>Cap on friendship points gained from petting per day.</summary>
    public int FriendshipPetXpPerDay { get; set; } = 20;

    /// <summary>
    /// Friendship points required for each tier. Adjust upward for slower progression.
    /// </summary>
    public int[] FriendshipThresholds { get; set; } = { 0, 50, 150, 350, 700 };

    /// <summary>Radius, in blocks, within which idle pets can pair up.</summary>
    public float SocialRange { get; set; } = 4f;
    /// <summary>Chance per nearby pair-check that two idle pets start a social moment.</summary>
    public float SocialChance { get; set; } = 0.5f;
    /// <summary>Seconds before the same two pets can pair up again.</summary>
    public float SocialPairCooldownSeconds { get; set; } = 90f;
    /// <summary>
    /// Duration of a social moment in milliseconds. A legacy knob kept so
    /// old configs carrying this value still load.
    /// </summary>
    public int SocialDurationMs { get; set; } = 2500;
}
