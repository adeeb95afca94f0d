/*
 * A temporal stability altar driven by time-remaining fuel. Initialize reads its settings from
 * block attributes and rebuilds the fuel storage, carrying over the days left and the active flag.
 * On the server it then creates the "temporal-drain-reduction" strategy from the registry,
 * configures it and registers it with the fuel storage. Players add fuel from their inventory
 * through TryAddFuelItem, switch the altar with Toggle, and see its state as a snapshot sent to
 * their client. IsAltarActive, the snapshot and the particles all require both the toggle flag and
 * remaining fuel, and the fuel state is persisted through tree attributes.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using VsQuest;
using VsQuest.Altars.Effects;
using VsQuest.Altars.Fuel;
using VsQuest.Altars.Network;
using VsQuest.Altars.System;
using VsQuest.BlockEntities.Altars;
using VsQuest.Constants;


namespace MelneVio.BlockEntities.Altars
{
    /// <summary>
    /// Block entity for the temporal stability altar.
    /// Uses AltarFuelStorage (time-remaining) — burns while active, can be toggled on/off.
    /// Consumes fuel items matching a configurable item pattern.
    /// Client: displays fuel days remaining in GUI when interacted with.
    /// </summary>
    public class BlockEntityAltarTemporal : BlockEntityBaseAltar, IAltarBlockEntity
    {
        public BlockEntityAltarTemporal() : base() { }

        // Temporal altars use time-remaining fuel, not per-second consumption
        private AltarFuelStorage _fuel = null;

        private IAltarEffectStrategy _strategy;
        /// <summary>
        /// Initialize converts this to a fraction for the strategy, so 100 becomes 1.0.
        /// </summary>
        private float _drainReductionPercent = 100f;
        /// <summary>
        /// Only passed through to the GUI snapshot.
        /// </summary>
        private float _lowFuelThreshold = 7f;
        private double _maxDays = 1100;
        private double _daysPerFuelItem = 7;
        private string _fuelItemPattern = "gear-temporal";
        private int _particleColor;
        private double _stabilityRestorePerSecond = 0.004;
        private double _stabilityPulseAmount = 0;

        /// <summary>
        /// A null _fuel makes this false, as does a storage that is switched on but empty.
        /// </summary>
        protected override bool IsAltarActive => _fuel?.IsActive == true && _fuel?.HasFuel == true;

        public override void Initialize(ICoreAPI api)
        {
            _altarType = "temporal";

            // Defaults apply both when a key is missing and when Block or Attributes is null.
            _radius = Block?.Attributes?["radius"].AsFloat(32f) ?? 32f;
            _drainReductionPercent = Block?.Attributes?["drainReductionPercent"].AsFloat(100f) ?? 100f;
            _lowFuelThreshold = Block?.Attributes?["lowFuelThreshold"].AsFloat(7f) ?? 7f;
            _maxDays = Block?.Attributes?["maxDays"].AsDouble(1100) ?? 1100;
            _daysPerFuelItem = Block?.Attributes?["daysPerFuelItem"].AsDouble(7) ?? 7;
            _fuelItemPattern = Block?.Attributes?["fuelItemPattern"].AsString("gear-temporal") ?? "gear-temporal";
            _stabilityRestorePerSecond = Block?.Attributes?["stabilityRestorePerSecond"].AsDouble(0.004) ?? 0.004;
            _stabilityPulseAmount = Block?.Attributes?["stabilityPulseAmount"].AsDouble(0) ?? 0;

            // particleColor is a game-scope JSON array [r,g,b,a]
            JsonObject particleCol = Block?.Attributes?["particleColor"];
            // A missing attribute falls back to Colors.AltarDefault. An attribute with fewer than
            // three entries leaves _particleColor as it was, which is zero on a first run.
            if (particleCol != null && particleCol.Exists)
            {
                int[] rgba = particleCol.AsArray<int>(null, "game");
                if (rgba != null && rgba.Length >= 3)
                {
                    int aVal = rgba.Length >= 4 ? rgba[3] : 200;
                    _particleColor = ColorUtil.ColorFromRgba(rgba[0], rgba[1], rgba[2], aVal);
                }
            }

            else
            {
                // Fallback to Constants
                _particleColor = Colors.AltarDefault;
            }

            // Preserve fuel state across re-initialization (MarkDirty can trigger disposal)
            double oldDays = _fuel?.DaysRemaining ?? 0;
            // On a first run _fuel is null, so the carried state is zero days and inactive.
            bool wasActive = _fuel?.IsActive == true;

            // A fresh storage picks up any changed maxDays, daysPerFuelItem or pattern from the
            // attributes. The depletion handler below is attached once to each new storage.
            _fuel = new AltarFuelStorage(_maxDays, _daysPerFuelItem, _fuelItemPattern);

            // Restore previous state
            _fuel.RestoreState(oldDays, wasActive);


            // MarkDirty must be called when: fuel depletes (auto-deactivate)
            _fuel.OnDepleted += () => MarkDirty();

            // Called after the fuel storage exists, so base initialization sees a storage that is
            // not null.
            base.Initialize(api);

            // Register effects on server
            var sapi = api as ICoreServerAPI;
            if (sapi != null)
            {
                // The server forces _isActive true, and registration also passes true. Whether the
                // altar actually burns is carried by the fuel storage handed over with it.
                _isActive = true;

                // Register effects with drain reduction strategy for temporal altars
                _strategy = AltarEffectRegistry.Create("temporal-drain-reduction");

                if (_strategy != null)
                {
                    // Configure strategy with attributes
                    if (_strategy is TemporalDrainReductionStrategy temporalStrategy)
                    {
                        temporalStrategy.StabilityRestorePerSecond = _stabilityRestorePerSecond;
                        // For example, 75 percent becomes a fraction of 0.75.
                        temporalStrategy.DrainReductionFraction = _drainReductionPercent / 100.0;
                        temporalStrategy.StabilityPulseAmount = _stabilityPulseAmount;
                    }
                    
                    // Register with active state immediately
                    var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
                    system.Register(
                        altarPos: Pos,
                        strategy: _strategy,
                        fuelStorage: _fuel,
                        radius: _radius,
                        type: _altarType,
                        isActive: true
                    );
                }
                else
                {
                    // Without a strategy the altar stays unregistered, and
                    // NotifyIfCoveredByOtherAltar also returns early.
                    QuestLog.Error("bosses/boss-combat", "[MelneVio] Cannot find strategy 'temporal-drain-reduction' for altar at {0}", Pos);
                }
            }
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            // ParticleColor from block attributes (set in Initialize)
            var particleCol = Block?.Attributes?["particleColor"];
            if (particleCol != null && particleCol.Exists)
            {
                int[] rgba = particleCol.AsArray<int>(null, "game");
                if (rgba != null && rgba.Length >= 3)
                {
                    int aVal = rgba.Length >= 4 ? rgba[3] : 200;
                    _particleColor = ColorUtil.ColorFromRgba(rgba[0], rgba[1], rgba[2], aVal);
                }
            }
            // A newly placed altar starts switched off until fuel is added or it is toggled on.
            _fuel.Deactivate();
            MarkDirty();
        }

        public override void OnInteract(IPlayer byPlayer)
        {
            // Only the server side, for server players, sends status.
            if (Api?.IsServer() != true) return;
            var serverPlayer = byPlayer as IServerPlayer;
            if (serverPlayer == null) return;

            ShowStatus(serverPlayer);
        }
        /// <summary>
        /// IsActive combines the toggle flag with HasFuel, the same rule as IsAltarActive.
        /// BlockCode and Name carry the same string, and the localization domain defaults to
        /// "melnevio".
        /// </summary>
        public AltarGuiSnapshot BuildSnapshot()
        {
            var hasFuel = _fuel.HasFuel;
            var isActuallyActive = _fuel.IsActive && hasFuel;
            return new AltarGuiSnapshot
            {
                BlockPos = this.Pos,
                IsActive = isActuallyActive,
                Radius = this._radius,
                DaysRemaining = _fuel.DaysRemaining,
                MaxDays = _fuel.MaxDays,
                DaysPerFuelItem = _fuel.DaysPerItem,
                BlockCode = this.Block?.Code?.ToString() ?? "",
                Name = this.Block?.Code?.ToString() ?? "",
                ParticleColor = _particleColor,
                HasFuelSystem = true,
                DrainReductionPercent = _drainReductionPercent,
                LowFuelThreshold = _lowFuelThreshold,
                LocalizationDomain = this.Block?.Code?.Domain ?? "melnevio",
            };
        }
        /// <summary>
        /// Keys take the block's code domain so other domains can supply their own texts; "melnevio"
        /// is used when there is no code.
        /// </summary>
        private string Loc(string key) => $"{this.Block?.Code?.Domain ?? "melnevio"}:{key}";

        /// <summary>
        /// Get message for player from the block domain's language entries.
        /// Falls back to GetL if no nested entry is found.
        /// </summary>
        private string GetMessageForPlayer(string key, IServerPlayer player, params object[] args)
        {
            // The nested lookup tries the full language code and then its base, so "de-DE" tries
            // "de-DE" and then "de". A found text gets string.Format with args, and a format error
            // returns the raw text. With no nested text, GetL is used, and an exception there
            // returns the full key, such as "melnevio:altar-toggle-nofuel".
            string fullKey = Loc(key);
            var lang = player?.LanguageCode ?? Lang.CurrentLocale ?? "en";
            
            // Try block's domain language file first
            var message = LocalizationUtils.GetFromNested(fullKey, lang);
            if (message == null && lang.Contains("-")) message = LocalizationUtils.GetFromNested($"{fullKey}", lang.Split('-')[0]);
            
            if (message != null)
            {
                // Manual placeholder substitution: {0}, {1}, etc.
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        return string.Format(message, args);
                    }
                    catch
                    {
                        return message;
                    }
                }
                return message;
            }
            
            // Fallback via GetL
            try
            {
                return LocalizationUtils.GetL(lang, fullKey, args);
            }
            catch
            {
                return fullKey;
            }
        }
        public bool Toggle(bool activate, IServerPlayer byPlayer, out string message)
        {
            // Turning on with no fuel is refused with no state change. Turning off is always
            // allowed.
            if (activate && !_fuel.HasFuel)
            {
                message = GetMessageForPlayer("altar-toggle-nofuel", byPlayer);
                return false;
            }

            _fuel.SetToggle(activate);
            MarkDirty();
            // Play toggle sound (both on activation and deactivation)
            PlaySoundAtBlock(activate ? "sounds/toggleswitch" : "sounds/toggleswitch", activate ? 0.5f : 0.35f);
            // The message follows IsActive as read after SetToggle.
            message = _fuel.IsActive ? GetMessageForPlayer("altar-toggle-activated", byPlayer) : GetMessageForPlayer("altar-toggle-deactivated", byPlayer);
            return true;
        }

        /// <summary>
        /// Principled fuel add: inspects player inventory, counts matching fuel,
        /// subtracts from player, adds to altar storage.
        /// </summary>
        public bool TryAddFuelItem(IServerPlayer player, int amount, out string message)
        {
            // Cap check: prevent wasted fuel if altar is already at max
            if (_fuel.DaysRemaining >= _fuel.MaxDays)
            {
                // A full altar takes nothing and plays a quiet sound only for this player.
                message = GetMessageForPlayer("altar-fuel-max", player, _fuel.MaxDays);
                PlaySoundForPlayer("sounds/effect/writing", player, 0.3f, 1.0f);
                return false;
            }

            // ---- CAP CHECK: only take what's needed to reach max ----
            double remainingSpace = _fuel.MaxDays - _fuel.DaysRemaining;
            // With max 1100, 1090 remaining and 7 days per item, the space is 10 and
            // Math.Ceiling(1.43) gives 2 items. Any part of an item's worth of space still costs
            // one whole item.
            int maxNeeded = (int)Math.Ceiling(remainingSpace / _fuel.DaysPerItem);
            // This catches any case where the division gives zero or less.
            if (maxNeeded <= 0)
            {
                message = GetMessageForPlayer("altar-fuel-max", player, _fuel.MaxDays);
                PlaySoundForPlayer("sounds/effect/writing", player, 0.3f, 1.0f);
                return false;
            }

            // An amount of zero or less means taking as many items as the space needs.
            int toRemove = amount <= 0 ? maxNeeded : Math.Min(amount, maxNeeded);
            int removed = 0;

            // ---- Priority 1: main hand if it holds fuel ----
            var activeSlot = player.InventoryManager.ActiveHotbarSlot;
            // Matching is a substring test on the item code path, so "gear-temporal" matches any
            // path containing it. The held slot is drained first.
            if (activeSlot?.Itemstack?.Collectible?.Code?.Path?.Contains(_fuelItemPattern) == true)
            {
                int take = Math.Min(activeSlot.Itemstack.StackSize, toRemove);
                activeSlot.Itemstack.StackSize -= take;
                // A drained stack is cleared so the slot becomes empty.
                if (activeSlot.Itemstack.StackSize <= 0) activeSlot.Itemstack = null;
                activeSlot.MarkDirty();
                removed += take;
            }

            // ---- Priority 2: rest of inventory (hotbar → bags) ----
            if (removed < toRemove)
            {
                // Remaining inventories are walked in dictionary order. The active slot is skipped
                // so it is not counted twice.
                foreach (var inv in player.InventoryManager.Inventories.Values)
                {
                    if (inv == null) continue;
                    try
                    {
                        for (int slotIdx = 0; slotIdx < inv.Count; slotIdx++)
                        {
                            var slot = inv[slotIdx];
                            if (slot == null || slot.Empty) continue;
                            if (slot == activeSlot) continue; // already visited
                            if (slot.Itemstack?.Collectible?.Code?.Path?.Contains(_fuelItemPattern) != true) continue;

                            int take = Math.Min(slot.Itemstack.StackSize, toRemove - removed);
                            slot.Itemstack.StackSize -= take;
                            if (slot.Itemstack.StackSize <= 0) slot.Itemstack = null;
                            slot.MarkDirty();
                            removed += take;

                            if (removed >= toRemove) break;
                        }
                    }
                    catch { continue; } // skip unsupported inventory types
                    // Stops scanning further inventories once enough has been collected.
                    if (removed >= toRemove) break;
                }
            }

            // ---- Result ----
            if (removed == 0)
            {
                // Nothing matched, so no items were taken and the storage is unchanged.
                message = GetMessageForPlayer("altar-fuel-none", player);
                PlaySoundForPlayer("sounds/effect/writing", player, 0.3f, 1.0f);
                return false;
            }

            // Add receives an item count and returns the days added. The message truncates that
            // value to an int.
            double added = _fuel.Add(removed);
            // Auto-activate if fuel was successfully added
            if (!_fuel.IsActive)
                _fuel.SetToggle(true);
            // Adding fuel also switches an inactive altar on before the state is marked dirty.
            MarkDirty();

            // Altar block interaction sound (add fuel)
            PlaySoundAtBlock("sounds/player/build", 0.4f);

            message = GetMessageForPlayer("altar-fuel-added-bulk", player, removed, (int)added, _fuel.DaysRemaining);
            // The hint comes after the fuel has been added, so the player is told even though the
            // transfer succeeded.
            NotifyIfCoveredByOtherAltar(player);
            return true;
        }

        // ---- Coverage hint: tell the player when fuel can't take effect here ----
        private void NotifyIfCoveredByOtherAltar(IServerPlayer player)
        {
            var sapi = Api as ICoreServerAPI;
            // No server API or no strategy means no hint.
            if (sapi == null || _strategy == null) return;

            var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
            // Coverage is checked by the strategy's EffectId at this position.
            if (system?.IsCoveredByOtherAltar(Pos, _strategy.EffectId) != true) return;

            sapi.SendMessage(player, GlobalConstants.GeneralChatGroup,
                GetMessageForPlayer("altar-fuel-covered", player),
                EnumChatType.Notification);
        }

        // Status display: send a live snapshot to the player's client
        protected override void ShowStatus(IServerPlayer player)
        {
            var sapiLocal = Api as ICoreServerAPI;
            if (sapiLocal == null) return;

            // Status goes to the client as a snapshot over the network rather than as a chat
            // message.
            var liveSnapshot = BuildSnapshot();
            AltarNetworkHandler.SendSnapshot(player, liveSnapshot);
        }

        protected override void SpawnAltarParticles(ICoreServerAPI sapi)
        {
            // Only spawn when both active AND has fuel
            if (!_fuel.IsActive || !_fuel.HasFuel) return;

            // A radius of 32 gives a half-width of 0.64 for the volume box.
            var radiusFactor = Math.Min(_radius * 0.02f, 0.8f);

            // ---- Volume particles ----
            var volumeParticles = new ParticleEffectBuilder()
                .Count(4, 10)
                .Color(_particleColor)
                .Position(
                    new Vec3d(Pos.X + 0.5 - radiusFactor, Pos.Y + 1.4, Pos.Z + 0.5 - radiusFactor),
                    new Vec3d(Pos.X + 0.5 + radiusFactor, Pos.Y + 2.8, Pos.Z + 0.5 + radiusFactor))
                .Velocity(new Vec3f(-0.06f, 0.20f, -0.06f), new Vec3f(0.06f, 0.45f, 0.06f))
                .Life(2.5f).Gravity(0f)
                .Size(0.12f, 0.25f).Quad().Build();
            volumeParticles.SelfPropelled = true;
            sapi.World.SpawnParticles(volumeParticles);

            // ---- Spark column above the altar ----
            var near = new ParticleEffectBuilder().Count(1, 3).Color(Colors.AltarSpark)
                .Position(new Vec3d(Pos.X + 0.45, Pos.Y + 2.2, Pos.Z + 0.45),
                         new Vec3d(Pos.X + 0.55, Pos.Y + 2.4, Pos.Z + 0.55))
                .Velocity(new Vec3f(-0.02f, 0.30f, -0.02f), new Vec3f(0.02f, 0.60f, 0.02f))
                .Life(1.5f).Gravity(0f).Size(0.08f, 0.15f).Quad().Build();
            near.SelfPropelled = true;
            sapi.World.SpawnParticles(near);
        }
        /// <summary>
        /// Registration for this altar happens in Initialize instead.
        /// </summary>
        protected override void OnAltarInitialized(ICoreServerAPI sapi)
        {
        }

        protected override void OnAltarTick(ICoreServerAPI sapi)
        {}

        protected override void OnAltarRemoved(ICoreServerAPI sapi)
        {
            var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
            system?.Unregister(Pos);
            QuestLog.Important("bosses/boss-combat", "[MelneVio] Temporal altar removed at {0}", Pos);
        }

        protected override void OnAltarUnloaded(ICoreServerAPI sapi)
        {
            var system = sapi.ModLoader.GetModSystem<AltarEffectSystem>();
            // Unloading only unregisters the altar. The fuel state stays as it is.
            system?.Unregister(Pos);
            // Do NOT call _fuel.Deactivate() — preserve fuel state across chunk load/unload.
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            // When deserialization runs before Initialize, a storage with these defaults receives
            // the saved values. Initialize later rebuilds the storage from attributes, carrying
            // over days and the active flag.
            if (_fuel == null)
                _fuel = new AltarFuelStorage(700, 7, "temporalgear");
            base.FromTreeAttributes(tree, worldAccessForResolve);
            _fuel.FromTreeAttributes(tree); // overwrite with deserialized values
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Nothing fuel-related is written while _fuel is null.
            _fuel?.ToTreeAttributes(tree);
        }

        /// <summary>
        /// Play a sound at the altar block position using the correct API form.
        /// PlaySoundAt(AssetLocation, x, y, z, IPlayer, bool, radius, volume).
        /// </summary>
        private void PlaySoundAtBlock(string path, float volume)
        {
            try
            {
                var sapiLocal = Api as ICoreServerAPI;
                if (sapiLocal == null) return;
                // The sound is centred on the block and audible within 16 blocks. Failures are
                // logged as warnings, not thrown.
                sapiLocal.World.PlaySoundAt(
                    new AssetLocation(path),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
                    null, true, 16f, volume);
            } catch (Exception ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BlockEntityAltarTemporal] non-critical operation failed: {0}", ex);
            }
        }

        private void PlaySoundForPlayer(string path, IServerPlayer player, float volume, float pitch = 1.0f)
        {
            try
            {
                var sapiLocal = Api as ICoreServerAPI;
                if (sapiLocal == null) return;
                // Played only to this player, with a range of 32.
                sapiLocal.World.PlaySoundFor(new AssetLocation(path), player, pitch, 32f, volume);
            } catch (Exception ex)
            {
                QuestLog.Warning("bosses/boss-combat", "[BlockEntityAltarTemporal] non-critical operation failed: {0}", ex);
            }
        }
    }
}
