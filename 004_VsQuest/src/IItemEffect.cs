/*
 * Item effect that runs with all its inputs passed in a single context.
 */
namespace VsQuest
{
    public interface IItemEffect
    {
        void Execute(ItemEffectContext ctx);
    }
}
