/*
 * Handles the reputation and currency chat subcommands, each reading the player name, key and
 * number from positional parsers. Every handler resolves the player against sapi.World.AllPlayers,
 * whereas the achievement handlers search sapi.Server.Players. Each then validates the key and
 * number before fetching PlayerProgressionSystem, so argument errors are reported even when that
 * system is absent. Values are read and written by PlayerUID, and the reputation and currency
 * handlers mirror each other step for step.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;

namespace VsQuest
{
	/// <summary>
	/// Handlers for /avq rep and /avq cur subcommands.
	/// </summary>
	public class ProgressionCommandHandler
	{
		/// <summary>
		/// Server API used to resolve players and to fetch PlayerProgressionSystem on each call.
		/// </summary>
		private readonly ICoreServerAPI sapi;

		public ProgressionCommandHandler(ICoreServerAPI sapi)
		{
			this.sapi = sapi;
		}

		// ── /avq rep add <player> <key> <amount> ─────────────────────

		public TextCommandResult HandleRepAdd(TextCommandCallingArgs args)
		{
			// Parsers are positional: 0 is the player name, 1 the key, 2 the amount as text, which
			// is parsed to an int below.
			string playerName = args.Parsers[0].GetValue() as string;
			string key = args.Parsers[1].GetValue() as string;
			string strAmount = args.Parsers[2].GetValue() as string;

			var player = QuestChatCommandRegistry.ResolvePlayerByName(sapi.World.AllPlayers, playerName, args.Caller.Player);
			if (player == null)
				return TextCommandResult.Error($"Player '{playerName}' not found.");

			if (string.IsNullOrWhiteSpace(key))
				return TextCommandResult.Error($"Reputation key not specified.");

			// Zero is rejected along with unparseable text, so every accepted amount is non-zero
			// and its sign picks the branch below; a leading "+" or "-" parses normally.
			if (!int.TryParse(strAmount, out int amount) || amount == 0)
				return TextCommandResult.Error($"Invalid amount: '{strAmount}'.");

			var sys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
			if (sys == null) return TextCommandResult.Error("PlayerProgressionSystem not loaded.");

			int oldVal = sys.GetReputation(player.PlayerUID, key);
			// Positive amounts go through AddReputation; negative ones are applied as an absolute
			// ForceSetReputation of oldVal + amount, e.g. old 10 and amount -3 sets 7.
			if (amount > 0)
				sys.AddReputation(player.PlayerUID, key, amount);
			else
				sys.ForceSetReputation(player.PlayerUID, key, oldVal + amount);
			// Read back from the system rather than computed, so the message shows what was
			// actually stored.
			int newVal = sys.GetReputation(player.PlayerUID, key);
			// The "+" is added only for positive amounts because a negative one already carries
			// its minus sign, e.g. "10 -> 7 (-3)".
			return TextCommandResult.Success(
				$"Reputation '{key}' for {player.PlayerName}: {oldVal} -> {newVal} ({(amount >= 0 ? "+" : "")}{amount})");
		}

		// ── /avq rep set <player> <key> <value> ──────────────────────

		public TextCommandResult HandleRepSet(TextCommandCallingArgs args)
		{
			string playerName = args.Parsers[0].GetValue() as string;
			string key = args.Parsers[1].GetValue() as string;
			string strValue = args.Parsers[2].GetValue() as string;

			var player = QuestChatCommandRegistry.ResolvePlayerByName(sapi.World.AllPlayers, playerName, args.Caller.Player);
			if (player == null)
				return TextCommandResult.Error($"Player '{playerName}' not found.");

			if (string.IsNullOrWhiteSpace(key))
				return TextCommandResult.Error("Reputation key not specified.");

			if (!int.TryParse(strValue, out int value))
				return TextCommandResult.Error($"Invalid value: '{strValue}'.");

			var sys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
			if (sys == null) return TextCommandResult.Error("PlayerProgressionSystem not loaded.");

			// Captured before the write so the message can show the old value; the new value shown
			// is the requested one, not read back.
			int oldVal = sys.GetReputation(player.PlayerUID, key);
			sys.ForceSetReputation(player.PlayerUID, key, value);

			return TextCommandResult.Success(
				$"Reputation '{key}' for {player.PlayerName}: {oldVal} -> {value}");
		}

		// ── /avq rep get <player> <key> ──────────────────────────────

		public TextCommandResult HandleRepGet(TextCommandCallingArgs args)
		{
			string playerName = args.Parsers[0].GetValue() as string;
			string key = args.Parsers[1].GetValue() as string;

			var player = QuestChatCommandRegistry.ResolvePlayerByName(sapi.World.AllPlayers, playerName, args.Caller.Player);
			if (player == null)
				return TextCommandResult.Error($"Player '{playerName}' not found.");

			if (string.IsNullOrWhiteSpace(key))
				return TextCommandResult.Error("Reputation key not specified.");

			var sys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
			if (sys == null) return TextCommandResult.Error("PlayerProgressionSystem not loaded.");

			// Read only; nothing is changed.
			int val = sys.GetReputation(player.PlayerUID, key);
			return TextCommandResult.Success(
				$"Reputation '{key}' for {player.PlayerName}: {val}");
		}

		// ── /avq cur add <player> <key> <amount> ─────────────────────

		public TextCommandResult HandleCurAdd(TextCommandCallingArgs args)
		{
			string playerName = args.Parsers[0].GetValue() as string;
			string key = args.Parsers[1].GetValue() as string;
			string strAmount = args.Parsers[2].GetValue() as string;

			var player = QuestChatCommandRegistry.ResolvePlayerByName(sapi.World.AllPlayers, playerName, args.Caller.Player);
			if (player == null)
				return TextCommandResult.Error($"Player '{playerName}' not found.");

			if (string.IsNullOrWhiteSpace(key))
				return TextCommandResult.Error($"Currency key not specified.");

			// Same rule as reputation add: zero and unparseable text are rejected, and the sign of
			// the accepted amount decides the branch below.
			if (!int.TryParse(strAmount, out int amount) || amount == 0)
				return TextCommandResult.Error($"Invalid amount: '{strAmount}'.");

			var sys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
			if (sys == null) return TextCommandResult.Error("PlayerProgressionSystem not loaded.");

			int oldVal = sys.GetCurrency(player.PlayerUID, key);
			// Mirrors reputation add: positive amounts go through AddCurrency, negative ones
			// through ForceSetCurrency(oldVal + amount), e.g. old 50 and amount -20 sets 30.
			if (amount > 0)
				sys.AddCurrency(player.PlayerUID, key, amount);
			else
				sys.ForceSetCurrency(player.PlayerUID, key, oldVal + amount);
			// Read back rather than computed, so the message reflects whatever the system stored.
			int newVal = sys.GetCurrency(player.PlayerUID, key);
			return TextCommandResult.Success(
				$"Currency '{key}' for {player.PlayerName}: {oldVal} -> {newVal} ({(amount >= 0 ? "+" : "")}{amount})");
		}

		// ── /avq cur set <player> <key> <value> ──────────────────────

		public TextCommandResult HandleCurSet(TextCommandCallingArgs args)
		{
			string playerName = args.Parsers[0].GetValue() as string;
			string key = args.Parsers[1].GetValue() as string;
			string strValue = args.Parsers[2].GetValue() as string;

			var player = QuestChatCommandRegistry.ResolvePlayerByName(sapi.World.AllPlayers, playerName, args.Caller.Player);
			if (player == null)
				return TextCommandResult.Error($"Player '{playerName}' not found.");

			if (string.IsNullOrWhiteSpace(key))
				return TextCommandResult.Error("Currency key not specified.");

			if (!int.TryParse(strValue, out int value))
				return TextCommandResult.Error($"Invalid value: '{strValue}'.");

			var sys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
			if (sys == null) return TextCommandResult.Error("PlayerProgressionSystem not loaded.");

			// Captured before the write; the message then shows the requested value, not a re-read
			// one.
			int oldVal = sys.GetCurrency(player.PlayerUID, key);
			sys.ForceSetCurrency(player.PlayerUID, key, value);

			return TextCommandResult.Success(
				$"Currency '{key}' for {player.PlayerName}: {oldVal} -> {value}");
		}

		// ── /avq cur get <player> <key> ──────────────────────────────

		public TextCommandResult HandleCurGet(TextCommandCallingArgs args)
		{
			string playerName = args.Parsers[0].GetValue() as string;
			string key = args.Parsers[1].GetValue() as string;

			var player = QuestChatCommandRegistry.ResolvePlayerByName(sapi.World.AllPlayers, playerName, args.Caller.Player);
			if (player == null)
				return TextCommandResult.Error($"Player '{playerName}' not found.");

			if (string.IsNullOrWhiteSpace(key))
				return TextCommandResult.Error("Currency key not specified.");

			var sys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
			if (sys == null) return TextCommandResult.Error("PlayerProgressionSystem not loaded.");

			// Read only; nothing is changed.
			int val = sys.GetCurrency(player.PlayerUID, key);
			return TextCommandResult.Success(
				$"Currency '{key}' for {player.PlayerName}: {val}");
		}
	}
}
