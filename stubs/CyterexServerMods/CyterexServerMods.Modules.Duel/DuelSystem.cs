// Stand-in of the maker's duel system (CyterexServerMods.Modules.Duel): a fight between two players is a duel, which ends
// when one of them kills the other; the result goes to the duel statistics and OnDuelEnd is raised.
using System;
using CyterexServerMods.Modules.Duel.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyterexServerMods.Modules.Duel
{
    public class DuelSystem
    {
        private readonly DuelStatisticsService stats;

        /// <summary>Raised after a duel's result is recorded.</summary>
        public event EventHandler OnDuelEnd;

        public DuelSystem(ICoreServerAPI sapi, DuelStatisticsService stats)
        {
            this.stats = stats;
            sapi.Event.PlayerDeath += OnPlayerDeath;
        }

        /// <summary>A player killed by another player lost a duel to them.</summary>
        private void OnPlayerDeath(IServerPlayer loser, DamageSource damageSource)
        {
            if (damageSource?.GetCauseEntity() is not EntityPlayer { Player: IPlayer winner } || loser == null || winner.PlayerUID == loser.PlayerUID) return;
            stats.RecordDuel(winner.PlayerUID, winner.PlayerName, loser.PlayerUID, loser.PlayerName);
            OnDuelEnd?.Invoke(this, EventArgs.Empty);
        }
    }
}
