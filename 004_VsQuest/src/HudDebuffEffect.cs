/*
 * Builds one HUD status entry for the player from effect args and hands it to the
 * StatusEffectHudSystem registry. Missing args fall back to the ability definition and the
 * ability's live state. The entry id joins the ability code and player UID, so repeated applies
 * refresh a single entry per player and ability.
 */
using System;
using ArcanumLib.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Helpers;

namespace VsQuest
{
    /// <summary>
    /// Pushes a status effect to the player's HUD (StatusEffectHudSystem).
    /// Uses effect.Args: abilityCode (optional, default from ability), nameLangKey, descLangKey,
    /// icon, color (from Args or ability def), remainingSec, maxDurationSec, stacks.
    /// </summary>
    public class HudDebuffEffect : IAbilityEffect
    {
        public string Type => "Hud";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            IServerPlayer player = ctx.Player;
            if (player == null) return;
            string abilityCode = effect.GetArg<string>("abilityCode", ctx.Def?.AbilityCode);
            // Without an ability code from the args or the definition, no entry is built.
            if (string.IsNullOrWhiteSpace(abilityCode)) return;
            string playerUid = player.PlayerUID;
            string id = abilityCode + ":" + playerUid;
            StatusEffectHudSystem hud = ctx.Sapi?.ModLoader.GetModSystem<StatusEffectHudSystem>();
            if (hud == null) return;
            int stacks = effect.GetArg<int>("stacks", state.GetStacks());
            // When the ability is not on cooldown the default is -1. When it is on cooldown, a
            // remaining 4500 ms shows as 4.5 seconds.
            float remainingSec = effect.GetArg<float>("remainingSec", state.IsOnCooldown ? state.GetCooldownRemainingMs() / 1000f : -1f);
            // The maximum duration defaults to the definition's cooldown, or 0 when there is none.
            float maxDurationSec = effect.GetArg<float>("maxDurationSec", ctx.Def != null && ctx.Def.CooldownSeconds > 0 ? ctx.Def.CooldownSeconds : 0f);
            // The hard-coded color and icon apply only when neither the args nor the definition
            // supply one.
            string color = effect.GetArg<string>("color", ctx.Def?.ColorHex) ?? "#F59E0B";
            string icon = effect.GetArg<string>("icon", ctx.Def?.IconSymbol) ?? "⚔";
            var entry = new StatusEffectEntry
            {
                Id = id,
                AbilityCode = abilityCode,
                DisplayName = effect.GetArg<string>("nameLangKey", ctx.Def?.NameLangKey),
                Description = effect.GetArg<string>("descLangKey", ctx.Def?.DescriptionLangKey),
                IconSymbol = icon,
                ColorHex = color,
                RemainingSec = remainingSec,
                MaxDurationSec = maxDurationSec,
                StackCount = stacks,
                IsOnPlayer = true
            };
            hud.Registry?.AddOrRefresh(playerUid, entry);
        }
    }
}
