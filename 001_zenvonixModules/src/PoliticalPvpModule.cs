/*
 * Blocks player-versus-player damage on the server according to a decision from an external PvP
 * control system, which this code reaches only through reflection. Initialize patches only on the
 * server, and only when both external types resolve by name; it attaches a Harmony prefix to
 * EntityBehaviorHealth.OnEntityReceiveDamage. For each hit, the prefix finds the attacking player,
 * fetches the control system and calls its ShouldAllowPvP with both UIDs and block positions. It
 * then reads Allowed, Reason and BlockMessage from the result by property name. Any missing piece
 * or thrown exception lets the damage through unchanged; only an explicit Allowed of false zeroes
 * it and skips the original method.
 */
using System;
using HarmonyLib;
using zenvonix.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

using System.Reflection;

namespace zenvonix.Modules
{
    /// <summary>
    /// Talks to CyterexServerMods only through reflection, so this assembly loads and runs without
    /// that mod present.
    /// </summary>
    public class PoliticalPvpModule : IModule
    {
        private Harmony _harmony;
        /// <summary>
        /// Set only once all checks pass; the static prefix never reads it and gets its API from
        /// the attacker's world instead.
        /// </summary>
        private ICoreServerAPI _sapi;
        
        // Harmony patch key for identification
        private const string HarmonyPatchKey = "zenvonix.PoliticalPvp";

        public string Name => "PoliticalPvP";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            _harmony = harmony;
            
            // On a client the method returns before any patch is attached.
            if (api.Side != EnumAppSide.Server) return;
            // Both type lookups must succeed; otherwise nothing is patched and every hit takes
            // vanilla damage.
            if (!IsCyterexServerModsAvailable())
            {
                api.Logger.Notification("[PoliticalPvpModule] CyterexServerMods assembly not found. Skipping PvP restrictions patch.");
                return;
            }
            
            _sapi = api as ICoreServerAPI;

            try
            {
                // Patch EntityBehaviorHealth.OnEntityReceiveDamage
                var method = AccessTools.Method(typeof(EntityBehaviorHealth), "OnEntityReceiveDamage");
                // The prefix is found by name as a public static method; Harmony fills __instance,
                // damageSource and ref damage by parameter name.
                var prefix = new HarmonyMethod(typeof(PoliticalPvpModule).GetMethod(nameof(OnEntityReceiveDamagePrefix)));
                
                harmony.Patch(method, prefix: prefix);
                api.Logger.Notification("[PoliticalPvpModule] PvP restrictions patch applied successfully (using centralized PvPControlSystem)");
            }
            catch (Exception ex)
            {
                // Only the message is logged, so the module stays loaded with no PvP restriction
                // in place.
                api.Logger.Error("[PoliticalPvpModule] Failed to apply patch: " + ex.Message);
            }
        }

        public void Dispose(Harmony harmony)
        {
            try
            {
                // Removes only the prefixes owned by this Harmony id, so other patches on the same
                // method stay. Errors are ignored so teardown never throws, for example when
                // Initialize returned before patching.
                harmony.Unpatch(AccessTools.Method(typeof(EntityBehaviorHealth), "OnEntityReceiveDamage"), HarmonyPatchType.Prefix, harmony.Id);
            }
            catch { }
        }

