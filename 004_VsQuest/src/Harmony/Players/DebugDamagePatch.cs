using HarmonyLib;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest.Harmony.Players;

/// <summary>
/// Debug-only: on the server, reports damage dealt by a player to that player when they
/// have damage debugging enabled. Postfix on <see cref="EntityAgent.ReceiveDamage"/>.
/// </summary>
[HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
public static class DebugDamagePatch
{
    /// <summary>
    /// This runs after `ReceiveDamage` and reports the `damage` value that was passed in.
    /// </summary>
    public static void Postfix(EntityAgent __instance, DamageSource damageSource, float damage)
    {
        if (!HarmonyPatchSwitches.DebugDamageEnabled(HarmonyPatchSwitches.DebugDamage_EntityAgent_ReceiveDamage)) return;
        // Nobody has damage debugging enabled, so the rest is skipped.
        if (DebugDamageCommandHandler.EnabledPlayers.Count == 0) return;
        // Zero or negative amounts are never reported.
        if (damage <= 0) return;
        // Healing is not damage dealt.
        if (damageSource == null) return;
        if (damageSource.Type == EnumDamageType.Heal) return;
        // Reports go out from the server only, so client-side calls stop here.
        if (__instance == null || __instance.Api?.IsServer() != true) return;

        // Blame is the attributed causing entity; fall back to SourceEntity so a direct
        // melee hit still yields an owned player.
        Entity? attacker = damageSource.GetCauseEntity() ?? damageSource.SourceEntity;
        // Damage from non-player causes is ignored; only the attacking player receives the report.
        if (attacker is not EntityPlayer playerAttacker) return;

        var api = __instance.Api as ICoreServerAPI;
        DebugDamageCommandHandler.SendDamageMessage(api, playerAttacker.Player as Vintagestory.API.Server.IServerPlayer, __instance, damage, damageSource);

    }
}
