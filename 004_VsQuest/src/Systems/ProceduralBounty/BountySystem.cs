/*
 * Server and client entry point of the procedural bounty module. On the server it registers itself
 * with the quest system in StartPre, and Start then builds the services in dependency order. The
 * setup links lifecycle changes to network broadcasts, registers the bounty objective trackers,
 * routes quest completion events to the lifecycle, and adds the /bountydiag admin commands. Board
 * state is not loaded at start: the first OnTick loads it and pushes active quests to everyone.
 * Saves are skipped until that has happened, so an empty in-memory board is not written before the
 * stored one is read. The client side only initializes localization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Events;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using VsQuest.Events;
using VsQuest.Services;
using VsQuest.Systems.Interfaces;

namespace VsQuest.Systems.ProceduralBounty;

public class BountySystem : ModSystem, IQuestModule
{
    private ICoreServerAPI? sapi;
    private QuestSystem? questSystem;
    private BountyConfig? config;
    private BountyFundService? fundService;
    private BountyEscrowService? escrowService;
    private BountyGeneratorService? generatorService;
    private SeasonalBountyProvider? seasonalProvider;
    private BountyQuestBridge? questBridge;
    private BountyPostValidator? postValidator;
    private BountyLifecycleService? lifecycleService;
    private PvPBountyService? pvpService;
    private BountyEncounterTracker? encounterTracker;
    private BountyNetworkHandler? networkHandler;
    private BountyShopService? shopService;
    /// <summary>
    /// Guards InitServer so a second call does not build services or subscribe to events twice.
    /// </summary>
    private bool initialized;
    private bool disposed;
    /// <summary>
    /// Stays true until the first OnTick has loaded state; OnWorldSave and Dispose check it before
    /// saving.
    /// </summary>
    private bool firstTick = true;
    private EventBusSubscription? questCompletedSub;

    public string ModuleId => "bounty";
    public BountyConfig? Config => config;
    public BountyFundService? Fund => fundService;
    public BountyEscrowService? Escrow => escrowService;
    public BountyLifecycleService? Lifecycle => lifecycleService;
    public PvPBountyService? PvP => pvpService;
    public BountyNetworkHandler? Network => networkHandler;
    public BountyShopService? Shop => shopService;

    public override double ExecuteOrder() => 0.45;

    public override bool ShouldLoad(EnumAppSide forSide) => true;

    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);
        if (api.Side == EnumAppSide.Server)
        {
            QuestSystemCache.Initialize(api);
            QuestSystemCache.Get(api)?.RegisterModule(this);
        }
    }

    /// <summary>
    /// The quest system is fetched from the same cache that StartPre initialized, and it may be
    /// null if the cache has none.
    /// </summary>
    public void Start(ICoreServerAPI api)
    {
        sapi = api;
        questSystem = QuestSystemCache.Get(sapi);
        BountyQuestLocalization.Initialize(sapi);
        InitServer();
    }

    public override void StartClientSide(Vintagestory.API.Client.ICoreClientAPI capi)
    {
        base.StartClientSide(capi);
        BountyQuestLocalization.Initialize(capi);
    }

    /// <summary>
    /// The order of construction matters because each service takes the ones built before it. The
    /// lifecycle needs the generator, fund, escrow, quest bridge and validator, and the PvP service
    /// needs the lifecycle.
    /// </summary>
    private void InitServer()
    {
        if (initialized || sapi == null)
        {
            return;
        }

        initialized = true;

        config = BountyConfigLoader.Load(sapi);
        // An empty rarity list only logs a warning; setup continues and the board generates
        // nothing.
        if (config.Rarities.Count == 0)
        {
            QuestLog.Warning("system/errors", "[Bounty] No rarities configured (config/bounty/rarities.json) — board will stay empty.");
        }
        fundService = new BountyFundService(sapi, config);
        escrowService = new BountyEscrowService(sapi);
        seasonalProvider = new SeasonalBountyProvider(config);
        generatorService = new BountyGeneratorService(sapi, config, fundService, seasonalProvider);
        questBridge = new BountyQuestBridge(sapi, questSystem, config);
        postValidator = new BountyPostValidator(sapi, config);
        lifecycleService = new BountyLifecycleService(sapi, config, generatorService, fundService, escrowService, questBridge, postValidator);
        pvpService = new PvPBountyService(sapi, config, lifecycleService, escrowService);
        shopService = new BountyShopService(sapi, config);
        networkHandler = new BountyNetworkHandler(sapi, this);

        lifecycleService.BoardChanged += networkHandler.BroadcastChanged;
        // The bridge is passed into the lifecycle constructor, so it can only receive the
        // lifecycle afterwards.
        questBridge.SetLifecycle(lifecycleService);

        sapi.Event.PlayerJoin += OnPlayerJoin;
        ObjectiveTrackerRegistry.Register("bountykillplayer", (obj) => new KillPlayerObjectiveTracker(obj));
        ObjectiveTrackerRegistry.Register("bountycompleteencounter", (obj) => new CompleteEncounterObjectiveTracker(obj));

        encounterTracker = new BountyEncounterTracker(sapi, lifecycleService, questSystem);
        // The event's player UID is resolved to an online server player. Events for players who
        // cannot be resolved are ignored.
        questCompletedSub = Services.QuestEvents.Subscribe<Events.QuestEvent>("quest.completed", e =>
        {
            var player = sapi!.World.PlayerByUid(e?.PlayerUid) as IServerPlayer;
            if (player != null)
            {
                lifecycleService?.OnRuntimeQuestCompleted(player, e!.QuestId);
            }
        });
        RegisterCommands();

        QuestLog.Info("quests/quest-events", "[Bounty] Bounty system initialized (rarities: {0}, fund: {1}, player tasks: {2}, pvp: {3})",
            config.Rarities.Count, config.Fund.Enabled ? "on" : "off", config.PlayerTasks.Enabled ? "on" : "off", config.PvP.Enabled ? "on" : "off");
    }

    /// <summary>
    /// All /bountydiag subcommands require the controlserver privilege, which is set on the root
    /// command.
    /// </summary>
    private void RegisterCommands()
    {
        sapi!.ChatCommands.Create("bountydiag")
            .WithDescription("Bounty generation diagnostics (admin only)")
            .RequiresPrivilege(Privilege.controlserver)
            .BeginSubCommand("generate")
                .WithDescription("Generate a batch of contracts and report statistics. Usage: /bountydiag generate <count>")
                .WithArgs(sapi.ChatCommands.Parsers.Int("count"))
                .HandleWith(CmdBountyDiagGenerate)
            .EndSubCommand()
            .BeginSubCommand("fund")
                .WithDescription("Inspect the reward fund. Usage: /bountydiag fund list")
                .BeginSubCommand("list")
                    .WithDescription("List available fund stacks with their rarity tags")
                    .HandleWith(CmdBountyFundList)
                .EndSubCommand()
                .BeginSubCommand("retag")
                    .WithDescription("Set the contract rarity of matching fund stacks. Usage: /bountydiag fund retag <pattern> <rarity|any>")
                    .WithArgs(sapi.ChatCommands.Parsers.Word("pattern"), sapi.ChatCommands.Parsers.Word("rarity"))
                    .HandleWith(CmdBountyFundRetag)
                .EndSubCommand()
            .EndSubCommand();
    }

    private TextCommandResult CmdBountyFundList(TextCommandCallingArgs args)
    {
        var state = Lifecycle?.State;
        if (state == null)
        {
            return TextCommandResult.Error("Bounty state not loaded.");
        }

        // Reports both the available fund stacks and the count of reserves pledged to contracts,
        // with a blank rarity shown as "any".
        var entries = Fund.ListFundEntries(state);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Fund: {entries.Count} stacks available, {state.Fund.Reserved.Count} reserves pledged to contracts.");
        foreach (var (code, qty, rarity) in entries)
        {
            sb.AppendLine($"  {code} x{qty} -> {(string.IsNullOrWhiteSpace(rarity) ? "any" : rarity)}");
        }
        if (entries.Count == 0)
        {
            sb.AppendLine("  (empty)");
        }
        return TextCommandResult.Success(sb.ToString().Replace("\n", "\r\n"));
    }

    /// <summary>
    /// A rarity of "any", or a blank one, clears the tag by passing null. Any other value must
    /// match a configured rarity id case-insensitively, and the configured id's own casing is
    /// stored. Clients are notified only when at least one stack changed.
    /// </summary>
    private TextCommandResult CmdBountyFundRetag(TextCommandCallingArgs args)
    {
        var state = Lifecycle?.State;
        if (state == null)
        {
            return TextCommandResult.Error("Bounty state not loaded.");
        }

        var pattern = args[0] as string;
        var rarityArg = args[1] as string;

        string? rarity = null;
        if (!string.IsNullOrWhiteSpace(rarityArg) && !string.Equals(rarityArg, "any", StringComparison.OrdinalIgnoreCase))
        {
            rarity = config?.Rarities?.FirstOrDefault(r => string.Equals(r?.Id, rarityArg, StringComparison.OrdinalIgnoreCase))?.Id;
            if (rarity == null)
            {
                return TextCommandResult.Error($"Unknown rarity '{rarityArg}'. Valid: any, {string.Join(", ", (config?.Rarities ?? new List<BountyRarityConfig>()).Select(r => r.Id))}");
            }
        }

        var changed = Fund.RetagFundItems(state, pattern!, rarity);
        if (changed > 0)
        {
            Lifecycle!.NotifyChanged();
        }
        return TextCommandResult.Success($"Retagged {changed} fund stack(s) matching '{pattern}' -> {rarity ?? "any"}. Applies to the next rotation; reserved/contracted stacks untouched.");
    }

    /// <summary>
    /// Generates into a throwaway BountyBoardState rather than the live board, so diagnostics do
    /// not touch real contracts.
    /// </summary>
    private TextCommandResult CmdBountyDiagGenerate(TextCommandCallingArgs args)
    {
        int count = args[0] as int? ?? 0;
        if (count <= 0)
        {
            return TextCommandResult.Error("Count must be > 0.");
        }

        // Requests above 500 are capped at 500.
        if (count > 500) count = 500;

        var state = new BountyBoardState();

        if (config!.Fund.Enabled && !string.IsNullOrWhiteSpace(config.Pools.RewardCurrencyKey))
        {
            // Seeds the scratch fund so generation is not limited by currency; a count of 3 gives
            // 3000 units of the reward currency.
            state.Fund.Currencies[config.Pools.RewardCurrencyKey] = count * 1000;
        }

        var byRarity = new Dictionary<string, int>();
        var byKind = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var issues = new List<string>();
        int totalGenerated = 0;

        foreach (var rarity in config.Rarities)
        {
            if (rarity == null || string.IsNullOrWhiteSpace(rarity.Id)) continue;

            var generatedForRarity = new List<BountyContract>();
            int attempts = 0;

            // The total is shared across rarities but attempts are counted per rarity, capped at
            // five times the count. With a count of 10, the first rarity may produce all 10, and
            // later rarities then generate none. A null result or an exception still uses up an
            // attempt.
            while (totalGenerated < count && attempts < count * 5)
            {
                attempts++;

                try
                {
                    var contract = generatorService!.Generate(rarity, state, generatedForRarity);
                    if (contract == null)
                    {
                        continue;
                    }

                    generatedForRarity.Add(contract);
                    state.Contracts.Add(contract);
                    totalGenerated++;

                    byKind[contract.Kind ?? "?"] = byKind.TryGetValue(contract.Kind ?? "?", out int k) ? k + 1 : 1;

                    if (string.IsNullOrWhiteSpace(contract.TargetCode))
                        issues.Add($"rarity {rarity.Id}: null TargetCode");
                    if (contract.Demand <= 0)
                        issues.Add($"rarity {rarity.Id}: Demand <= 0");
                }
                catch (Exception ex)
                {
                    // Exceptions are recorded as issues instead of aborting, so one failing rarity
                    // does not stop the report.
                    issues.Add($"rarity {rarity.Id}: {ex.Message}");
                }
            }

            byRarity[$"rarity-{rarity.Id}"] = generatedForRarity.Count;
        }

        if (totalGenerated == 0)
        {
            return TextCommandResult.Error("Could not generate any contracts. Check that pools and fund are configured.");
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Generated {totalGenerated}/{count} contracts.");
        sb.AppendLine($"By kind: {string.Join(", ", byKind.Select(kvp => $"{kvp.Key}={kvp.Value}"))}");
        sb.AppendLine($"By rarity: {string.Join(", ", byRarity.Select(kvp => $"{kvp.Key}={kvp.Value}"))}");

        if (issues.Count > 0)
        {
            sb.AppendLine($"Issues ({issues.Count}):");
            // Only the first 20 issues are listed, followed by a count of the rest.
            foreach (var issue in issues.Take(20))
                sb.AppendLine($"  - {issue}");
            if (issues.Count > 20)
                sb.AppendLine($"  ... and {issues.Count - 20} more");
        }

        QuestLog.Important("quests/quest-events", "[Bounty] {0}", sb.ToString());

        return TextCommandResult.Success(sb.ToString().Replace("\n", "\r\n"));
    }

    public void Stop()
    {
        Dispose();
    }

    /// <summary>
    /// The first call loads the board and sends active quests to all players. Every call, including
    /// that first one, then forwards the tick to the lifecycle.
    /// </summary>
    public void OnTick(float dt)
    {
        if (firstTick)
        {
            firstTick = false;
            lifecycleService?.Load();
            networkHandler?.SendActiveQuestsToAll();
        }

        lifecycleService?.OnTick(dt);
    }

    /// <summary>
    /// The player gets the current active quests first, then any fulfilled results that were queued
    /// for them.
    /// </summary>
    private void OnPlayerJoin(IServerPlayer player)
    {
        networkHandler?.SendActiveQuests(player);
        lifecycleService?.FlushPendingFulfilled(player);
    }

    public void OnWorldSave()
    {
        if (!firstTick) lifecycleService?.Save();
    }

    /// <summary>
    /// The disposed flag makes repeated calls harmless, for example Stop followed by the
    /// framework's own Dispose. The board is saved one last time only if it was ever loaded.
    /// </summary>
    public override void Dispose()
    {
        if (disposed) return;
        disposed = true;

        if (lifecycleService != null && networkHandler != null)
            lifecycleService.BoardChanged -= networkHandler.BroadcastChanged;

        if (sapi != null)
            sapi.Event.PlayerJoin -= OnPlayerJoin;

        questBridge?.Dispose();
        encounterTracker?.Dispose();
        questCompletedSub?.Dispose();
        questCompletedSub = null;
        if (!firstTick) lifecycleService?.Save();
        base.Dispose();
    }
}
