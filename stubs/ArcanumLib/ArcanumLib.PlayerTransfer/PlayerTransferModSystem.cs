// Stand-in of the maker's type ArcanumLib.PlayerTransfer.PlayerTransferModSystem: runs an account merge: the registered
// handlers, the custom player data, and the watched entity attributes (taken from the source and merged into the target,
// each as soon as that player is online; the waiting ones kept with the world).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ArcanumLib.PlayerTransfer
{
    public class PlayerTransferModSystem : ModSystem
    {
        private ICoreServerAPI sapi;
        private readonly List<PendingTransfer> pending = new List<PendingTransfer>();

        /// <summary>Transfers whose entity data waits for a player to join.</summary>
        public IReadOnlyList<PendingTransfer> Pending => pending.ToList();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.PlayerJoin += OnPlayerJoin;
            api.Event.GameWorldSave += SavePending;
            var saved = api.WorldManager.SaveGame.GetData(SaveKey);
            if (saved == null) return;
            var all = TreeAttribute.CreateFromBytes(saved);
            foreach (var kv in all)
            {
                var t = (ITreeAttribute)kv.Value;
                pending.Add(new PendingTransfer { FromUid = t.GetString("from"), FromName = t.GetString("fromName"), ToUid = t.GetString("to"), ToName = t.GetString("toName"),
                    Extracted = t.GetBool("extracted"), Attributes = t.GetTreeAttribute("attributes") as TreeAttribute, FillOnly = t.GetTreeAttribute("fillonly") as TreeAttribute });
            }
        }

        private const string SaveKey = "arcanumlib:playertransfer:pending";

        /// <summary>The waiting transfers are kept with the world, so a restart before the player joins loses none of the taken data.</summary>
        private void SavePending()
        {
            var all = new TreeAttribute();
            for (int i = 0; i < pending.Count; i++)
            {
                var t = pending[i];
                var tree = new TreeAttribute();
                tree.SetString("from", t.FromUid); tree.SetString("fromName", t.FromName); tree.SetString("to", t.ToUid); tree.SetString("toName", t.ToName);
                tree.SetBool("extracted", t.Extracted);
                if (t.Attributes != null) tree["attributes"] = t.Attributes;
                if (t.FillOnly != null) tree["fillonly"] = t.FillOnly;
                all[i.ToString()] = tree;
            }
            sapi.WorldManager.SaveGame.StoreData(SaveKey, all.ToBytes());
        }

        public PlayerTransferContext Execute(string fromUid, string toUid, string fromName, string toName)
        {
            var ctx = new PlayerTransferContext { FromUid = fromUid, ToUid = toUid, FromName = fromName, ToName = toName };
            PlayerDataTransfer.RunHandlers(ctx);
            try { MoveCustomData(ctx); }
            catch (Exception ex) { ctx.Note("customdata", "failed: " + ex.Message); ctx.Failures.Add("customdata"); }

            var transfer = new PendingTransfer { FromUid = fromUid, FromName = fromName, ToUid = toUid, ToName = toName };
            pending.Add(transfer);
            Advance(transfer, ctx);
            return ctx;
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            foreach (var t in pending.ToList())
                if (t.FromUid == player.PlayerUID || t.ToUid == player.PlayerUID)
                {
                    var ctx = new PlayerTransferContext { FromUid = t.FromUid, ToUid = t.ToUid, FromName = t.FromName, ToName = t.ToName };
                    Advance(t, ctx);
                    foreach (var line in ctx.Report) sapi.Logger.Notification("[playertransfer] " + line);
                }
        }

        private IServerPlayer Online(string uid) => sapi.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == uid && p.Entity != null) as IServerPlayer;

        /// <summary>Takes the source's attributes when it is online, then merges them into the target when that one is.</summary>
        private void Advance(PendingTransfer t, PlayerTransferContext ctx)
        {
            if (!t.Extracted)
            {
                var from = Online(t.FromUid);
                if (from == null) { ctx.Note("entity", "waiting for " + t.FromName + " to join"); return; }
                var wa = from.Entity.WatchedAttributes;
                t.Attributes = new TreeAttribute();
                t.FillOnly = new TreeAttribute();
                foreach (var kv in PlayerDataTransfer.SelectEntityAttributes(wa))
                {
                    t.Attributes[kv.Key] = wa[kv.Key].Clone();
                    if (kv.Value) t.FillOnly.SetBool(kv.Key, true);
                    wa.RemoveAttribute(kv.Key);
                }
                foreach (var key in t.Attributes.Select(kv => kv.Key).ToList()) wa.MarkPathDirty(key);
                t.Extracted = true;
            }
            var to = Online(t.ToUid);
            if (to == null) { ctx.Note("entity", t.Attributes.Count() + " attributes taken, waiting for " + t.ToName + " to join"); return; }
            var target = to.Entity.WatchedAttributes;
            foreach (var kv in t.Attributes.ToList())
            {
                bool fillOnly = t.FillOnly.GetBool(kv.Key);
                if (target.HasAttribute(kv.Key) && fillOnly) continue;
                target[kv.Key] = target.HasAttribute(kv.Key) ? Merge(target[kv.Key], kv.Value) : kv.Value;
                target.MarkPathDirty(kv.Key);
            }
            ctx.Note("entity", t.Attributes.Count() + " attributes moved");
            pending.Remove(t);
            PlayerDataTransfer.RunAfterEntityMerge(to);
        }

        /// <summary>Numbers add up, trees merge key by key, string lists are joined; any other value of the target stays.</summary>
        private static IAttribute Merge(IAttribute target, IAttribute source)
        {
            switch (target)
            {
                case IntAttribute a when source is IntAttribute b: return new IntAttribute(a.value + b.value);
                case LongAttribute a when source is LongAttribute b: return new LongAttribute(a.value + b.value);
                case FloatAttribute a when source is FloatAttribute b: return new FloatAttribute(a.value + b.value);
                case DoubleAttribute a when source is DoubleAttribute b: return new DoubleAttribute(a.value + b.value);
                case BoolAttribute a when source is BoolAttribute b: return new BoolAttribute(a.value || b.value);
                case StringArrayAttribute a when source is StringArrayAttribute b:
                    return new StringArrayAttribute((a.value ?? Array.Empty<string>()).Union(b.value ?? Array.Empty<string>()).ToArray());
                case ITreeAttribute a when source is ITreeAttribute b:
                    var merged = (ITreeAttribute)a.Clone();
                    foreach (var kv in b.ToList()) merged[kv.Key] = merged.HasAttribute(kv.Key) ? Merge(merged[kv.Key], kv.Value) : kv.Value;
                    return merged;
            }
            return target;
        }

        private void MoveCustomData(PlayerTransferContext ctx)
        {
            var from = sapi.PlayerData.GetPlayerDataByUid(ctx.FromUid)?.CustomPlayerData;
            var to = sapi.PlayerData.GetPlayerDataByUid(ctx.ToUid)?.CustomPlayerData;
            if (from == null || to == null) return;
            int moved = 0;
            foreach (var key in from.Keys.Where(PlayerDataTransfer.IsTransferredCustomData).ToList())
            {
                var merger = PlayerDataTransfer.CustomDataMerger(key);
                to[key] = merger != null && to.TryGetValue(key, out string existing) ? merger(existing, from[key]) : from[key];
                from.Remove(key);
                moved++;
            }
            ctx.Note("customdata", moved + " entries moved");
        }
    }
}
