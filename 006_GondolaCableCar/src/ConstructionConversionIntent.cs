/*
 * Keeps a one-use handoff record that ties a prepared construction site to the cell where its
 * finished machine block is installed. The record is stored as protobuf bytes in the cell's chunk
 * mod data. Prepare writes it, Has and Matches check it field by field against the site, and
 * Confirm erases it only on a full match. Loaded does the same check from the machine's side when
 * a server block entity is restored, rebuilding the site fields from the record itself. The file
 * also holds a guard that pauses the chunk database thread around direct chunk serialization, and
 * a client HUD that shows an error line for five seconds.
 */
using HarmonyLib;
using ProtoBuf;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>Prepared handoff from one construction site to one installed machine.</summary>
[ProtoContract]
internal sealed class ConstructionConversionIntent
{
    /// <summary>Serialized format. Version 1 is strictly read and validated.</summary>
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    /// <summary>Checkpointed site proving the operation was prepared.</summary>
    [ProtoMember(2)] public string SiteId { get; set; } = "";
    /// <summary>Construction-funds operation whose final cost was already charged.</summary>
    [ProtoMember(3)] public string OperationId { get; set; } = "";
    /// <summary>One exact construction profile.</summary>
    [ProtoMember(4)] public string Profile { get; set; } = "";

    // The block position is its cell identity. The source clears a handoff only
    // when the installed block and this block entity claim the exact operation,
    // profile, route, block, and origin.
    [ProtoMember(5)] public int X { get; set; }
    [ProtoMember(6)] public int Y { get; set; }
    [ProtoMember(7)] public int Z { get; set; }
    [ProtoMember(8)] public int Dimension { get; set; }

    /// <summary>Finished block code to load.</summary>
    [ProtoMember(9)] public string BlockCode { get; set; } = "";
    /// <summary>Exact reconstructed route from the site anchor.</summary>
    [ProtoMember(10)] public string RouteId { get; set; } = "";
    /// <summary>Old site origin.</summary>
    [ProtoMember(11)] public int OriginX { get; set; }
    [ProtoMember(12)] public int OriginY { get; set; }
    [ProtoMember(13)] public int OriginZ { get; set; }
    /// <summary>
    /// Heading and Style are copied from the site state, so a site whose heading or style value
    /// later changes no longer matches this record.
    /// </summary>
    [ProtoMember(14)] public int Heading { get; set; }
    [ProtoMember(15)] public int Style { get; set; }

    /// <summary>Cell-scoped chunk moddata key.</summary>
    internal static string Key(BlockPos pos) =>
        "gondolacablecar:construction-convert:" + pos.dimension + ":" +
            pos.X + ":" + pos.Y + ":" + pos.Z;

    /// <summary>
    /// Refuses to build a record for a refunded site, a site before the Prepared phase, or a
    /// missing operation id or route, so every stored record names a charged operation.
    /// </summary>
    internal static ConstructionConversionIntent Create(ConstructionSiteState state,
        ConstructionFinishedCell cell, string route)
    {
        // Phase is compared with "<", so any phase after Prepared also passes.
        if (state.Refund != null || state.Phase < ConstructionCompletionPhase.Prepared ||
            string.IsNullOrEmpty(state.CompletionOperationId) || string.IsNullOrEmpty(route))
            throw new InvalidOperationException("Conversion requires a prepared, paid construction operation.");

        return new ConstructionConversionIntent
        {
            SiteId = state.SiteId,
            OperationId = state.CompletionOperationId,
            Profile = state.ProfileCode,
            X = cell.Position.X,
            Y = cell.Position.Y,
            Z = cell.Position.Z,
            Dimension = cell.Position.dimension,
            BlockCode = cell.BlockCode,
            RouteId = route,
            OriginX = state.X,
            OriginY = state.Y,
            OriginZ = state.Z,
            Heading = state.Heading,
            Style = state.MediumStyleValue
        };
    }

    /// <summary>
    /// Every stored field must equal the live site and cell, and Dimension must agree with both the
    /// cell and the site; a record with any Schema other than 1 never matches.
    /// </summary>
    internal bool Matches(ConstructionSiteState state, ConstructionFinishedCell cell, string route) =>
        Schema == 1 && state.Refund == null && state.Phase >= ConstructionCompletionPhase.Prepared &&
        !string.IsNullOrEmpty(OperationId) && SiteId == state.SiteId &&
        OperationId == state.CompletionOperationId && Profile == state.ProfileCode &&
        OriginX == state.X && OriginY == state.Y && OriginZ == state.Z &&
        Heading == state.Heading && Style == state.MediumStyleValue &&
        RouteId == route && !string.IsNullOrEmpty(route) &&
        X == cell.Position.X && Y == cell.Position.Y && Z == cell.Position.Z &&
        Dimension == cell.Position.dimension && Dimension == state.Dimension &&
        BlockCode == cell.BlockCode;

