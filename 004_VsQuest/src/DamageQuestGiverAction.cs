/*
 * Damages the entity that gave the quest, found by the quest giver id in the incoming message,
 * either at once or after a delay. The first argument is the damage and the optional second is the
 * delay in seconds. Values that cannot be parsed fall back to 10 damage and no delay.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Services;
using ArcanumLib.Common;

namespace VsQuest
{
	public class DamageQuestGiverAction : EntityActionBase
	{
		protected override int MinArgs => 1;

		protected override string ActionName => "damagequestgiver";

		protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
		{
			if (sapi == null || byPlayer == null)
			{
				return;
			}

			float damage = 10f;
			if (!float.TryParse(args[0], out damage))
			{
				// TryParse writes 0 to its output when it fails, so the default has to be set
				// again here.
				damage = 10f;
			}

			float delaySeconds = 0f;
			if (args.Length >= 2 && !float.TryParse(args[1], out delaySeconds))
			{
				delaySeconds = 0f;
			}

			Entity targetEntity = null;

			// A missing message or an id of 0 leaves the target null, and the player is told the
			// giver was not found.
			if (message?.questGiverId > 0)
			{
				targetEntity = sapi.World.GetEntityById(message.questGiverId);
			}

			if (targetEntity == null)
			{
				sapi.SendMessage(byPlayer, GlobalConstants.InfoLogChatGroup, Lang.Get("brinevan:damagequestgiver-not-found"), EnumChatType.Notification, null);
				return;
			}

			if (delaySeconds > 0f)
			{
				// The delay is turned into milliseconds, so 1.5 seconds becomes 1500.
				QuestDeferred.Schedule($"questaction-damage-{message.questGiverId}", () =>
				{
					DealDamage(targetEntity, byPlayer.Entity, damage);
				}, (int)(delaySeconds * 1000));
			}
			else
			{
				DealDamage(targetEntity, byPlayer.Entity, damage);
			}
		}

		private void DealDamage(Entity target, Entity source, float damage)
		{
			// The check runs when the damage is dealt, so a target that died during the delay is
			// skipped.
			if (target == null || !target.Alive)
			{
				return;
			}

			target.ReceiveDamage(DamageHelper.CreatePlayer(source, EnumDamageType.PiercingAttack, 99, 0f, false), damage);
		}
	}
}
