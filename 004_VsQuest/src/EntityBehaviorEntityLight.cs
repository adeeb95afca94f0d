/*
 * Gives an entity a light colour from a three-value HSV array. The behavior's own attributes take
 * precedence over the entity type's attributes, and nothing changes when neither supplies one.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class EntityBehaviorEntityLight : EntityBehavior
    {
        public EntityBehaviorEntityLight(Entity entity) : base(entity) { }
        public override string PropertyName() => "entitylight";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            var hsv = attributes["lightHsv"].AsArray<int>(null)
                      ?? properties.Attributes?["lightHsv"].AsArray<int>(null);
            // Anything but exactly three values leaves the entity's light untouched.
            if (hsv == null || hsv.Length != 3) return;
            // Each value is cast straight to a byte, so values are expected in the 0 to 255 range.
            entity.LightHsv = new byte[] { (byte)hsv[0], (byte)hsv[1], (byte)hsv[2] };
        }
    }
}
