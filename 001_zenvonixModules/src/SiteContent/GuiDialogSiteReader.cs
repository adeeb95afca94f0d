/*
 * Shows one reader window for site articles and wiki pages. Each document is fetched in the
 * background through SiteApiClient, converted from HTML to VTML and split into parts sized for the
 * frame. Opening a link while the window is up navigates in place: NavigateTo pushes the shown
 * document onto a back stack, and LoadDoc starts a request tagged with an incremented sequence
 * number so that callbacks from superseded requests are ignored. Every state change ends in
 * Recompose, which rebuilds the whole composer in BuildComposer; UpdateScrollMetrics then runs
 * after composition to reapply and clamp the content and sidebar scroll offsets. The wheel, press
 * and release handlers send scrolling and link clicks to the sidebar or the content, depending on
 * where the cursor is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Dialogs;
using ArcanumLib.Gui.Theme;
using Cairo;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace zenvonix.Modules.SiteContent
{
	/// <summary>
	/// Ramka artykułu/strony wiki. Kolejny klik w link w ramce nawiguje w tym samym oknie
	/// (poprzedni dokument trafia na stos wstecz), zamiast otwierać kolejne okna.
	/// Treść pobierana w tle przez <see cref="SiteApiClient"/>; przy błędzie pokazywany jest komunikat.
	/// </summary>
	public class GuiDialogSiteReader : ArcanumLib.Gui.Dialogs.ArcanumGuiDialog
	{
		/// <summary>Prefiks kluczy tłumaczeń tego modu.</summary>
		private const string LangPrefix = "zenvonix:";

		// ---------------------------------------------------------------------
		//  Stan
		// ---------------------------------------------------------------------
		public static GuiDialogSiteReader Current { get; private set; }

		/// <summary>
		/// Documents left behind by navigation. OnBack pops one and reloads it without pushing the
		/// current one, so going back never grows the stack, and the Back button appears only while
		/// the stack is non-empty.
		/// </summary>
		private readonly Stack<DocRef> history = new();
		/// <summary>
		/// current is the document whose content is shown and loading is the one whose request is
		/// in flight. NavigateTo checks both, so clicking the shown or pending document again does
		/// nothing.
		/// </summary>
		private DocRef current, loading;
		private string contentVtml;
		/// <summary>
		/// The VTML split into frame-sized parts; on wiki pages the last part also carries the
		/// previous/next links.
		/// </summary>
		private List<string> pages = new();
		/// <summary>
		/// Zero-based index of the part currently copied into contentVtml.
		/// </summary>
		private int page;
		/// <summary>
		/// When set, this text is shown instead of the content and the page arrows are hidden.
		/// </summary>
		private string errorText;
		/// <summary>
		/// Incremented by each LoadDoc. Every fetch callback captures the value at its start and
		/// drops its result if another load has begun since.
		/// </summary>
		private int requestSeq;
		/// <summary>
		/// Scroll offsets in unscaled units. They survive a Recompose, so an image that arrives
		/// late does not jump the view back to the top.
		/// </summary>
		private float scrollPos = 0, sideScroll = 0;
		/// <summary>
		/// VTML of the left panel; when it is null or empty, the layout collapses to a narrow
		/// margin.
		/// </summary>
		private string sideVtml;
		/// <summary>Typ ostatnio wczytanego dokumentu — panel boczny jest czyszczony tylko
		/// przy zmianie typu, żeby nie migotał.</summary>
		private bool? loadedIsArticle;
		/// <summary>
		/// Clip areas saved from the last composition, used for link hit-testing and for choosing
		/// which area the wheel scrolls; sideClip is null when there is no sidebar.
		/// </summary>
		private ElementBounds contentClip, sideClip;
		/// <summary>
		/// Total and visible heights measured in UpdateScrollMetrics; the scroll positions are
		/// clamped to the range 0 to total − visible.
		/// </summary>
		private float contentTotal = 0, contentVisible = 0, sideTotal = 0, sideVisible = 0;
		/// <summary>
		/// Static so the image-loaded handler is attached once across all instances; the handler
		/// acts on Current rather than on the instance that attached it.
		/// </summary>
		private static bool imageHooked;

		// ---------------------------------------------------------------------
		//  Konstruktor / otwieranie
		// ---------------------------------------------------------------------
		public GuiDialogSiteReader(ICoreClientAPI capi) : base(capi) { }
		public override string ToggleKeyCombinationCode => null;
		public override double DrawOrder => 0.35;

		/// <summary>Okno do czytania — kursor myszy pozostaje wolny.</summary>
		public override bool PrefersUngrabbedMouse => true;

		protected override GuiThemePalette DialogPalette => ReaderPalette;

		private static readonly GuiThemePalette ReaderPalette = BuildReaderPalette();

		/// <summary>Paleta ramki = domyślna, ale powierzchnie pełne
		/// (alpha 1), żeby czcionka pod dialogiem nie prześwitywała.</summary>
		private static GuiThemePalette BuildReaderPalette()
		{
			var v = GuiThemePalette.Vanilla;
			return new GuiThemePalette
			{
				SurfaceDeepest = v.SurfaceDeepest.WithAlpha(1),
				SurfaceBase = v.SurfaceBase.WithAlpha(1),
				SurfaceElevated = v.SurfaceElevated.WithAlpha(1),
				SurfaceCard = v.SurfaceCard.WithAlpha(1),
				SurfaceCardHover = v.SurfaceCardHover.WithAlpha(1),
				SurfaceCardActive = v.SurfaceCardActive.WithAlpha(1),
				BorderShadow = v.BorderShadow, BorderSubtle = v.BorderSubtle,
				BorderDefault = v.BorderDefault, BorderStrong = v.BorderStrong,
				BorderSilver = v.BorderSilver, BorderSilverBright = v.BorderSilverBright,
				Accent = v.Accent, AccentSoft = v.AccentSoft, AccentDim = v.AccentDim,
				AccentBright = v.AccentBright, Highlight = v.Highlight,
				StatusAvailable = v.StatusAvailable, StatusActive = v.StatusActive,
				StatusComplete = v.StatusComplete, StatusLocked = v.StatusLocked,
				StatusCooldown = v.StatusCooldown, StatusFailed = v.StatusFailed,
				TextPrimary = v.TextPrimary, TextSecondary = v.TextSecondary,
				TextMuted = v.TextMuted, TextDisabled = v.TextDisabled,
			};
		}

		/// <summary>Artykuł: tab Ogłoszenia i linki <c>cyterexarticle:</c>.</summary>
		public static void OpenArticle(ICoreClientAPI capi, int id, string titleHint = "")
		{
			// Odczyt artykułu = przeczytany (zdejmuje kropkę nowości).
			SiteTabDrawing.MarkArticleRead(id);
			OpenOrNavigate(capi,
				new DocRef { IsArticle = true, ArticleId = id, Title = titleHint });
		}

		/// <summary>Strona wiki: tab Wiki i linki <c>cyterexwiki:</c>.</summary>
		public static void OpenWikiPage(ICoreClientAPI capi, string slug, string titleHint = "")
			=> OpenOrNavigate(capi,
				new DocRef { IsArticle = false, WikiSlug = slug, Title = titleHint });

		/// <summary>
		/// Obsługuje odnośnik: <c>cyterexarticle:</c> otwiera artykuł, <c>cyterexwiki:</c>
		/// stronę wiki, a adresy <c>http</c> trafiają do przeglądarki.
		/// </summary>
		public static void Navigate(ICoreClientAPI capi, string href)
		{
			// Null or empty links are ignored, and any exception while parsing or opening is
			// logged as a warning instead of escaping into the click handler.
			if (string.IsNullOrEmpty(href)) return;
			try
			{
				if (href.StartsWith("cyterexarticle:", StringComparison.OrdinalIgnoreCase))
				{
					string rest = href.Substring("cyterexarticle:".Length).Trim('/');
					int id = int.TryParse(rest.Split('?', '#')[0], out int v) ? v : 0;
					if (id > 0) OpenArticle(capi, id);
					return;
				}
				if (href.StartsWith("cyterexwiki:", StringComparison.OrdinalIgnoreCase))
				{
					string rest = href.Substring("cyterexwiki:".Length).Trim('/');
					string[] parts = rest.Split('/');
					// x/slug albo sam slug
					string cat = parts.Length > 1 ? parts[1] : "";
					string page = parts[0];
					string slug = !string.IsNullOrEmpty(cat) ? cat : page;
					if (!string.IsNullOrEmpty(slug)) OpenWikiPage(capi, slug);
					return;
				}
				// Any other link beginning with "http" (https included) is handed to OpenLink;
				// everything else is silently ignored.
				if (href.StartsWith("http", StringComparison.OrdinalIgnoreCase))
					capi.Gui.OpenLink(href);
			}
			catch (Exception e)
			{
				capi.Logger.Warning("[SiteContent] Navigate failed for '{0}': {1}", href, e.Message);
			}
		}

		private static void OpenOrNavigate(ICoreClientAPI capi, DocRef doc)
		{
			// Reuses the open window so that a link inside it navigates in place; otherwise a new
			// dialog is opened first, which sets Current in OnGuiOpened, and the document is then
			// loaded into it.
			if (Current != null && Current.IsOpened())
			{
				Current.NavigateTo(doc);
				return;
			}
			var dlg = new GuiDialogSiteReader(capi);
			dlg.TryOpen();
			dlg.NavigateTo(doc);
		}

		/// <summary>Nawiguje do dokumentu: obecny ładunek ląduje w stosie wstecz.</summary>
		private void NavigateTo(DocRef doc)
		{
			if (SameDoc(current, doc) || SameDoc(loading, doc)) return; // ten sam dokument / podwójny klik
			// The shown document goes onto the back stack, and current is cleared so the frame
			// shows the loading state until the response arrives.
			if (current != null) { history.Push(current); }
			current = null;
			LoadDoc(doc);
		}

		/// <summary>
		/// Matches by type and then by id or slug only; title and the other fields are ignored. A
		/// null first argument never matches, which covers an empty current or loading.
		/// </summary>
		private static bool SameDoc(DocRef a, DocRef b)
			=> a != null && a.IsArticle == b.IsArticle &&
			   (a.IsArticle ? a.ArticleId == b.ArticleId : a.WikiSlug == b.WikiSlug);

		// ---------------------------------------------------------------------
		//  Pobieranie
		// ---------------------------------------------------------------------
		private void LoadDoc(DocRef doc)
		{
			loading = doc;
			// All per-document state is reset before the request, so the immediate Recompose shows
			// the loading text and the requested document's title hint.
			contentVtml = null; pages = new(); page = 0; errorText = null;
			prevSlug = nextSlug = prevTitle = nextTitle = "";
			int seq = ++requestSeq;
			Recompose();
			Action<JObject> done = json =>
			{
				if (seq != requestSeq) return; // ktoś już nawigował inaczej
				loading = null;
				// A null response means the fetch failed. The error text replaces the content and
				// current stays null, so there is no browser button and a later navigation pushes
				// nothing onto the stack.
				if (json == null)
				{
					errorText = Lang.Get("zenvonix:site-error");
					current = null;
					Recompose();
					return;
				}
				// The server's title replaces the hint from the link; the hint remains when the
				// response has no title.
				doc.Title = (string)json["title"] ?? doc.Title;
				doc.Meta = BuildMeta(json, doc.IsArticle);
				scrollPos = 0f;
				// The sidebar is dropped only when switching between article and wiki, so
				// navigation within the same kind keeps the old list visible until RefreshSidebar
				// replaces it.
				if (loadedIsArticle != doc.IsArticle) { sideVtml = null; sideScroll = 0f; }
				loadedIsArticle = doc.IsArticle;
				// Wiki pages get a relative path built from the category and page slugs; OnBrowser
				// turns it into an absolute URL.
				doc.BrowserPath = doc.IsArticle
					? (string)json["url"] ?? ""
					: "/wiki?c=" + (string)json["catSlug"] + "&p=" + (string)json["slug"];
				// pagina pod ramkę
				pages = SitePages.Split(HtmlToVtml.Convert((string)json["contentHtml"]), SitePages.PageBudget);
				page = 0;
				if (!doc.IsArticle)
				{
					prevSlug = (string)json["prev"]?["slug"] ?? "";
					prevTitle = (string)json["prev"]?["title"] ?? "";
					nextSlug = (string)json["next"]?["slug"] ?? "";
					nextTitle = (string)json["next"]?["title"] ?? "";
				}
				// linki poprzedni/następny dołączane na końcu ostatniej paginy
				pages[pages.Count - 1] += BuildPager(doc);
				contentVtml = pages[0];
				// current is set only after pages exist. RefreshSidebar then runs under the same
				// sequence number, so its result is dropped if the user navigates again before it
				// arrives.
				current = doc;
				RefreshSidebar();
				Recompose();
			};
			if (doc.IsArticle) SiteApiClient.GetArticle(doc.ArticleId, done);
			else SiteApiClient.GetWikiPage(doc.WikiSlug, done);
		}

		/// <summary>
		/// Builds the line under the title from the fields that are present, joined by a spaced
		/// middle dot. An article gives date · category. A wiki page always starts with the
		/// localized wiki label, then category and update date.
		/// </summary>
		private static string BuildMeta(JObject json, bool isArticle)
		{
			var parts = new List<string>();
			if (isArticle)
			{
				long created = (long?)json["created"] ?? 0;
				// Timestamps are Unix seconds shown in local time as dd.MM.yyyy; zero or missing
				// adds no date part.
				if (created > 0) parts.Add(DateTimeOffset.FromUnixTimeSeconds(created).ToLocalTime().ToString("dd.MM.yyyy"));
				string cat = (string)json["category"];
				if (!string.IsNullOrWhiteSpace(cat)) parts.Add(cat);
			}
			else
			{
				string cat = (string)json["catName"];
				parts.Add(Lang.Get("zenvonix:site-tab-wiki"));
				if (!string.IsNullOrWhiteSpace(cat)) parts.Add(cat);
				long updated = (long?)json["updated"] ?? 0;
				if (updated > 0) parts.Add(DateTimeOffset.FromUnixTimeSeconds(updated).ToLocalTime().ToString("dd.MM.yyyy"));
			}
			return string.Join("  ·  ", parts);
		}

		// ---------------------------------------------------------------------
		//  Sidebar (kontekst artykułu: jego newsy / kategoria wiki)
		// ---------------------------------------------------------------------
		/// <summary>Okno profilu gracza (jeśli jest) — na czas otwarcia ramki
		/// wyłączana jest w nim obsługa myszy.</summary>
		private static VsQuest.Gui.PlayerProfile.PlayerProfileGui Profile(ICoreClientAPI capi) =>
			capi.ModLoader.GetModSystem<VsQuest.Gui.PlayerProfile.PlayerProfileGuiManager>(true)?.GetGui();

		/// <summary>
		/// Opening turns off mouse input in the player profile window, if that window exists;
		/// OnGuiClosed turns it back on.
		/// </summary>
		public override void OnGuiOpened()
		{
			var profile = Profile(capi);
			if (profile != null) profile.SuppressMouseInput = true;
			if (!imageHooked)
			{
				imageHooked = true;
				// Grafika z treści artykułu dociąga się asynchronicznie, więc po jej
				// wczytaniu bieżący ekran jest odbudowywany.
				SiteImageCache.Loaded += () =>
				{
					if (Current?.IsOpened() == true && Current.contentVtml != null)
						Current.RequestRecompose();
				};
			}
			// Current points to the most recently opened reader; the static open helpers and the
			// image handler act through it.
			Current = this;
			Recompose();
			base.OnGuiOpened();
		}

		public override void OnGuiClosed()
		{
			var profile = Profile(capi);
			if (profile != null) profile.SuppressMouseInput = false;
			// Current is cleared only if it still points to this instance, so closing an older
			// window does not detach a newer one.
			if (Current == this) Current = null;
			base.OnGuiClosed();
		}


		/// <summary>
		/// Neighbouring wiki pages from the last response; every LoadDoc resets them to empty, and
		/// they are filled only for wiki pages.
		/// </summary>
		private string prevSlug = "", prevTitle = "", nextSlug = "", nextTitle = "";

		// Linki poprzedni/następny doklejane na końcu ostatniej paginy strony wiki.
		private string BuildPager(DocRef doc)
		{
			// Articles, and wiki pages without neighbours, get no pager.
			if (doc.IsArticle || (string.IsNullOrEmpty(prevSlug) && string.IsNullOrEmpty(nextSlug))) return "";
			// Ten sam link po obu stronach — pokazywany tylko raz.
			if (prevSlug == nextSlug) { nextSlug = ""; nextTitle = ""; }
			// Odstęp i linia oddzielająca od treści.
			var sb = new System.Text.StringBuilder("\n<font size=\"7\"> </font>\n<font color=\"#6B5D4F\">——————————</font>\n");
			if (!string.IsNullOrEmpty(prevSlug)) sb.Append("<font color=\"#6B5D4F\">").Append(Esc(Lang.Get("zenvonix:site-prev-page"))).Append("</font>  ").Append("<a href=\"cyterexwiki://x/").Append(prevSlug).Append("\">‹ ").Append(Esc(prevTitle)).Append("</a>\n"); 
			if (!string.IsNullOrEmpty(nextSlug)) sb.Append("<font color=\"#6B5D4F\">").Append(Esc(Lang.Get("zenvonix:site-next-page"))).Append("</font>  ").Append("<a href=\"cyterexwiki://x/").Append(nextSlug).Append("\">").Append(Esc(nextTitle)).Append(" ›</a>");
			return sb.ToString();
		}

		/// <summary>
		/// Replaces angle brackets and double quotes so that server text cannot open VTML tags or
		/// end an href attribute early; null becomes an empty string.
		/// </summary>
		private static string Esc(string s) => (s ?? "").Replace('<', '‹').Replace('>', '›').Replace("\"", "'");

		/// <summary>
		/// Fills the left panel for current. For an article it shows the news list with the open
		/// article highlighted; for a wiki page it shows its category's pages plus one link per
		/// other category. It captures requestSeq without incrementing it, so a newer LoadDoc
		/// discards the result.
		/// </summary>
		private void RefreshSidebar()
		{
			var doc = current;
			if (doc == null) return;
			int seq = requestSeq;
			if (doc.IsArticle)
			{
				SiteApiClient.GetNews(json =>
				{
					if (seq != requestSeq) return;
					var sb = new System.Text.StringBuilder();
					sb.Append("<font color=\"#9A8F80\"><strong>").Append(Esc(Lang.Get("zenvonix:site-tab-news"))).Append("</strong></font>\n");
					if (json?["articles"] is JArray arr)
						foreach (var it in arr)
						{
							if (it is not JObject a) continue;
							int id = (int?)a["id"] ?? 0;
							string t = Esc((string)a["title"]);
							// The open article is rendered as highlighted plain text rather than a
							// link, so it cannot be clicked again.
							sb.Append(id == doc.ArticleId ? "<font color=\"#E8D8A5\"><strong>› " + t + "</strong></font>\n" : $"<a href=\"cyterexarticle://{id}\">{t}</a>\n");
						}
					sideVtml = sb.ToString(); Recompose();
				}, 10);
				return;
			}
			// Wiki: kategoria strony + pozostałe kategorie
			SiteApiClient.GetWikiIndex(json =>
			{
				if (seq != requestSeq) return;
				// A missing or malformed index leaves the previous sidebar unchanged.
				if (json?["categories"] is not JArray cats) return;
				JObject own = null;
				foreach (var c in cats)
					if (c is JObject co && co["pages"] is JArray ps && ps.Any(p => (string)p["slug"] == doc.WikiSlug)) { own = co; break; }
				var sb = new System.Text.StringBuilder();
				if (own != null)
				{
					sb.Append("<font color=\"#9A8F80\"><strong>").Append(Esc(((string)own["name"] ?? "").ToUpperInvariant())).Append("</strong></font>\n");
					foreach (var p in own["pages"])
					{
						string slug = (string)p["slug"] ?? "";
						string t = Esc((string)p["title"] ?? slug);
						sb.Append(slug == doc.WikiSlug ? "<font color=\"#E8D8A5\"><strong>› " + t + "</strong></font>\n" : $"<a href=\"cyterexwiki://x/{slug}\">{t}</a>\n");
					}
					// odstęp przed listą pozostałych kategorii
					sb.Append("<font size=\"7\"> </font>\n");
				}
				// pozostałe kategorie: link do pierwszej strony i liczba stron
				sb.Append("<font color=\"#9A8F80\"><strong>").Append(Esc(Lang.Get("zenvonix:site-reader-sections").ToUpperInvariant())).Append("</strong></font>\n");
				foreach (var c in cats)
				{
					// Skips the page's own category and categories without pages. Each remaining
					// entry links to its first page and shows the page count, so a category with 5
					// pages reads name · 5.
					if (c is not JObject co || co == own) continue;
					if (co["pages"] is not JArray ps || ps.Count == 0) continue;
					string first = (string)ps[0]["slug"] ?? "";
					sb.Append($"<a href=\"cyterexwiki://x/{first}\">{Esc((string)co["name"])}</a><font color=\"#6B5D4F\">\u00A0·\u00A0{ps.Count}</font>\n");
				}
				sideVtml = sb.ToString(); Recompose();
			}, false);
		}
		

		// ---------------------------------------------------------------------
		//  Kompozycja
		// ---------------------------------------------------------------------
		protected override void BuildComposer()
		{
			// Runs on every Recompose and rebuilds the whole dialog from the current state. While
			// loading, the title comes from the pending document's hint, falling back to the
			// localized reader title.
			string title = current?.Title ?? loading?.Title ?? "";
			if (string.IsNullOrEmpty(title)) title = Lang.Get("zenvonix:site-reader-title");
			string meta = current?.Meta ?? "";

			bool haveSidebar = !string.IsNullOrEmpty(sideVtml);
			// dwie kolumny: panel boczny po lewej i treść po prawej
			double sideW = haveSidebar ? 254 : 24;

			var compo = capi.Gui.CreateCompo("zenvonix-sitereader",
				ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle));
			var dialogBounds = ArcanumGuiTheme.ArcanumConfigBackgroundBounds().WithFixedSize(900, 620);
			const double pad = 30, headerH = 60, hdrGap = 8, bottomBarH = 46, barGap = 14;
			// Content height in unscaled units: 620 − 30 − 60 − 8 − 46 − 14 = 462.
			double innerH = 620 - pad - headerH - hdrGap - bottomBarH - barGap;
			// The header starts 22 left of the content column, matching the 22-unit inset
			// DrawHeader uses before the title text.
			var headerBounds = ElementBounds.Fixed(sideW - 22, pad, 900 - sideW, headerH);
			var sideBounds = ElementBounds.Fixed(12, pad + 4, 238, 620 - pad - bottomBarH - 10);
			// wnętrze panelu bocznego (z marginesem od krawędzi)
			var sideInner = ElementBounds.Fixed(18, pad + 12, 222, 620 - pad - bottomBarH - 26);
			// The content starts right of the sidebar width. With the sidebar it is 900 − 254 − 38
			// = 608 wide, without it 858; the scrollbar sits 6 past its right edge.
			var richBounds = ElementBounds.Fixed(sideW, pad + headerH + hdrGap,
					900 - sideW - 18 - 20, innerH);
			var textBounds = ElementBounds.Fixed(0, 0, richBounds.fixedWidth - 6, richBounds.fixedHeight);
			var scrollbarBounds = richBounds.RightCopy(6, 0, 0, 0).WithFixedWidth(8);
			// Every bottom-bar button sits in this row; at 30 high it ends at 608, 12 above the
			// dialog's bottom edge.
			double cy = 578;
			var btnBack = ElementBounds.Fixed(sideW, cy, 110, 30);
			var btnBrowser = ElementBounds.Fixed(564, cy, 180, 30);
			var btnClose = ElementBounds.Fixed(752, cy, 110, 30);

			dialogBounds.WithChildren(headerBounds, sideBounds, sideInner, richBounds, scrollbarBounds, btnBack, btnBrowser, btnClose);

			var composer = ArcanumDialogComposerHelpers.AddArcanumDialogBackground(compo, dialogBounds, true, true);
			composer
				// tytuł + meta rysowane osobnym paskiem pod paskiem tytułowym okna
				.AddDialogTitleBar(current != null && !current.IsArticle ? Lang.Get("zenvonix:site-tab-wiki") : Lang.Get("zenvonix:site-reader-title"), OnTitleBarClose)
				.BeginChildElements(dialogBounds)
				.AddStaticCustomDraw(headerBounds,
					(ctx, surface, b) => DrawHeader(ctx, b, title, meta));

			var sideFont = CairoFont.WhiteSmallText().WithFontSize(12).WithColor(new double[] { 0.84, 0.8, 0.74, 1 }).WithLineHeightMultiplier(1.30);
			if (haveSidebar)
			{
				// tło panelu bocznego z obwódką (tekst w osobnym clipie)
				compo.AddStaticCustomDraw(sideBounds, (ctx, surface, b) =>
				{
					ArcanumGuiTheme.FillRoundedRect(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, GuiElement.scaled(6), new RGBA(0, 0, 0, 0.22));
					ArcanumGuiTheme.StrokeRoundedRect(ctx, b.drawX + 0.5, b.drawY + 0.5, b.OuterWidth - 1, b.OuterHeight - 1, GuiElement.scaled(6), ArcanumGuiTheme.BorderSilver.WithAlpha(0.15), 1);
				});
				// The sidebar text has its own clip. Its vertical offset is moved by
				// UpdateScrollMetrics and the wheel handler instead of by a scrollbar.
				composer.BeginClip(sideInner);
				composer.AddRichtext(sideVtml, sideFont, ElementBounds.Fixed(0, 0, sideInner.fixedWidth, sideInner.fixedHeight), "side");
				composer.EndClip();
			}

			composer.BeginClip(richBounds);
			var bodyFont = CairoFont.WhiteSmallText().WithFontSize(15).WithColor(new double[] { 0.90, 0.87, 0.82, 1 }).WithLineHeightMultiplier(1.15);
			// An error takes precedence over the content, and the content over the loading text.
			string displayText = errorText ?? contentVtml ?? Lang.Get("zenvonix:site-loading");
			composer.AddRichtext(displayText, bodyFont, textBounds, "richtext");
			{
				var rt = composer.GetRichtext("richtext");
				if (rt != null) rt.MaxHeight = 12000; // margines na grafiki
			}
			composer.EndClip();
			composer.AddArcanumScrollbar(OnScrollbarValue, scrollbarBounds, "scrollbar");

			if (history.Count > 0) composer.AddArcanumButton(Lang.Get("zenvonix:site-back"), OnBack, btnBack, ArcanumButtonStyle.Tab);
			// Strony wieloczęściowe — grupa ‹ Strona n/m › w dolnym pasku.
			if (pages.Count > 1 && errorText == null)
			{
				// The page group shifts 118 to the right when Back is shown (its width of 110 plus
				// a gap of 8); its three parts sit at ax, ax+38 and ax+126.
				double ax = sideW + (history.Count > 0 ? 118 : 0); // obok przycisku Wstecz
				composer.AddArcanumButton("‹", () => ShowPage(page - 1), ElementBounds.Fixed(ax, cy, 34, 30), ArcanumButtonStyle.Tab, "pageprev");
				composer.AddStaticCustomDraw(ElementBounds.Fixed(ax + 38, cy, 84, 30), (ctx, surface, b) => DrawPageLabel(ctx, b));
				composer.AddArcanumButton("›", () => ShowPage(page + 1), ElementBounds.Fixed(ax + 126, cy, 34, 30), ArcanumButtonStyle.Tab, "pagenext");
				// The arrows disable at the ends: on the first of three parts only › is enabled.
				if (composer.GetElement("pageprev") is ArcanumButton pp) pp.Enabled = page > 0;
				if (composer.GetElement("pagenext") is ArcanumButton pn) pn.Enabled = page < pages.Count - 1;
			}
			if (!string.IsNullOrEmpty(current?.BrowserPath))
				composer.AddArcanumButton(Lang.Get("zenvonix:site-open-browser"), OnBrowser, btnBrowser, ArcanumButtonStyle.Tab);
			composer.AddArcanumButton(Lang.Get("zenvonix:site-close"), OnClose, btnClose, ArcanumButtonStyle.Primary);

			SingleComposer = composer.EndChildElements();
			this.contentClip = richBounds;
			this.sideClip = haveSidebar ? sideInner : null;
			// Runs after composition, when the richtext heights are known, and reapplies the saved
			// scroll positions to the new elements.
			composer.OnComposed += UpdateScrollMetrics;
		}

		/// <summary>
		/// Handler for the page arrows. An out-of-range or unchanged index is ignored; a change
		/// shows that part from the top. It always returns true.
		/// </summary>
		private bool ShowPage(int p)
		{
			if (p < 0 || p >= pages.Count || p == page) return true;
			page = p; contentVtml = pages[p]; scrollPos = 0f;
			Recompose();
			return true;
		}

		/// <summary>Etykieta strony w parze strzałek, wyśrodkowana.</summary>
		private void DrawPageLabel(Context ctx, ElementBounds b)
		{
			// page is zero-based, so the label shows page + 1 out of the part count.
			string label = Lang.Get("zenvonix:site-page", page + 1, pages.Count);
			ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
			ctx.SetFontSize(GuiElement.scaled(13));
			var te = ctx.TextExtents(label);
			ctx.SetSourceRGBA(0.84, 0.8, 0.74, 1);
			// Centred horizontally by text width and vertically around half the text height.
			ctx.MoveTo(b.drawX + (b.InnerWidth - te.Width) / 2, b.drawY + (b.InnerHeight + te.Height) / 2);
			ctx.ShowText(label);
		}


		private void UpdateScrollMetrics()
		{
			var rt = SingleComposer?.GetRichtext("richtext");
			var scrollbar = SingleComposer?.GetElement("scrollbar") as ArcanumScrollbar;
			if (rt != null && contentClip != null)
			{
				contentVisible = (float)contentClip.fixedHeight;
				// TotalHeight is in scaled pixels, so it is divided by GUIScale to compare with
				// fixedHeight: 1848 at scale 2 is 924 against 462 visible, allowing a scroll of up
				// to 462. Shorter text is raised to the visible height, so its maximum scroll is
				// 0.
				contentTotal = (float)Math.Max(rt.TotalHeight / Vintagestory.API.Config.RuntimeEnv.GUIScale, contentVisible);
				scrollPos = Math.Clamp(scrollPos, 0, Math.Max(0, contentTotal - contentVisible));
				if (scrollbar != null) { scrollbar.SetHeights(contentVisible, contentTotal); scrollbar.SetScrollbarPosition((int)scrollPos); }
				// Applies the clamped offset to the content richtext.
				OnScrollbarValue(scrollPos);
			}

			// Panel boczny: wysokość treści i przewinięcie ograniczone do jego clipu.
			var side = SingleComposer?.GetRichtext("side");
			if (side != null && sideClip != null)
			{
				sideVisible = (float)sideClip.fixedHeight;
				sideTotal = (float)Math.Max(side.TotalHeight / Vintagestory.API.Config.RuntimeEnv.GUIScale, sideVisible);
				sideScroll = Math.Clamp(sideScroll, 0, Math.Max(0, sideTotal - sideVisible));
				// A negative fixedY moves the text up inside its clip by the scroll amount;
				// CalcWorldBounds recomputes the absolute positions used for drawing and link
				// hit-testing.
				side.Bounds.fixedY = -sideScroll;
				side.Bounds.CalcWorldBounds();
			}
		}

		/// <summary>
		/// Tests in absolute screen coordinates, edges included; null bounds never contain the
		/// point.
		/// </summary>
		private static bool Inside(ElementBounds b, int mx, int my)
			=> b != null && mx >= b.absX && mx <= b.absX + b.OuterWidth && my >= b.absY && my <= b.absY + b.OuterHeight;

		public override void OnMouseWheel(MouseWheelEventArgs args)
		{
			// Kursor nad panelem bocznym → przewija panel; nad resztą okna → treść.
			int mx = capi.Input.MouseX, my = capi.Input.MouseY;
			// Each notch moves 48 units, using the precise delta when it is non-zero. A positive
			// delta scrolls up: from 100, a delta of 1 gives 52, and the result is then clamped to
			// the allowed range.
			float step = 48f * (args.deltaPrecise != 0 ? args.deltaPrecise : args.delta);
			if (Inside(sideClip, mx, my))
			{
				sideScroll = Math.Clamp(sideScroll - step, 0, Math.Max(0, sideTotal - sideVisible));
				var sr = SingleComposer?.GetRichtext("side");
				if (sr != null) { sr.Bounds.fixedY = -sideScroll; sr.Bounds.CalcWorldBounds(); }
			}
			else if (SingleComposer?.Bounds is { } b && Inside(b, mx, my))
			{
				// Anywhere else inside the dialog scrolls the content, updating the scrollbar and
				// the text together.
				float v = Math.Clamp(scrollPos - step, 0, Math.Max(0, contentTotal - contentVisible));
				(SingleComposer?.GetElement("scrollbar") as ArcanumScrollbar)?.SetScrollbarPosition((int)v);
				OnScrollbarValue(v);
			}
			else { base.OnMouseWheel(args); return; }
			// Marked handled so the wheel is not also passed on by the base dialog.
			args.SetHandled(true);
		}

		/// <summary>Link pod kursorem w danym richtexcie, jeśli kursor jest w jego widocznym obszarze.</summary>
		private LinkTextComponent HitLink(string key, ElementBounds clip, int x, int y)
		{
			var rt = SingleComposer?.GetRichtext(key);
			if (rt?.Components == null || clip == null || !clip.PointInside(x, y)) return null;
			// Link rectangles are relative to the richtext, so the point is made relative to its
			// absolute position, which already includes the scroll offset; points outside the clip
			// were rejected above, so links scrolled out of view cannot be hit.
			int mx = (int)(x - rt.Bounds.absX), my = (int)(y - rt.Bounds.absY);
			foreach (var comp in rt.Components)
			{
				if (comp is not LinkTextComponent link || !link.Clickable) continue;
				foreach (var r in link.BoundsPerLine)
					if (r.PointInside(mx, my)) return link;
			}
			return null;
		}

		/// <summary>
		/// The sidebar is tested first, then the content.
		/// </summary>
		private LinkTextComponent HitAnyLink(int x, int y)
			=> HitLink("side", sideClip, x, y) ?? HitLink("richtext", contentClip, x, y);

		// Link uruchamiany tylko przy pełnym kliknięciu: kursor nad tym samym linkiem
		// przy wciśnięciu i przy puszczeniu przycisku.
		private LinkTextComponent pressedLink;

		public override void OnMouseDown(MouseEvent args)
		{
			// The link under the cursor at press time is remembered; OnMouseUp triggers it only if
			// the release lands on the same link.
			pressedLink = HitAnyLink(args.X, args.Y);
			base.OnMouseDown(args);
			// Link trafiony → klik obsługujemy sami przy puszczeniu.
			if (pressedLink != null) args.Handled = true;
		}

		public override void OnMouseUp(MouseEvent args)
		{
			var link = pressedLink;
			// Cleared before anything else, so a release without a matching press never triggers a
			// link.
			pressedLink = null;
			base.OnMouseUp(args);
			if (link != null && link == HitAnyLink(args.X, args.Y))
			{
				args.Handled = true;
				link.Trigger();
			}
		}

		public override void OnKeyDown(KeyEvent args)
		{
			// Escape closes the reader; other keys go to the base dialog.
			if (args.KeyCode == (int)GlKeys.Escape) { TryClose(); args.Handled = true; }
			else base.OnKeyDown(args);
		}

		private void DrawHeader(Context ctx, ElementBounds b, string title, string meta)
		{
			var pad = GuiElement.scaled(22);
			double x = b.drawX + pad, y = b.drawY, w = b.InnerWidth - pad * 2;
			ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
			ctx.SetFontSize(GuiElement.scaled(20));
			string fittedTitle = title;
			while (fittedTitle.Length > 1 && ctx.TextExtents(fittedTitle).Width > w) fittedTitle = fittedTitle.Substring(0, fittedTitle.Length - 2) + "…";
			ctx.SetSourceRGBA(0.96, 0.92, 0.84, 1);
			ctx.MoveTo(x, y + GuiElement.scaled(26));
			ctx.ShowText(fittedTitle);
			if (!string.IsNullOrEmpty(meta))
			{
				ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
				ctx.SetFontSize(GuiElement.scaled(11));
				ctx.SetSourceRGBA(0.91, 0.85, 0.65, 0.80);
				ctx.MoveTo(x, y + GuiElement.scaled(46));
				ctx.ShowText(meta);
			}
			// A gold underline along the bottom of the header, fading to transparent towards the
			// right and at least 1 pixel tall.
			using var grad = new Cairo.LinearGradient(x, 0, x + w, 0);
			grad.AddColorStop(0, new Cairo.Color(0.91, 0.78, 0.45, 0.6));
			grad.AddColorStop(1, new Cairo.Color(0.91, 0.78, 0.45, 0));
			ctx.SetSource(grad);
			ctx.Rectangle(x, y + b.InnerHeight - GuiElement.scaled(4), w, Math.Max(1, GuiElement.scaled(1)));
			ctx.Fill();
		}

		private static string Tr(string s, int max) => s.Length <= max ? s : s.Substring(0, max - 1) + "…";

		// ---------------------------------------------------------------------
		//  Przyciski
		// ---------------------------------------------------------------------
		private void OnScrollbarValue(float value)
		{
			// Stores the position and moves the content up by it. It is called by the scrollbar,
			// by the wheel handler and by UpdateScrollMetrics.
			scrollPos = value;
			var rt = SingleComposer?.GetRichtext("richtext");
			if (rt != null) { rt.Bounds.fixedY = -value; rt.Bounds.CalcWorldBounds(); }
		}

		private void OnTitleBarClose() => TryClose();
		private bool OnClose() { TryClose(); return true; }
		private bool OnBack()
		{
			if (history.Count > 0)
			{
				// Pops without pushing current, so Back and forward navigation do not loop; the
				// popped entry is fetched again in full.
				var prev = history.Pop();
				current = null;
				LoadDoc(prev);
			}
			return true;
		}
		private bool OnPrev() { if (!string.IsNullOrEmpty(prevSlug)) NavigateTo(new DocRef { IsArticle = false, WikiSlug = prevSlug, Title = prevTitle }); return true; }
		private bool OnNext() { if (!string.IsNullOrEmpty(nextSlug)) NavigateTo(new DocRef { IsArticle = false, WikiSlug = nextSlug, Title = nextTitle }); return true; }
		private bool OnBrowser()
		{
			string path = current?.BrowserPath;
			// The stored path is relative and is made absolute before it is handed to the browser.
			if (!string.IsNullOrEmpty(path)) capi.Gui.OpenLink(SiteApiClient.AbsUrl(path));
			return true;
		}

		/// <summary>
		/// Identifies a document by IsArticle plus ArticleId or WikiSlug. Title, Meta and
		/// BrowserPath are filled in from the response, and the stored Title shows while an entry
		/// from the history stack reloads.
		/// </summary>
		private sealed class DocRef
		{
			public bool IsArticle;
			public int ArticleId;
			public string WikiSlug = "";
			public string Title = "";
			public string BrowserPath = "";
			public string Meta = "";
		}
	}
}
