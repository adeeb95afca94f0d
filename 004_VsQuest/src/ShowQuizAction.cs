using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest
{
	/// <summary>
	/// Action that starts a quiz for the player.
	/// Arguments: quizId, optional visualClose (default true).
	/// Usage: showquiz|quizId [visualClose]
	/// </summary>
	public class ShowQuizAction : IQuestAction
	{
		/// <summary>
		/// Cached after the first successful lookup. While it is null, the lookup is retried on
		/// every call.
		/// </summary>
		private QuestSystem? questSystem;

		public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer? byPlayer, string[] args)
		{
			if (sapi == null || byPlayer == null) return;

			if (!(args != null && args.Length >= 1) || string.IsNullOrWhiteSpace(args[0])) return;

			string quizId = args[0];
			bool visualClose = true;
			// Only a literal "false" (any case) turns visual close off. Anything else, such as "0"
			// or "no", leaves it on.
			if (args.Length >= 2 && string.Equals(args[1], "false", StringComparison.OrdinalIgnoreCase))
			{
				visualClose = false;
			}

			if (questSystem == null)
			{
				questSystem = QuestSystemCache.Get(sapi);
			}

			// If the quest system or quiz system is missing, nothing happens.
			questSystem?.QuizSystem?.StartQuiz(sapi, byPlayer, quizId, visualClose);
		}
	}
}
