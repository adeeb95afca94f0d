/*
 * Turns a finished construction site into one cabin item stack. It resolves the profile's item
 * code in the gondolacablecar domain, rejects a missing or mismatched item, and writes the site's
 * build record into the stack's attributes.
 */
using System.Text.Json;
using Vintagestory.API.Common; 

namespace GondolaCableCar;
internal static class CabinAssemblyOutput
{
    internal static ItemStack Prepare(ConstructionSiteState site, Func<AssetLocation, Item> resolve)
    {
        var build = CabinBuildRecord.FromSite(site);
        var profile = CabinConstructionProfiles.ByCode[site.ProfileCode];
        var code = new AssetLocation("gondolacablecar", profile.ItemCode);
        var item = resolve(code);
        if (item is null || item.Code?.ToString() != code.ToString())
            throw new InvalidDataException("Cabin item is unavailable: " + code);
        var stack = new ItemStack(item, 1);
        CabinBuildCodec.Write(stack.Attributes, build);
        return stack;
    }
}
