/*
 * Keeps a dungeon gate's open or closed state, persists it in tree attributes under "opened", and
 * mirrors it as an animation on the client. Toggle flips the state, plays the open or close sound,
 * and marks the block dirty so clients receive the new state; FromTreeAttributes then restarts or
 * stops the animation only when the value actually changed.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace zenvonix.Modules.DungeonGate;

public class BlockEntityDungeonGate : BlockEntity
{
    private bool opened;
    public bool Opened => opened;

    private BlockEntityAnimationUtil? AnimUtil =>
        GetBehavior<BEBehaviorAnimatable>()?.animUtil;

    /// <summary>
    /// The animator is set up on the client only, from a shape key built on the block's style
    /// variant and rotated by the block's RotY; the current state is then applied so a gate loaded
    /// open appears open.
    /// </summary>
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Client && AnimUtil != null && Block is BlockDungeonGate block)
        {
            AnimUtil.InitializeAnimator(
                "melnevio-dungeongate-" + Block.Variant["style"],
                null,
                null,
                new Vec3f(0, block.RotY, 0));

            ApplyAnimation();
        }
    }

    public void Toggle(IPlayer? byPlayer)
    {
        opened = !opened;
        ApplyAnimation();

        var sound = ((Block as BlockDungeonGate)?.OpenSound);
        var closeSound = ((Block as BlockDungeonGate)?.CloseSound);
        var chosenSound = opened ? sound : closeSound;
        // The sound plays from the block centre and carries up to 32 blocks.
        if (chosenSound != null)
            Api.World.PlaySoundAt(chosenSound, Pos.X + 0.5, Pos.InternalY + 0.5, Pos.Z + 0.5, byPlayer, 1f, 32f, 1f);

        MarkDirty(true);
    }

    /// <summary>
    /// Does nothing before the animator exists; checking the active animation avoids restarting
    /// "opened", and stopping it lets the gate ease back closed.
    /// </summary>
    private void ApplyAnimation()
    {
        var util = AnimUtil;
        if (util?.animator == null) return;

        if (opened)
        {
            if (!util.activeAnimationsByAnimCode.ContainsKey("opened"))
            {
                util.StartAnimation(new AnimationMetaData
                {
                    Animation = "opened",
                    Code = "opened",
                    EaseInSpeed = (Block as BlockDungeonGate)?.OpenSpeed ?? 1.5f,
                    EaseOutSpeed = (Block as BlockDungeonGate)?.CloseSpeed ?? 1.5f,
                });
            }
        }
        else
        {
            util.StopAnimation("opened");
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        var was = opened;
        opened = tree.GetBool("opened");
        if (Api?.Side == EnumAppSide.Client && was != opened)
            ApplyAnimation();
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool("opened", opened);
    }
}
