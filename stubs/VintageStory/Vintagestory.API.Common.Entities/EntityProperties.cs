// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityProperties: an entity type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common.Entities
{
    public class EntityProperties
    {
        /// <summary>The type's tags as registered in the side's EntityTagRegistry.</summary>
        public TagSetFast Tags;
        public bool CanClimb;
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public EnumHabitat Habitat;
        public float KnockbackResistance;
        public List<JsonObject> BehaviorsAsJsonObj = new List<JsonObject>();
        public EntityClientProperties Client;
        /// <summary>The variant values of the entity type's code ("skin" → "brown").</summary>
        public Dictionary<string, string> Variant = new Dictionary<string, string>();
        /// <summary>The server-side properties; its behaviours are the same list as <see cref="BehaviorsAsJsonObj"/>.</summary>
        public EntityServerProperties Server => new EntityServerProperties { BehaviorsAsJsonObj = BehaviorsAsJsonObj };
        public double EyeHeight = 1.7;
    }
}