    internal static bool Has(IWorldChunk chunk, ConstructionSiteState state,
        ConstructionFinishedCell cell, string route)
    {
        // Missing bytes mean no handoff exists for this cell.
        byte[]? data = chunk.GetModdata(Key(cell.Position));
        if (data == null) return false;
        // Bytes that fail to deserialize count as "no matching handoff" here instead of raising.
        try { return SerializerUtil.Deserialize<ConstructionConversionIntent>(data).Matches(state, cell, route); }
        catch { return false; }
    }

    internal static void Prepare(IWorldChunk chunk, ConstructionSiteState state,
        ConstructionFinishedCell cell, string route, bool ownsSource = false)
    {
        // For a cell at (10, 64, -3) in dimension 0 the key is
        // "gondolacablecar:construction-convert:0:10:64:-3", so each cell holds at most one
        // handoff.
        string key = Key(cell.Position);
        if (chunk.GetModdata(key) != null)
        {
            // An identical record is already stored, so a repeated Prepare returns without
            // writing.
            if (Has(chunk, state, cell, route)) return;
            var prior = chunk.GetModdata(key);
            // Unlike Has, a deserialization failure here is not caught, so unreadable bytes make
            // Prepare fail instead of being overwritten.
            ConstructionConversionIntent handoff = SerializerUtil.Deserialize<ConstructionConversionIntent>(prior!);
            // A stranded one-use handoff of another site may be replaced only when
            // this site owns the source; every other key is authoritative.
            bool otherSite = handoff.Schema == 1 && !string.IsNullOrEmpty(handoff.SiteId) &&
                handoff.SiteId != state.SiteId;
            // Only ownsSource together with a different, non-empty site id allows an overwrite;
            // the same site with another operation or route, or ownsSource false, always throws.
            if (!(ownsSource && otherSite))
                throw new InvalidDataException("Another or unreadable construction conversion owns this cell.");
        }
        chunk.SetModdata(key, SerializerUtil.Serialize(Create(state, cell, route)));
        // Flags the chunk as changed so the new or removed mod data is saved.
        chunk.MarkModified();
    }

    internal static void Confirm(IWorldChunk chunk, ConstructionSiteState state,
        ConstructionFinishedCell cell, string route)
    {
        // A record that does not match exactly is left in place, so a foreign handoff survives
        // this call.
        if (!Has(chunk, state, cell, route)) return;
        chunk.RemoveModdata(Key(cell.Position));
        chunk.MarkModified();
    }

    // Machine bootstrap only. This block entity must prove that this exact site
    // owns the installed block before the one-use claim is erased.
    internal static void Loaded(BlockEntity entity, bool fromTree)
    {
        // Runs only for entities restored from saved tree data on the server; newly placed
        // entities and clients never touch the record.
        if (!fromTree || entity.Api?.Side != EnumAppSide.Server) return;
        var chunk = entity.Api!.World.BlockAccessor.GetChunkAtBlockPos(entity.Pos);
        byte[]? data = chunk?.GetModdata(Key(entity.Pos));
        if (data == null) return;
        try
        {
            var intent = SerializerUtil.Deserialize<ConstructionConversionIntent>(data);
            // Bails out, leaving the record stored, when the schema is not 1, the profile is
            // unknown to all four profile registries, the position differs, or the installed block
            // does not match the recorded block code.
            if (intent.Schema != 1 ||
                (!ConstructionProfiles.All.ContainsKey(intent.Profile) &&
                 !MediumLoopConstructionProfiles.ByCode.ContainsKey(intent.Profile) &&
                 !LargeSingleConstructionAssembly.TryKind(intent.Profile, out _) &&
                 !ConstructionUtilities.IsUtility(intent.Profile)) ||
                intent.X != entity.Pos.X || intent.Y != entity.Pos.Y ||
                intent.Z != entity.Pos.Z || intent.Dimension != entity.Pos.dimension ||
                !ConstructionFinishedBlocks.MatchesFinishedBlock(intent.BlockCode,
                    entity.Block?.Code)) return;
            // Every site field comes from the record itself, so the later Matches check mostly
            // reduces to schema and non-empty operation and route. The decisive test is
            // OwnsInstalledEntity against this rebuilt state.
            var state = new ConstructionSiteState
            {
                SiteId = intent.SiteId,
                ProfileCode = intent.Profile,
                X = intent.OriginX,
                Y = intent.OriginY,
                Z = intent.OriginZ,
                Dimension = intent.Dimension,
                Heading = intent.Heading,
                MediumStyleValue = intent.Style,
                Phase = ConstructionCompletionPhase.Prepared,
                CompletionOperationId = intent.OperationId
            };
            if (ConstructionFinishedBlocks.OwnsInstalledEntity(entity, state))
                Confirm(chunk!, state, new ConstructionFinishedCell(entity.Pos, intent.BlockCode),
                    intent.RouteId);
        }
        catch { }
    }
}

