using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using VsQuest.Gui.PlayerProfile;
using ArcanumLib.Gui.Theme;
using VsQuest.Gui.Common;
using VsQuest.Gui.State;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>One sub-section under the Cosmetics profile tab - the pets browser, a hat browser, whatever a mod registers. With two or
/// more visible, CosmeticsCategories wraps them in a left-side strip and swaps DrawContent between them. Handlers receive the active
/// pages' raw data as object so this class doesn't depend on their concrete packet types.</summary>
public class CosmeticsCategory
{
	/// <summary>
	/// Register treats Id as the key, so registering an Id a second time replaces the earlier
	/// entry.
	/// </summary>
	public required string Id { get; init; }
	public string LangKey { get; init; } = "";
	/// <summary>Shown when LangKey doesn't resolve, so a mod's own tabs don't render a raw key anywhere.</summary>
	public string FallbackLabel { get; init; } = "";
	/// <summary>
	/// Ties in SortOrder are broken by an ordinal comparison of Id, so the order doesn't depend on
	/// the order of registration.
	/// </summary>
	public int SortOrder { get; init; }

	/// <summary>Zoomed strip icon - centre cell (cx, cy), `size` px cell. Null = reuse the profile-tab PetsTabDrawing glyph.</summary>
	public Action<Context, double, double, double, object>? DrawIcon { get; init; }
	/// <summary>Content draw for this category's space - (x, y, width, height) already net of the strip.</summary>
	public Action<Context, double, double, double, double, object, object>? DrawContent { get; init; }
	public Action<double, double, object, object>? OnMouseDown { get; init; }
	public Action<float, object, object>? OnMouseWheel { get; init; }
	/// <summary>Null = always shown. When an active category stops being visible, the first visible category becomes active.</summary>
	public Func<object, object, bool>? IsVisible { get; init; }
}

/// <summary>Process-wide category list and strip rendering.</summary>
public static class CosmeticsCategories
{
	/// <summary>
	/// This is static and shared by everything in the process. Register is not synchronized, so it
	/// is only safe when calls happen on the same thread as drawing.
	/// </summary>
	private static readonly List<CosmeticsCategory> categories = new();
	private static string? activeId;

	public static double StripWidth => GuiElement.scaled(48);
	private static bool ShowStrip => Visible.Count > 1;
	/// <summary>
	/// This list is rebuilt on every access. Before the first DrawContent, lastPacket is null, so
	/// only categories with no IsVisible count as visible.
	/// </summary>
	private static List<CosmeticsCategory> Visible
		=> categories.Where(c => c.IsVisible == null || (lastPacket != null && c.IsVisible(lastPacket, lastGui))).ToList();

	public static void Register(CosmeticsCategory category)
	{
		// Remove-then-add keeps Id unique without throwing on a duplicate.
		categories.RemoveAll(c => c.Id == category.Id);
		categories.Add(category);
		categories.Sort((a, b) => a.SortOrder != b.SortOrder
			? a.SortOrder.CompareTo(b.SortOrder)
			: string.CompareOrdinal(a.Id, b.Id));
	}

	/// <summary>Sorted by SortOrder, then Id.</summary>
	public static IReadOnlyList<CosmeticsCategory> All => categories;

	public static CosmeticsCategory? Active
	{
		get
		{
			// The Active getter never clears activeId. If a hidden category becomes visible again
			// later, it becomes active again.
			var visible = Visible;
			if (activeId != null)
			{
				var found = visible.FirstOrDefault(c => c.Id == activeId);
				if (found != null) return found;
			}
			// Falls back to the first visible category, and returns null when nothing is visible.
			return visible.Count > 0 ? visible[0] : null;
		}
	}

	public static void DrawTabIcon(Context ctx, double cx, double cy, double size, object color)
	{
		var active = Active;
		if (active?.DrawIcon != null) active.DrawIcon(ctx, cx, cy, size, color);
		else PetsTabDrawing.DrawIcon(ctx, cx, cy, size, color);
	}

	public static void DrawContent(Context ctx, double x, double y, double w, double h, object? packetObj, object? guiObj)
	{
		// remembered for the visibility checks the click/wheel handlers go through
		lastPacket = packetObj;
		lastGui = guiObj;
		// With a single visible category there is no strip, so the content gets the full width
		// (stripW = 0).
		double stripW = ShowStrip ? StripWidth : 0;
		if (ShowStrip) DrawStrip(ctx, x, y, h, packetObj, guiObj);
		// content area net of the strip
		Active?.DrawContent?.Invoke(ctx, x + stripW, y, w - stripW, h, packetObj, guiObj);
	}

	public static void OnMouseDown(double localX, double localY, object? packetObj, object? guiObj)
	{
		double stripW = ShowStrip ? StripWidth : 0;
		// The click goes to the content handler shifted left by the strip width, matching the x
		// offset used in DrawContent.
		if (ShowStrip && localX < stripW) StripMouseDown(localX, localY, guiObj);
		else Active?.OnMouseDown?.Invoke(localX - stripW, localY, packetObj, guiObj);
	}

	public static void OnMouseWheel(float delta, object? packetObj, object? guiObj)
		=> Active?.OnMouseWheel?.Invoke(delta, packetObj, guiObj);

	private static string Label(CosmeticsCategory cat)
	{
		string s = !string.IsNullOrEmpty(cat.LangKey) ? Lang.Get(cat.LangKey) : "";
		// Lang.Get hands the key back unchanged when it has no entry, so that result is treated as
		// missing too.
		if (string.IsNullOrEmpty(s) || s == cat.LangKey) s = cat.FallbackLabel;
		return s;
	}

