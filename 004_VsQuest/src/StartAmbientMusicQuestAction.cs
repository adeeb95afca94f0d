using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
	/// <summary>
	/// Triggers ambient music playback on the client for a given music key. The affected player receives the packet.
	/// </summary>
	public class StartAmbientMusicQuestAction : PlayerActionBase
	{
		protected override int MinArgs => 1;
		protected override string ActionName => "startambientmusic";

		protected override void Execute(ICoreServerAPI sapi, IServerPlayer byPlayer, string[] args)
		{
			if (sapi == null || byPlayer == null) return;
			string key = args[0];
			// A blank key is ignored.
			if (string.IsNullOrWhiteSpace(key)) return;
			try
			{
				// The key is trimmed before sending, so " forest " is sent as "forest". The log
				// below shows the untrimmed key.
				sapi.Network.GetChannel("brinevanmusic")
					.SendPacket(new AmbientMusicControlMessage { Key = key.Trim(), Stop = false }, byPlayer);
			}
			catch (System.Exception ex)
			{
				QuestLog.Warning("quests/quest-events", "[StartAmbientMusicQuestAction] Failed to send ambient music start for key '{0}': {1}", key, ex);
			}
		}
	}
}
