/*
 * Claims are edited in a dialog that pairs a chunk map with a tabbed side panel, and it mirrors
 * the latest ClaimViewPacket on the client. Every claim change goes to the server as a packet
 * through ClaimsClient, and the replies come back through OnView and OnResult. Camera moves are
 * debounced into one view request that carries the centre, a radius and the focused claim. Each
 * incoming view rebuilds the chunk-to-claim and keep-away lookups, which drive painting, hover
 * text and which cells can be selected. The panel is rebuilt only when a signature of the shown
 * data changes, and typed drafts live in fields so a rebuild can restore them. Destructive buttons
 * need a second click, and client-side permission checks only decide which controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Dialogs;
using ArcanumLib.Gui.Map;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using LorroTra.Shared;

namespace LorroTra.Client;

/// <summary>
/// Multi-tab dialog (Area / Access / Settings / Plots), all actions via packets.
/// Uses the chunk-based shared map controls of ArcanumLib.Gui.Map.
/// Layout constant: admin-mode checkbox at (850,68) — next to budget line at (616,68, w=228).
/// </summary>
public partial class GuiDialogClaims : BrassDialog
{
    /// <summary>
    /// Layout in unscaled pixels: the map fills the left MapW×MapH area below the Top offset, and
    /// the side panel starts 16 px to its right at PanelX = 616, PanelW wide. Top is also reused as
    /// a 34 px vertical step between panel rows.
    /// </summary>
    const int MapW = 600, MapH = 560, Top = 34, PanelX = MapW + 16, PanelW = 384;
    /// <summary>
    /// Element keys for the controls that are looked up again after composing: the chunk grid, the
    /// selection-count text and the hover readout.
    /// </summary>
    const string KeyMap = "map", KeySelCount = "selcount", KeyHover = "hover";

    /// Text inputs whose focus means the player is typing.
    private static readonly string[] TextKeys = ["newname", "rename", "plotname", "days", "price"];

    /// <summary>
    /// Fill colours per relation of a claim to the viewer, picked by ColorOf; ColLimit is only used
    /// for the distance-limit square, with its alpha replaced by .7 when drawn.
    /// </summary>
    static readonly RGBA ColOwn = RGBA.From(111, 194, 78, 1);
    static readonly RGBA ColManaged = RGBA.From(78, 156, 214, 1);
    static readonly RGBA ColMember = RGBA.From(230, 200, 74, 1);
    static readonly RGBA ColForeign = RGBA.From(208, 85, 69, 1);
    static readonly RGBA ColPlot = RGBA.From(180, 124, 232, 1);
    static readonly RGBA ColLimit = RGBA.From(240, 240, 230, 1);

    /// <summary>
    /// Lang key shown while an action is waiting for the server's answer.
    /// </summary>
    protected override string? PendingLangKey => "lorrotra:pending";
    /// <summary>
    /// While open, the dialog takes every key and mouse event, so OnKeyDown sees all keys and must
    /// mark them handled itself.
    /// </summary>
    public override bool CaptureAllInputs() => IsOpened();

    /// <summary>
    /// Packet channel to the server; it also supplies the terrain the grid paints under the claims.
    /// </summary>
    private readonly ClaimsClient client;

    public GuiDialogClaims(ICoreClientAPI capi, ClaimsClient client) : base(capi) { this.client = client; }

    /// <summary>
    /// Every lang lookup goes through here, so all keys are resolved in the lorrotra domain; args
    /// fill the placeholders of the entry.
    /// </summary>
    private static string T(string key, params object[] args) => Lang.Get("lorrotra:" + key, args);

    /// <summary>
    /// True while any of the five draft text inputs has focus; OnKeyDown uses it so the dialog
    /// hotkey typed into a name field does not close the dialog.
    /// </summary>
    public bool IsTyping => TextKeys.Any(k =>
        SingleComposer?.GetArcanumTextInput(k)?.HasFocus == true);

    // ---- model ----
    private ClaimViewPacket? view;
    /// <summary>
    /// Id of the claim the panel edits; null means none. It is sent as FocusClaimId with every view
    /// request and is the default ClaimId of every action.
    /// </summary>
    private string? activeId;
    /// <summary>
    /// Chunk keys (ChunkMath.Key) of the map selection; kept outside the grid so it survives
    /// recomposes and is pushed back into each new grid.
    /// </summary>
    readonly HashSet<long> selection = new();
    /// chunk → owning claim, from every claim in view (Area-tab hover info)
    readonly Dictionary<long, ClaimView> ownerOf = new();
    /// <summary>
    /// Chunk → claim for cells inside a claim's keep-away ring but not owned by any claim; rebuilt
    /// in OnView and used for selectability and the "too close" hover text.
    /// </summary>
    readonly Dictionary<long, ClaimView> keepAway = new();

    // ---- camera (shared map controls — chunk grid) ----
    int zoom = 16, centerX, centerZ;
    /// <summary>
    /// Set after the first open so later opens keep the camera where the player left it instead of
    /// jumping back to their position.
    /// </summary>
    bool centered;
    /// <summary>
    /// Handle of the pending debounced view request; 0 means nothing is scheduled.
    /// </summary>
    long viewRequestCallback;

    /// Coalesced: a drag or a zoom click crosses many cells, so the server is only
    /// asked for the settled view, 180 ms later.
    private void RequestViewSoon()
    {
        // Cancelling the previous callback restarts the 180 ms wait, so a stream of camera changes
        // produces one request after the last one.
        if (viewRequestCallback != 0) capi.Event.UnregisterCallback(viewRequestCallback);
        // The callback runs on the client's event loop after the delay, not immediately.
        viewRequestCallback = capi.Event.RegisterCallback(_ =>
        {
            // Cleared first so a later RequestViewSoon does not try to unregister a callback that
            // has already run.
            viewRequestCallback = 0;
            // The dialog may have been closed during the wait; then no request is sent.
            if (IsOpened()) RequestView();
        }, 180);
    }

    // ---- tabs & drafts ----
    int tab;
    /// <summary>
    /// Signature of the data the panel was last built from; OnView compares against it to decide
    /// between a full recompose and a repaint.
    /// </summary>
    string panelSignature = "";
    // drafts surviving recomposes (refreshes arrive first — the field is recreated empty)
    string newName = "", renameText = "", addName = "", transferName = "", tenantName = "";
    /// <summary>
    /// daysText starts at "7" and is turned into a number only when sent, through Days().
    /// </summary>
    string daysText = "7", priceText = "";           // lease days / lease price
    /// <summary>
    /// Claim id whose name renameText was loaded from; when the active claim changes, the rename
    /// draft is reset to the new claim's name.
    /// </summary>
    string? renameFor;
    string? selMemberUid, selPlotId, selTenantUid;
    /// <summary>
    /// Edit drafts for the selected member: access level, capability flags and the trusted flag,
    /// loaded when a member is clicked and sent by OnSaveMember; showAdvanced opens the full access
    /// and capability editor.
    /// </summary>
    ClaimCaps editCaps; bool editTrusted, showAdvanced;
    AccessLevel editAccess = AccessLevel.Use;
    string plotName = "";
    string groupPick = "";                           // the group chosen in the Settings dropdown
    AccessLevel groupAccess = AccessLevel.Use;
    /// <summary>
    /// Claim whose keep-away ring is under the cursor; the grid is repainted only when this id
    /// changes.
    /// </summary>
    string? hoverBlockerId;                        // for the repaint guard
    string? resultBlockerId;                       // from a denied action's blocker id
    string status = "";
    bool statusOk = true;
    /// <summary>
    /// Key of the destructive button armed by its first click, with confirmUntil as the deadline in
    /// client elapsed milliseconds.
    /// </summary>
    string? confirmKey;
    long confirmUntil;   // second click on a destructive button

    // ---- derived ----
    ClaimView? Active => view?.Claims.FirstOrDefault(c => c.Id == activeId);
    /// <summary>
    /// Null before the first compose; every use is null-conditional for that reason.
    /// </summary>
    GuiElementChunkGrid? Grid => SingleComposer?.GetChunkGrid(KeyMap);

    // ==================================================================================
    //  Input
    // ==================================================================================

    public override void OnKeyDown(KeyEvent args)
    {
        // Escape is handled before the base class so it always closes the dialog, even while a
        // text input has focus.
        if (args.KeyCode == (int)GlKeys.Escape) { TryClose(); args.Handled = true; return; }
        // The base dialog gets the key first (for example a focused text input); if it consumes
        // it, the map does not move.
        base.OnKeyDown(args);
        // Stops a key that was typed into a field from also panning or zooming the map.
        if (args.Handled) return;

        // Arrow and zoom keys act on the grid; anything else checks the dialog hotkey.
        var g = Grid;
        // Arrow keys pan by one chunk and the grid's Z grows downward, so Up lowers CenterZ; plus
        // and minus step the zoom.
        switch ((GlKeys)args.KeyCode)
        {
            case GlKeys.Left:  g?.CenterOn(g.CenterX - 1, g.CenterZ); break;
            case GlKeys.Right: g?.CenterOn(g.CenterX + 1, g.CenterZ); break;
            case GlKeys.Up:    g?.CenterOn(g.CenterX, g.CenterZ - 1); break;
            case GlKeys.Down:  g?.CenterOn(g.CenterX, g.CenterZ + 1); break;
            // Both the keypad and the main-row plus/minus keys are accepted.
            case GlKeys.KeypadAdd: case GlKeys.Plus:       g?.Zoom(+1); break;
            case GlKeys.KeypadSubtract: case GlKeys.Minus: g?.Zoom(-1); break;
            // Any other key is swallowed, because the dialog captures all input; the dialog hotkey
            // toggles it closed unless the player is typing.
            default:
                if (!IsTyping && capi.Input.GetHotKeyByCode("lorrotra")
                        is { } hk && hk.DidPress(args, capi.World, capi.World.Player, true))
                    TryClose();
                // Returning here skips SyncFromGrid, as the camera has not moved.
                args.Handled = true;
                return;
        }
        // Pan and zoom changed the grid directly, so centre and zoom are copied back and a
        // debounced view request is scheduled.
        SyncFromGrid();
        args.Handled = true;
    }

    // ==================================================================================
    //  Composition
    // ==================================================================================

    public override void OnGuiOpened()
    {
        // Chunk coordinates come from flooring the block position divided by the chunk size, so
        // negative positions round toward negative infinity.
        var p = capi.World.Player.Entity.Pos;
        if (!centered) { centerX = (int)Math.Floor(p.X / ChunkMath.Size); centerZ = (int)Math.Floor(p.Z / ChunkMath.Size); centered = true; }
        // The panel is composed before any view has arrived; it shows the empty states until
        // OnView delivers data.
        Recompose();
        // Asks immediately rather than debounced, so the first view arrives without the 180 ms
        // wait.
        RequestView();
    }

    /// <summary>
    /// Closing cancels the debounced request so no packet is sent for a closed dialog, and closes
    /// any dropdown popup that is still open.
    /// </summary>
    public override void OnGuiClosed()
    {
        if (viewRequestCallback != 0) { capi.Event.UnregisterCallback(viewRequestCallback); viewRequestCallback = 0; }
        GuiDialogArcanumDropdown.CloseCurrent();
        base.OnGuiClosed();
    }

    /// <summary>
    /// Builds the request for the visible area; it is also attached to every action so the server
    /// can answer with an updated view.
    /// </summary>
    ClaimViewRequest CurrentView()
    {
        double cell = GuiElement.scaled(zoom);
        // Radius is half the larger map side in cells, rounded up, plus a margin of 2, capped at
        // 48. Example at scale 1 and zoom 16: 600/2/16 = 18.75 → 19 + 2 = 21 chunks.
        int radius = (int)Math.Ceiling(Math.Max(GuiElement.scaled(MapW), GuiElement.scaled(MapH)) / 2d / cell) + 2;
        return new ClaimViewRequest { CenterX = centerX, CenterZ = centerZ, Radius = Math.Min(radius, 48), FocusClaimId = activeId };
    }

    /// <summary>
    /// Sends at once; camera moves go through RequestViewSoon instead.
    /// </summary>
    void RequestView() => client.Send(CurrentView());

    // -------------------- incoming --------------------

    public void OnView(ClaimViewPacket p)
    {
        // The packet replaces the whole model; no data from earlier views is kept.
        view = p;
        // Full chunks overwrite (a later claim wins) while partial chunks only fill gaps, so a
        // cell fully held by one claim is never labelled with a claim that only covers part of it.
        ownerOf.Clear();
        foreach (var c in p.Claims) { foreach (long v in c.Chunks) ownerOf[v] = c; foreach (long v in c.Partial) ownerOf.TryAdd(v, c); }
        // Keep-away ring, derived from the chunk sets the packet already carries:
        // a ring of `gap` chunks around the whole claim, whatever its shape.
        keepAway.Clear();
        // Only claims with KeepAway set and a positive Gap produce a ring.
        foreach (var c in p.Claims.Where(c => c.KeepAway && c.Gap > 0))
        {
            // Each claim chunk stamps a (2·gap+1)² square around itself; the union of the squares
            // is the ring, whatever the claim's shape. Example: gap 2 gives a 5×5 square per
            // chunk.
            int g = c.Gap;
            foreach (long v in c.Chunks.Concat(c.Partial))
                for (int dx = -g; dx <= g; dx++)
                for (int dz = -g; dz <= g; dz++)
                {
                    // Neighbour key built from the decoded chunk coordinates shifted by dx, dz.
                    long k = ChunkMath.Key(ChunkMath.X(v) + dx, ChunkMath.Z(v) + dz);
                    // Cells owned by any claim in view stay out of the ring, and where rings
                    // overlap the first claim in packet order keeps the cell.
                    if (!ownerOf.ContainsKey(k)) keepAway.TryAdd(k, c);
                }
        }
        // a click on someone else's ground (server sends the focus) — follow it
        if (p.FocusClaimId != null && p.FocusClaimId != activeId) { activeId = p.FocusClaimId; selMemberUid = null; }
        // Active only looks in view.Claims, so the active id is dropped only when the claim is in
        // neither Claims nor the player's own list; a claim of their own that is off screen stays
        // active.
        if (activeId != null && Active == null && p.Mine.All(m => m.Id != activeId)) activeId = null;

        // A changed signature means the panel's content changed and needs a rebuild; otherwise
        // only the grid is repainted and the count text updated, so the text inputs are not
        // recreated on every view.
        var sig = PanelSignature();
        if (sig != panelSignature || SingleComposer == null)
            RequestRecompose();
        else
        {
            Grid?.MarkDirty();
            UpdateSelCount();
        }
    }

    /// <summary>
    /// The action result turns into the status line under the panel.
    /// </summary>
    public void OnResult(ClaimActionResult r)
    {
        // An empty lang key carries no message; the view is simply requested again and the status
        // line is left as it was.
        if (r.LangKey.Length == 0) { RequestView(); return; }
        // Result args travel as strings and are passed as the lang format arguments.
        status = T(r.LangKey, r.Args.Cast<object>().ToArray());
        statusOk = r.Ok;
        // A denied action may name the claim that blocked it; success clears the id.
        resultBlockerId = r.Ok ? null : r.BlockerId;
        // After area-changing successes the selection no longer matches the map, so it is cleared
        // both here and in the grid.
        if (r.Ok && r.LangKey is "ok-created" or "ok-added" or "ok-removed" or "ok-deleted" or "ok-converted")
        { selection.Clear(); Grid?.ClearSelection(); }
        // Once the selected member is gone (removed, or the player left), the member editor is
        // closed.
        if (r.Ok && r.LangKey is "ok-memberremoved" or "ok-left") selMemberUid = null;
        // The status font colour is set at compose time, so a new result needs a rebuild.
        RequestRecompose();
    }

    /// <summary>
    /// Flattens everything the panel shows into one string; any difference triggers a full
    /// recompose in OnView.
    /// </summary>
    string PanelSignature()
    {
        // Before the first view the signature is empty, which matches the initial panelSignature.
        if (view == null) return "";
        ClaimView? c = Active;
        // Budget, admin flag, the player's claim list and the online players are always included,
        // because the header and the player pickers show them.
        string s = $"{view.IsAdmin}{view.UsedChunks}/{view.MaxChunks}/{view.ClaimCount}/{view.MaxClaims}|" +
                   $"{string.Join(",", view.Mine.Select(m => m.Id + m.Name + m.Chunks))}|" +
                   $"{string.Join(",", view.OnlinePlayers)}";
        // Details of the active claim, its members and groups, and every plot in view with its
        // tenants are added only when a claim is active; with none active, changes to them do not
        // trigger a rebuild.
        if (c != null)
            s += $"|{c.Id}{c.Name}{c.OwnerName}{c.Relation}{c.MyCaps}{c.MyAccess}{c.TotalChunks}{c.ChunkAligned}{c.EveryoneUse}{c.EveryoneTraverse}{c.Everyone}" +
                 $"{string.Join(",", c.Members.Select(m => m.Uid + m.Access + m.Caps + m.Trusted + m.Online))}" +
                 $"{string.Join(",", c.Groups.Select(g => g.Id.ToString() + g.Access))}" +
                 $"{string.Join(",", view.Claims.Where(x => x.ParentId != null).Select(x => x.Id + x.Name + string.Join(";", x.Tenants.Select(t => t.Uid + t.Until + t.Price))))}";
        return s;
    }

    /// <summary>
    /// Rebuilds the whole dialog from the model and the drafts: map, header, tab strip, the chosen
    /// tab's content and the status line, in that order.
    /// </summary>
    protected override void BuildComposer()
    {
        // Autosized main dialog centred on screen; the sizes of the child elements determine its
        // extent.
        var bounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        GuiComposer c = BeginBrassDialog(capi.Gui.CreateCompo("lorrotra-main", bounds), T("title"), out ElementBounds clip);

        // The map and its controls come first, then the header above the panel.
        ComposeMap(c);
        ComposeHeader(c);

        // Every tab's content starts at y = 174, below the tab strip at y = 136.
        int ty = 174;
        c.AddArcanumTabStrip([T("tab-area"), T("tab-access"), T("tab-settings"), T("tab-plots")],
            tab, i => { tab = i; RequestRecompose(); }, ElementBounds.Fixed(PanelX, 136, PanelW, 28), "tabs");

        // Tab index 2, like any other value not matched, shows the Settings tab.
        switch (tab)
        {
            case 0: ComposeAreaTab(c, ty); break;
            case 1: ComposeAccessTab(c, ty); break;
            case 3: ComposePlotsTab(c, ty); break;
            default: ComposeSettingsTab(c, ty); break;
        }

        // A failed result and a non-empty success message each get their own tint; an empty status
        // keeps the default font.
        var statusFont = CairoFont.WhiteDetailText().WithFontSize(11);
        if (!statusOk) statusFont = statusFont.WithColor([1, 0.55, 0.45, 1]);
        else if (status.Length > 0) statusFont = statusFont.WithColor([0.65, 0.9, 0.5, 1]);
        c.AddDynamicText(status, statusFont, ElementBounds.Fixed(PanelX, 576, PanelW, 36), "status");

        // Composing creates the elements fresh, so the Grid and text-input lookups below only work
        // after this point.
        SingleComposer = c.EndChildElements().Compose();

        // restore drafts (inputs were recreated empty by the compose)
        SingleComposer.GetArcanumTextInput("newname")?.SetValue(newName);
        // Inputs that do not exist on the current tab return null and are skipped.
        SingleComposer.GetArcanumTextInput("rename")?.SetValue(renameText);
        SingleComposer.GetArcanumTextInput("plotname")?.SetValue(plotName);
        SingleComposer.GetArcanumTextInput("days")?.SetValue(daysText);
        SingleComposer.GetArcanumTextInput("price")?.SetValue(priceText);
        // The selection-count text is created empty in the Area tab and filled here.
        UpdateSelCount();
        // Stored after the build so the next OnView compares against the data this layout shows.
        panelSignature = PanelSignature();
    }

    // -------------------- header --------------------

    private void ComposeMap(GuiComposer c)
    {
        // The grid covers the whole map area below the header offset.
        var mapBounds = ElementBounds.Fixed(0, Top, MapW, MapH);
        // The setup callback hands the saved camera, selection and painters to the freshly created
        // grid.
        c.AddChunkGrid(mapBounds, g =>
        {
            g.Terrain = client.Terrain;
            g.CenterOn(centerX, centerZ);
            g.SetZoom(zoom);
            g.SetSelection(selection);
            // When the server says the player may not claim, selecting stays possible only for
            // someone with the Area capability on the active claim; with no view yet, or when
            // claiming is allowed, selection is on.
            g.SelectionEnabled = view?.CanClaim == false ? Active?.MyCaps.HasFlag(ClaimCaps.Area) ?? false : true;
            // Per-cell filter called by the grid; see Selectable.
            g.IsSelectable = Selectable;
            g.PaintOverlay = PaintClaims;
            g.PaintTop = PaintLimits;
            g.MarkerPos = () => capi.World.Player?.Entity?.Pos.XYZ;
            g.MarkerYaw = () => capi.World.Player?.Entity?.Pos.Yaw ?? 0f;
            // The grid's selection is copied into the dialog field. Only the Area tab is rebuilt,
            // since its buttons depend on how many selected cells are free or owned.
            g.SelectionChanged += () => { selection.Clear(); selection.UnionWith(g.Selection); UpdateSelCount();
                if (tab == 0) RequestRecompose(); };
            // Drag or zoom inside the grid updates the saved camera; the server request is
            // debounced.
            g.ViewChanged += () => { centerX = g.CenterX; centerZ = g.CenterZ; zoom = g.CellPx; RequestViewSoon(); };
            g.CellClicked += OnCellClicked;
            g.HoverChanged += OnHover;
        }, KeyMap);

        // zoom / home / hover readout, under the map
        int by = MapH + Top + 8;
        // The row of buttons sits 8 px below the map.
        var zoomOutBounds = ElementBounds.Fixed(0, by, 34, 28);
        c.AddArcanumButton("−", () => { Grid?.Zoom(-1); SyncFromGrid(); return true; }, zoomOutBounds, key: "zoomout")
         .AddTooltip(zoomOutBounds, T("tip-zoom"));
        c.AddArcanumButton("+", () => { Grid?.Zoom(+1); SyncFromGrid(); return true; }, ElementBounds.Fixed(38, by, 34, 28), key: "zoomin");
        c.AddArcanumButton(T("btn-home"), OnHome, ElementBounds.Fixed(78, by, 110, 28), key: "home");
        // Clearing the selection resets both the field and the grid, which the grid does not
        // report back through SelectionChanged here, so the count is updated directly.
        c.AddArcanumButton(T("btn-clearsel"), () => { selection.Clear(); Grid?.ClearSelection(); UpdateSelCount();
            if (tab == 0) RequestRecompose(); return true; }, ElementBounds.Fixed(194, by, 150, 28), ArcanumButtonStyle.Secondary, "clearsel");
        c.AddDynamicText("", CairoFont.WhiteDetailText().WithFontSize(11),
            ElementBounds.Fixed(354, by - 1, 246, 30), KeyHover);
        // The neighbour-borders toggle exists only when the map layer is present and the server
        // allows it.
        bool borders = ClaimsMapLayer.Find(capi)?.ServerAllows == true;
        // The help text is narrowed to 404 px when the toggle is shown, so both fit on the row.
        c.AddDynamicText(T("map-help"), CairoFont.WhiteDetailText().WithFontSize(10),
            ElementBounds.Fixed(0, by + Top, borders ? 404 : MapW, 16), "help");

        // toggle for the neighbour-borders map layer
        if (borders)
        {
            // The toggle reflects the layer's current visibility and writes changes straight to
            // the layer.
            var bordersBounds = ElementBounds.Fixed(410, by + 32, 190, 20);
            c.AddArcanumCheckbox(T("mapborders-toggle"), ClaimsMapLayer.IsVisible(capi),
                 on => ClaimsMapLayer.SetVisible(capi, on), bordersBounds, "mapborders")
             .AddTooltip(bordersBounds, T("tip-mapborders"));
        }
    }

    /// Called when the neighbour-borders layer is toggled outside this dialog.
    public void OnBordersToggled() => RequestRecompose();

    /// The grid's own controls have moved the camera; pick up the new centre and zoom.
    void SyncFromGrid()
    {
        // Nothing to sync before the grid exists.
        var g = Grid;
        if (g == null) return;
        // CellPx is the zoom, as cell size in pixels.
        centerX = g.CenterX; centerZ = g.CenterZ; zoom = g.CellPx;
        RequestViewSoon();
    }

    /// <summary>
    /// Re-centres on the player's current chunk, not on where the dialog was first opened.
    /// </summary>
    bool OnHome()
    {
        // Same floor division as on open, so negative coordinates map to the correct chunk.
        var p = capi.World.Player.Entity.Pos;
        centerX = (int)Math.Floor(p.X / ChunkMath.Size); centerZ = (int)Math.Floor(p.Z / ChunkMath.Size);
        Grid?.CenterOn(centerX, centerZ);
        RequestViewSoon();
        return true;
    }

    /// <summary>
    /// Header: claim picker, admin toggle for staff, budget line, and a two-line summary of the
    /// active claim.
    /// </summary>
    void ComposeHeader(GuiComposer c)
    {
        // With no view yet the picker holds only the placeholder.
        var claims = view?.Mine ?? [];
        // Index 0 is a placeholder with an empty id, shown when no claim is active.
        var ids = new List<string> { "" };
        var names = new List<string> { T("pick-claim") };
        // Each entry is marked with one symbol for owned, another for managed and a third for any
        // other relation; claims the player does not own also show the owner, and every entry
        // shows its chunk count.
        foreach (var m in claims)
        { ids.Add(m.Id); names.Add((m.Relation == ClaimRelation.Owner ? "★ " : m.Relation == ClaimRelation.Manager ? "⚙ " : "✓ ") + m.Name +
               (m.Relation == ClaimRelation.Owner ? "" : " — " + T("pick-managed", m.OwnerName)) + $" ({m.Chunks})"); }
        ClaimView? a = Active;
        // An active claim that is not one of the player's (for example picked by clicking foreign
        // ground) is appended so the dropdown can show it.
        if (a != null && !ids.Contains(a.Id)) { ids.Add(a.Id); names.Add($"{a.Name} — {a.OwnerName}"); }
        // IndexOf yields -1 for an unknown id, which falls back to the placeholder at 0.
        int cur = Math.Max(0, ids.IndexOf(activeId ?? ""));

        // Selecting an entry also centres the map on it when it is one of the player's claims.
        c.AddArcanumDropdown(ids.ToArray(), names.ToArray(), cur, (v, on) =>
        {
            // The callback also fires for deselection; only a selected value acts.
            if (!on) return;
            // an empty value is the placeholder entry, not a claim
            SelectClaim(v.Length == 0 ? null : v, true);
        }, ElementBounds.Fixed(PanelX, 34, PanelW, 28), CairoFont.WhiteSmallText(), "claimpick", BrassTheme.Palette);

        // Only staff see the admin-mode checkbox; toggling sends an AdminMode action with the
        // current view, and the server's reply updates IsAdmin.
        if (view?.IsStaff == true)
        {
            // Placed at x 850, right of the budget line, which is narrowed to 228 px for staff to
            // leave room.
            var am = ElementBounds.Fixed(850, 68, 150, 20);
            c.AddArcanumCheckbox(T("admin-mode"), view.IsAdmin, on => client.Send(new ClaimAction
            { Kind = ClaimActionKind.AdminMode, Use = on, ClaimId = activeId, View = CurrentView() }), am, "adminmode")
             .AddTooltip(am, T("tip-admin-mode"));
        }
        if (view != null)
        {
            // Very large limits are shown as the infinity sign: 100 000 or more chunks, 99 999 or
            // more claims.
            string budget = T("budget", view.UsedChunks, view.MaxChunks >= 100_000 ? "∞" : view.MaxChunks.ToString(),
                view.ClaimCount, view.MaxClaims >= 99_999 ? "∞" : view.MaxClaims.ToString());
            // AddFitText shrinks or truncates the line to keep it on one row.
            AddFitText(c, budget, ElementBounds.Fixed(PanelX, 68, view.IsStaff ? 228 : PanelW, 20), 14, BrassTheme.Palette.TextPrimary);
        }

        // With no active claim the summary becomes a single hint line.
        if (a == null)
        {
            AddFitText(c, T("no-active"), ElementBounds.Fixed(PanelX, 92, PanelW, 18), 11, BrassTheme.Palette.TextSecondary);
            return;
        }
        // A claim not aligned to chunks but with area is summarised in blocks; otherwise in
        // chunks.
        string line = (!a.ChunkAligned && (a.Chunks.Count + a.Partial.Count + a.Rects.Count) > 0)
            ? T("active-line-blocks", a.Name, a.OwnerName, a.AreaBlocks)
            : T("active-line", a.Name, a.OwnerName, a.TotalChunks);
        // A plot names its city; a city with plots shows how many.
        if (a.ParentId != null) line += " · " + T("in-city", a.ParentName);
        else if (a.PlotCount > 0) line += " · " + T("plot-count", a.PlotCount);
        AddFitText(c, line, ElementBounds.Fixed(PanelX, 92, PanelW, 18), 12, BrassTheme.Palette.TextPrimary);
        AddFitText(c, RoleLine(a), ElementBounds.Fixed(PanelX, 113, PanelW, 18), 11, BrassTheme.Palette.TextSecondary);
    }

    /// <summary>
    /// Draws one line of text in the bounds: shrinks the font in 5 % steps down to 70 % of the
    /// requested size, then cuts characters and adds an ellipsis if it still does not fit.
    /// </summary>
    private static void AddFitText(GuiComposer c, string text, ElementBounds bounds, double size, RGBA color)
    {
        // Static custom draw runs when the element is rendered, so measuring uses the real context
        // and scaling.
        c.AddStaticCustomDraw(bounds, (ctx, _, bb) =>
        {
            // Inner width of the bounds is the limit the text must fit.
            double width = bb.InnerWidth;
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            double points = GuiElement.scaled(size);
            ctx.SetFontSize(points);
            string shown = text;
            // Shrinking stops once the text fits or the size drops to 70 %. Example: size 14 at
            // scale 1 stops at or just below 9.8 points.
            while (GlyphText.Extents(ctx, shown).Width > width &&
                   points > GuiElement.scaled(size * .7))
            {
                // Each step takes off 5 % of the current size.
                points *= .95;
                ctx.SetFontSize(points);
            }
            // Still too wide at the minimum size, so it is cut instead.
            if (GlyphText.Extents(ctx, shown).Width > width)
            {
                // Characters are removed from the end until text plus ellipsis fits; at least one
                // character is kept.
                while (shown.Length > 1 && GlyphText.Extents(ctx, shown + "…").Width > width)
                    shown = shown[..^1];
                shown += "…";
            }
            // "Ag" gives a height spanning ascender and descender, used for vertical centring
            // independent of the actual text.
            var ext = GlyphText.Extents(ctx, "Ag");
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // Baseline = top + half the spare height − YBearing, which centres the glyph box in
            // the bounds.
            ctx.MoveTo(bb.drawX, bb.drawY + (bb.InnerHeight - ext.Height) / 2 - ext.YBearing);
            GlyphText.Show(ctx, shown);
        });
    }

    /// <summary>
    /// Draws wrapped text in the bounds: shrinks the font in 6 % steps down to 70 % until all lines
    /// fit, then cuts lines that still do not fit and ends the last visible one with an ellipsis.
    /// </summary>
    private static GuiComposer AddWrapText(GuiComposer c, string text,
        ElementBounds bounds, double size, RGBA color)
    {
        return c.AddStaticCustomDraw(bounds, (ctx, _, bb) =>
        {
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            double points = GuiElement.scaled(size);
            List<string> lines;
            double height;
            // Every size step re-wraps the text, since the line breaks depend on the font size.
            while (true)
            {
                ctx.SetFontSize(points);
                height = ctx.FontExtents.Height;
                lines = Wrap(ctx, text, bb.InnerWidth);
                // One pixel of slack absorbs rounding; the loop also stops at the 70 % floor.
                if (lines.Count * height <= bb.InnerHeight + 1 ||
                    points <= GuiElement.scaled(size * .7)) break;
                points *= .94;
            }
            // Number of whole lines that fit, never less than one, so something is always drawn.
            int visible = Math.Max(1, (int)((bb.InnerHeight + 1) / height));
            // Lines past the visible count are dropped.
            if (lines.Count > visible)
            {
                lines = [.. lines.Take(visible)];
                // Trailing spaces are removed before the ellipsis so it sits against the last
                // word.
                lines[^1] = lines[^1].TrimEnd() + "…";
            }
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // Lines start at the top plus the ascent and are spaced by the font's line height.
            double ascent = ctx.FontExtents.Ascent;
            for (int i = 0; i < lines.Count; i++)
            {
                // Each line starts at the left edge; there is no alignment other than left.
                ctx.MoveTo(bb.drawX, bb.drawY + ascent + i * height);
                GlyphText.Show(ctx, lines[i]);
            }
        });
    }

    /// <summary>
    /// Greedy word wrap: words are added to a line while the measured advance stays within the
    /// width.
    /// </summary>
    private static List<string> Wrap(Context ctx, string text, double width)
    {
        var lines = new List<string>();
        // Explicit newlines always start a new line; empty source lines yield empty output lines.
        foreach (string source in text.Split('\n'))
        {
            string line = "";
            // Words are split on single spaces, so consecutive spaces produce empty words that are
            // kept.
            foreach (string word in source.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                // A word is only moved to a new line when the current line has content, so a
                // single word wider than the width stays on a line of its own.
                if (line.Length > 0 &&
                    GlyphText.Extents(ctx, next).XAdvance > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = next;
            }
            // The last partial line of each source line is always added.
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Describes the viewer's own role on the claim, checked in order: owner, admin mode, no
    /// relation, then the role template matching their access and capabilities.
    /// </summary>
    string RoleLine(ClaimView a)
    {
        // Owner is checked before admin mode, so an admin looking at their own claim still reads
        // as owner.
        if (a.Relation == ClaimRelation.Owner) return T("role-owner");
        if (view?.IsAdmin == true) return T("role-admin");
        if (a.Relation == ClaimRelation.Foreign) return T("role-none");
        // Roles.From maps the access/capability pair to a template, or Custom when none matches.
        var role = Roles.From(a.MyAccess, a.MyCaps);
        return role == ClaimRole.Custom
            ? T("role-you-custom", AccessText(a.MyAccess), CapsText(a.MyCaps))
            : T("role-you", RoleName(role));
    }

    /// Lang key suffix per role template.
    private static string RoleKey(ClaimRole r) => r switch
    {
        ClaimRole.Guest => "guest", ClaimRole.Resident => "resident", ClaimRole.Manager => "manager",
        ClaimRole.CoOwner => "coowner", _ => "custom"
    };
    /// <summary>
    /// Manager uses a separate name key, while its tooltip and description keys still come from
    /// RoleKey.
    /// </summary>
    private static string RoleName(ClaimRole r) =>
        r == ClaimRole.Manager ? T("role-manager-n") : T("role-" + RoleKey(r));

    /// <summary>
    /// Role text for a member row: template name, or access and capabilities spelled out when they
    /// match no template.
    /// </summary>
    private static string MemberRoleText(MemberView m)
    {
        // A member with neither access nor capabilities is listed as neighbour if trusted,
        // otherwise as the lowest access level.
        if (m.Access == AccessLevel.None && m.Caps == ClaimCaps.None)
            return m.Trusted ? T("role-neighbour") : AccessText(AccessLevel.None);
        // Any other combination goes through the role templates.
        var role = Roles.From(m.Access, m.Caps);
        return role != ClaimRole.Custom
            ? RoleName(role)
            : AccessText(m.Access) + " · ⚙ " + CapsText(m.Caps);
    }

    /// A player picker built from the online list sent with the view packet.
    void AddPlayerPicker(GuiComposer c, ElementBounds b, string key, string current,
        Action<string> set, IEnumerable<string>? exclude = null)
    {
        // Names are compared without case, so an excluded name matches however the online list
        // spells it.
        var skip = new HashSet<string>(exclude ?? [], StringComparer.OrdinalIgnoreCase);
        var names = (view?.OnlinePlayers ?? []).Where(n => !skip.Contains(n)).ToList();
        // With nobody left to pick, a hint is drawn and the draft is cleared, so buttons that
        // require a name become disabled.
        if (names.Count == 0)
        {
            AddWrapText(c, T("nobody-online"), b, 11,
                BrassTheme.Palette.TextSecondary);
            set("");
            return;
        }
        // A draft that is no longer in the list is replaced by the first name, and the new value
        // is written back through set.
        if (!names.Contains(current)) { current = names[0]; set(current); }
        // Ids and labels are the same names.
        c.AddArcanumDropdown(names.ToArray(), names.ToArray(), Math.Max(0, names.IndexOf(current)),
            (v, on) => { if (on) set(v); }, b, CairoFont.WhiteSmallText(), key, BrassTheme.Palette);
    }

    /// <summary>
    /// Cuts names longer than max to max−1 characters plus an ellipsis. Example: a 25-character
    /// name with max 18 becomes its first 17 characters, trailing spaces trimmed, then "…".
    /// </summary>
    static string Short(string name, int max = 18) => name.Length <= max ? name : name[..(max - 1)].TrimEnd() + "…";

    // ---- Area tab ----
    private void ComposeAreaTab(GuiComposer c, int y)
    {
        // Area tab: selection count, create/add/remove actions for the selection, buttons for the
        // active claim, and the legend.
        ClaimView? a  = Active;
        RGBA sub = BrassTheme.Palette.TextSecondary;
        // Placeholder for the selection count, filled in by UpdateSelCount after composing.
        c.AddDynamicText("", CairoFont.WhiteSmallText(), ElementBounds.Fixed(PanelX, y, PanelW, 20), KeySelCount);
        y += 24;

        // Area edits on the active claim need the Area capability, a chunk-aligned claim and a
        // top-level claim (not a plot).
        bool canArea = a != null && a.MyCaps.HasFlag(ClaimCaps.Area) && a.ChunkAligned && a.ParentId == null;
        // over counts selected chunks that no claim in view owns; owned counts those belonging to
        // the active claim. Chunks of other claims count toward neither.
        int over = selection.Count(k => !ownerOf.ContainsKey(k));
        int owned = a == null ? 0 : selection.Count(k => ownerOf.TryGetValue(k, out var o) && o.Id == a.Id);

        // With nothing selected, hints about the distance limit and the gap to other claims are
        // shown, each only when the server sets it.
        if (selection.Count == 0)
        {
            string hint = T("hint-select");
            // MaxDistance and ForeignGap of 0 mean no such limit, so their hints are left out.
            if (view != null && view.MaxDistance > 0) hint += " " + T("hint-distance", view.MaxDistance);
            if (view != null && view.ForeignGap > 0) hint += " " + T("hint-gap", view.ForeignGap);
            AddWrapText(c, hint, ElementBounds.Fixed(PanelX, y, PanelW, 64), 11, sub);
            y += 70;
        }
        else
        {
            // create (new claim from the selection)
            if (over > 0 && view?.CanClaim == true)
            {
                // Name field and create button for a new claim, shown only when free chunks are
                // selected and the server allows claiming.
                var nameBounds = ElementBounds.Fixed(PanelX, y, PanelW, 28);
                c.AddArcanumTextInput(nameBounds,
                        s => newName = s, CairoFont.WhiteSmallText(), "newname", 40).AddTooltip(nameBounds, T("newname-label"));
                y += 32;
                var createBounds = ElementBounds.Fixed(PanelX, y, PanelW, 32);
                c.AddArcanumButton(T("btn-create-n", over), OnCreate, createBounds, ArcanumButtonStyle.Primary, "create").AddTooltip(createBounds, T("tip-create"));
                y += 38;
            }
            // area ops on the active claim
            if (canArea && over > 0)
            { var addBounds = ElementBounds.Fixed(PanelX, y, PanelW, 30);
              // The button label names the active claim, shortened, and the number of free chunks
              // it would add.
              c.AddArcanumButton(T("btn-add-n", Short(a!.Name), over), () => SendChunks(ClaimActionKind.AddChunks), addBounds, key: "addchunks").AddTooltip(addBounds, T("tip-add")); y += 36; }
            // Removing is offered only for selected chunks that already belong to the active
            // claim.
            if (canArea && owned > 0)
            { var removeBounds = ElementBounds.Fixed(PanelX, y, PanelW, 30);
              c.AddArcanumButton(T("btn-remove-n", Short(a!.Name), owned), () => SendChunks(ClaimActionKind.RemoveChunks), removeBounds, ArcanumButtonStyle.Destructive, "remchunks").AddTooltip(removeBounds, T("tip-remove")); y += 36; }
            // A selection made only of other claims' chunks offers no action, only a hint.
            if (over == 0 && owned == 0)
            { AddWrapText(c, T("hint-nothing"), ElementBounds.Fixed(PanelX, y, PanelW, 32), 11, sub); y += 36; }
        }

        // Buttons that act on the active claim, shown whether or not anything is selected.
        if (a != null)
        {
            int rowW = 189;
            // Select-whole-claim only works on chunk-aligned claims; without it the goto button
            // moves to the left edge.
            if (a.ChunkAligned)
                c.AddArcanumButton(T("btn-selectclaim"), OnSelectWholeClaim, ElementBounds.Fixed(PanelX, y, rowW, 26), ArcanumButtonStyle.Secondary, "selclaim");
            // The goto button moves right only when the select button occupies the left half of
            // the row.
            c.AddArcanumButton(T("btn-goto"), OnGotoClaim, ElementBounds.Fixed(a.ChunkAligned ? PanelX + rowW + 6 : PanelX, y, rowW, 26), ArcanumButtonStyle.Secondary, "goto");
            y += 32;
            // Plots get a hint; a claim not aligned to chunks gets a hint and, for its owner or an
            // admin, a convert button that needs confirming.
            if (a.ParentId != null)
            { AddWrapText(c, T("plot-area-hint"), ElementBounds.Fixed(PanelX, y, PanelW, 32), 11, sub); y += 36; }
            else if (!a.ChunkAligned)
            {
                AddWrapText(c, T("notaligned"), ElementBounds.Fixed(PanelX, y, PanelW, 32), 11, sub);
                y += Top;
                // Convert is destructive and goes through the two-click confirm.
                if (a.Relation == ClaimRelation.Owner || view?.IsAdmin == true)
                { c.AddArcanumButton(Confirming("convert") ? T("confirm") : T("btn-convert"), () => Confirm("convert",
                    () => Send(ClaimActionKind.ConvertToChunks)), ElementBounds.Fixed(PanelX, y, PanelW, 28), key: "convert"); y += Top; }
            }
        }
        // The legend sits at y 496 or just below the last control, whichever is lower.
        c.AddStaticCustomDraw(ElementBounds.Fixed(PanelX, Math.Max(y + 4, 496), PanelW, 74), DrawLegend);
    }

    /// <summary>
    /// Enables or disables a button after it has been added; a key that is missing or belongs to
    /// another kind of element is ignored.
    /// </summary>
    static void SetEnabledAfter(GuiComposer c, string key, bool on)
    {
        if (c.GetElement(key) is ArcanumButton b) b.Enabled = on;
    }

    /// <summary>
    /// Access tab: member list, add-member picker, and the editor for the selected member's role,
    /// trusted flag and capabilities.
    /// </summary>
    private void ComposeAccessTab(GuiComposer c, int y)
    {
        ClaimView? a = Active;
        // Without details the viewer cannot see the member list; a member still gets a leave
        // button.
        if (a == null || !a.HasDetails)
        {
            AddWrapText(c, a == null ? T("no-active") : T("access-hidden"),
                ElementBounds.Fixed(PanelX, y, PanelW, 60), 11, BrassTheme.Palette.TextSecondary);
            // Only a member relation gets the leave button here.
            if (a != null && a.Relation == ClaimRelation.Member)
                c.AddArcanumButton(Confirming("leave") ? T("confirm") : T("btn-leave"),
                    () => Confirm("leave", OnLeave), ElementBounds.Fixed(PanelX, y + 64, PanelW, 30), ArcanumButtonStyle.Destructive, "leave");
            return;
        }
        // -- one list for everyone: template, resident or custom marker.
        var members = a.Members;
        // Clicking a member loads their current values into the edit drafts and closes the
        // advanced view.
        c.AddArcanumList(members, ElementBounds.Fixed(PanelX, y, PanelW, 120), m => MemberLabel(m), 24,
                (m, _) => { selMemberUid = m.Uid; editAccess = m.Access; editCaps = m.Caps; editTrusted = m.Trusted; showAdvanced = false;
                    RequestRecompose(); }, CairoFont.WhiteSmallText(), "members");
        // Re-selects the previously chosen member in the new list after a rebuild.
        int sel = members.FindIndex(m => m.Uid == selMemberUid);
        if (sel >= 0) c.GetArcanumList<MemberView>("members")?.Select(sel);
        if (members.Count == 0)
            AddWrapText(c, T("members-empty"), ElementBounds.Fixed(PanelX + 10, y + 10, PanelW - 20, 40),
                11, BrassTheme.Palette.TextSecondary);
        // 120 px list plus an 8 px gap.
        y += 128;
        // Capabilities of the viewer on this claim, used to enable the controls below.
        bool canMembers = a.MyCaps.HasFlag(ClaimCaps.Members), canDelegate = a.MyCaps.HasFlag(ClaimCaps.Delegate);
        // The picker excludes existing members and the owner, so only new players can be added.
        AddPlayerPicker(c, ElementBounds.Fixed(PanelX, y, 230, 28), "addname", addName, v => addName = v,
                        members.Select(m => m.Name).Append(a.OwnerName));
        var addBtn = ElementBounds.Fixed(PanelX + 236, y, PanelW - 236, 28);
        c.AddArcanumButton(T("btn-addmember"), OnAddMember, addBtn, ArcanumButtonStyle.Primary, "addmember")
         .AddTooltip(addBtn, T("tip-addmember"));
        SetEnabledAfter(c, "addmember", canMembers);
        SetEnabledAfter(c, "addmember", canMembers && addName.Length > 0);
        y += 38;

        // A selected member who has left the list, for example after a removal, closes the editor.
        MemberView? sm = members.FirstOrDefault(m => m.Uid == selMemberUid);
        if (sm == null)
        {
            AddWrapText(c, T("pick-member"), ElementBounds.Fixed(PanelX, y, PanelW, 40), 11, BrassTheme.Palette.TextSecondary);
            return;
        }
        // Admin mode counts as owner for every check below.
        bool isOwner = a.Relation == ClaimRelation.Owner || view?.IsAdmin == true;
        // Any capability at all makes the target count as a manager.
        bool targetIsManager = sm.Caps != ClaimCaps.None;
        // Owners may edit anyone; others may never edit a delegate, and may edit managers only
        // when they hold Delegate themselves.
        bool canEditTarget = isOwner || !sm.Caps.HasFlag(ClaimCaps.Delegate) && (!targetIsManager || canDelegate);
        AddWrapText(c, T("member-title", sm.Name), ElementBounds.Fixed(PanelX, y, PanelW, 18),
            12, BrassTheme.Palette.TextPrimary);
        y += 22;

        // The highlighted role template follows the drafts, not the member's saved values.
        var currentRole = Roles.From(editAccess, editCaps);
        // A custom combination forces the advanced view open, since no template button represents
        // it.
        bool showAdv = showAdvanced || currentRole == ClaimRole.Custom;
        // Role buttons share the panel width in quarters with 4 px gaps: (384 − 12) / 4 = 93 px
        // each.
        int tw = (PanelW - 12) / 4;
        // Clicking a role only changes the drafts; OnSaveMember sends them.
        for (int i = 0; i < Roles.All.Length; i++)
        {
            var role = Roles.All[i];
            var tb = ElementBounds.Fixed(PanelX + i * (tw + 4), y, tw, 28);
            c.AddArcanumButton(RoleName(role), () =>
            {
                var r = Roles.Of(role); editAccess = r.Access; editCaps = r.Caps; RequestRecompose(); return true;
            }, tb, role == currentRole ? ArcanumButtonStyle.Primary : default, "role" + i)
             .AddTooltip(tb, T("tip-role-" + RoleKey(role)));
            SetEnabledAfter(c, "role" + i, CanAssign(a, sm, role, isOwner, canMembers, canDelegate, canEditTarget));
        }
        y += 32;
        // Without the advanced view, a description of the current role is shown instead.
        if (!showAdv)
        {
            AddWrapText(c, currentRole == ClaimRole.Custom
                    ? T("role-custom-desc", AccessText(editAccess), CapsText(editCaps))
                    : T("roledesc-" + RoleKey(currentRole)),
                ElementBounds.Fixed(PanelX, y, PanelW, 30), 11, BrassTheme.Palette.TextSecondary);
            y += Top;
        }
        // trusted flag
        var trustedBounds = ElementBounds.Fixed(PanelX, y, PanelW, 22);
        // The checkbox writes only the draft; it is saved with the rest.
        c.AddArcanumCheckbox(T("trusted"), editTrusted, on => editTrusted = on, trustedBounds, "trusted")
         .AddTooltip(trustedBounds, T("tip-trusted"));
        // Trusted needs both the Members capability and the right to edit this target.
        if (c.GetElement("trusted") is ArcanumCheckbox trusted)
            trusted.Enabled = canEditTarget && canMembers;
        y += 24;
        var advancedBounds = ElementBounds.Fixed(PanelX, y, PanelW, 22);
        // Toggling the advanced view rebuilds the panel to show or hide the full editor.
        c.AddArcanumCheckbox(T("advanced"), showAdv, on => { showAdvanced = on; RequestRecompose(); }, advancedBounds, "advanced")
         .AddTooltip(advancedBounds, T("tip-advanced"));
        y += 28;
        // The full editor: an access-level strip and four capability checkboxes.
        if (showAdv)
        {
            // access level and capabilities in full
            c.AddArcanumTabStrip([T("access-0"), T("access-1"), T("access-2"), T("access-3")], (int)editAccess,
                i => { editAccess = (AccessLevel)i; RequestRecompose(); },
                ElementBounds.Fixed(PanelX, y, PanelW, 26), "editaccess");
            // The access level needs both Members and the right to edit the target.
            if (c.GetElement("editaccess") is ArcanumTabStrip accessStrip) accessStrip.Enabled = canMembers && canEditTarget;
            c.AddTooltip(ElementBounds.Fixed(PanelX, y, PanelW, 26), T("tip-access"));
            y += 30;
            // The four capabilities in a 2×2 grid, with a language key for each.
            var caps = new[]
            {
                (ClaimCaps.Members, "cap-members"), (ClaimCaps.Area, "cap-area"),
                (ClaimCaps.Settings, "cap-settings"), (ClaimCaps.Delegate, "cap-delegate"),
            };
            for (int i = 0; i < caps.Length; i++)
            {
                var (cap, lang) = caps[i];
                // Column = i % 2 (192 px apart), row = i / 2 (24 px apart).
                var bounds = ElementBounds.Fixed(PanelX + i % 2 * 192, y + i / 2 * 24, 186, 22);
                // Owners may set any capability; a delegate may set only capabilities they hold,
                // never Delegate itself.
                bool capCan = canEditTarget && (isOwner || canDelegate && cap != ClaimCaps.Delegate && a.MyCaps.HasFlag(cap));
                c.AddArcanumCheckbox(T(lang), editCaps.HasFlag(cap),
                    on =>
                    {
                        // Sets or clears the single bit in the draft.
                        editCaps = on ? editCaps | cap : editCaps & ~cap;
                        RequestRecompose();
                    }, bounds, "cap" + i)
                 .AddTooltip(bounds, T("tip-" + lang));
                if (c.GetElement("cap" + i) is ArcanumCheckbox capCheck) capCheck.Enabled = capCan;
            }
            y += 50;
        }
        // membership edit — admins may edit anyone (role = access + editable caps);
        // kick a member
        c.AddArcanumButton(T("btn-savemember"), OnSaveMember, ElementBounds.Fixed(PanelX, y, 188, 30),
                ArcanumButtonStyle.Primary, "savemember");
        // Kick uses the two-click confirm.
        c.AddArcanumButton(Confirming("kick") ? T("confirm") : T("btn-kick"),
                () => Confirm("kick", OnKick), ElementBounds.Fixed(PanelX + 196, y, 188, 30),
                ArcanumButtonStyle.Destructive, "kick");
        // Saving needs Members or Delegate on top of the right to edit the target; kicking needs
        // Members.
        SetEnabledAfter(c, "savemember", canEditTarget && (canMembers || canDelegate));
        SetEnabledAfter(c, "kick", canEditTarget && canMembers);
    }

    /// <summary>
    /// List row: an online marker, name, role text, and a trusted marker for members who have some
    /// access or capability.
    /// </summary>
    private string MemberLabel(MemberView m)
    {
        string s = (m.Online ? "● " : "○ ") + m.Name + " — " + MemberRoleText(m);
        // Trusted members without access are already shown as neighbour, so the extra marker is
        // left out for them.
        if (m.Trusted && (m.Access != AccessLevel.None || m.Caps != ClaimCaps.None))
            s += " · " + T("trusted-short");
        return s;
    }

    /// Assignment authority per target, from the caller's own rights AND their own
    /// reach: a delegate may only give what (and whom) they hold.
    private static bool CanAssign(ClaimView a, MemberView target, ClaimRole role,
        bool isOwner, bool canMembers, bool canDelegate, bool canEditTarget)
    {
        // Without the right to edit the target, no role can be assigned.
        if (!canEditTarget) return false;
        // Owners and admins may assign any role.
        if (isOwner) return true;
        var (access, caps) = Roles.Of(role);
        // Changing the access level needs the Members capability.
        if (access != target.Access && !canMembers) return false;
        // Same capabilities as now: only the access level changes, which has passed the check
        // above.
        if (caps == target.Caps) return true;
        // Changing capabilities needs Delegate, and Delegate cannot be newly granted by a
        // non-owner.
        if (!canDelegate || caps.HasFlag(ClaimCaps.Delegate) && !target.Caps.HasFlag(ClaimCaps.Delegate))
            return false;
        // Every capability the role would add must be one the caller holds. Example: caller has
        // Members|Area|Delegate, target has none, role gives Members|Settings → Settings is added
        // but not held → false. Removing capabilities always passes here.
        return (caps & ~target.Caps & ~a.MyCaps) == 0;
    }

    /// <summary>
    /// Settings tab: rename, everyone-access flags, group access, and transfer/delete for owners or
    /// leave for others.
    /// </summary>
    private void ComposeSettingsTab(GuiComposer c, int y)
    {
        ClaimView? a = Active;
        // Without details only a hint is shown.
        if (a == null || !a.HasDetails)
        {
            AddWrapText(c, a == null ? T("no-active") : T("settings-hidden"),
                ElementBounds.Fixed(PanelX, y, PanelW, 60), 11, BrassTheme.Palette.TextSecondary);
            return;
        }
        bool canSettings = a.MyCaps.HasFlag(ClaimCaps.Settings);
        bool canMembers = a.MyCaps.HasFlag(ClaimCaps.Members);
        bool isOwner = a.Relation == ClaimRelation.Owner || view?.IsAdmin == true;
        // When the active claim changes, the rename draft is loaded with the new claim's name;
        // otherwise the player's typed text is kept.
        if (renameFor != a.Id) { renameFor = a.Id; renameText = a.Name; }

        // rename
        AddWrapText(c, T("name-label"), ElementBounds.Fixed(PanelX, y, PanelW, 16), 11, BrassTheme.Palette.TextSecondary);
        // Text input for the new name, up to 40 characters.
        c.AddArcanumTextInput(ElementBounds.Fixed(PanelX, y + 18, 260, 28),
                s => renameText = s, CairoFont.WhiteSmallText(), "rename", 40);
        c.AddArcanumButton(T("btn-rename"), () => Send(ClaimActionKind.Rename, renameText),
            ElementBounds.Fixed(PanelX + 266, y + 18, PanelW - 266, 28), key: "renamebtn");
        SetEnabledAfter(c, "renamebtn", canSettings);
        y += 54;

        // everyone — door, or a container, or the whole claim
        AddWrapText(c, T("everyone-label"), ElementBounds.Fixed(PanelX, y, PanelW, 16), 11, BrassTheme.Palette.TextSecondary);
        y += 18;
        // Three checkboxes: doors, containers and full use. Full use implies the other two, so
        // they show as checked while it is on.
        var checks = new[]
        {
            ("everyone-doors", a.EveryoneUse || a.Everyone.HasFlag(EveryoneFlags.Doors),
                new Action<bool>(on => SendEveryone(a.EveryoneUse, Toggle(a.Everyone, EveryoneFlags.Doors, on)))),
            ("everyone-containers", a.EveryoneUse || a.Everyone.HasFlag(EveryoneFlags.Containers),
                new Action<bool>(on => SendEveryone(a.EveryoneUse, Toggle(a.Everyone, EveryoneFlags.Containers, on)))),
            ("everyone-use", a.EveryoneUse,
                new Action<bool>(on => SendEveryone(on, a.Everyone))),
        };
        // Each toggle sends both values via SendEveryone, with only the changed part altered.
        for (int i = 0; i < checks.Length; i++)
        {
            var (key, on, set) = checks[i];
            var bounds = ElementBounds.Fixed(PanelX + 8, y, PanelW - 8, 22);
            c.AddArcanumCheckbox(T(key), on, set, bounds, "ev" + i)
             .AddTooltip(bounds, T("tip-" + key));
            // Doors and containers are locked while full use is on; full use itself (index 2) only
            // needs the Settings capability.
            if (c.GetElement("ev" + i) is ArcanumCheckbox everyone)
                everyone.Enabled = canSettings && (i == 2 || !a.EveryoneUse);
            y += 24;
        }
        y += 6;

        // groups (members of group X → level)
        AddWrapText(c, T("groups-label"), ElementBounds.Fixed(PanelX, y, PanelW, 16), 11, BrassTheme.Palette.TextSecondary);
        // Current group grants, one per line, or a "none" text.
        var shown = a.Groups.Count == 0 ? T("groups-none")
            : string.Join("\n", a.Groups.Select(g => $"{g.Name} — {AccessText(g.Access)}"));
        AddWrapText(c, shown, ElementBounds.Fixed(PanelX, y + 18, PanelW, 40), 12, BrassTheme.Palette.TextPrimary);
        y += 62;
        // pick by name only — no numeric ids on screen
        var mine = view?.MyGroups ?? [];
        // Candidate groups: the player's own plus those already on the claim, without names
        // containing ':' and without duplicates.
        var gn = mine.Select(g => g.Name).Concat(a.Groups.Select(g => g.Name))
                     .Where(n => !n.Contains(':')).Distinct().ToList();
        // When no group name is left, a hint replaces the controls.
        if (gn.Count > 0)
        {
            // A picked group that is no longer offered falls back to the first one.
            if (!gn.Contains(groupPick)) groupPick = gn[0];
            c.AddArcanumDropdown(gn.ToArray(), gn.ToArray(), gn.IndexOf(groupPick), (v, on) => { if (on) groupPick = v; },
                ElementBounds.Fixed(PanelX, y, 140, 26), CairoFont.WhiteSmallText(), "grouppick", BrassTheme.Palette);
            // Dropdown values "0".."3" are the AccessLevel numbers and are parsed back to the enum
            // on selection.
            string[] la = ["0", "1", "2", "3"];
            var labs = new[] { T("access-0"), T("access-1"), T("access-2"), T("access-3") };
            c.AddArcanumDropdown(la, labs, (int)groupAccess, (v, on) => { if (on) groupAccess = (AccessLevel)int.Parse(v); },
                ElementBounds.Fixed(PanelX + 146, y, 120, 26), CairoFont.WhiteSmallText(), "groupaccess", BrassTheme.Palette);
            // Setting a group's access needs the Members capability.
            c.AddArcanumButton(T("btn-groupset"), () => Send(ClaimActionKind.SetGroup, groupPick, null, groupAccess),
                ElementBounds.Fixed(PanelX + 272, y, 112, 26), key: "groupset");
            SetEnabledAfter(c, "groupset", canMembers);
        }
        else AddWrapText(c, T("groups-nomine"), ElementBounds.Fixed(PanelX, y, PanelW, 26), 11, BrassTheme.Palette.TextSecondary);
        y += 40;

        // transfer + delete — owner-facing actions
        if (isOwner)
        {
            // Owner-only section: transfer to an online player, then delete.
            AddWrapText(c, T("transfer-label"), ElementBounds.Fixed(PanelX, y, PanelW, 16), 11, BrassTheme.Palette.TextSecondary);
            // The current owner is excluded from the transfer picker.
            AddPlayerPicker(c, ElementBounds.Fixed(PanelX, y + 18, 260, 28), "transfer", transferName, v => transferName = v,
                            new[] { a.OwnerName });
            var transferBounds = ElementBounds.Fixed(PanelX + 266, y + 18, PanelW - 266, 28);
            // Transfer uses the two-click confirm, with the short confirm label to fit the narrow
            // button.
            c.AddArcanumButton(Confirming("transfer") ? T("confirm-short") : T("btn-transfer"),
                () => Confirm("transfer", () => Send(ClaimActionKind.Transfer, transferName)),
                transferBounds, key: "transferbtn")
             .AddTooltip(transferBounds, T("tip-transfer"));
            y += 56;
            // Delete uses the two-click confirm.
            c.AddArcanumButton(Confirming("delete") ? T("confirm") : T("btn-delete"),
                    () => Confirm("delete", () => Send(ClaimActionKind.Delete)), ElementBounds.Fixed(PanelX, y, PanelW, 30), ArcanumButtonStyle.Destructive, "delete");
        }
        else
        {
            // Non-owners get the leave button instead.
            c.AddArcanumButton(Confirming("leave") ? T("confirm") : T("btn-leave"),
                    () => Confirm("leave", OnLeave), ElementBounds.Fixed(PanelX, y, PanelW, 30), ArcanumButtonStyle.Destructive, "leave");
        }
    }

    // ---- Plots tab (city / plot hierarchy) ----
    long DaysLeft(long until) => view == null ? 0 : Math.Max(0, (until - view.NowUnix + 86399) / 86400);

    /// <summary>
    /// Plot row: name, chunk count, and either free, the sole tenant's lease, or the number of
    /// tenants.
    /// </summary>
    string PlotLabel(ClaimView pl)
    {
        string s = pl.Name + " (" + pl.TotalChunks + ")";
        // Label depends on the tenant count: none, one, or several.
        return pl.Tenants.Count switch
        {
            0 => s + " — " + T("plot-free"),
            1 => s + " — " + TenantLabel(pl.Tenants[0]),
            _ => s + " — " + T("tenants-n", pl.Tenants.Count),
        };
    }

    /// <summary>
    /// Lease text: days left for a timed lease (Until &gt; 0), otherwise unlimited, plus the price
    /// when one is set. Days left round up: (until − now + 86399) / 86400, so 1 second left shows 1
    /// day and exactly one day shows 1.
    /// </summary>
    string TenantLabel(TenantView t) => t.Name +
        (t.Until > 0 ? ", " + T("lease-left", DaysLeft(t.Until)) : ", " + T("lease-forever")) +
        (t.Price.Length > 0 ? " · " + t.Price : "");

    /// <summary>
    /// Plots tab: city managers carve plots from the selection and manage tenants; plot tenants see
    /// their own lease.
    /// </summary>
    private void ComposePlotsTab(GuiComposer c, int y)
    {
        ClaimView? a = Active;
        var fontIn = CairoFont.WhiteSmallText();
        if (a == null)
        {
            AddWrapText(c, T("no-active"), ElementBounds.Fixed(PanelX, y, PanelW, 40), 11, BrassTheme.Palette.TextSecondary);
            return;
        }
        // A plot's city is its parent; a top-level claim is treated as the city itself.
        string cityId = a.ParentId ?? a.Id;
        // The city's view entry carries the viewer's capabilities there; it may be missing when
        // outside the map view.
        ClaimView? cityView = view?.Claims.FirstOrDefault(x => x.Id == cityId);
        // Managing plots needs the Area capability on the city.
        bool mayCity = cityView?.MyCaps.HasFlag(ClaimCaps.Area) == true;
        // Opening the tab on a plot pre-selects that plot.
        if (a.ParentId != null && selPlotId == null) selPlotId = a.Id;

        // Without city rights: a city shows a hint, a plot shows the player's own lease and an
        // unrent button.
        if (!mayCity)
        {
            // Top-level claim without rights: only a hint.
            if (a.ParentId == null)
                AddWrapText(c, T("plots-hidden"),
                    ElementBounds.Fixed(PanelX, y, PanelW, 40), 11, BrassTheme.Palette.TextSecondary);
            else
            {
                AddWrapText(c, T("plot-of", a.ParentName), ElementBounds.Fixed(PanelX, y, PanelW, 20),
                    12, BrassTheme.Palette.TextPrimary);
                // The player's own lease is found by their UID among the tenants.
                var mine = a.Tenants.FirstOrDefault(t => t.Uid == capi.World.Player.PlayerUID);
                AddWrapText(c, mine != null ? T("my-lease", TenantLabel(mine)) : T("lease-notyours"),
                    ElementBounds.Fixed(PanelX, y + 24, PanelW, 60), 11, BrassTheme.Palette.TextSecondary);
                // Unrent removes the player from the active claim, which is the plot here.
                if (mine != null)
                    c.AddArcanumButton(Confirming("unrent") ? T("confirm") : T("btn-unrent"),
                        () => Confirm("unrent", OnLeave), ElementBounds.Fixed(PanelX, y + 90, PanelW, 30), ArcanumButtonStyle.Destructive, "unrent");
            }
            return;
        }

        // Hint on carving, then the name input and carve button.
        AddWrapText(c, T("plots-hint"), ElementBounds.Fixed(PanelX, y, PanelW, 30), 11, BrassTheme.Palette.TextSecondary);
        y += Top;

        // carve from the selection
        c.AddArcanumTextInput(ElementBounds.Fixed(PanelX, y, 220, 28), s => plotName = s, fontIn, "plotname", 40);
        // The carve button fills the rest of the row.
        var carveBtn = ElementBounds.Fixed(PanelX + 226, y, PanelW - 226, 28);
        // Carving sends the selection to the city, not to the active claim, and clears the name
        // draft.
        c.AddArcanumButton(T("btn-carve"), () =>
        {
            // With an empty selection, SendChunks sets the "no selection" error instead of
            // sending.
            if (selection.Count == 0) return SendChunks(ClaimActionKind.CreatePlot);
            // The city id is used, so carving from a selected plot still creates a sibling plot in
            // its city.
            Send(ClaimActionKind.CreatePlot, plotName, chunks: selection, claimId: cityId);
            plotName = "";
            return true;
        }, carveBtn, ArcanumButtonStyle.Primary, "carve").AddTooltip(carveBtn, T("tip-carve"));
        y += 36;

        // the city's plots
        var plots = view!.Claims.Where(x => x.ParentId == cityId).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // With no plots there is nothing more to show.
        if (plots.Count == 0)
        {
            AddWrapText(c, T("plots-empty"), ElementBounds.Fixed(PanelX, y, PanelW, 40), 11, BrassTheme.Palette.TextSecondary);
            return;
        }
        // Plots sorted by name without case; clicking one selects it and clears the tenant
        // selection.
        c.AddArcanumList(plots, ElementBounds.Fixed(PanelX, y, PanelW, 84), pl => PlotLabel(pl), 21,
                (pl, _) => { selPlotId = pl.Id; selTenantUid = null; RequestRecompose(); }, fontIn, "plots");
        // Restores the plot selection after a rebuild.
        int sel = plots.FindIndex(x => x.Id == selPlotId);
        if (sel >= 0) c.GetArcanumList<ClaimView>("plots")?.Select(sel);
        y += 90;

        // A selected plot that is not in the list shows a hint.
        ClaimView? plot = plots.FirstOrDefault(x => x.Id == selPlotId);
        if (plot == null) { AddWrapText(c, T("pick-plot"), ElementBounds.Fixed(PanelX, y, PanelW, 30), 11, BrassTheme.Palette.TextSecondary); return; }
        string pid = plot.Id;

        // tenant list (several allowed; the selected one is edited)
        if (plot.Tenants.Count == 0)
        {
            AddWrapText(c, T("lease-none"), ElementBounds.Fixed(PanelX, y, PanelW, 20), 11, BrassTheme.Palette.TextSecondary);
            y += 24;
        }
        else
        {
            // A stale tenant selection is replaced by the sole tenant when there is exactly one,
            // otherwise cleared.
            if (plot.Tenants.All(t => t.Uid != selTenantUid)) selTenantUid = plot.Tenants.Count == 1 ? plot.Tenants[0].Uid : null;
            c.AddArcanumList(plot.Tenants, ElementBounds.Fixed(PanelX, y, PanelW, 64), TenantLabel, 21,
                    (t, _) => { selTenantUid = t.Uid; RequestRecompose(); }, fontIn, "tenants");
            int ts = plot.Tenants.FindIndex(t => t.Uid == selTenantUid);
            if (ts >= 0) c.GetArcanumList<TenantView>("tenants")?.Select(ts);
            y += 70;
        }
        AddWrapText(c, T("tenant-label"), ElementBounds.Fixed(PanelX, y, 170, 14), 11, BrassTheme.Palette.TextSecondary);
        AddWrapText(c, T("days-label"), ElementBounds.Fixed(PanelX + 176, y, 70, 14), 11, BrassTheme.Palette.TextSecondary);
        AddWrapText(c, T("price-label"), ElementBounds.Fixed(PanelX + 252, y, PanelW - 252, 14), 11, BrassTheme.Palette.TextSecondary);
        y += 16;

        // Tenant picker excludes current tenants and the plot owner.
        AddPlayerPicker(c, ElementBounds.Fixed(PanelX, y, 170, 26), "tenant",
            tenantName, v => tenantName = v,
            exclude: plot.Tenants.Select(t => t.Name).Append(plot.OwnerName));
        var daysBounds = ElementBounds.Fixed(PanelX + 176, y, 70, 26);
        c.AddArcanumTextInput(daysBounds,
                s => daysText = s, fontIn, "days", 4).AddTooltip(daysBounds, T("tip-days"));
        var priceBounds = ElementBounds.Fixed(PanelX + 252, y, PanelW - 252, 26);
        c.AddArcanumTextInput(priceBounds,
                s => priceText = s, fontIn, "price", 60).AddTooltip(priceBounds, T("tip-price"));
        y += 32;

        // Three equal buttons of 125 px with 4 px gaps.
        int bw = 125;
        // who is the selected tenant, used by extend and evict.
        var who = plot.Tenants.FirstOrDefault(t => t.Uid == selTenantUid);
        var rentBounds = ElementBounds.Fixed(PanelX, y, bw, 28);
        // Renting adds a tenant with the days and price drafts.
        c.AddArcanumButton(T("btn-rent-add"), () =>
            Send(ClaimActionKind.SetTenant, tenantName.Trim(), claimId: pid,
                 days: Days(), price: priceText),
            rentBounds, ArcanumButtonStyle.Primary, "rent")
         .AddTooltip(rentBounds, T("tip-rent-add"));
        // Extend and evict act on the selected tenant's UID.
        c.AddArcanumButton(T("btn-extend"), () => Send(ClaimActionKind.ExtendLease, uid: who?.Uid, claimId: pid, days: Days()),
            ElementBounds.Fixed(PanelX + bw + 4, y, bw, 28), key: "extend");
        c.AddArcanumButton(Confirming("evict") ? T("confirm-short") : T("btn-evict"),
            () => Confirm("evict", () => Send(ClaimActionKind.Evict, uid: who?.Uid, claimId: pid)),
            ElementBounds.Fixed(PanelX + 2 * (bw + 4), y, bw, 28), ArcanumButtonStyle.Destructive, "evict");
        // Renting needs a picked name; extending needs a timed lease; evicting needs a selected
        // tenant.
        SetEnabledAfter(c, "rent", tenantName.Length > 0);
        SetEnabledAfter(c, "extend", who != null && who.Until > 0);
        SetEnabledAfter(c, "evict", who != null);
        if (who != null) c.AddTooltip(ElementBounds.Fixed(PanelX + bw + 4, y, 2 * bw + 4, 28),
            T("tip-selected-tenant", who.Name));
        y += Top;
        var openBounds = ElementBounds.Fixed(PanelX, y, 188, 28);
        // Opens the plot in the Access tab so its members can be managed.
        c.AddArcanumButton(T("btn-openplot"), () => { SelectClaim(pid); tab = 1; return true; },
            openBounds, ArcanumButtonStyle.Secondary, "openplot")
         .AddTooltip(openBounds, T("tip-openplot"));
        var dissolveBounds = ElementBounds.Fixed(PanelX + 196, y, 188, 28);
        c.AddArcanumButton(Confirming("dissolve") ? T("confirm-short") : T("btn-dissolve"),
                () => Confirm("dissolve", () => Send(ClaimActionKind.DissolvePlot, claimId: pid)),
                dissolveBounds, key: "dissolve")
         .AddTooltip(dissolveBounds, T("tip-dissolve"));
    }

    // ==================================================================================
    //  Map
    // ==================================================================================

    int Days()
    {
        // Unparsable text becomes 0; numbers are clamped to 0..3650. Example: "5000" → 3650, "-3"
        // → 0.
        return int.TryParse(daysText.Trim(), out int d) ? Math.Clamp(d, 0, 3650) : 0;
    }

    /// <summary>
    /// Map colour per relation; any relation not listed is drawn as foreign.
    /// </summary>
    static RGBA ColorOf(ClaimView c) => c.Relation switch
    {
        ClaimRelation.Owner => ColOwn, ClaimRelation.Manager => ColManaged,
        ClaimRelation.Member => ColMember, _ => ColForeign,
    };

    /// Dashed square of the claim distance limit around the player.
    void PaintLimits(Context ctx, ChunkGridGeometry g)
    {
        // No limit square without a view or when MaxDistance is 0 or less.
        if (view == null || view.MaxDistance <= 0) return;
        var pos = capi.World.Player?.Entity?.Pos;
        if (pos == null) return;
        // Player chunk by floor division.
        int cx0 = (int)Math.Floor(pos.X / ChunkMath.Size), cz0 = (int)Math.Floor(pos.Z / ChunkMath.Size);
        int r = view.MaxDistance;
        // The square spans from cx0 − r to the far edge of cx0 + r, i.e. 2r + 1 chunks per side.
        // Example: r = 3 → 7×7 chunks.
        double lx = g.X(cx0 - r), ly = g.Y(cz0 - r), hx = g.X(cx0 + r + 1), hy = g.Y(cz0 + r + 1);
        // The limit colour is drawn at .7 alpha.
        ctx.SetSourceRGBA(ColLimit.R, ColLimit.G, ColLimit.B, .7);
        ctx.LineWidth = GuiElement.scaled(1.5);
        // Dash and gap lengths scale with the GUI.
        ctx.SetDash([GuiElement.scaled(6), GuiElement.scaled(4)], 0);
        ctx.Rectangle(lx, ly, hx - lx, hy - ly);
        ctx.Stroke();
        // Resets the dash so later strokes on the same context are solid.
        ctx.SetDash([], 0);
    }

    // keep-away rings and claims one may not edit are not selectable
    bool Selectable(int cx, int cz)
    {
        // Keep-away cells are blocked unless the active claim has KeepAway off; with no active
        // claim they are blocked.
        if (keepAway.ContainsKey(ChunkMath.Key(cx, cz)) && Active?.KeepAway != false) return false;
        // Free cells are always selectable.
        if (!ownerOf.TryGetValue(ChunkMath.Key(cx, cz), out var c)) return true;
        // Claimed cells are selectable only with the Area capability on a chunk-aligned claim.
        return c.MyCaps.HasFlag(ClaimCaps.Area) && c.ChunkAligned;
    }

    // The selection tile count, with what is left of the budget.
    void UpdateSelCount()
    {
        // The text only exists on the Area tab.
        var el = SingleComposer?.GetDynamicText(KeySelCount);
        if (el == null) return;
        string txt = T("selected", selection.Count);
        if (view != null && selection.Count > 0)
        {
            // Only chunks no claim owns use up budget.
            int over = selection.Count(k => !ownerOf.ContainsKey(k));
            // Chunks still free in the budget.
            int free = view.MaxChunks - view.UsedChunks;
            // Within budget or in admin mode the remainder is shown; otherwise an over-budget
            // text, clamped at 0. Example: free 10, over 4 → 6 left; over 12 → over budget, 0.
            if (over > 0)
                txt += "  " + T(over <= free || view.IsAdmin ? "selected-left" : "selected-over",
                    Math.Max(0, free - over));
        }
        el.SetNewText(txt, false, false, false);
    }

    /// <summary>
    /// Clicking a chunk of another claim makes that claim active; free cells and the active claim's
    /// own cells are left to the grid's selection.
    /// </summary>
    void OnCellClicked(int cx, int cz)
    {
        // The click does not centre the map, since the claim is already visible.
        if (ownerOf.TryGetValue(ChunkMath.Key(cx, cz), out var c) && c.Id != activeId) SelectClaim(c.Id);
    }

    /// <summary>
    /// Makes a claim active, clearing member selection and any armed confirm, then rebuilds and
    /// asks for a view focused on it.
    /// </summary>
    void SelectClaim(string? id, bool center = false)
    {
        activeId = id; selMemberUid = null; confirmKey = null;
        // Centring only works for the player's own claims, whose centre comes with the view.
        if (center && id != null && view?.Mine.FirstOrDefault(m => m.Id == id) is { } s)
        { centerX = s.CenterX; centerZ = s.CenterZ; Grid?.CenterOn(centerX, centerZ); }
        RequestRecompose();
        // Asks immediately so the new focus reaches the server without the debounce.
        RequestView();
    }

    /// <summary>
    /// Hover readout: block offset from spawn, then the claim, the keep-away blocker or "free".
    /// </summary>
    void OnHover(Vec2i? cell)
    {
        var el = SingleComposer?.GetDynamicText(KeyHover);
        if (el == null) return;
        ClaimView? blocker = null;
        // Leaving the map clears the text; blocker stays null.
        if (cell == null) { el.SetNewText("", false, false, false); }
        else
        {
            // Positions are shown relative to the default spawn, or to 0,0 when it is unknown.
            var spawn = capi.World.DefaultSpawnPosition;
            // Offset to a point 16 blocks into the cell on each axis.
            int dx = cell.X * ChunkMath.Size + 16 - (int)(spawn?.X ?? 0), dz = cell.Y * ChunkMath.Size + 16 - (int)(spawn?.Z ?? 0);
            string txt = T("hover-pos", dx, dz);
            // Owned cells name the claim; otherwise a ring cell names the blocking owner with the
            // chunks between (distance − 1) and the gap.
            if (ownerOf.TryGetValue(ChunkMath.Key(cell.X, cell.Y), out var c)) txt += "\n" + T("hover-claim", c.Name, c.OwnerName);
            else if (keepAway.TryGetValue(ChunkMath.Key(cell.X, cell.Y), out blocker))
                txt += "\n" + T("hover-tooclose", blocker.OwnerName, Math.Max(0, Distance(blocker, cell.X, cell.Y) - 1), blocker.Gap);
            else txt += "\n" + T("hover-free");
            el.SetNewText(txt, false, false, false);
        }
        string? bid = blocker?.Id;
        // Repaint only when the hovered blocker changes.
        if (bid != hoverBlockerId) { hoverBlockerId = bid; Grid?.MarkDirty(); }
    }

    /// <summary>
    /// Chebyshev distance in chunks to the nearest chunk of the claim; int.MaxValue for a claim
    /// without chunks.
    /// </summary>
    static int Distance(ClaimView c, int x, int z)
    {
        int d = int.MaxValue;
        // Partial chunks count as part of the claim.
        foreach (long k in c.Chunks.Concat(c.Partial)) d = Math.Min(d, Math.Max(Math.Abs(ChunkMath.X(k) - x), Math.Abs(ChunkMath.Z(k) - z)));
        return d;
    }

    /// <summary>
    /// Replaces the selection with the active claim's full chunks; partial chunks are not included.
    /// </summary>
    bool OnSelectWholeClaim()
    {
        ClaimView? a = Active;
        if (a == null) return true;
        selection.Clear();
        // The grid gets the new selection explicitly.
        selection.UnionWith(a.Chunks);
        Grid?.SetSelection(selection);
        UpdateSelCount();
        RequestRecompose();
        return true;
    }

    /// <summary>
    /// Centres on the active claim: its centre if it is one of the player's, else its first chunk;
    /// otherwise the camera stays.
    /// </summary>
    bool OnGotoClaim()
    {
        var mine = view?.Mine.FirstOrDefault(m => m.Id == activeId);
        var a = Active;
        // With neither, the grid is re-centred on the current camera.
        if (mine != null) { centerX = mine.CenterX; centerZ = mine.CenterZ; }
        else if (a?.Chunks is { Count: > 0 }) { centerX = ChunkMath.X(a.Chunks[0]); centerZ = ChunkMath.Z(a.Chunks[0]); }
        Grid?.CenterOn(centerX, centerZ);
        RequestViewSoon();
        return true;
    }

    /// A destructive button acts on a second click within four seconds.
    bool Confirming(string key) => confirmKey == key && capi.ElapsedMilliseconds < confirmUntil;
    /// <summary>
    /// First click arms the key for 4 s and relabels the button; a second click on the same key
    /// within the window runs the action. Clicking another destructive button arms that one
    /// instead.
    /// </summary>
    bool Confirm(string key, Action act)
    {
        // Disarmed before running so the action does not repeat.
        if (Confirming(key)) { confirmKey = null; act(); }
        else { confirmKey = key; confirmUntil = capi.ElapsedMilliseconds + 4000; }
        RequestRecompose();
        return true;
    }

    /// <summary>
    /// Sends one action; the claim defaults to the active one, and the current view is attached so
    /// the reply refreshes the map.
    /// </summary>
    bool Send(ClaimActionKind kind, string? text = null, string? uid = null,
        AccessLevel access = AccessLevel.None, ClaimCaps caps = ClaimCaps.None,
        IEnumerable<long>? chunks = null, string? claimId = null, int days = 0, string? price = null)
    {
        // Fields not passed stay at their defaults.
        var act = new ClaimAction
        {
            Kind = kind, ClaimId = claimId ?? activeId, Text = text, Uid = uid,
            Access = access, Caps = caps, View = CurrentView(), Days = days, Price = price,
        };
        // Chunks are copied into the action's own list.
        if (chunks != null) act.Chunks.AddRange(chunks);
        client.Send(act);
        // Shows a pending status in place without rebuilding, so drafts and focus stay.
        status = T("pending"); statusOk = true;
        SingleComposer?.GetDynamicText("status")?.SetNewText(status, false, false, false);
        return true;
    }

    /// <summary>
    /// Guards chunk actions against an empty selection with a local error.
    /// </summary>
    bool SendChunks(ClaimActionKind kind)
    {
        // The error is shown through a rebuild, which applies the error font.
        if (selection.Count == 0)
        { status = T("error-noselection"); statusOk = false; RequestRecompose(); return true; }
        return Send(kind, chunks: selection);
    }

    /// <summary>
    /// Sends a create action for the selected chunks with the typed name.
    /// </summary>
    bool OnCreate()
    {
        // Only "no selection" can be known locally — the server is the sole judge of the rest.
        if (selection.Count == 0)
        { status = T("error-noselection"); statusOk = false; RequestRecompose(); return true; }

        // Built directly because create uses no claim id.
        var act = new ClaimAction { Kind = ClaimActionKind.Create, Text = newName, View = CurrentView() };
        act.Chunks.AddRange(selection);
        client.Send(act);
        // Clears the name draft after sending.
        newName = "";
        return true;
    }

    /// <summary>
    /// Sets or clears one flag bit.
    /// </summary>
    static EveryoneFlags Toggle(EveryoneFlags f, EveryoneFlags bit, bool on) => on ? f | bit : f & ~bit;

    /// Both levels always travel together — a packet with only one of them would
    /// silently clear the other (the flag byte is overwritten whole).
    void SendEveryone(bool use, EveryoneFlags everyone)
    {
        // Traverse always equals Use.
        var act = new ClaimAction { Kind = ClaimActionKind.SetEveryone, ClaimId = activeId,
            Use = use, Traverse = use, Everyone = everyone, View = CurrentView() };
        client.Send(act);
    }

    /// <summary>
    /// Adds the picked player with Use access.
    /// </summary>
    bool OnAddMember()
    {
        // An empty name does nothing.
        if (addName.Trim().Length == 0) return true;
        Send(ClaimActionKind.SetMember, addName.Trim(), access: AccessLevel.Use);
        return true;
    }

    /// <summary>
    /// Saves the drafts for the selected member in one action.
    /// </summary>
    bool OnSaveMember()
    {
        // Nothing selected, nothing sent.
        if (selMemberUid == null) return true;
        // Sends access, caps and trusted together.
        var act = new ClaimAction { Kind = ClaimActionKind.SetMember, ClaimId = activeId, Uid = selMemberUid,
            Access = editAccess, Caps = editCaps, Trusted = editTrusted, View = CurrentView() };
        client.Send(act);
        return true;
    }

    /// <summary>
    /// Kick removes the selected member.
    /// </summary>
    void OnKick()
    {
        if (selMemberUid != null) Send(ClaimActionKind.RemoveMember, uid: selMemberUid);
    }

    /// <summary>
    /// Leaving removes the player's own UID from the active claim.
    /// </summary>
    void OnLeave() => Send(ClaimActionKind.RemoveMember, uid: capi.World.Player.PlayerUID);

    /// <summary>
    /// Access text key from the level's number.
    /// </summary>
    static string AccessText(AccessLevel l) => T("access-" + (int)l);

    /// <summary>
    /// Short capability list in a fixed order, or "none".
    /// </summary>
    static string CapsText(ClaimCaps caps)
    {
        var parts = new List<string>();
        if (caps.HasFlag(ClaimCaps.Members)) parts.Add(T("capshort-members"));
        if (caps.HasFlag(ClaimCaps.Area)) parts.Add(T("capshort-area"));
        if (caps.HasFlag(ClaimCaps.Settings)) parts.Add(T("capshort-settings"));
        if (caps.HasFlag(ClaimCaps.Delegate)) parts.Add(T("capshort-delegate"));
        // Joined with commas.
        return parts.Count == 0 ? T("capshort-none") : string.Join(", ", parts);
    }
}
