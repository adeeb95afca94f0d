using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
	/// <summary>
	/// Stops any ambient music playback on the client. The affected player receives the packet.
	/// </summary>
	public class StopAmbientMusicQuestAction : PlayerActionBase
	{
		/// <summary>
		/// Takes no arguments, because stopping does not name a track.
		/// </summary>
		protected override int MinArgs => 0;
		protected override string ActionName => "stopambientmusic";

		protected override void Execute(ICoreServerAPI sapi, IServerPlayer byPlayer, string[] args)
		{
			if (sapi == null || byPlayer == null) return;
			try
			{
				// A null key with Stop set to true asks the client to stop whatever is playing.
				sapi.Network.GetChannel("brinevanmusic")
					.SendPacket(new AmbientMusicControlMessage { Key = null, Stop = true }, byPlayer);
			}
			catch (System.Exception ex)
			{
				QuestLog.Warning("quests/quest-events", "[StopAmbientMusicQuestAction] Failed to send ambient music stop: {0}", ex);
			}
		}
	}
}
