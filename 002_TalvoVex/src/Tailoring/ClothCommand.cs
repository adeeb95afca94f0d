using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TalvoVex.Tailoring;

/// <summary>Admin command: list, give or wear every tailored piece, and set out rows of
/// dressed mannequins for review. Worn pieces that displace something hand the old stack
/// back to the player; anything that cannot be worn or held is dropped at their feet.</summary>
public static class ClothCommand
{
    private const string Domain = "talvovex";

    // Body slot order = Attire. Garments carry a "category" variant (the worn slot).
    private static readonly string[] CatOrder = { "head", "face", "neck", "shoulder",
        "upperbody", "upperbodyover", "hand", "waist", "lowerbody", "foot", "arm", "emblem" };

    public static void Register(ICoreServerAPI sapi)
    {
        sapi.ChatCommands.Create("alcloth")
            .WithDescription(Lang.Get("talvovex:cmd-alcloth"))
            .RequiresPrivilege(Privilege.give)
            .BeginSubCommand("list")
                .WithDescription(Lang.Get("talvovex:cmd-alcloth-list"))
                .HandleWith(_ => List(sapi))
            .EndSubCommand()
            .BeginSubCommand("get")
                .WithDescription(Lang.Get("talvovex:cmd-alcloth-get"))
                .WithArgs(sapi.ChatCommands.Parsers.Int("n"),
                    sapi.ChatCommands.Parsers.OptionalWord("player"))
                .HandleWith(args => Get(sapi, args, false))
            .EndSubCommand()
            .BeginSubCommand("equip")
                .WithDescription(Lang.Get("talvovex:cmd-alcloth-equip"))
                .WithArgs(sapi.ChatCommands.Parsers.Int("n"),
                    sapi.ChatCommands.Parsers.OptionalWord("player"))
                .HandleWith(args => Get(sapi, args, true))
            .EndSubCommand()
            .BeginSubCommand("row")
                .WithDescription(Lang.Get("talvovex:cmd-alcloth-row"))
                .WithArgs(sapi.ChatCommands.Parsers.OptionalInt("from", 1),
                    sapi.ChatCommands.Parsers.OptionalInt("to", 0))
                .HandleWith(args => Row(sapi, args))
            .EndSubCommand()
            .BeginSubCommand("rowclear")
                .WithDescription(Lang.Get("talvovex:cmd-alcloth-rowclear"))
                .HandleWith(args => RowClear(sapi, args))
            .EndSubCommand()
            .Validate();
    }

    private sealed record Group(string Title, List<ItemStack> Stacks);

    // Recipe outputs come first: one stack per output code, grouped by recipe collection.
    // Every other garment of this domain follows, grouped by category in body slot order,
    // so pieces without a recipe are reachable too.
    private static List<Group> Groups(ICoreServerAPI sapi)
    {
        var groups = new List<Group>();
        var byCol = new Dictionary<string, Group>();
        var recipeCodes = new HashSet<string>();
        foreach (var r in TailoringRecipes.All(sapi))
        {
            var st = r.OutputStack;
            // Recipes whose output did not resolve or that carry no collection are skipped and
            // their output falls through to the loose groups below.
            if (st == null || string.IsNullOrEmpty(r.Collection)) continue;
            recipeCodes.Add(st.Collectible.Code.ToString());
            if (!byCol.TryGetValue(r.Collection, out var g))
            {
                string ptitle = Lang.Get("talvovex:item-pattern-" + r.Collection);
                g = new Group(ptitle, new List<ItemStack>());
                byCol[r.Collection] = g;
                groups.Add(g);
            }
            // Several recipes can share an output code; only the first stack of each code is kept
            // per collection, so a group never lists the same garment twice.
            if (!g.Stacks.Any(s => s.Collectible.Code == st.Collectible.Code)) g.Stacks.Add(st.Clone());
        }

        var loose = new Dictionary<string, List<ItemStack>>();
        foreach (var item in sapi.World.Items)
        {
            if (item?.Code == null || item.Code.Domain != Domain) continue;
            if (!item.Code.Path.StartsWith("clothes-")) continue; // garments are clothes-*
            // Codes already listed under a recipe collection are left out here, so every garment
            // appears in exactly one group.
            if (recipeCodes.Contains(item.Code.ToString())) continue;
            string cat = item.Variant?["category"] ?? "other";
            if (!loose.TryGetValue(cat, out var list)) loose[cat] = list = new List<ItemStack>();
            list.Add(new ItemStack(item, 1));
        }
        foreach (string cat in loose.Keys.OrderBy(c =>
        {
            int i = Array.IndexOf(CatOrder, c);
            // Categories not in CatOrder sort after every known slot; among themselves they keep
            // dictionary order.
            return i < 0 ? 99 : i;
        }))
        {
            groups.Add(new Group(Lang.Get("talvovex:alcloth-loose",
                Lang.Get("talvovex:alcloth-cat-" + cat)), loose[cat]));
        }
        return groups;
    }

