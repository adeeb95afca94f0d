using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class BlindScreenOverlay : HudElement
    {
        public const float OverlayOpacity = 0.67f;

        public const float FadeSpeed = 2.5f;

        private float _currentFade;

        private bool _blinded;

        private float _lastDrawnFade = -1f;

        public override string ToggleKeyCombinationCode => null;

        /// <summary>
        /// Returning false lets clicks pass through the overlay.
        /// </summary>
        public override bool ShouldReceiveMouseEvents() => false;

        public BlindScreenOverlay(ICoreClientAPI capi) : base(capi)
        {
        }

        public override void OnOwnPlayerDataReceived()
        {
            base.OnOwnPlayerDataReceived();
            EnsureComposed();
        }

        private void EnsureComposed()
        {
            // Composing runs only once. It is called both on player data and before opening, so
            // whichever comes first builds the dialog.
            if (SingleComposer != null) return;
            ElementBounds fill = ElementBounds.Fill;
            ElementBounds overlayBounds = ElementBounds.Fill;
            overlayBounds.WithParent(fill);

            SingleComposer = capi.Gui.CreateCompo("blindscreenoverlay", fill)
                .AddDynamicCustomDraw(overlayBounds, OnDrawOverlay, "overlay")
                .Compose(true);
        }

        private void OnDrawOverlay(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            // Scale by the GUI scale so everything below is drawn in unscaled units. Width and
            // height are divided by the same factor to match.
            float gs = RuntimeEnv.GUIScale;
            ctx.Scale(gs, gs);

            float w = (float)currentBounds.InnerWidth / gs;
            float h = (float)currentBounds.InnerHeight / gs;
            if (w <= 1f || h <= 1f) return;

            // At full fade the background alpha is 0.67. Below 0.001 nothing is drawn.
            float alpha = OverlayOpacity * _currentFade;
            if (alpha <= 0.001f) return;

            ctx.SetSourceRGBA(0.02, 0.02, 0.05, alpha);
            ctx.Rectangle(0, 0, w, h);
            ctx.Fill();

            // Faint horizontal and vertical grid lines at 44px intervals
            ctx.SetSourceRGBA(0.08, 0.08, 0.12, 0.07 * _currentFade);
            ctx.LineWidth = 1.0;
            // Each line is stroked on its own, so the count grows with screen size. About 44
            // vertical lines fit across 1920 units.
            float gridSpacing = 44f;
            for (float gx = 0f; gx < w; gx += gridSpacing)
            {
                ctx.MoveTo(gx, 0);
                ctx.LineTo(gx, h);
                ctx.Stroke();
            }
            for (float gy = 0f; gy < h; gy += gridSpacing)
            {
                ctx.MoveTo(0, gy);
                ctx.LineTo(w, gy);
                ctx.Stroke();
            }

            // Dark filled circle in the centre of the screen
            float vignetteSize = Math.Min(w, h) * 0.6f;
            float cx = w / 2f;
            float cy = h / 2f;
            ctx.SetSourceRGBA(0, 0, 0, 0.25 * _currentFade);
            // The radius is 0.6 of the shorter side. For 1000 x 600 that is 360, a 720 diameter,
            // so the circle runs past the top and bottom edges.
            ctx.Arc(cx, cy, vignetteSize, 0, Math.PI * 2.0);
            ctx.Fill();
        }

        public override void OnRenderGUI(float deltaTime)
        {
            // This is read every frame. A missing player, entity or attribute counts as not
            // blinded, so the overlay fades out.
            _blinded = capi.World.Player?.Entity?.WatchedAttributes?.GetBool("brinevan:blinded", false) ?? false;

            float target = _blinded ? 1f : 0f;
            // Move the fade toward the target at FadeSpeed per second, clamped so it never
            // overshoots. At 2.5 per second a full fade in or out takes 0.4 s.
            if (_currentFade < target)
                _currentFade = Math.Min(target, _currentFade + FadeSpeed * deltaTime);
            else if (_currentFade > target)
                _currentFade = Math.Max(target, _currentFade - FadeSpeed * deltaTime);

            if (_currentFade > 0.001f)
            {
                EnsureComposed();
                if (!IsOpened()) TryOpen();

                // Redraw only when the fade has moved by at least 0.04 since the last drawn frame,
                // so a full 0-to-1 fade draws about 25 times instead of every frame. The second
                // condition makes sure the final frame at full strength is drawn even when the
                // last step was smaller than 0.04.
                if (Math.Abs(_currentFade - _lastDrawnFade) >= 0.04f || (_currentFade >= 1f && _lastDrawnFade < 1f))
                {
                    _lastDrawnFade = _currentFade;
                    SingleComposer?.GetCustomDraw("overlay")?.Redraw();
                }
            }
            else
            {
                if (IsOpened())
                {
                    // Reset to -1 so the first frame after reopening differs by more than 0.04 and
                    // is always redrawn.
                    _lastDrawnFade = -1f;
                    TryClose();
                }
            }

            base.OnRenderGUI(deltaTime);
        }
    }

    /// <summary>
    /// Static helper methods for server-side code to easily manage the status-effect HUD.
    /// </summary>
    public static class StatusEffectHelper
    {
        /// <summary>
        /// Register or refresh an ability on a player. MaxDurationSec is set to the given duration.
        /// </summary>
        public static void Register(
            ICoreServerAPI sapi,
            string playerUid,
            string abilityCode,
            string displayName,
            string iconSymbol,
            string colorHex,
            float durationSec,
            int stackCount = 0,
            bool isOnPlayer = true,
            string description = null)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid))
                return;
            var hud = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>();
            if (hud?.Registry == null)
                return;
            // The same ability code for the same player always gives the same id, for example
            // "stun" and "p1" give "stun:p1". One entry exists per ability per player.
            string id = abilityCode + ":" + playerUid;
            var e = new StatusEffectEntry
            {
                Id = id,
                AbilityCode = abilityCode,
                DisplayName = displayName,
                IconSymbol = iconSymbol,
                ColorHex = colorHex,
                RemainingSec = durationSec,
                MaxDurationSec = durationSec,
                StackCount = stackCount,
                IsOnPlayer = isOnPlayer,
                Description = description
            };
            hud.Registry.AddOrRefresh(playerUid, e);
        }

        /// <summary>
        /// Update the stack count of an existing status effect. Useful for status effects that can be applied multiple times.
        /// </summary>
        public static void UpdateStacks(ICoreServerAPI sapi, string playerUid, string abilityCode, int stackCount)
        {
            if (sapi == null)
                return;
            var hud = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>();
            if (hud?.Registry == null)
                return;
            string id = abilityCode + ":" + playerUid;
            // Only an entry that already exists is changed. If none matches, nothing is added.
            var snapshot = hud.Registry.GetSnapshot(playerUid);
            foreach (var e in snapshot)
            {
                if (e.Id == id)
                {
                    e.StackCount = stackCount;
                    // The changed entry is written back through AddOrRefresh, not left only in the
                    // snapshot.
                    hud.Registry.AddOrRefresh(playerUid, e);
                    break;
                }
            }
        }

        /// <summary>Remove a status effect by ID.</summary>
        public static void Remove(ICoreServerAPI sapi, string playerUid, string abilityCode)
        {
            if (sapi == null)
                return;
            var hud = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>();
            if (hud?.Registry == null)
                return;
            string id = abilityCode + ":" + playerUid;
            // This removes only the entry with this exact id. RemoveByAbility removes all entries
            // with the code.
            hud.Registry.Remove(playerUid, id);
        }

        /// <summary>Remove all status effects with the given ability code for a player.</summary>
        public static void RemoveByAbility(ICoreServerAPI sapi, string playerUid, string abilityCode)
        {
            if (sapi == null)
                return;
            var hud = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>();
            // A missing HUD system or registry is silently ignored.
            hud?.Registry?.RemoveByAbility(playerUid, abilityCode);
        }

        /// <summary>
        /// Register a boss ability, i.e. an effect that is not on the player.
        /// </summary>
        public static void RegisterBossAbility(
            ICoreServerAPI sapi,
            string playerUid,
            string abilityCode,
            string displayName,
            string iconSymbol,
            string colorHex,
            float durationSec)
        {
            // Boss abilities carry no stacks or description.
            Register(sapi, playerUid, abilityCode, displayName, iconSymbol, colorHex, durationSec, isOnPlayer: false);
        }

        /// <summary>
        /// Register a boss ability with separate remaining and maximum durations.
        /// </summary>
        public static void RegisterBossAbility(
            ICoreServerAPI sapi,
            string playerUid,
            string abilityCode,
            string displayName,
            string iconSymbol,
            string colorHex,
            float remainingSec,
            float maxDurationSec)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid))
                return;
            var hud = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>();
            if (hud?.Registry == null)
                return;
            string id = abilityCode + ":" + playerUid;
            var e = new StatusEffectEntry
            {
                Id = id,
                AbilityCode = abilityCode,
                DisplayName = displayName,
                IconSymbol = iconSymbol,
                ColorHex = colorHex,
                RemainingSec = remainingSec,
                MaxDurationSec = maxDurationSec,
                StackCount = 0,
                IsOnPlayer = false
            };
            hud.Registry.AddOrRefresh(playerUid, e);
        }

        /// <summary>
        /// Register a persistent status effect that stays until removed.
        /// RemainingSec is set to -1 to indicate permanent duration.
        /// </summary>
        public static void RegisterPersistent(
            ICoreServerAPI sapi,
            string playerUid,
            string abilityCode,
            string displayName,
            string iconSymbol,
            string colorHex,
            bool isOnPlayer = false,
            int stackCount = 0,
            string description = null)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid))
                return;
            var hud = sapi.ModLoader.GetModSystem<StatusEffectHudSystem>();
            if (hud?.Registry == null)
                return;
            string id = abilityCode + ":" + playerUid;
            var e = new StatusEffectEntry
            {
                Id = id,
                AbilityCode = abilityCode,
                DisplayName = displayName,
                IconSymbol = iconSymbol,
                ColorHex = colorHex,
                RemainingSec = -1, // -1 = infinite / persistent
                MaxDurationSec = 0,
                StackCount = stackCount,
                IsOnPlayer = isOnPlayer,
                Description = description
            };
            hud.Registry.AddOrRefresh(playerUid, e);
        }

        /// <summary>
        /// Resolves the translation key to use for a debuff name.
        /// Returns debuffNameKey if it or its "-name" variant has a translation, otherwise the
        /// prefixed fallbackKey if it or its "-name" variant has a translation, otherwise fallbackName.
        /// </summary>
        /// <param name="debuffNameKey">The translation key to try first</param>
        /// <param name="fallbackKey">The debuff key appended to the localization prefix as fallback</param>
        /// <param name="fallbackName">The fallback name to use if no translation exists</param>
        /// <returns>The resolved key, or the fallback name</returns>
        public static string ResolveDebuffKey(string debuffNameKey, string fallbackKey, string fallbackName)
        {
            // First try the provided debuffNameKey directly
            if (!string.IsNullOrWhiteSpace(debuffNameKey) && debuffNameKey.Contains(":"))
            {
                // Lang.Get returns the key unchanged when there is no translation, so any
                // difference means one exists. Only keys containing ":" are tried here.
                if (Lang.Get(debuffNameKey) != debuffNameKey)
                    return debuffNameKey; // return the key itself, not the translated value
                // The base key is returned even when only its "-name" variant is translated.
                string nameKey = debuffNameKey + "-name";
                if (Lang.Get(nameKey) != nameKey)
                    return debuffNameKey;
            }

            // Fallback: use the localization prefix with fallbackKey
            if (!string.IsNullOrWhiteSpace(StatusEffectHud.LocalizationPrefix) && !string.IsNullOrWhiteSpace(fallbackKey))
            {
                // For fallbackKey "bleed" this tries "<prefix>-bleed", then "<prefix>-bleed-name".
                string fallbackKeyFull = StatusEffectHud.LocalizationPrefix + "-" + fallbackKey;
                if (Lang.Get(fallbackKeyFull) != fallbackKeyFull)
                    return fallbackKeyFull; // return the key itself
                string fallbackNameKey = fallbackKeyFull + "-name";
                if (Lang.Get(fallbackNameKey) != fallbackNameKey)
                    return fallbackKeyFull;
            }

            // Final fallback
            return fallbackName;
        }

        /// <summary>
        /// Resolves a debuff name to a localized string.
        /// If the resolved key contains ":" and has a translation, the translation is returned;
        /// otherwise the resolved key or fallback name is returned.
        /// </summary>
        /// <param name="debuffNameKey">The translation key to try first</param>
        /// <param name="fallbackKey">The debuff key to use for fallback</param>
        /// <param name="fallbackName">The fallback name to use if neither key exists</param>
        /// <returns>The resolved debuff name in the current language, or key/fallback name</returns>
        public static string ResolveDebuffName(string debuffNameKey, string fallbackKey, string fallbackName)
        {
            string keyOrFallback = ResolveDebuffKey(debuffNameKey, fallbackKey, fallbackName);

            // Only strings containing ":" are looked up. A plain fallbackName is returned
            // untranslated. fallbackName must be non-null whenever neither key resolves.
            if (keyOrFallback.Contains(":"))
            {
                string result = Lang.Get(keyOrFallback);
                if (result != keyOrFallback)
                    return result;
                string nameVariantKey = keyOrFallback + "-name";
                string nameResult = Lang.Get(nameVariantKey);
                if (nameResult != nameVariantKey)
                    return nameResult;
            }

            return keyOrFallback;
        }
    }
}
