/*
 * Builds an in-memory table of mount kinds from loaded entity types. Build scans entity types in
 * the "zenvonix" domain with a "mount" attribute, groups them by that attribute's id, and turns
 * each group into one MountDefinition whose skins come from the "skin" variant of each entity.
 * Build publishes the catalog through the static Instance only after it finishes. Other code then
 * resolves a definition by id with Get or by an entity's code with ForEntity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Mounts.Data
{
    public class MountDefinition
    {
        public required string MountId { get; init; }
        public required string EntityBase { get; init; }
        public string[] Skins { get; init; } = Array.Empty<string>();
        public string DefaultSkin { get; init; } = "";
        public int SortOrder { get; init; }
        public Dictionary<string, double> SkinDistance { get; init; } = new();
        public HashSet<string> UniqueSkins { get; init; } = new();
        public Dictionary<string, string> SkinColors { get; init; } = new();
        public float SandSpeedMultiplier { get; init; } = 1f;
        public float AbandonAfterSec { get; init; } = 60f;
        public float MaxOwnerDistance { get; init; } = 64f;
        public int BagSlots { get; init; }

        /// <summary>
        /// Entity codes are the base joined to the skin with a dash, so base "zenvonix:foo" and
        /// skin "red" give "zenvonix:foo-red".
        /// </summary>
        public AssetLocation EntityCode(string skin) => new(EntityBase + "-" + skin);
        public bool IsUniqueSkin(string skin) => UniqueSkins.Contains(skin);
    }

    public class MountCatalog
    {
        private readonly Dictionary<string, MountDefinition> byId = new();

        public static MountCatalog? Instance { get; private set; }

        public IReadOnlyCollection<MountDefinition> All => byId.Values;

        /// <summary>
        /// A null id returns null instead of throwing from the dictionary lookup.
        /// </summary>
        public MountDefinition? Get(string mountId) => mountId != null && byId.TryGetValue(mountId, out var d) ? d : null;

        public void Build(ICoreAPI api)
        {
            // Each call rebuilds the table from scratch, so definitions from an earlier build do
            // not survive.
            byId.Clear();
            var groups = new Dictionary<string, List<EntityProperties>>();
            foreach (var p in api.World.EntityTypes)
            {
                // Only entity types with a "mount" attribute that has a non-empty "id" take part;
                // all types sharing an id form one mount.
                if (p?.Code == null || p.Code.Domain != "zenvonix") continue;
                var meta = p.Attributes?["mount"];
                if (meta == null || !meta.Exists) continue;
                string id = meta["id"].AsString("") ?? "";
                if (id.Length == 0) continue;
                if (!groups.TryGetValue(id, out var list)) groups[id] = list = new List<EntityProperties>();
                list.Add(p);
            }

            foreach (var (id, list) in groups)
            {
                // Only the first entity type of a group supplies the settings; the others
                // contribute only their skin variant.
                var first = list[0];
                var meta = first.Attributes!["mount"];
                string code = first.Code!.ToString();
                // The base is the code up to its last dash: "zenvonix:foo-red" gives
                // "zenvonix:foo". A code with no dash, or a dash only at index 0, is used whole.
                int dash = code.LastIndexOf('-');
                string[] skins = list
                    .Select(p => p.Variant.TryGetValue("skin", out var s) ? s : "")
                    .Where(s => s.Length > 0)
                    .ToArray();
                var colors = meta["skinColors"].AsObject<Dictionary<string, string>>(null!) ?? new();
                // Skins are ordered by the position of their key in "skinColors", and skins
                // missing from it get 999. OrderBy is stable, so those skins keep their scan order
                // at the end.
                skins = skins.OrderBy(s =>
                {
                    int i = colors.Keys.ToList().IndexOf(s);
                    return i < 0 ? 999 : i;
                }).ToArray();
                byId[id] = new MountDefinition
                {
                    MountId = id,
                    EntityBase = dash > 0 ? code[..dash] : code,
                    Skins = skins,
                    DefaultSkin = meta["defaultSkin"].AsString(skins.FirstOrDefault() ?? "") ?? "",
                    SortOrder = meta["sortOrder"].AsInt(),
                    SkinDistance = meta["skinDistance"].AsObject<Dictionary<string, double>>(null!) ?? new(),
                    UniqueSkins = new HashSet<string>(meta["uniqueSkins"].AsArray<string>(null!, "game")?.OfType<string>() ?? Array.Empty<string>()),
                    SkinColors = colors,
                    SandSpeedMultiplier = meta["sandSpeedMultiplier"].AsFloat(1f),
                    AbandonAfterSec = meta["abandonAfterSec"].AsFloat(60),
                    MaxOwnerDistance = meta["maxOwnerDistance"].AsFloat(64),
                    BagSlots = meta["bagSlots"].AsInt(0)
                };
            }
            api.Logger.Notification("[Mounts] Catalog: {0} mounts", byId.Count);
            Instance = this;
        }

        public MountDefinition? ForEntity(Vintagestory.API.Common.Entities.Entity e)
        {
            string code = e.Code?.ToString() ?? "";
            // This is a linear scan that returns the first definition whose base plus a dash
            // prefixes the entity's code, or null when none matches.
            return byId.Values.FirstOrDefault(d => code.StartsWith(d.EntityBase + "-", StringComparison.Ordinal));
        }
    }
}
