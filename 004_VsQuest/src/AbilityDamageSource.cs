using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>Damage dealt by an ability effect; the encounter tells it apart from weapon hits.</summary>
    public class AbilityDamageSource : DamageSource
    {
        public string AbilityId;
    }
}
