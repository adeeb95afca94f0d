// Stand-in of the maker's type ArcanumLib.Common.DamageHelper: builds the game's DamageSource for entity, player, internal and weather damage.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace ArcanumLib.Common
{
    public static class DamageHelper
    {
        private static DamageSource Make(EnumDamageSource source, Entity sourceEntity, Entity cause, EnumDamageType type, int tier, float knockback, bool ignoreInvFrames)
            => new DamageSource
            {
                Source = source,
                SourceEntity = sourceEntity,
                CauseEntity = cause ?? sourceEntity,
                SourcePos = sourceEntity?.Pos?.XYZ,
                Type = type,
                DamageTier = tier,
                KnockbackStrength = knockback,
                IgnoreInvFrames = ignoreInvFrames
            };

        /// <summary>Damage from an entity; a boss's (isBoss), armor-reaching (affectArmor) or piercing damage ignores the target's invulnerability frames.</summary>
        public static DamageSource Create(Entity source, EnumDamageType type, bool isBoss = false, bool affectArmor = false, bool piercing = false)
            => Make(EnumDamageSource.Entity, source, null, type, 0, 1f, isBoss || affectArmor || piercing);
        public static DamageSource Create(Entity source, EnumDamageType type, int tier, bool ignoreInvFrames = false)
            => Make(EnumDamageSource.Entity, source, null, type, tier, 1f, ignoreInvFrames);
        public static DamageSource Create(Entity source, Entity cause, EnumDamageType type, int tier, float knockback, bool ignoreInvFrames)
            => Make(EnumDamageSource.Entity, source, cause, type, tier, knockback, ignoreInvFrames);

        public static DamageSource CreatePlayer(Entity player, EnumDamageType type, bool ignoreInvFrames = false)
            => Make(EnumDamageSource.Player, player, null, type, 0, 1f, ignoreInvFrames);
        public static DamageSource CreatePlayer(Entity player, EnumDamageType type, int tier, bool ignoreInvFrames = false)
            => Make(EnumDamageSource.Player, player, null, type, tier, 1f, ignoreInvFrames);
        public static DamageSource CreatePlayer(Entity player, EnumDamageType type, int tier, float knockback, bool ignoreInvFrames)
            => Make(EnumDamageSource.Player, player, null, type, tier, knockback, ignoreInvFrames);
        public static DamageSource CreatePlayer(Entity source, Entity cause, EnumDamageType type, int tier, float knockback, bool ignoreInvFrames)
            => Make(EnumDamageSource.Player, source, cause, type, tier, knockback, ignoreInvFrames);

        public static DamageSource CreateInternal(EnumDamageType type, bool ignoreInvFrames = false)
            => Make(EnumDamageSource.Internal, null, null, type, 0, 0f, ignoreInvFrames);
        public static DamageSource CreateInternal(EnumDamageType type, int tier, float knockback, bool ignoreInvFrames)
            => Make(EnumDamageSource.Internal, null, null, type, tier, knockback, ignoreInvFrames);

        public static DamageSource CreateWeather(Entity cause, EnumDamageType type, float knockback, bool ignoreInvFrames)
            => Make(EnumDamageSource.Weather, null, cause, type, 0, knockback, ignoreInvFrames);
    }
}