        // PREFIX patch
        // Harmony detects ref/out parameters and injects them automatically.
        // We return `true` to run the original code, or `false` to skip it.
        public static bool OnEntityReceiveDamagePrefix(EntityBehaviorHealth __instance, DamageSource damageSource, ref float damage)
        {
            try
            {
                // Damage to anything that is not a player always proceeds.
                var victimEntity = __instance.entity as EntityPlayer;
                if (victimEntity == null) return true; // Base EntityPlayer check

                EntityPlayer attackerPlayer = null;

                // SourceEntity is checked first, so when both are players the direct source wins;
                // CauseEntity covers hits whose source entity is not itself a player but whose
                // cause is.
                if (damageSource.SourceEntity is EntityPlayer srcPlayer)
                {
                    attackerPlayer = srcPlayer;
                }
                else if (damageSource.CauseEntity is EntityPlayer causePlayer)
                {
                    attackerPlayer = causePlayer;
                }

                if (attackerPlayer == null) return true; // Not a player to player interaction we care about

                // The static prefix has no instance state, so the server API comes from the
                // attacker's world; on a client world this cast gives null and the hit proceeds.
                var api = attackerPlayer.World.Api as ICoreServerAPI;
                if (api == null) return true;

                string victimUid = victimEntity.PlayerUID;
                string attackerUid = attackerPlayer.PlayerUID;

                // Self-inflicted damage is never restricted.
                if (victimUid == attackerUid) return true;

                // Collect Positions
                var attackerPos = attackerPlayer.Pos.AsBlockPos;
                var victimPos = victimEntity.Pos.AsBlockPos;

                // Looked up again on every hit, so the result is whatever the service registry
                // holds at that moment.
                var pvpControl = TryGetPvpControlSystem();
                if (pvpControl == null)
                {
                    api.Logger.Warning("[PoliticalPvP] PvPControlSystem not available, allowing all PvP");
                    return true;
                }

                // A null decision allows the hit; this covers both a missing ShouldAllowPvP method
                // and a null return.
                var decision = TryShouldAllowPvP(pvpControl, attackerUid, victimUid, attackerPos, victimPos);
                if (decision == null)
                {
                    return true;
                }

                // A missing or null Allowed property defaults to true, so an incomplete decision
                // object never blocks damage.
                bool allowed = ReadDecisionBool(decision, "Allowed", true);
                string reason = ReadDecisionString(decision, "Reason");
                string blockMessage = ReadDecisionString(decision, "BlockMessage");

                if (allowed)
                {
                    api.Logger.Debug($"[PoliticalPvP] ALLOWED: {attackerUid} -> {victimUid} ({reason})");
                    return true;
                }
                else
                {
                    // Block damage, but keep execution path safe
                    api.Logger.Notification($"[PoliticalPvP] BLOCKED: {attackerUid} -> {victimUid} ({reason})");

                    // The message goes only to the attacker, wrapped in a red font tag.
                    if (!string.IsNullOrEmpty(blockMessage))
                    {
                        var iServerPlayer = attackerPlayer.World.PlayerByUid(attackerUid) as IServerPlayer;
                        iServerPlayer?.SendMessage(GlobalConstants.CurrentChatGroup, $"<font color=\"#E74C3C\">{blockMessage}</font>", EnumChatType.Notification);
                    }

                    // Always zero out the damage explicitly inside the prefix
                    // so other mods checking (`if damage > 0`) obey the restriction
                    damage = 0f;
                    return false; // Skip original method
                }
            }
            catch (global::System.IO.FileNotFoundException)
            {
                // This catch and the one below cover the external assembly failing to load during
                // the call; like the general catch, they let the damage through.
                return true;
            }
            catch (global::System.TypeLoadException)
            {
                return true;
            }
            catch
            {
                return true;
            }
        }

        private static bool IsCyterexServerModsAvailable()
        {
            // Looks up types by full name among loaded assemblies, so this check needs no
            // compile-time reference to the external mod.
            return AccessTools.TypeByName("CyterexServerMods.Core.ModServices") != null
                && AccessTools.TypeByName("CyterexServerMods.Modules.PvP.PvPControlSystem") != null;
        }

        private static object TryGetPvpControlSystem()
        {
            var modServicesType = AccessTools.TypeByName("CyterexServerMods.Core.ModServices");
            var controlType = AccessTools.TypeByName("CyterexServerMods.Modules.PvP.PvPControlSystem");
            if (modServicesType == null || controlType == null) return null;

            // Tries a non-generic static Get(Type) overload first, passing the control type as its
            // argument.
            var concreteGet = AccessTools.Method(modServicesType, "Get", new Type[] { typeof(Type) });
            if (concreteGet != null)
            {
                return concreteGet.Invoke(null, new object[] { controlType });
            }

            // The fallback takes the method named Get with no signature filter, and it must be a
            // generic definition so it can be closed over PvPControlSystem.
            var genericGet = AccessTools.Method(modServicesType, "Get");
            if (genericGet == null || !genericGet.IsGenericMethodDefinition) return null;

            var closedGet = genericGet.MakeGenericMethod(controlType);
            return closedGet.Invoke(null, null);
        }

        private static object TryShouldAllowPvP(object pvpControl, string attackerUid, string victimUid, BlockPos attackerPos, BlockPos victimPos)
        {
            if (pvpControl == null) return null;

            // A null argument-type list matches a method by name alone. The invoke passes attacker
            // UID, victim UID, attacker position and victim position in that order; a signature
            // mismatch throws into the prefix's catch, which allows the hit.
            var method = AccessTools.Method(
                pvpControl.GetType(),
                "ShouldAllowPvP",
                null);
            if (method == null) return null;

            return method.Invoke(pvpControl, new object[] { attackerUid, victimUid, attackerPos, victimPos });
        }

        private static bool ReadDecisionBool(object decision, string propertyName, bool defaultValue)
        {
            try
            {
                var prop = AccessTools.Property(decision.GetType(), propertyName);
                if (prop == null) return defaultValue;
                // A null value gives the default, and a non-bool value makes the cast throw, which
                // the catch also turns into the default.
                return (bool)(prop.GetValue(decision) ?? defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        private static string ReadDecisionString(object decision, string propertyName)
        {
            try
            {
                var prop = AccessTools.Property(decision.GetType(), propertyName);
                if (prop == null) return null;
                // A value that is not a string comes back as null rather than being converted.
                return prop.GetValue(decision) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
