/*
 * Runs the server side of an admin radial menu: clients send an action name over a dedicated
 * network channel, and the server checks the sender's give privilege, dispatches the action and
 * reports the outcome as a chat notification. Actions heal the player, fill nutrition, remove stat
 * modifiers from two named sources, and toggle god mode or debug damage, always for the sender
 * only. God mode state is stored as a boolean in the player's watched attributes, and the join and
 * respawn handlers re-apply the matching max-health modifier from it. The client side only
 * registers the channel and message type so it can send packets.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Harmony.Items;
using Vintagestory.API.Datastructures;

namespace VsQuest.Gui.RadialMenu
{
    /// <summary>
    /// Server-side handler for admin radial menu actions
    /// </summary>
    public class AdminRadialMenuNetworkHandler : ModSystem
    {
        /// <summary>
        /// Channel id shared by both sides; StartServerSide and StartClientSide register the same
        /// name and message type so packets route between them.
        /// </summary>
        public const string ChannelName = "brinevan:adminradial";
        /// <summary>
        /// Set only in StartServerSide, so it stays null on a client-only instance; Dispose checks
        /// it before unsubscribing, and Notify relies on it.
        /// </summary>
        private ICoreServerAPI sapi;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            // Registers the packet type and binds OnAction as its handler, so every incoming
            // AdminRadialActionPacket on this channel goes there.
            api.Network
               .RegisterChannel(ChannelName)
               .RegisterMessageType<AdminRadialActionPacket>()
               .SetMessageHandler<AdminRadialActionPacket>(OnAction);

            // Both events feed the god mode re-apply path and are detached again in Dispose.
            sapi.Event.PlayerJoin += OnPlayerJoin;
            sapi.Event.PlayerRespawn += OnPlayerRespawn;
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            // Reads the flag written by ExecuteGodModeToggle; a missing key defaults to false, so
            // nothing is applied for players who never toggled it.
            bool active = player.Entity.WatchedAttributes.GetBool("brinevan:godmode", false);
            if (active) ApplyGodModeState(player, true);
        }

        private void OnPlayerRespawn(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            // Same re-apply as on join, so after respawn the modifier is set again and health
            // refilled to the raised maximum.
            bool active = player.Entity.WatchedAttributes.GetBool("brinevan:godmode", false);
            if (active) ApplyGodModeState(player, true);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // The client only registers the message type so it can send packets; results come back
            // as chat messages from Notify, not on this channel.
            api.Network
               .RegisterChannel(ChannelName)
               .RegisterMessageType<AdminRadialActionPacket>();
        }

        public override void Dispose()
        {
            // sapi is null when only the client side started, in which case no event handlers were
            // attached.
            if (sapi != null)
            {
                sapi.Event.PlayerJoin -= OnPlayerJoin;
                sapi.Event.PlayerRespawn -= OnPlayerRespawn;
            }
            base.Dispose();
        }

        private void OnAction(IServerPlayer fromPlayer, AdminRadialActionPacket packet)
        {
            if (fromPlayer == null || packet == null) return;

            // Every action is gated on the give privilege; players without it get a denial message
            // and nothing runs.
            if (!fromPlayer.HasPrivilege(Privilege.give))
            {
                sapi.SendMessage(fromPlayer, GlobalConstants.GeneralChatGroup, "[AdminRadial] Access denied.", EnumChatType.Notification);
                return;
            }

            // Matching is case-insensitive through ToLowerInvariant; a null Action yields null,
            // matches no case and lands in default.
            switch (packet.Action?.ToLowerInvariant())
            {
                case "heal":
                    ExecuteHeal(fromPlayer);
                    break;
                case "resettemp":
                    ExecuteResetTempStats(fromPlayer);
                    break;
                case "fulldiet":
                    ExecuteFullDiet(fromPlayer);
                    break;
                case "godmode":
                    ExecuteGodModeToggle(fromPlayer);
                    break;
                case "debugdamage":
                    ExecuteDebugDamageToggle(fromPlayer);
                    break;
                default:
                    // Echoes the raw action name, which shows as empty when Action was null.
                    Notify(fromPlayer, $"Unknown action: {packet.Action}");
                    break;
            }
        }

        private void ExecuteHeal(IServerPlayer player)
        {
            // Each Execute method catches its own exceptions and reports them in chat, so a
            // failing action does not propagate out of the message handler.
            try
            {
                var health = player.Entity?.GetBehavior<EntityBehaviorHealth>();
                if (health != null)
                {
                    // Sets current health to the entity's maximum; with no health behavior the
                    // call changes nothing and sends no message.
                    health.Health = health.MaxHealth;
                    Notify(player, "Healed to full.");
                }
            }
            catch (Exception ex) { Notify(player, $"Heal failed: {ex}"); }
        }

        private void ExecuteFullDiet(IServerPlayer player)
        {
            try
            {
                var hunger = player.Entity?.GetBehavior<EntityBehaviorHunger>();
                // Returns without a message when the hunger behavior is absent; the behavior is
                // only a presence check, and values are written to the hunger tree directly.
                if (hunger == null) return;

                ITreeAttribute hungerTree = player.Entity.WatchedAttributes?.GetTreeAttribute("hunger");
                if (hungerTree != null)
                {
                    // Saturation and all five nutrient levels are set to the same maximum, falling
                    // back to 150 when the tree has no maxsaturation entry.
                    float max = hungerTree.GetFloat("maxsaturation", 150f);
                    hungerTree.SetFloat("currentsaturation", max);
                    hungerTree.SetFloat("fruitLevel", max);
                    hungerTree.SetFloat("vegetableLevel", max);
                    hungerTree.SetFloat("grainLevel", max);
                    hungerTree.SetFloat("proteinLevel", max);
                    hungerTree.SetFloat("dairyLevel", max);
                    // Marks the hunger subtree dirty so the changed values are synced to clients.
                    player.Entity.WatchedAttributes.MarkPathDirty("hunger");
                    Notify(player, "Nutrition set to full.");
                }
            }
            catch (Exception ex) { Notify(player, $"Full diet failed: {ex}"); }
        }

        private void ExecuteResetTempStats(IServerPlayer player)
        {
            try
            {
                var stats = player.Entity?.Stats;
                if (stats == null) return;

                // Removes modifiers for each of the four stat types from each of the two sources,
                // eight Remove calls in all; other sources on those stats are left in place.
                string[] sources = { "bossblind", "bosssilence" };
                string[] types = { "walkspeed", "rangedWeaponsAcc", "meleeWeaponsDamage", "rangedWeaponsDamage" };

                foreach (var type in types)
                {
                    foreach (var src in sources) stats.Remove(type, src);
                }
                Notify(player, "Temporary stats reset.");
            }
            catch (Exception ex) { Notify(player, $"Reset failed: {ex}"); }
        }

        private void ExecuteGodModeToggle(IServerPlayer player)
        {
            try
            {
                var eplayer = player.Entity;
                if (eplayer == null) return;

                // Flips the stored flag and marks it dirty so it syncs and is read back later by
                // the join and respawn handlers.
                bool active = eplayer.WatchedAttributes.GetBool("brinevan:godmode", false);
                bool newState = !active;
                eplayer.WatchedAttributes.SetBool("brinevan:godmode", newState);
                eplayer.WatchedAttributes.MarkPathDirty("brinevan:godmode");

                // Applies the health change for the new state right after storing it.
                ApplyGodModeState(player, newState);
                Notify(player, newState ? "God mode enabled (+1000 HP, steel armor protection)." : "God mode disabled.");
            }
            catch (Exception ex) { Notify(player, $"God mode toggle failed: {ex}"); }
        }

        /// <summary>
        /// The modifier is set under one fixed key rather than added, so repeated calls on join or
        /// respawn for the same state do not stack.
        /// </summary>
        private void ApplyGodModeState(IServerPlayer player, bool active)
        {
            var eplayer = player?.Entity;
            if (eplayer == null) return;

            // Provide a temporary bonus to max health
            var health = eplayer.GetBehavior<EntityBehaviorHealth>();
            if (health != null)
            {
                if (active)
                {
                    health.SetMaxHealthModifiers("brinevan:godmode", 1000f);
                    // Refills to the new maximum; e.g. a base maximum of 15 becomes 1015 and
                    // health is set to 1015.
                    health.Health = health.MaxHealth;
                }
                else
                {
                    health.SetMaxHealthModifiers("brinevan:godmode", 0f);
                    // Clamps health after the bonus is removed; continuing the example, 1015
                    // health drops to the restored maximum of 15, while health already below it is
                    // kept.
                    if (health.Health > health.MaxHealth) health.Health = health.MaxHealth;
                }
            }

            // Refresh wearable stats cache
            if (eplayer is EntityPlayer ep) WearableStatsCache.InvalidateCache(ep);
        }

        private void ExecuteDebugDamageToggle(IServerPlayer player)
        {
            try
            {
                // The state lives in the shared EnabledPlayers collection keyed by player UID, so
                // the toggle only affects the sender.
                bool active = DebugDamageCommandHandler.EnabledPlayers.Contains(player.PlayerUID);
                if (active)
                {
                    DebugDamageCommandHandler.EnabledPlayers.Remove(player.PlayerUID);
                    Notify(player, "Debug damage disabled.");
                }
                else
                {
                    DebugDamageCommandHandler.EnabledPlayers.Add(player.PlayerUID);
                    Notify(player, "Debug damage enabled.");
                }
            }
            catch (Exception ex) { Notify(player, $"Debug damage toggle failed: {ex}"); }
        }

        private void Notify(IServerPlayer player, string msg)
        {
            // Prefixes every message with the menu tag and sends it only to the given player in
            // the general chat group.
            sapi.SendMessage(player, GlobalConstants.GeneralChatGroup, "[AdminRadial] " + msg, EnumChatType.Notification);
        }
    }
}
