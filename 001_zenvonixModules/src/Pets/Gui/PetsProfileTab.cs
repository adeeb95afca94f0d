/*
 * Connects the pet module to the player profile. On the client it merges localization domains,
 * registers a "pets" cosmetics category and a "cosmetics" profile tab, and keeps PetRevealStore in
 * step with the player's pet attribute. On the server, the tab's populate callbacks write pet
 * state into profile packets. ClientLevelFinalize runs the client steps in order and then syncs
 * once, so reveals already stored in the attribute are counted before any change arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Gui.PlayerProfile;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>
/// Вклад Pets в профиль игрока «Косметика»: синхронизирует новые вариации из атрибутов
/// игрока и регистрирует категорию «Питомцы» в общей боковой панели ProfileTabRegistry.
/// </summary>
public static class PetsProfileTab
{
    /// <summary>
    /// Holds the resolver that was active before ResolvePetsAlias was installed. ResolvePetsAlias
    /// falls through to it for any key it does not resolve itself.
    /// </summary>
    private static VsQuest.LocalizationUtils.DynamicLocalizationResolver? _previousResolver;
    /// <summary>
    /// Lets other code add its own data to the profile packet after the pet JSON is written. It is
    /// invoked only when CustomData exists.
    /// </summary>
    public static event Action<Vintagestory.API.Server.IServerPlayer, PlayerProfilePacket>? ExtraPopulate;

    /// <summary>Клиентский API, сохранённый в ClientLevelFinalize.</summary>
    public static Vintagestory.API.Client.ICoreClientAPI? Capi { get; private set; }

    public static void ClientLevelFinalize(Vintagestory.API.Client.ICoreClientAPI capi)
    {
        Capi = capi;
        EnsureLocalizationDomainRegistered(capi);
        RegisterTabProvider(capi);
        // Runs whenever the watched "cyterexpets" attribute changes. Reveals are refreshed first
        // so that the tab redraw sees the new counts.
        capi.World.Player.Entity.WatchedAttributes.RegisterModifiedListener("cyterexpets", () =>
        {
            SyncReveals(capi);
            PetsTabDrawing.OnPetStateChanged();
        });
        SyncReveals(capi);
    }

    private static void SyncReveals(Vintagestory.API.Client.ICoreClientAPI capi)
    {
        if (capi.World?.Player?.Entity == null) return;
        // Species ids are mapped through the catalog; with no catalog loaded, the mapping yields
        // null.
        var st = zenvonix.Modules.Pets.Data.PetStateStore.Read(capi.World.Player,
            s => zenvonix.Modules.Pets.Data.PetCatalog.Instance?.ResolveSpeciesId(s));
        PetRevealStore.SyncFromState(st);
    }

    /// <summary>
    /// Регистрирует категорию «Питомцы» в косметике и вкладку «Косметика» в ProfileTabRegistry.
    /// </summary>
    public static void RegisterTabProvider(Vintagestory.API.Common.ICoreAPI api)
    {
        try
        {
            var registry = api.ModLoader.GetModSystem<ProfileTabRegistry>(true);
            if (registry == null)
            {
                api.Logger.Warning("[Pets] ProfileTabRegistry ModSystem not found");
                return;
            }

            // The category uses the PetsTabDrawing handlers, while the tab itself uses the
            // CosmeticsCategories handlers.
            CosmeticsCategories.Register(new CosmeticsCategory
            {
                Id = "pets",
                LangKey = "zenvonix:cosmetics-cat-pets",
                FallbackLabel = "Pets",
                SortOrder = 0,
                DrawIcon = PetsTabDrawing.DrawIcon,
                DrawContent = PetsTabDrawing.DrawContent,
                OnMouseDown = PetsTabDrawing.OnMouseDown,
                OnMouseWheel = PetsTabDrawing.OnMouseWheel
            });

            // ?? binds tighter than ?:, so the badge shows 0 when the gui is not a
            // PlayerProfileGui or is viewing another profile. Only the viewer's own profile shows
            // PetRevealStore.Count.
            var provider = new ProfileTabProvider
            {
                TabId = "cosmetics",
                LangKey = "zenvonix:profile-tab-cosmetics",
                FallbackLabel = "Питомцы",
                PopulatePacketData = new Action<Vintagestory.API.Server.IServerPlayer, PlayerProfilePacket>(Populate),
                PopulateOfflinePacketData = new Action<string, Vintagestory.API.Server.ICoreServerAPI, PlayerProfilePacket>(PopulateOffline),
                DrawIcon = CosmeticsCategories.DrawTabIcon,
                DrawContent = CosmeticsCategories.DrawContent,
                OnMouseDown = CosmeticsCategories.OnMouseDown,
                OnMouseWheel = CosmeticsCategories.OnMouseWheel,
                GetBadgeCount = new Func<object, int>(gui => (gui as PlayerProfileGui)?.IsViewingOtherProfile ?? true
                    ? 0 : PetRevealStore.Count)
            };

            registry.Register(provider);
            api.Logger.Notification("[Pets] Registered cosmetics tab provider");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the tab provider is not registered in that
            // case.
            api.Logger.Error($"[Pets] Failed to register tab provider: {ex.Message}");
        }
    }

    private static void EnsureLocalizationDomainRegistered(Vintagestory.API.Client.ICoreClientAPI capi)
    {
        try
        {
            var domains = new[] { "zenvonix", "zenvonix" };
            IEnumerable<string> current = VsQuest.LocalizationUtils.GetNestedLocalizationDomains();
            var merged = new List<string>(current);

            foreach (var domain in domains)
            {
                // A domain is added only when no existing one matches case-insensitively, so the
                // merged list holds no duplicates.
                if (!merged.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)))
                    merged.Add(domain);
            }

            VsQuest.LocalizationUtils.SetNestedLocalizationDomains(merged);
            // Caches are cleared before the reload so that lookups use the merged domain list.
            VsQuest.LocalizationUtils.InvalidateCaches();
            VsQuest.LocalizationUtils.LoadNestedLanguageFiles(capi, null);

            // Если ключ вкладки не разрешился, подключаем алиас на домен zenvonix.
            string preferred = VsQuest.LocalizationUtils.GetSafe("zenvonix:profile-tab-cosmetics");
            // GetSafe returning the key itself means no translation was found. In that case the
            // current resolver is saved and ResolvePetsAlias is installed in front of it.
            if (preferred == "zenvonix:profile-tab-cosmetics"
                && !Equals(VsQuest.LocalizationUtils.DynamicResolver, new VsQuest.LocalizationUtils.DynamicLocalizationResolver(ResolvePetsAlias)))
            {
                _previousResolver = VsQuest.LocalizationUtils.DynamicResolver;
                VsQuest.LocalizationUtils.DynamicResolver = ResolvePetsAlias;
            }
        }
        catch (Exception ex)
        {
            capi.Logger.Warning("[Pets] Failed to register localization domain: {0}", ex.Message);
        }
    }

    /// <summary>Алиас ключа вкладки на домен zenvonix.</summary>
    private static bool ResolvePetsAlias(string key, string languageCode, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(key)) return false;

        if (key.Equals("zenvonix:profile-tab-cosmetics", StringComparison.OrdinalIgnoreCase))
        {
            value = VsQuest.LocalizationUtils.GetL(languageCode, "zenvonix:profile-tab-cosmetics");
            // A blank value, or one equal to the key, counts as unresolved and falls through to
            // the previous resolver. If there is no previous resolver, false is returned.
            if (!string.IsNullOrWhiteSpace(value) && !value.Equals("zenvonix:profile-tab-cosmetics", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return _previousResolver != null && _previousResolver(key, languageCode, out value);
    }

    private static void Populate(Vintagestory.API.Server.IServerPlayer target, PlayerProfilePacket packet)
    {
        try
        {
            var svc = zenvonix.Modules.Pets.Server.PetService.Current;
            // A missing PetService or CustomData map skips the pet data. The second block still
            // runs ExtraPopulate whenever CustomData exists.
            if (svc == null || packet.CustomData == null) return;

            var st = svc.GetState(target);
            // The JSON is built from the player's state together with the world's current total
            // hours and the configured happiness decay per hour.
            packet.CustomData["pets"] =
                zenvonix.Modules.Pets.Data.PetStateStore.ToJson(st,
                    target.Entity.World.Calendar.TotalHours,
                    ZenvoNix.Config.Pets.HappinessDecayPerHour);
        }
        catch
        {
            // Игнорируем: ошибка данных питомцев не должна ломать сам профиль.
        }
        // Using separate try blocks means a failure in the pet data does not stop ExtraPopulate
        // subscribers, and their own failures are swallowed too.
        try
        {
            if (packet.CustomData != null) ExtraPopulate?.Invoke(target, packet);
        }
        catch { }
    }

    private static void PopulateOffline(string uid, Vintagestory.API.Server.ICoreServerAPI sapi, PlayerProfilePacket packet)
    {
        // Для оффлайн-профиля данные питомцев пусты.
        try { if (packet.CustomData != null) packet.CustomData["pets"] = ""; }
        catch { }
    }
}
