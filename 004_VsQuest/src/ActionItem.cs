using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace VsQuest
{
    /// <summary>
    /// An item of the framework's item config ("actionItems"): a base item (itemCode) that gets the id, name
    /// and attributes of this entry baked onto its stack (ItemAttributeUtils.ApplyActionItemAttributes).
    /// </summary>
    public class ActionItem
    {
        public string id { get; set; }
        public string itemCode { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        /// <summary>Stack attributes; each is stored as "brinevan:attr:&lt;key&gt;".</summary>
        public Dictionary<string, JToken> attributes { get; set; } = new Dictionary<string, JToken>();
        /// <summary>The item may not go into a character (gear) slot.</summary>
        public bool blockEquip { get; set; }
        /// <summary>The item may not be put into ground storage.</summary>
        public bool blockGroundStorage { get; set; }
    }
}
