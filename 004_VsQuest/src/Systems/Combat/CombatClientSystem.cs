/*
 * Client-only mod system that wires up the combat UI. On start it registers itself for combat
 * packets, reads GUI, theme and layout JSON into static settings on the recap, overlay and shop
 * GUIs, and binds the N hotkey to open or close the player-profile settings window. Incoming
 * death-recap and boss-defeated packets go straight to the static Show methods of their GUIs, so
 * they render with whatever configuration was loaded at start. Config loading runs before the
 * hotkey setup and logs failures instead of throwing.
 */
using ArcanumLib.Assets;
using Newtonsoft.Json.Linq;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsQuest.Gui.PlayerProfile;
using VsQuest.Gui.Overlays;

namespace VsQuest.Systems.Combat {
    public class CombatClientSystem : ModSystem {
        private const string FrameworkHudHotkeyCode = "brinevan-toggle-framework-hud";

        private ClientHudSettingsSystem hudSettings;
        private ICoreClientAPI capi;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api) {
            this.capi = api;

            VsQuestNetworkRegistry.RegisterCombatClient(this.capi, this);

            // Load GUI configuration from config/gui/ and config/combat/
            LoadCombatGuiConfig(this.capi);

            this.hudSettings = this.capi.ModLoader.GetModSystem<ClientHudSettingsSystem>();

            this.capi.Input.RegisterHotKey(
                FrameworkHudHotkeyCode,
                Lang.Get("brinevan:hotkey-toggle-framework-hud"),
                GlKeys.N,
                HotkeyType.CharacterControls
            );
            SetSettingsWheelHandler();
            // The handler is set again after 5000 ms, replacing whatever handler was bound to this
            // hotkey code in the meantime.
            this.capi.Event.RegisterCallback((_) => SetSettingsWheelHandler(), 5000);
        }

        private void SetSettingsWheelHandler() {
            // Always returns true, so the key press counts as handled. It does nothing while the
            // profile GUI is unavailable; otherwise it closes the GUI if open or opens its
            // settings.
            this.capi.Input.SetHotKeyHandler(FrameworkHudHotkeyCode, _ => {
                var gui = capi.ModLoader.GetModSystem<PlayerProfileGuiManager>()?.GetGui();
                if (gui == null) return true;
                if (gui.IsOpened()) gui.TryClose();
                else gui.OpenSettings();
                return true;
            });
        }

        private void LoadCombatGuiConfig(ICoreClientAPI capi) {
            try {
                // Load GUI theme and combat text overrides from config/gui/
                foreach (var asset in ModAssetLoader.LoadAll<JObject>(capi, "config/gui")) {
                    // Each asset has its own try/catch, so one malformed file is logged and
                    // skipped without stopping the rest. The outer catch covers failures in
                    // listing the assets themselves.
                    try {
                        string fileName = asset.Location.Path;
                        // Matching is a substring test on the asset path and "combat" is checked
                        // first, so a path containing both "combat" and "theme" is read as combat
                        // text, never as a theme. Several matching files each overwrite the same
                        // statics, so the last one loaded wins.
                        if (fileName.Contains("combat")) {
                            var text = asset.Value?.ToObject<CombatGuiConfig>();
                            if (text != null) {
                                // The whole config replaces DeathRecapGui's, but the three values
                                // below are copied only when non-blank, so an empty entry keeps
                                // the existing prefix or sound.
                                DeathRecapGui.GuiConfig = text;
                                if (!string.IsNullOrWhiteSpace(text.debuffNamePrefix)) StatusEffectHud.LocalizationPrefix = text.debuffNamePrefix;
                                if (!string.IsNullOrWhiteSpace(text.challengeFailedSound)) VsQuest.Systems.Combat.Challenges.ChallengeEngine.ChallengeFailedSound = text.challengeFailedSound;
                                if (!string.IsNullOrWhiteSpace(text.bossDefeatedSound)) VsQuest.Gui.Overlays.BossDefeatedOverlayGui.BossDefeatedSound = text.bossDefeatedSound;
                                QuestLog.Debug("quests/quest-events", "[CombatClientSystem] Loaded combat GUI config from {0}", asset.Location);
                            }
                        } else if (fileName.Contains("theme")) {
                            var theme = asset.Value?.ToObject<GuiThemeConfig>();
                            if (theme != null) {
                                // One theme object is shared by the death recap, shop and
                                // case-opening GUIs.
                                DeathRecapGui.Theme = theme;
                                Systems.Shop.ShopGui.Theme = theme;
                                Systems.Shop.CaseOpenAnimationGui.Theme = theme;
                                QuestLog.Debug("quests/quest-events", "[CombatClientSystem] Loaded theme config from {0}", asset.Location);
                            }
                        }
                    } catch (Exception ex) {
                        QuestLog.Warning("system/errors", "[CombatClientSystem] Failed to load GUI config from {0}: {1}", asset.Location, ex);
                    }
                }

                // Load HUD layout configuration from config/combat/
                foreach (var asset in ModAssetLoader.LoadAll<JObject>(capi, "config/combat")) {
                    try {
                        string fileName = asset.Location.Path;
                        if (fileName.Contains("death-recap")) {
                            var recapLayout = asset.Value?.ToObject<DeathRecapLayoutConfig>();
                            if (recapLayout != null) {
                                DeathRecapGui.LayoutConfig = recapLayout;
                                QuestLog.Debug("quests/quest-events", "[CombatClientSystem] Loaded death-recap layout from {0}", asset.Location);
                            }
                        } else if (fileName.Contains("hud")) {
                            // Paths containing "hud" are logged and dropped. Because this test
                            // comes before "boss-defeated", a path containing both is ignored.
                            QuestLog.Debug("quests/quest-events", "[CombatClientSystem] Ignored legacy combat HUD layout from {0}", asset.Location);
                        } else if (fileName.Contains("boss-defeated")) {
                            var bossDefeatedLayout = asset.Value?.ToObject<BossDefeatedLayoutConfig>();
                            if (bossDefeatedLayout != null) {
                                VsQuest.Gui.Overlays.BossDefeatedOverlayGui.LayoutConfig = bossDefeatedLayout;
                                QuestLog.Debug("quests/quest-events", "[CombatClientSystem] Loaded boss-defeated layout from {0}", asset.Location);
                            }
                        }
                    } catch (Exception ex) {
                        QuestLog.Warning("system/errors", "[CombatClientSystem] Failed to load combat layout from {0}: {1}", asset.Location, ex);
                    }
                }
            } catch (Exception ex) {
                QuestLog.Warning("system/errors", "[CombatClientSystem] Failed to scan GUI configs: {0}", ex);
            }
        }

        public void OnDeathRecap(DeathRecapPacket packet, ICoreClientAPI? capi) {
            // A recap without a client API is dropped here, unlike OnBossDefeated, which passes
            // capi on unchecked.
            if (capi is null) return;
            DeathRecapGui.Show(packet, capi);
        }

        public void OnBossDefeated(BossDefeatedPacket packet, ICoreClientAPI? capi) {
            BossDefeatedOverlayGui.Show(packet, capi);
        }

        public void SetFrameworkHudVisible(bool visible) {
        }

        private static void SetFrameworkHudVisible(ICoreClientAPI capi, bool visible) {
            // The null-conditional lookups let either system be absent. The instance method on
            // this class is called first, then the status-effect HUD is set.
            capi.ModLoader.GetModSystem<CombatClientSystem>()?.SetFrameworkHudVisible(visible);
            capi.ModLoader.GetModSystem<StatusEffectHudSystem>()?.SetVisible(visible);
        }
    }
}
