/*
 * Carries everything one ability activation needs: the source entity and player, the trigger, the
 * damage, the definition, and the resolved targets. AbilityBase fills in EffectRegistry and
 * Presets before it runs effects, so effects read them from here.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    public class AbilityContext
    {
        public ICoreAPI Api { get; set; }

        public ICoreServerAPI Sapi { get; set; }

        public Entity Source { get; set; }

        public IServerPlayer Player { get; set; }

        public Entity Target { get; set; }

        public Vec3d TargetPos { get; set; }

        public ItemSlot Slot { get; set; }

        public ItemStack Stack { get; set; }

        public DamageSource DamageSource { get; set; }

        /// <summary>
        /// Stays None unless the caller sets it, and AbilityBase sends player error messages only
        /// for OnUse.
        /// </summary>
        public AbilityTrigger Trigger { get; set; } = AbilityTrigger.None;

        public AbilitySource SourceKind { get; set; } = AbilitySource.None;

        public float Damage { get; set; }

        public Vec3d Position { get; set; }

        public AbilityTarget Targets { get; set; } = new AbilityTarget();

        public AbilityDef Def { get; set; }

        /// <summary>
        /// Names are looked up case-insensitively, and Clone copies this dictionary with the same
        /// comparer.
        /// </summary>
        public Dictionary<string, float> ResolvedParams { get; set; } = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public float Cost { get; set; }

        /// <summary>
        /// Multiplies this ability's HungerCost for this activation specifically,
        /// without mutating Def (which is shared and read-only at runtime).
        /// </summary>
        public float HungerCostMultiplier { get; set; } = 1f;

        /// <summary>
        /// This is a shallow copy: only ResolvedParams gets its own dictionary, so Targets, Def,
        /// Slot and the other references stay shared with the original.
        /// </summary>
        public AbilityContext Clone()
        {
            var clone = (AbilityContext)MemberwiseClone();
            clone.ResolvedParams = new Dictionary<string, float>(ResolvedParams, StringComparer.OrdinalIgnoreCase);
            return clone;
        }

        public AbilityEffectRegistry EffectRegistry { get; set; }

        public PresetRegistry Presets { get; set; }

        public string CastStyle { get; set; }

        public string ParticleColor { get; set; }

        public string IconAsset { get; set; }

        public int RepeatDelayMs { get; set; }

        public bool AllowJumpDuringCast { get; set; } = true;

        public int RepeatCount { get; set; } = 1;

        /// <summary>
        /// True only when a server API has been set.
        /// </summary>
        public bool IsServer => Sapi != null;
    }
}
