/*
 * Records a timed, stackable status on an entity's watched attributes, under a per-key subtree
 * holding value, stacks, expiry time and the id of its removal callback. Each application cancels
 * the key's previous callback and schedules a new one, so only the latest application's timer
 * removes the entry. The status root path is marked dirty after the write and again after removal.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    // Timed status on the primary target, else the source: { key, value, durationMs, maxStacks, renew }.
    // With renew, stacks increment up to maxStacks and the value refreshes; the entry
    // is removed when its timer runs out.
    public class StatusEffect : IAbilityEffect
    {
        public const string StatusRootKey = "brinevan:status";

        public string Type => "Status";

        /// <summary>
        /// Path form used with MarkPathDirty-style lookups, e.g. key "burn" gives
        /// "brinevan:status&gt;burn".
        /// </summary>
        public static string StatusKeyPath(string key) => $"{StatusRootKey}>{key}";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var sapi = ctx.Sapi;
            if (sapi == null) return;

            Entity target = ctx.Targets?.PrimaryTarget ?? ctx.Source;
            if (target?.WatchedAttributes == null) return;

            string key = effect.GetArg("key", "");
            if (string.IsNullOrWhiteSpace(key)) return;
            float value = effect.GetArg("value", 0f);
            long durationMs = effect.GetArg("durationMs", 0L);
            // Without a positive duration nothing is written, so a status is never stored without
            // a removal timer.
            if (durationMs <= 0) return;

            int maxStacks = System.Math.Max(1, effect.GetArg("maxStacks", 1));
            bool renew = effect.GetArg("renew", true);

            long now = sapi.World.ElapsedMilliseconds;
            ITreeAttribute root = target.WatchedAttributes.GetOrAddTreeAttribute(StatusRootKey);
            ITreeAttribute node = root.GetOrAddTreeAttribute(key);

            int stacks = node.GetInt("stacks", 0);
            // Stacks only grow when renew is on and maxStacks exceeds 1. With maxStacks 3,
            // successive applications give 1, 2, 3, 3; in every other case each application resets
            // the count to 1.
            int nextStacks = renew && maxStacks > 1 ? System.Math.Min(stacks + 1, maxStacks) : 1;

            // The callback key is the same for every application of this key on this entity. It is
            // stored in the node so a later application can cancel it and the callback can check
            // that the node still holds it.
            string callbackKey = $"status-effect-{target.EntityId}-{key}";
            string oldCallback = node.GetString("callbackKey", null);
            if (!string.IsNullOrEmpty(oldCallback))
            {
                QuestDeferred.Cancel(oldCallback);
            }

            node.SetFloat("value", value);
            node.SetInt("stacks", nextStacks);
            long expires = now + durationMs;
            node.SetLong("expiresMs", expires);
            node.SetString("callbackKey", callbackKey);

            QuestDeferred.Schedule(callbackKey, () =>
            {
                if (target?.WatchedAttributes == null)
                {
                    return;
                }

                TreeAttribute statusRoot = target.WatchedAttributes.GetTreeAttribute(StatusRootKey) as TreeAttribute;
                TreeAttribute keyNode = statusRoot?.GetTreeAttribute(key) as TreeAttribute;
                if (keyNode == null) return;
                if (keyNode.GetString("callbackKey", null) != callbackKey) return;

                // Removes the whole key subtree, stacks included, rather than taking off one
                // stack.
                statusRoot.RemoveAttribute(key);
                target.WatchedAttributes.MarkPathDirty(StatusRootKey);
            }, (int)durationMs);
            target.WatchedAttributes.MarkPathDirty(StatusRootKey);
        }
    }
}