    private static TextCommandResult List(ICoreServerAPI sapi)
    {
        var g = Groups(sapi);
        var sb = new System.Text.StringBuilder(Lang.Get("talvovex:alcloth-list-head")).Append('\n');
        for (int i = 0; i < g.Count; i++) sb.Append(i + 1).Append(". ").Append(g[i].Title)
            .Append(" (").Append(g[i].Stacks.Count).Append(")\n");
        return TextCommandResult.Success(sb.ToString().TrimEnd());
    }

    private static TextCommandResult Get(ICoreServerAPI sapi, TextCommandCallingArgs args, bool equip)
    {
        var g = Groups(sapi);
        // The number is 1-based, matching the numbering /alcloth list prints.
        int n = (int)args[0];
        if (n < 1 || n > g.Count)
            return TextCommandResult.Error(Lang.Get("talvovex:alcloth-badnum", g.Count));
        var target = (args.Caller.Player as IServerPlayer);
        // Without a name the caller is the target; a name that matches no online player leaves the
        // target null and fails below.
        if (args[1] is string name && name.Length > 0)
            target = sapi.World.AllOnlinePlayers.FirstOrDefault(
                p => p.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase)) as IServerPlayer;
        if (target?.Entity == null)
            return TextCommandResult.Error(Lang.Get("talvovex:alcloth-noplayer"));
        var group = g[n - 1];
        var charInv = equip ? target.InventoryManager.GetOwnInventory("character") : null;
        int worn = 0;
        foreach (var raw in group.Stacks)
        {
            // Each hand-out gets its own clone so the cached group stacks are never handed to a
            // player or mutated.
            var st = raw.Clone();
            st.Attributes.SetFloat("condition", 1f); // arrives in full condition
            // A piece that finds no accepting character slot is given instead, so equip never
            // loses an item.
            if (charInv != null && Wear(sapi, target, charInv, st)) { worn++; continue; }
            Give(sapi, target, st);
        }
        return equip
            ? TextCommandResult.Success(Lang.Get("talvovex:alcloth-equipped",
                worn, group.Stacks.Count, group.Title, target.PlayerName))
            : TextCommandResult.Success(Lang.Get("talvovex:alcloth-gave",
                group.Stacks.Count, group.Title, target.PlayerName));
    }

    private static void Give(ICoreServerAPI sapi, IServerPlayer target, ItemStack st)
    {
        // When the inventory cannot take the stack it is dropped at the player's position rather
        // than discarded.
        if (!target.InventoryManager.TryGiveItemstack(st, true))
            sapi.World.SpawnItemEntity(st, target.Entity.Pos.XYZ);
    }

    private static bool Wear(ICoreServerAPI sapi, IServerPlayer target, IInventory charInv, ItemStack st)
    {
        // The first slot that would accept the stack wins; whatever it held is given back to the
        // player before being replaced.
        var ghost = new DummySlot(st); // accept-check without disturbing the real slots
        foreach (ItemSlot slot in charInv)
        {
            if (slot == null || !slot.CanHold(ghost)) continue;
            if (slot.Itemstack != null) Give(sapi, target, slot.TakeOutWhole());
            slot.Itemstack = st;
            slot.MarkDirty();
            return true;
        }
        return false;
    }

    // ---------- mannequin rows ----------

    private static readonly AssetLocation MannequinCode =
        new AssetLocation(Domain, "clothmannequin");

    // Spacing between neighbouring mannequins in a row, in blocks.
    private const double Pitch = 2.0;
    // Radius around the caller within which /alcloth rowclear removes mannequins.
    private const float ClearRadius = 300f;

    // One mannequin per group, spaced sideways across the caller's horizontal view
    // direction and centred three blocks ahead, each named for its group. from/to (1-based,
    // inclusive) select a slice of the same Groups() list /alcloth list shows, so the
    // numbering on the name tags matches the list.
    private static TextCommandResult Row(ICoreServerAPI sapi, TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player?.Entity == null)
            return TextCommandResult.Error(Lang.Get("talvovex:alcloth-noplayer"));
        var type = sapi.World.GetEntityType(MannequinCode);
        if (type == null) return TextCommandResult.Error("entity " + MannequinCode + " missing");

        var g = Groups(sapi);
        // A from below 1 is raised to 1; a to of 0 (the default), negative or past the end means
        // the last group.
        int from = Math.Max(1, (int)args[0]);
        int to = (int)args[1];
        if (to <= 0 || to > g.Count) to = g.Count;
        if (from > to)
            return TextCommandResult.Error(Lang.Get("talvovex:alcloth-badnum", g.Count));
        var p = player.Entity.Pos;
        double yaw = p.Yaw; // the caller's yaw
        double fwdX = 0, fwdZ = 1, sideX = -1, sideZ = 0;
        var view = p.GetViewVector(); // unit horizontal forward; strafe is its left perpendicular
        double hlen = Math.Sqrt(view.X * view.X + view.Z * view.Z);
        // Looking almost straight up or down leaves no usable horizontal direction, so the
        // defaults (forward +Z, side -X) stay.
        if (hlen > 1e-3)
        {
            fwdX = view.X / hlen; fwdZ = view.Z / hlen;
            sideX = -fwdZ; sideZ = fwdX; // rotate 90: left-of-forward in world XZ
        }
        // The row's centre sits three blocks ahead of the caller along the horizontal view
        // direction.
        double ox = p.X + fwdX * 3, oz = p.Z + fwdZ * 3;
        int count = to - from + 1;
        int shown = 0;
        for (int i = 0; i < count; i++)
        {
            var group = g[from - 1 + i];
            // Offsets are symmetric around the centre: with 3 figures and Pitch 2 they are -2, 0
            // and +2 blocks.
            double off = (i - (count - 1) / 2.0) * Pitch;
            double sx = ox + sideX * off, sz = oz + sideZ * off;
            // Ground height is sampled per figure, one block above the terrain top; the caller's
            // own height is used when that is higher.
            int ground = sapi.World.BlockAccessor.GetTerrainMapheightAt(
                new BlockPos((int)sx, 0, (int)sz)) + 1;

            var entity = sapi.World.ClassRegistry.CreateEntity(type);
            entity.Pos.SetPos(sx, Math.Max(ground, (int)p.Y), sz);
            // Every figure faces back towards the caller.
            entity.Pos.Yaw = (float)(yaw + Math.PI);

            // Marks the entity as a review mannequin so other code can recognise it.
            entity.WatchedAttributes.SetBool("alClothMannequin", true);
            sapi.World.SpawnEntity(entity);
            // The name tag uses the group's list number (from + i), so tags agree with /alcloth
            // list.
            entity.GetBehavior<EntityBehaviorNameTag>()?.SetName(
                (from + i) + ". " + group.Title);

            Dress(entity, group.Stacks);
            shown++;
        }
        return TextCommandResult.Success(Lang.Get("talvovex:alcloth-rowdone", shown));
    }

    // Fill the entity's wearable slots, then write the inventory's serialized tree into
    // watched attributes so clients render the outfit; the same tree is mirrored under
    // "wearablesInv".
    private static void Dress(Entity e, List<ItemStack> stacks)
    {
        var beh = e.GetBehavior<EntityBehaviorSeraphInventory>();
        var inv = beh?.Inventory;
        if (inv == null) return;
        foreach (var raw in stacks)
        {
            var st = raw.Clone();
            var ghost = new DummySlot(st);
            for (int i = 0; i < inv.Count; i++)
            {
                var slot = inv[i];
                // Only empty slots are filled, so a second piece for the same slot is silently
                // left off the figure.
                if (slot == null || !slot.Empty || !slot.CanHold(ghost)) continue;
                slot.Itemstack = st;
                slot.MarkDirty();
                break;
            }
        }
        var tree = new TreeAttribute();
        inv.ToTreeAttributes(tree);
        // The tree is stored under the inventory's class name and marked dirty so the change is
        // sent to clients.
        e.WatchedAttributes[inv.ClassName] = tree;
        e.WatchedAttributes.MarkPathDirty(inv.ClassName);

        // A separate clone is stored so the two watched entries do not share one tree object.
        e.WatchedAttributes["wearablesInv"] = tree.Clone();
        e.WatchedAttributes.MarkPathDirty("wearablesInv");
    }

    private static TextCommandResult RowClear(ICoreServerAPI sapi, TextCommandCallingArgs args)
    {
        // The command position is preferred; a player caller without one falls back to their
        // entity position.
        var where = args.Caller.Pos ?? args.Caller.Player?.Entity?.Pos.XYZ;
        if (where == null)
            return TextCommandResult.Error(Lang.Get("talvovex:alcloth-noplayer"));
        // Every mannequin of this code within the radius is removed, including ones not placed by
        // the row command.
        var found = sapi.World.GetEntitiesAround(where,
            ClearRadius, ClearRadius, en => en.Code == MannequinCode);
        foreach (var en in found) en.Die(EnumDespawnReason.Removed);
        return TextCommandResult.Success(
            Lang.Get("talvovex:alcloth-rowcleared", found.Length));
    }
}
