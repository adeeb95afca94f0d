/*
 * Converts a furnishing's placements to a versioned tree attribute and back. Encode writes a
 * header with version, revision and visual revision, plus one child tree per placement under
 * "modules", keyed by the placement id. TryRead checks that header and validates every field of
 * every entry against the rules for its module kind. It then rebuilds each module's attribute tree
 * and replays the modules into a fresh LargeHouseFurnishing. A single rejected entry fails the
 * whole read, so a partly valid tree yields no placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

/// <summary>Readable tree encoding of a furnishing's placements.</summary>
internal static class LargeHouseLayoutView
{
    internal static TreeAttribute Encode(LargeHouseFurnishing source)
    {
        // Version 3 is the highest value TryRead accepts; it still reads versions 1 and 2, with
        // extra location handling for them.
        var tree = new TreeAttribute(); tree.SetInt("version", 3); tree.SetLong("revision", source.Revision);
        tree.SetLong("visualRevision", source.VisualRevision);
        var modules = new TreeAttribute();
        foreach(var m in source.Placements)
        {
            var node = new TreeAttribute();
            node.SetInt("kind", (int)m.Kind); node.SetInt("deck", m.Cell.Deck); node.SetInt("x", m.Cell.X);
            node.SetInt("z", m.Cell.Z); node.SetInt("rotation", m.Rotation); node.SetBool("upper", m.Upper);
            // Stack level is written only above 1, and TryRead copies it back only when the key is
            // present.
            if(m.Level>1) node.SetInt("stackLevel", m.Level);
            if(m.LegacyLocation) node.SetBool("legacyLocation", true);
            node.SetFloat("footprintWidth", m.Width); node.SetFloat("footprintDepth", m.Depth);
            if(m.BlockCode!=null) node.SetString("block", m.BlockCode);
            if(m.ItemCode!=null) node.SetString("item", m.ItemCode);
            if(m.ContainerType!=null) node.SetString("type", m.ContainerType);
            // The label fields are written as a group keyed off the text, because TryRead rejects
            // a color, font or revision that comes without text.
            if(m.LabelText!=null)
            {
                node.SetString("labelText", m.LabelText);
                node.SetInt("labelColor", m.LabelColor);
                node.SetFloat("labelFont", m.LabelFont);
                node.SetLong("labelRevision", m.LabelRevision);
            }
            // Appearance and lamp revision are written only for lamps; TryRead rejects material,
            // lining or glass on any other kind.
            if(m.Kind==LargeHouseModuleKind.Lamp)
            {
                node.SetString("material", m.Material); node.SetString("lining", m.Lining); node.SetString("glass", m.Glass);
                node.SetLong("lampRevision", m.LampRevision);
            }
            // Tool racks and tables share the tool list and rack revision; TryRead requires both
            // on these two kinds and rejects them on every other kind.
            if(m.Kind is LargeHouseModuleKind.ToolRack or LargeHouseModuleKind.Table)
            {
                node.SetString("rackTools", m.RackTools); node.SetLong("rackRevision", m.RackRevision);
            }
            // The "N" format is 32 hex digits with no hyphens, the exact form TryRead parses the
            // key back with.
            modules[m.Id.ToString("N")] = node;
        }
        tree["modules"]=modules; return tree;
    }
    /// <summary>
    /// On any failure it returns false with revision -1 and an empty list. On success, revision is
    /// the stored revision and placements come from the rebuilt furnishing. The visual revision is
    /// only checked to be non-negative, not returned.
    /// </summary>
    internal static bool TryRead(ITreeAttribute? tree,out long revision,out IReadOnlyList<LargeHouseModulePlacement> placements)
    {
        revision=-1; placements=Array.Empty<LargeHouseModulePlacement>();
        // Header rules: version 1 to 3, a revision that is present and non-negative (absent reads
        // as -1), a non-negative visual revision if one is present, and a modules tree of at most
        // 512 entries.
        if(tree==null||tree.GetInt("version")is<1 or>3||tree.GetLong("revision",-1)<0||tree.GetLong("visualRevision",0)<0
           ||tree.GetTreeAttribute("modules") is not TreeAttribute modules||modules.Count>512)return false;
        var read=new List<LargeHouseModule>();
        foreach(var pair in modules)
        {
            // Each key must be a non-empty N-format Guid and each value a tree holding all six
            // position fields.
            if(!Guid.TryParseExact(pair.Key,"N",out var id) || id==Guid.Empty || pair.Value is not TreeAttribute node
               || !node.HasAttribute("kind") || !node.HasAttribute("deck") || !node.HasAttribute("x")
               || !node.HasAttribute("z") || !node.HasAttribute("rotation") || !node.HasAttribute("upper"))
                return false;
            var kind=(LargeHouseModuleKind)node.GetInt("kind");
            string? block=node.GetString("block",null);
            // The block code must match the pattern for this kind; a kind with no case in
            // ValidBlockCode cannot carry a block at all.
            if(block!=null && !ValidBlockCode(kind,block))return false;
            string? item=node.GetString("item",null);
            // An item code is allowed only on a seat with a valid seat code or on a tool rack with
            // a valid rack code.
            if(item!=null&&(kind!=LargeHouseModuleKind.Seat||!LargeSeatFurniture.ValidCode(item))&&(kind!=LargeHouseModuleKind.ToolRack||!LargeToolRackFurniture.ValidCode(item))) return false;
            // A seat is identified by its item code alone and may not also carry a block.
            if(kind==LargeHouseModuleKind.Seat && (item==null||block!=null)) return false;
            string? containerType=node.GetString("type",null);
            // Containers need a block and a valid container type; every other kind must have no
            // type.
            if(kind is LargeHouseModuleKind.Container? block==null||!LargeContainerFurniture.ValidType(containerType):containerType!=null) return false;
            var attributes=new TreeAttribute();
            if(node.HasAttribute("labelText"))
            {
                // A label is accepted only on a container whose block is a labeled chest, and its
                // text, font and revision must pass LargeLabeledChest.Valid; a missing revision
                // reads as -1 here.
                if(kind!=LargeHouseModuleKind.Container||block?.StartsWith("game:labeledchest-",StringComparison.Ordinal)!=true
                   ||!LargeLabeledChest.Valid(node.GetString("labelText",null),node.GetFloat("labelFont"),node.GetLong("labelRevision",-1)))return false;
                var label=new TreeAttribute(); label.SetString("text",node.GetString("labelText",null)!); label.SetInt("color",node.GetInt("labelColor"));
                label.SetFloat("fontSize",node.GetFloat("labelFont"));label.SetLong("revision",node.GetLong("labelRevision"));
                attributes["gccChestLabel"]=label;
            }
            else if(node.HasAttribute("labelColor")||node.HasAttribute("labelFont")||node.HasAttribute("labelRevision"))return false;
            if(node.HasAttribute("stackLevel"))attributes.SetInt("stackLevel",node.GetInt("stackLevel"));
            // Missing footprint sizes default to 1 by 1.
            attributes.SetFloat("footprintWidth",node.GetFloat("footprintWidth",1));attributes.SetFloat("footprintDepth",node.GetFloat("footprintDepth",1));
            if(kind==LargeHouseModuleKind.Lamp)
            {
                // Lamps need a block, a valid material, lining and glass set, and a lamp revision
                // from 0 up to but excluding long.MaxValue; an absent revision counts as 0.
                if(node.GetLong("lampRevision",0)<0||node.GetLong("lampRevision",0)==long.MaxValue||block==null
                   ||!LargeLampFurniture.ValidAppearance(node.GetString("material",null),node.GetString("lining",null),node.GetString("glass",null))) return false;
                var appearance=new TreeAttribute();appearance.SetString("material",node.GetString("material",null)!);appearance.SetString("lining",node.GetString("lining",null)!);appearance.SetString("glass",node.GetString("glass",null)!);attributes["lampAppearance"]=appearance;
            }
            else if(node.HasAttribute("material")||node.HasAttribute("lining")||node.HasAttribute("glass"))return false;
            if(kind is LargeHouseModuleKind.ToolRack or LargeHouseModuleKind.Table)
            {
                // Tool racks are keyed by item with no block, and tables by block with no item.
                // The rack revision must be present and non-negative, and the tool list must pass
                // TryVisuals with 3 for a rack or 4 for a table.
                if((kind==LargeHouseModuleKind.ToolRack ? item==null || block!=null
                    : block==null || item!=null)
                   || node.GetLong("rackRevision",-1)<0
                   || !LargeToolRackFurniture.TryVisuals(node.GetString("rackTools",null),out _,kind==LargeHouseModuleKind.Table?4:3))return false;
                // The descriptor takes the item code for a rack and the block code for a table,
                // whichever the check above required.
                attributes["largeRack"]=LargeToolRackFurniture.Descriptor(
                    (item ?? block)!, node.GetString("rackTools",null), node.GetLong("rackRevision"));
            }
            else if(node.HasAttribute("rackTools")||node.HasAttribute("rackRevision"))return false;
            if(containerType!=null)attributes.SetString("containerType",containerType);
            if(item!=null && kind==LargeHouseModuleKind.Seat)attributes["seat"]=LargeSeatFurniture.Descriptor(item);
            // Any block code, whatever the kind, is stored under a "workplace" tree.
            if(block!=null){var workplace=new TreeAttribute();workplace.SetString("block",block);attributes["workplace"]=workplace;}
            // Only lamps carry a revision into the module; the stored legacyLocation flag is
            // honoured only from version 2 on.
            var placement=new LargeHouseModule(id,kind,new LargeHouseCell(node.GetInt("deck"),node.GetInt("x"),node.GetInt("z")),
                node.GetInt("rotation"),node.GetBool("upper"),attributes,
                kind==LargeHouseModuleKind.Lamp ? node.GetLong("lampRevision") : 0,
                tree.GetInt("version")>=2 && node.GetBool("legacyLocation"));
            // For version 1 and 2 trees, a placement other than a lamp or tool rack is marked as a
            // legacy location if any cell of its footprint fails CanFurnish; beds use the bed
            // footprint.
            if(tree.GetInt("version")<=2 && kind is not (LargeHouseModuleKind.Lamp or LargeHouseModuleKind.ToolRack)
               && LargeHouseLayout.Footprint(placement.Cell,placement.Rotation,kind==LargeHouseModuleKind.Bed).Any(c=>!LargeHouseLayout.CanFurnish(c)))
                placement=placement with{LegacyLocation=true};
            read.Add(placement);
        }
        // Placements are replayed into an empty furnishing in ascending Level order, so lower
        // levels are restored first; if any restore is refused, the read fails and nothing is
        // returned.
        var furnishing=new LargeHouseFurnishing();
        foreach(var m in read.OrderBy(static m=>m.Level)) if(!furnishing.TryRestorePlacement(m,furnishing.Revision)) return false;
        revision=tree.GetLong("revision");placements=furnishing.Placements;return true;
    }
    /// <summary>
    /// A code must be at most 128 characters of lowercase letters, digits, ':', '-' and '/', and
    /// then match the shape for its kind. For example, "game:toolmold-x-fired-y" passes for
    /// ToolMold, while "game:toolmold-x-fired-" fails on its trailing hyphen.
    /// </summary>
    private static bool ValidBlockCode(LargeHouseModuleKind kind,string code)
    {
        if(code.Length>128 || code.Any(static c=>!(c is>='a' and<='z'||c is>='0' and<='9'||c is':'or'-'or'/')))return false;
        return kind switch{LargeHouseModuleKind.Anvil=>code.StartsWith("game:anvil-",StringComparison.Ordinal),
            LargeHouseModuleKind.Forge=>code=="game:forge",LargeHouseModuleKind.Table=>LargeTableFurniture.ValidCode(code),LargeHouseModuleKind.Bloomery=>code=="game:bloomerybase-north",
            LargeHouseModuleKind.BloomeryChimney=>code=="game:bloomerychimney",LargeHouseModuleKind.Firepit=>code=="game:firepit-cold",
            LargeHouseModuleKind.Bed=>code.StartsWith("game:bed-",StringComparison.Ordinal)&&code.EndsWith("-head-west",StringComparison.Ordinal),
            LargeHouseModuleKind.Container=>LargeContainerFurniture.ValidCode(code),LargeHouseModuleKind.Radio=>LargeRadioFurniture.ValidCode(code),LargeHouseModuleKind.Lamp=>LargeLampFurniture.ValidCode(code),LargeHouseModuleKind.Bellows=>LargeBellowsFurniture.ValidCode(code),
            LargeHouseModuleKind.Quern=>code.StartsWith("game:quern-",StringComparison.Ordinal),LargeHouseModuleKind.CableExtruder=>code==BlockCableExtruder.CanonicalCode.ToString(),LargeHouseModuleKind.Oven=>code=="game:clayoven-north",
            LargeHouseModuleKind.MoldRack=>code=="game:moldrack-normal-north",LargeHouseModuleKind.ToolMold=>code.StartsWith("game:toolmold-",StringComparison.Ordinal)&&code.Contains("-fired-",StringComparison.Ordinal)&&!code.EndsWith("-",StringComparison.Ordinal),
            LargeHouseModuleKind.IngotMold=>code.StartsWith("game:ingotmold-",StringComparison.Ordinal)&&code.EndsWith("-fired",StringComparison.Ordinal), _=>false};
    }
}
