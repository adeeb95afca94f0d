/*
 * Connects the site reader to the client. It registers two link protocols whose links navigate
 * GuiDialogSiteReader, and adds a "site" tab to the profile tab registry, backed by
 * SiteTabDrawing's drawing and input callbacks. Register runs both steps in that order. The
 * protocol step runs at most once per process, while each Register call builds and registers a new
 * provider. SetEnabled affects only the most recently created provider.
 */
using System;
using Cairo;
using ArcanumLib.Gui.Theme;
using VsQuest.Gui;
using VsQuest.Gui.PlayerProfile;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// Profile "Chronicles" sidebar tab drawn by SiteTabDrawing, plus the
    /// link protocols that open wiki pages and articles in the site reader.
    /// </summary>
    public static class SiteProfileTab
    {
        /// <summary>
        /// Static guard so the link protocols are registered at most once per process.
        /// </summary>
        private static bool protocolsRegistered;
        /// <summary>
        /// Set by RegisterTabProvider; SetEnabled reads it.
        /// </summary>
        private static ProfileTabProvider provider;

        /// <summary>Shows or hides the tab's sidebar button.</summary>
        public static void SetEnabled(bool enabled)
        {
            // Before Register runs, or if the registry was not found, this call does nothing.
            if (provider != null) provider.ShowSidebarButton = enabled;
        }

        public static void Register(ICoreClientAPI capi)
        {
            RegisterLinkProtocols(capi);
            RegisterTabProvider(capi);
        }

        private static void RegisterLinkProtocols(ICoreClientAPI capi)
        {
            if (protocolsRegistered) return;
            // The flag is set before the try, so a failed registration is not attempted again.
            protocolsRegistered = true;
            try
            {
                // Wiki page and article links: href="cyterexwiki:..." / "cyterexarticle:..."
                if (!capi.LinkProtocols.ContainsKey("cyterexwiki"))
                    capi.RegisterLinkProtocol("cyterexwiki", comp =>
                        capi.Event.EnqueueMainThreadTask(() => GuiDialogSiteReader.Navigate(capi, comp.Href), "sitecontent-nav"));
                // Each protocol is added only if no handler for that name exists yet; navigation
                // is queued onto the main thread and receives the full Href.
                if (!capi.LinkProtocols.ContainsKey("cyterexarticle"))
                    capi.RegisterLinkProtocol("cyterexarticle", comp =>
                        capi.Event.EnqueueMainThreadTask(() => GuiDialogSiteReader.Navigate(capi, comp.Href), "sitecontent-nav"));
            }
            catch (Exception e)
            {
                capi.Logger.Warning("[SiteContent] Failed to register link protocols: {0}", e.Message);
            }
        }

        private static void RegisterTabProvider(ICoreClientAPI capi)
        {
            try
            {
                var registry = capi.ModLoader.GetModSystem<ProfileTabRegistry>();
                // Without the registry no tab is created and provider stays null.
                if (registry == null)
                {
                    capi.Logger.Warning("[SiteContent] ProfileTabRegistry ModSystem not found");
                    return;
                }

                // The callbacks are wrapped in explicit delegate types matching the provider's
                // fields.
                provider = new ProfileTabProvider
                {
                    TabId = "site",
                    LangKey = "zenvonix:profile-tab-site",
                    FallbackLabel = "Хроники",
                    DrawIcon = new Action<Context, double, double, double, object>(SiteTabDrawing.DrawIcon),
                    DrawContent = new Action<Context, double, double, double, double, object, object>(SiteTabDrawing.DrawContent),
                    OnMouseDown = new Action<double, double, object, object>(SiteTabDrawing.OnMouseDown),
                    OnMouseWheel = new Action<float, object, object>(SiteTabDrawing.OnMouseWheel),
                    GetBadgeCount = new Func<object, int>(SiteTabDrawing.GetBadgeCount)
                };
                // The provider is stored before this call, so SetEnabled can reach it even if
                // registration throws.
                registry.Register(provider);
                capi.Logger.Notification("[SiteContent] Registered site tab provider");
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so the link protocols stay registered even
                // when the tab fails.
                capi.Logger.Error("[SiteContent] Failed to register tab provider: " + e.Message);
            }
        }
    }
}
