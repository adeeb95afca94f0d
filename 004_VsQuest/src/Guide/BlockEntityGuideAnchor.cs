using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Guide
{
    /// <summary>
    /// Keeps GuideAnchorManager pointed at where each anchor block type currently stands; the block
    /// code is the key, so one position is held per code.
    /// </summary>
    public class BlockEntityGuideAnchor : BlockEntity
    {
        private string anchorCode;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            anchorCode = Block?.Code?.ToString();

            // Saving happens only when Register reports a new code; reloading a chunk with a known
            // anchor then causes no write.
            if (Api?.Side == EnumAppSide.Server && !string.IsNullOrWhiteSpace(anchorCode) && Pos != null)
            {
                if (GuideAnchorManager.Register(anchorCode, Pos))
                {
                    var sapi = Api as ICoreServerAPI;
                    if (sapi != null)
                    {
                        GuideAnchorManager.Save(sapi);
                    }
                }
            }
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);

            anchorCode = Block?.Code?.ToString();

            // On placement the save runs every time, so moving an anchor to a new spot persists
            // even though the code is already known.
            if (Api?.Side == EnumAppSide.Server && !string.IsNullOrWhiteSpace(anchorCode) && Pos != null)
            {
                GuideAnchorManager.Register(anchorCode, Pos);

                var sapi = Api as ICoreServerAPI;
                if (sapi != null) GuideAnchorManager.Save(sapi);
            }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // anchorCode comes from Initialize or OnBlockPlaced; if neither set it, nothing is
            // unregistered.
            // Only the anchor at the stored position clears it; a block of the same code elsewhere
            // (the old spot of a moved anchor) leaves the newer position in place.
            if (Api?.Side == EnumAppSide.Server && !string.IsNullOrWhiteSpace(anchorCode)
                && GuideAnchorManager.TryGetPosition(anchorCode, out var stored) && stored.Equals(Pos))
            {
                GuideAnchorManager.Unregister(anchorCode);

                var sapi = Api as ICoreServerAPI;
                if (sapi != null) GuideAnchorManager.Save(sapi);
            }
        }
    }
}
