/*
 * Resolves targets for an ability from its context and definition, returning nothing.
 */
namespace VsQuest
{
    public interface ITargetResolver
    {
        void Resolve(AbilityContext ctx, AbilityDef def);
    }
}