/// <summary>Pauses chunk database saves while serializing chunks directly.</summary>
internal sealed class ConstructionDatabaseAccess : IDisposable
{
    /// <summary>
    /// Holds the resume action to run on Dispose; null means this guard resumes nothing.
    /// </summary>
    private Action? release;
    private ConstructionDatabaseAccess(Action? release) { this.release = release; }

    internal static IDisposable Enter(Vintagestory.API.Server.ICoreServerAPI api)
    {
        // Outside a real server world the guard is a no-op.
        if (api?.World is not ServerMain server)
            return new ConstructionDatabaseAccess(null);
        // Looks up the live database thread by its name.
        Thread? databaseThread = server.Serverthreads.FirstOrDefault(t =>
            t.Name == "chunkdbthread" && t.IsAlive);
        // With no such thread, or when already on it, no pause is taken and the returned guard
        // does nothing.
        if (databaseThread == null || ReferenceEquals(databaseThread, Thread.CurrentThread))
            return new ConstructionDatabaseAccess(null);
        // Reads the ShouldPause flag through reflection before pausing, to learn whether another
        // caller already requested a pause.
        var chunkThread = (ChunkServerThread)AccessTools.Field(typeof(ServerMain),
            "chunkThread").GetValue(server)!;
        // Asks for a pause with a 2000 ms wait; its bool result tells Acquire whether the thread
        // actually paused.
        return Acquire((bool)AccessTools.Field(typeof(ServerThread), "ShouldPause").GetValue(chunkThread)!,
            () => api.Server.PauseThread("chunkdbthread", 2000), () => api.Server.ResumeThread("chunkdbthread"));
    }

    // Resume only a pause that was not already requested before.
    internal static IDisposable Acquire(bool previouslyRequested, Func<bool> pause, Action resume)
    {
        // If the pause reports false or throws, the thread is resumed unless the pause was
        // requested earlier, and the error propagates. For previouslyRequested true the guard
        // carries no resume, so disposing it cannot lift the earlier requester's pause.
        try
        {
            if (!pause()) throw new IOException("Construction database is busy; no checkpoint was written.");
        }
        catch
        {
            if (!previouslyRequested) resume();
            throw;
        }
        return new ConstructionDatabaseAccess(previouslyRequested ? null : resume);
    }

    /// <summary>
    /// Swapping release to null means the resume action runs at most once, even with repeated or
    /// concurrent Dispose calls.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
}

/// <summary>Five-second client error HUD.</summary>
internal sealed class ConstructionErrorHud : HudElement
{
    private GuiElementHoverText? text;
    private long shownAt;
    public ConstructionErrorHud(ICoreClientAPI api) : base(api) { }
    /// <summary>
    /// A 600 by 30 text box placed 180 units above the bottom-centred anchor.
    /// </summary>
    internal static ElementBounds TextBounds() => ElementBounds.Fixed(0, -180, 600, 30);
    public override string? ToggleKeyCombinationCode => null;
    public override bool Focusable => false;
    public override bool ShouldReceiveMouseEvents() => false;
    public override bool ShouldReceiveKeyboardEvents() => false;
    internal void Show(string message)
    {
        // Blank messages and messages longer than 4096 characters are ignored, leaving any current
        // message unchanged.
        if (string.IsNullOrWhiteSpace(message) || message.Length > 4096) return;
        // The composer and hover text are built once, on the first message; later calls reuse
        // them.
        if (text == null)
        {
            var bounds = new ElementBounds
            {
                Alignment = EnumDialogArea.CenterBottom, BothSizing = ElementSizing.Fixed,
                fixedWidth = 600, fixedHeight = 5
            };
            var font = CairoFont.WhiteSmallText().WithColor(GuiStyle.ErrorTextColor)
                .WithStroke(new double[] { 0, 0, 0, 1 }, 2)
                .WithOrientation(EnumTextOrientation.Center);
            SingleComposer = capi.Gui.CreateCompo("gondola-construction-error", bounds.FlatCopy())
                .BeginChildElements(bounds)
                .AddTranspHoverText("", font, 600, TextBounds(), "error")
                .EndChildElements().Compose();
            text = SingleComposer.GetHoverText("error");
            text.ZPosition = 100f;
            text.fillBounds = true;
            // The message stays fixed and does not follow the pointer.
            text.SetFollowMouse(false);
            text.SetAutoWidth(false);
            // Auto display is off, so the text shows only through the explicit SetVisible call
            // below.
            text.SetAutoDisplay(false);
        }
        text.SetNewText(message);
        text.SetVisible(true);
        // Each call restarts the five-second window from the current in-world time.
        shownAt = capi.InWorldEllapsedMilliseconds;
        TryOpen();
    }
    public override void OnRenderGUI(float deltaTime)
    {
        // With shownAt at 1000 ms, the HUD keeps drawing until the clock passes 6000 ms, then
        // closes and skips drawing that frame.
        if (capi.InWorldEllapsedMilliseconds - shownAt > 5000) TryClose();
        else base.OnRenderGUI(deltaTime);
    }
}
