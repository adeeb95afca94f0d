using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest;

/// <summary>
/// Helper to apply a leash tether on a spawned entity.
/// Writes the anchor + leash config into the entity's WatchedAttributes and ensures
/// the EntityBehaviorEncounterLeash handler is registered on it.
/// </summary>
public static class EncounterLeashHelper
{
    private const string AnchorKeyPrefix = "brinevan:encounterleash:anchor:";
    private const string LeashRangeKey = "brinevan:encounterleash:range";
    private const string OutOfCombatLeashRangeKey = "brinevan:encounterleash:oocrange";
    private const string ReturnMoveSpeedKey = "brinevan:encounterleash:returnspeed";
    private const string LeashCheckMsKey = "brinevan:encounterleash:checkms";
    private const string DamageGraceMsKey = "brinevan:encounterleash:gracems";
    private const string StopDistanceKey = "brinevan:encounterleash:stopdist";
    private const string StuckTeleportMsKey = "brinevan:encounterleash:stuckms";
    private const string LastDamageMsKey = "brinevan:encounterleash:lastdmgms";
    private const string ForceRecallKey = "brinevan:encounterleash:forcerecall";

    /// <summary>
    /// Apply a leash from an encounter config. If config.IsActive, the entity will be tethered
    /// to anchorPos with the stored parameters; the behavior is registered if not already.
    /// No-op if the config is missing or inactive, or when not running server-side.
    /// </summary>
    public static void ApplyLeash(
        Entity entity,
        BlockPos anchorPos,
        int dim,
        EncounterLeashConfig? config)
    {
        // Tolerates a null entity or one whose Api is null, so spawn code can call this without
        // checking first.
        if (entity?.Api == null) return;
        if (entity.WatchedAttributes == null) return;
        if (config == null || !config.IsActive) return;
        // Attribute writes made on the client would not be the server's copy, so only the server
        // sets up the tether.
        if (entity.Api is not ICoreServerAPI) return;  // server-side only

        var wa = entity.WatchedAttributes;

        // Store anchor in WatchedAttributes
        wa.SetInt($"{AnchorKeyPrefix}x", anchorPos.X);
        wa.SetInt($"{AnchorKeyPrefix}y", anchorPos.Y);
        wa.SetInt($"{AnchorKeyPrefix}z", anchorPos.Z);
        wa.SetInt($"{AnchorKeyPrefix}dim", dim);
        // Each path is marked dirty so the changed anchor values are sent to clients tracking this
        // entity.
        wa.MarkPathDirty($"{AnchorKeyPrefix}x");
        wa.MarkPathDirty($"{AnchorKeyPrefix}y");
        wa.MarkPathDirty($"{AnchorKeyPrefix}z");
        wa.MarkPathDirty($"{AnchorKeyPrefix}dim");

        // Store leash config
        wa.SetFloat(LeashRangeKey, config.leashRange);
        wa.SetFloat(OutOfCombatLeashRangeKey, config.outOfCombatLeashRange);
        wa.SetFloat(ReturnMoveSpeedKey, config.recallMoveSpeed);
        // The check interval is fixed at 1000 ms here; the config carries no value for it.
        wa.SetInt(LeashCheckMsKey, 1000);
        // Seconds become milliseconds to match World.ElapsedMilliseconds; 2.5 s is stored as 2500,
        // and the cast drops any fraction of a millisecond.
        wa.SetLong(DamageGraceMsKey, (long)(config.damageGraceSeconds * 1000));
        wa.SetFloat(StopDistanceKey, config.recallStopDistance);
        wa.SetLong(StuckTeleportMsKey, (long)(config.recallStuckTeleportSeconds * 1000));
        // Starting the last-damage time at spawn treats a fresh spawn as just hit, so the damage
        // grace period starts now.
        wa.SetLong(LastDamageMsKey, entity.World.ElapsedMilliseconds);
        // Re-applying a leash clears any pending forced recall.
        wa.SetBool(ForceRecallKey, false);
        wa.MarkPathDirty(LeashRangeKey);
        wa.MarkPathDirty(OutOfCombatLeashRangeKey);
        wa.MarkPathDirty(ReturnMoveSpeedKey);
        wa.MarkPathDirty(LeashCheckMsKey);
        wa.MarkPathDirty(DamageGraceMsKey);
        wa.MarkPathDirty(StopDistanceKey);
        wa.MarkPathDirty(StuckTeleportMsKey);
        wa.MarkPathDirty(LastDamageMsKey);
        wa.MarkPathDirty(ForceRecallKey);

        // Register behavior if not already present
        var leash = entity.GetBehavior<EntityBehaviorEncounterLeash>();
        if (leash == null)
        {
            leash = new EntityBehaviorEncounterLeash(entity);
            entity.AddBehavior(leash);
            // Initialize needs a JsonObject, so an empty object stands in for behavior properties.
            var dummy = JsonObject.FromJson("{}") ?? JsonObject.FromJson("{}");
            // Initialize runs only when the behavior is newly added; a leash already present keeps
            // its state and only sees the new attribute values.
            leash.Initialize(entity.Properties, dummy);
        }
    }

    public static void SetForceRecall(Entity entity, bool value)
    {
        var wa = entity?.WatchedAttributes;
        if (wa == null) return;
        // Only set the flag if the entity has a leash range above 1 or already carries the flag
        float range = wa.GetFloat(LeashRangeKey, 0f);
        // Entities that were never leashed (range at or below 1 and no flag yet) are left without
        // the attribute.
        if (range <= 1f && !wa.HasAttribute(ForceRecallKey)) return;
        wa.SetBool(ForceRecallKey, value);
        wa.MarkPathDirty(ForceRecallKey);
    }
}
