// Stand-in of the game's type Vintagestory.API.Common.EntitiesArgParser: command argument: an entity selector e[type=...,range=...,id=...,name=...] giving the matching loaded entities.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Reads one entity selector from the rest of the arguments and filters the world's loaded
    /// entities by type, id, name and range. Only the e[...] form is accepted here, while the
    /// game's parser also takes other forms, such as s[] for the caller.
    /// </summary>
    public class EntitiesArgParser : ArgumentParserBase
    {
        Entity[] value;
        readonly ICoreAPI api;
        public EntitiesArgParser(string argName, ICoreAPI api, bool isMandatoryArg) : base(argName, isMandatoryArg) { this.api = api; }
        public override object GetValue() => value;
        public override void SetValue(object data) { value = (Entity[])data; }
        public override void PreProcess(TextCommandCallingArgs args) { value = null; }
        public override EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            string sel = args.RawArgs.PopAll()?.Trim();
            if (string.IsNullOrEmpty(sel) || !sel.StartsWith("e[", StringComparison.OrdinalIgnoreCase) || !sel.EndsWith("]")) { lastErrorMessage = "Not an entity selector"; return EnumParseResult.Bad; }
            var filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in sel.Substring(2, sel.Length - 3).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) { lastErrorMessage = "Bad selector part '" + part.Trim() + "'"; return EnumParseResult.Bad; }
                filters[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            var origin = args.Caller?.Player?.Entity?.Pos?.XYZ ?? args.Caller?.Pos;
            IEnumerable<Entity> found = api.World.LoadedEntities.Values;
            foreach (var f in filters)
            {
                switch (f.Key.ToLowerInvariant())
                {
                    case "type": found = found.Where(e => e.Code != null && WildcardUtil.Match(f.Value, e.Code.Path)); break;
                    case "id": found = found.Where(e => e.EntityId.ToString() == f.Value); break;
                    case "name": found = found.Where(e => string.Equals(e.GetName(), f.Value, StringComparison.OrdinalIgnoreCase)); break;
                    case "range":
                        if (!double.TryParse(f.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r) || origin == null) { lastErrorMessage = "Bad range"; return EnumParseResult.Bad; }
                        found = found.Where(e => e.Pos.XYZ.DistanceTo(origin) <= r); break;
                    default: lastErrorMessage = "Unknown selector filter '" + f.Key + "'"; return EnumParseResult.Bad;
                }
            }
            value = found.ToArray();
            return EnumParseResult.Good;
        }
    }
}
