/*
 * Hooks the end of eating a collectible. The prefix clones the stack before it is consumed, and
 * the postfix compares that copy with what remains to tell whether the eat really happened. On the
 * server, a completed eat is reported to the achievement system. If the item's attributes hold an
 * "eatEffect" object, it applies an optional heal and timed stat modifiers. Each modifier's expiry
 * is tracked per entity id and stat, so only the newest application is removed.
 */
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using VsQuest.Achievements;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Harmony.Items
{
	[HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.tryEatStop))]
	public class EatEffectPatch
	{
		private const string CodePrefix = "brinevan-eateffect-";
		// so expiry only removes this effect and not a later one
		private static readonly Dictionary<string, long> expiresAt = new Dictionary<string, long>();

		// snapshot the stack before it is consumed/drained, since slot may be empty now
		public static void Prefix(ItemSlot slot, ref ItemStack __state)
		{
			__state = slot?.Itemstack?.Clone();
		}

		public static void Postfix(float secondsUsed, ItemSlot slot, EntityAgent byEntity, ItemStack __state)
		{
			// Eats held under 0.95 seconds, client-side calls and missing snapshots are ignored.
			if (secondsUsed < 0.95f || __state == null || byEntity == null || byEntity.World?.Side != EnumAppSide.Server) return;
			// An equal stack at least as large as the snapshot means nothing was consumed.
			if (slot?.Itemstack != null && slot.Itemstack.StackSize >= __state.StackSize && slot.Itemstack.Equals(byEntity.World, __state)) return; // cancelled

			if (byEntity is EntityPlayer epl && epl.Player is IServerPlayer eps)
				byEntity.Api.ModLoader.GetModSystem<AchievementSystem>()?.Events?.OnEat(eps, __state.Collectible?.Code?.ToString(), 1);

			JsonObject spell = __state.Collectible?.Attributes?["eatEffect"];
			if (spell == null || !spell.Exists) return;

			Apply(byEntity, spell);
		}

		public static void Apply(EntityAgent entity, JsonObject cfg)
		{
			IWorldAccessor world = entity.World;

			float heal = cfg["heal"].AsFloat(0f);
			if (heal > 0f)
			{
				entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Suicide, Type = EnumDamageType.Heal }, heal);
			}

			if (cfg["stats"].Token is JObject stats)
			{
				// durationSec defaults to 60, giving 60000 ms for both the expiry stamp and the
				// callback delay.
				long durationMs = (long)(cfg["durationSec"].AsFloat(60f) * 1000f);

				foreach (var kvp in stats)
				{
					string stat = kvp.Key;
					float value = (float)kvp.Value;
					string key = entity.EntityId + "|" + stat;
					long until = world.ElapsedMilliseconds + durationMs;
					expiresAt[key] = until;
					// Eating again at 10000 ms and 40000 ms with 60 s duration sets expiry to
					// 100000, so the first callback at 70000 sees a mismatch and leaves the
					// modifier.
					entity.Stats.Set(stat, CodePrefix + stat, value, false);

					world.RegisterCallback(_ =>
					{
						if (!expiresAt.TryGetValue(key, out long exp) || exp != until) return;
						expiresAt.Remove(key);
						if (!entity.Alive && entity.State == EnumEntityState.Despawned) return;
						entity.Stats.Remove(stat, CodePrefix + stat);
					}, (int)durationMs);
				}
			}
		}
	}
}