	// strip hit-test regions, recomputed on every strip draw
	private struct StripRegion { public double X, Y, W, H; public string Id; }
	private static readonly List<StripRegion> stripRegions = new();
	private static double stripX, stripY;
	// data captured at draw time, used by the visibility checks
	private static object? lastPacket, lastGui;

	private static void DrawStrip(Context ctx, double x, double y, double h, object? packetObj, object? guiObj)
	{
		// Regions are rebuilt on every draw, so clicks always hit-test against the rows as they
		// were last drawn.
		stripRegions.Clear();
		stripX = x; stripY = y;
		double sw = StripWidth;
		var active = Active;
		var gui = guiObj as PlayerProfileGui;

		// panel + divider line, so the strip reads as its own rail rather than just more space in the content area
		ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.55).Apply(ctx);
		ctx.Rectangle(x, y, sw, h); ctx.Fill();
		ArcanumGuiTheme.BorderSubtle.Apply(ctx); ctx.LineWidth = 1;
		// The line is drawn half a pixel inside the edge so a 1px stroke covers one whole pixel
		// column instead of blurring over two.
		ctx.MoveTo(x + sw - 0.5, y); ctx.LineTo(x + sw - 0.5, y + h); ctx.Stroke();

		// zoomed icon centred horizontally, label under it - reads as "click to switch" without needing separate chrome
		double icon = GuiElement.scaled(21);
		double lblOff = GuiElement.scaled(5);
		double lblH = GuiElement.scaled(9);
		// Example: at scale 1, icon 21 + label 9 + two 5px offsets gives a 40px row. Rows then
		// step by 44px once the 4px gap is added.
		double rowH = icon + lblH + lblOff * 2;
		double gap = GuiElement.scaled(4);
		double cy = y + GuiElement.scaled(8);
		var visible = Visible;
		foreach (var cat in visible)
		{
			// This compares by Id as well as by reference, because Active resolves through a fresh
			// Visible list on every access.
			bool isActive = cat == active || cat.Id == active?.Id;
			double cx = x + sw / 2, rowY = cy;
			double cyIcon = rowY + lblOff + icon / 2;
			// HoverRow also registers the hover bounds, so it only runs for rows that can actually
			// be hovered.
			bool hover = !isActive && gui != null && visible.Count > 1 && HoverRow(gui, x, rowY, sw, rowH);
			if (hover)
			{
				new RGBA(1, 1, 1, 0.06).Apply(ctx);
				RoundedRect(ctx, x + GuiElement.scaled(2), rowY, sw - GuiElement.scaled(4), rowH, GuiElement.scaled(3));
				ctx.Fill();
			}
			if (isActive)
			{
				ArcanumGuiTheme.AccentSoft.WithAlpha(0.3).Apply(ctx);
				RoundedRect(ctx, x + GuiElement.scaled(2), rowY, sw - GuiElement.scaled(4), rowH, GuiElement.scaled(3));
				ctx.Fill();
				ArcanumGuiTheme.Accent.Apply(ctx);
				ctx.Rectangle(x, rowY + GuiElement.scaled(4), GuiElement.scaled(2), rowH - GuiElement.scaled(8));
				ctx.Fill();
			}
			object iconColor = isActive
				? ArcanumGuiTheme.Accent
				: hover ? ArcanumGuiTheme.TextPrimary : ArcanumGuiTheme.TextSecondary;
			if (cat.DrawIcon != null) cat.DrawIcon(ctx, cx, cyIcon, icon, iconColor);
			else PetsTabDrawing.DrawIcon(ctx, cx, cyIcon, icon, iconColor);
			string label = Label(cat);
			if (!string.IsNullOrEmpty(label))
			{
				ctx.SelectFontFace("sans-serif", FontSlant.Normal, isActive ? FontWeight.Bold : FontWeight.Normal);
				ctx.SetFontSize(GuiElement.scaled(8));
				// Trims one character at a time until the label fits in the strip minus 6px of
				// padding. It always keeps at least one character.
				while (label.Length > 1 && ctx.TextExtents(label).Width > sw - GuiElement.scaled(6))
					label = label[..^1];
				var te = ctx.TextExtents(label);
				(isActive ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.TextSecondary).Apply(ctx);
				// Subtracting XBearing centres the ink rather than the text origin. The baseline
				// sits at the bottom of the label band.
				ctx.MoveTo(cx - te.Width / 2 - te.XBearing, rowY + lblOff + icon + lblH);
				ctx.ShowText(label);
			}
			stripRegions.Add(new StripRegion { X = x, Y = rowY, W = sw, H = rowH, Id = cat.Id });
			cy = rowY + rowH + gap;
		}
	}

	// registers the row as a custom hover region on the gui and reports whether the mouse is over it
	private static bool HoverRow(PlayerProfileGui gui, double x, double y, double w, double h)
	{
		gui.AddCustomHoverBounds(x, y, w, h);
		return gui.IsHovering(x, y, w, h);
	}

	private static void RoundedRect(Context ctx, double x, double y, double w, double h, double r)
	{
		ctx.NewPath();
		// The arcs go clockwise starting at the top-right, and Cairo fills in the straight edges
		// between them.
		ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
		ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
		ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
		ctx.Arc(x + r, y + r, r, Math.PI, Math.PI * 1.5);
		ctx.ClosePath();
	}

	private static void StripMouseDown(double localX, double localY, object? guiObj)
	{
		// the regions were recorded relative to the strip origin used at draw time, so shift the click into that space
		double screenX = localX + stripX, screenY = localY + stripY;
		foreach (var r in stripRegions)
			if (screenX >= r.X && screenX <= r.X + r.W && screenY >= r.Y && screenY <= r.Y + r.H)
			{
				// Only the chosen id is stored here. The next recompose redraws the strip and the
				// content for it.
				activeId = r.Id;
				(guiObj as PlayerProfileGui)?.RequestRecompose();
				break;
			}
	}
}
