/*
 * An altar effect, known by its id, that checks a server player's eligibility and applies or
 * removes itself.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Altars.Effects
{
    public interface IAltarEffectStrategy
    {
        string EffectId { get; }
        void Apply(IServerPlayer player);
        void Remove(IServerPlayer player);
        bool CanApplyTo(IServerPlayer player);
    }
}
