using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// True when the utility ability has something to act on: dry farmland near the
/// player (<c>"dryfarmland"</c>) or drops within the gather pickup radius
/// (<c>"items"</c>). When a cast finds nothing, the player is told so.
/// </summary>
public class UtilityTargetsNearbyCondition : IAbilityCondition
{
    public string Type => "UtilityTargetsNearby";

    public bool Evaluate(AbilityContext ctx, AbilityState state, AbilityCondition condition)
    {
        if (ctx?.Sapi == null
            || ctx.Source is not EntityPlayer player
            || player.Player is not IServerPlayer sp)
            return false;

        // An unknown or empty kind always yields false and, on use, an error keyed by that kind.
        var kind = condition.GetArg("kind", "");
        var targets =
            kind switch
            {
                "dryfarmland" => WaterFarmlandEffect.FindDry(
                        ctx.Sapi, sp, player.Pos.XYZ,
                        condition.GetArg("width", 7f),
                        condition.GetArg("down", 3),
                        condition.GetArg("up", 2))
                    .Count > 0,
                "items" => GatherItemsEffect.FindItems(
                        ctx.Sapi, player, condition.GetArg("radius", 10f))
                    .Count > 0,
                _ => false,
            };
        // Success is silent; only a failed check reaches the message below.
        if (targets) return true;

        // Only speak when the player actually cast — the panel calls Evaluate
        // every half second, which would spam otherwise.
        if (ctx.Trigger == AbilityTrigger.OnUse)
            sp.SendIngameError("brinevan-nothingnearby", Lang.GetL(
                sp.LanguageCode, "brinevan:ability-nothing-nearby-" + kind));

        return false;
    }
}
