// Stand-in of the game's type Vintagestory.Client.NoObf.HudEntityNameTags: the HUD that places the name tags of the loaded entities; it draws nothing and only reads, per entity with a name tag, the client renderer the tag is placed by.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace Vintagestory.Client.NoObf
{
    public class HudEntityNameTags : HudElement
    {
        public HudEntityNameTags(ICoreClientAPI capi) : base(capi) { }

        /// <summary>The name tags placed in the last frame.</summary>
        public int TagsPlaced;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnRenderGUI(float deltaTime)
        {
            TagsPlaced = 0;
            foreach (var entity in capi.World.LoadedEntities.Values)
            {
                if (entity.GetBehavior<EntityBehaviorNameTag>() == null) continue;
                if (entity.Properties.Client.Renderer != null) TagsPlaced++;
            }
        }
    }
}
