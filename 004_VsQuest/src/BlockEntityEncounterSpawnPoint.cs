/*
 * Spawn-point block entity holding a linked encounter ID, a jitter radius and an enabled flag, all
 * exposed read-only. On placement it reads them from the block's attributes. Afterwards it saves
 * and loads them through tree attributes.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class BlockEntityEncounterSpawnPoint : BlockEntity
    {
        /// <summary>
        /// The defaults are a 1.5-block jitter radius and enabled, until attributes or saved data
        /// replace them.
        /// </summary>
        private string linkedEncounterId;
        private float jitterRadius = 1.5f;
        private bool enabled = true;

        public string LinkedEncounterId => linkedEncounterId;
        public float JitterRadius => jitterRadius;
        public bool Enabled => enabled;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            ReadAttributes();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // These keys are not namespaced, unlike the arena anchor's keys.
            linkedEncounterId = tree.GetString("linkedEncounterId", linkedEncounterId);
            jitterRadius = tree.GetFloat("jitterRadius", jitterRadius);
            enabled = tree.GetBool("enabled", enabled);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // A blank ID is not saved, so it reads back as null.
            if (!string.IsNullOrWhiteSpace(linkedEncounterId)) tree.SetString("linkedEncounterId", linkedEncounterId);
            tree.SetFloat("jitterRadius", jitterRadius);
            tree.SetBool("enabled", enabled);
        }

        private void ReadAttributes()
        {
            var attrs = Block?.Attributes;
            if (attrs == null) return;
            // A missing linked ID keeps the current value and a missing jitter radius keeps the
            // current radius, but a missing enabled flag always resets to true.
            linkedEncounterId = attrs["linkedEncounterId"].AsString(null) ?? linkedEncounterId;
            jitterRadius = attrs["jitterRadius"].AsFloat(jitterRadius);
            enabled = attrs["enabled"].AsBool(true);
        }
    }
}
