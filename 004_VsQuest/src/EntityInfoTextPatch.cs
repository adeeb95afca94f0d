using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// The info-text rules of quest entities, read from the entity type's attributes:
    /// "hideInfoText" hides the text, "infoTextLangKey" replaces it with that key's translation.
    /// </summary>
    public static class EntityInfoTextPatch
    {
        public static bool ShouldHideInfo(EntityAgent entity)
            => entity?.Properties?.Attributes?["hideInfoText"].AsBool(false) == true;

        public static string ResolveInfoTextLangKey(EntityAgent entity, string infoText)
        {
            string key = entity?.Properties?.Attributes?["infoTextLangKey"].AsString(null);
            if (string.IsNullOrWhiteSpace(key) || ShouldHideInfo(entity)) return infoText;
            return Lang.Get(key);
        }
    }
}
