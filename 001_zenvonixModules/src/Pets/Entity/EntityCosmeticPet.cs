using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Pets.Entity;

using Entity = Vintagestory.API.Common.Entities.Entity;

// Agent for cosmetic pets: not saved with the chunk, no gravity for flyers, immune to damage,
// and never collects items.
public class EntityCosmeticPet : EntityAgent
{
    /// <summary>Owner's watched attribute that silences the pet's sounds, read in <see cref="PlayEntitySound"/>.</summary>
    public const string SoundOffAttr = "cyterexpet:soundoff";

    /// <summary>
    /// Pets are never persisted with chunks and exist only while spawned for their owner.
    /// </summary>
    public override bool StoreWithChunk => false;
    public override bool ApplyGravity => !IsFlyer;
    public override bool IsInteractable => true;

    public bool IsFlyer => Properties?.Attributes?["cosmeticPet"]?["movement"]?.AsString() == "fly";

    public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        base.Initialize(properties, api, InChunkIndex3d);

        // Lets the pet go inactive when no player is near, like ordinary entities.
        AlwaysActive = false;
    }

    public override void PlayEntitySound(string type, IPlayer? dualCallByPlayer = null)
    {
        // Muting is decided on the server from the owner's watched attribute; a missing or offline
        // owner leaves sounds on.
        if (Api?.Side == EnumAppSide.Server)
        {
            string? ownerUid = GetBehavior<EntityBehaviorCosmeticPet>()?.OwnerUid;
            var owner = string.IsNullOrEmpty(ownerUid) ? null : World.PlayerByUid(ownerUid)?.Entity;
            if (owner != null && ((ITreeAttribute)owner.WatchedAttributes).GetBool(SoundOffAttr))
                return;
        }
        base.PlayEntitySound(type, dualCallByPlayer);
    }

    public override bool ShouldReceiveDamage(DamageSource damageSource, float damage) => false;

    public override bool CanCollect(Entity byEntity) => false;
}
