/*
 * On the client, patches the chat HUD's ComposeChatGuis through Harmony. Before the chat tabs are
 * built, the player's group dictionary is reordered so General comes first and the political group
 * second. The HUD type is internal, so it is found by name, and the prefix reaches its fields by
 * reflection. Whenever a type, method or field is missing, the patch or prefix backs out without
 * changing anything.
 */
using System;
using System.Collections;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using zenvonix.Core;

namespace zenvonix.Modules.Political;

public class PoliticalChatTabOrderModule : IModule
{
    public string Name => "PoliticalChatTabOrder";

    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        // A server API skips patching, since the target is client HUD code.
        if (api is not ICoreClientAPI capi) return;
        
        PoliticalChatTabOrderPatch.ApplyManualPatches(harmony, capi);
    }

    public void Dispose(Harmony harmony)
    {
    }
}

internal static class PoliticalChatTabOrderPatch
{
    private const string PoliticalGroupLangKey = "zenvonix:political-chat-group-name";

    internal static void ApplyManualPatches(Harmony harmony, ICoreAPI api)
    {
        if (api is not ICoreClientAPI) return;

        // AccessTools may fail to resolve the type name, so every loaded assembly is searched as a
        // fallback. If the type is still not found, no patch is applied.
        var hudDialogChatType = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudDialogChat");
        if (hudDialogChatType == null)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                hudDialogChatType = asm.GetType("Vintagestory.Client.NoObf.HudDialogChat");
                if (hudDialogChatType != null) break;
            }
        }

        if (hudDialogChatType == null) return;

        var method = AccessTools.Method(hudDialogChatType, "ComposeChatGuis");
        if (method == null) return;

        harmony.Patch(method, prefix: new HarmonyMethod(typeof(PoliticalChatTabOrderPatch), nameof(Prefix_ComposeChatGuis)));
    }

    static void Prefix_ComposeChatGuis(object __instance)
    {
        // Every exception is swallowed so that a reflection failure never stops the chat GUI from
        // composing.
        try
        {
            var gameField = Traverse.Create(__instance).Field("game");
            if (!gameField.FieldExists()) return;

            var game = gameField.GetValue();
            if (game == null) return;

            var groupsField = Traverse.Create(game).Field("OwnPlayerGroupsById");
            if (!groupsField.FieldExists()) return;

            var groups = groupsField.GetValue() as IDictionary;
            // With fewer than two groups there is nothing to reorder.
            if (groups == null || groups.Count < 2) return;

            object? politicalKey = null;
            object? politicalGroup = null;

            var nameField = AccessTools.Field(typeof(PlayerGroup), "Name");
            if (nameField == null) return;

            var politicalLabel = Lang.Get(PoliticalGroupLangKey);

            foreach (var key in groups.Keys)
            {
                var group = groups[key];
                if (group == null) continue;

                var name = (string?)nameField.GetValue(group);
                if (string.IsNullOrEmpty(name)) continue;

                // Names containing a colon are treated as lang keys. When Lang.Get returns
                // different text, the translation is written back into the group object itself.
                // The loop stops at the political group, so groups after it are not translated
                // here.
                if (name.Contains(':'))
                {
                    var translated = Lang.Get(name);
                    if (translated != name)
                    {
                        nameField.SetValue(group, translated);
                        name = translated;
                    }
                }

                // A group matches if its name is the raw key, its translation in the current
                // language, or one of two fixed labels.
                if (name == PoliticalGroupLangKey ||
                    name == politicalLabel ||
                    name == "Politics" ||
                    name == "Политика")
                {
                    politicalKey = key;
                    politicalGroup = group;
                    break;
                }
            }

            if (politicalKey == null) return;
            // General must be present, because it is the first entry placed back into the
            // dictionary.
            if (!groups.Contains(GlobalConstants.GeneralChatGroup)) return;

            // Snapshots every entry, clears the dictionary, then re-adds General, then the
            // political group, then the rest in their earlier order. For example, General, Guild,
            // Political becomes General, Political, Guild.
            var tmp = new System.Collections.Generic.List<System.Collections.DictionaryEntry>();
            foreach (var k in groups.Keys) tmp.Add(new System.Collections.DictionaryEntry(k, groups[k]));
            groups.Clear();

            foreach (var entry in tmp)
            {
                if (entry.Key.Equals(GlobalConstants.GeneralChatGroup))
                {
                    groups[entry.Key] = entry.Value;
                    break;
                }
            }

            groups[politicalKey] = politicalGroup;

            foreach (var entry in tmp)
            {
                if (entry.Key.Equals(GlobalConstants.GeneralChatGroup) || entry.Key.Equals(politicalKey))
                    continue;
                groups[entry.Key] = entry.Value;
            }
        }
        catch { }
    }
}
