using System;
using TalvoVex.Tailoring;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace TalvoVex.BlockEntities;

/// <summary>
/// Tailoring crafting station. Slot layout: slot 0 = pattern (or the worn garment in repair mode);
/// slots 1..6 = the chosen recipe's components in order (consumed); slot 7 = output.
/// Sewing holds the recipe for <see cref="TailoringRecipe.Seconds"/>; progress is saved with the
/// block and continues server-side.
/// </summary>
public class BETailoringLoom : BlockEntity, IBlockEntityContainer
{
    public const int PatternSlotId      = 0;
    public const int FirstMaterialSlot  = 1;
    /// <summary>Number of material slots.</summary>
    public const int MaterialSlotCount  = 6;
    public const int OutputSlotId       = 7;
    private const  int SlotCount        = 8;

    public const int PacketSew      = 1100;
    public const int PacketAutoFill = 1102;
    public const int PacketSetMode  = 1103;
    public const int PacketSelect   = 1104;

    /// <summary>Stitch a chosen collection member out of the pattern's collection.</summary>
    public const int ModeSew    = 0;
    /// <summary>Mend the worn garment in slot 0.</summary>
    public const int ModeRepair = 1;

    private InventoryGeneric? _inv;

    /// <summary>True while a sew is running (also mirrored to clients for the UI).</summary>
    private bool   _sewing;
    /// <summary>Seconds of work banked toward the current recipe.</summary>
    private float  _progress;
    /// <summary>Why the last attempt was refused — synced so the UI can show why (ok/busy/missingparts/...).</summary>
    private string _lastDeny = "";
    /// <summary>Crafter uid + display name, latched at sew-request time (the completion tick has no live player reference).</summary>
    private string _crafterUid = "";
    private string _crafterName = "";
    /// <summary>Which size of the pattern's collection to stitch, chosen from the UI.</summary>
    private string _selected = "";

    /// <summary>Current mode (<see cref="ModeSew"/> or <see cref="ModeRepair"/>).</summary>
    private int    _mode;
    /// <summary>Cache key for the repair recipe: garment code + damage bin.</summary>
    private string _repairKey = "";
    private TailoringRecipe? _repairRecipe;

    private InventoryGeneric Inv
    {
        get
        {
            // The inventory is built lazily because its slot filters read Api and the mode, and
            // the getter re-runs network wiring each time in case Api arrived after the inventory
            // was first made.
            _inv ??= NewInventory();
            EnsureInventoryInitialized();
            return _inv;
        }
    }

    private InventoryGeneric NewInventory()
    {
        var inv = new InventoryGeneric(SlotCount, "tailoringloom-" + Pos, Api, (slotId, self) =>
            // Output slot: take-only. Pattern: in repair mode a garment, otherwise only a pattern whose
            // collection resolves. Material slots: only what the current recipe takes in that position.
            slotId == OutputSlotId ? (ItemSlot) new ItemSlotOutput(self)
            : slotId == PatternSlotId
                ? new TypedSlot(self, st => _mode == ModeRepair
                                                ? TailoringRepair.IsGarment(st)
                                                : TailoringRecipes.CollectionFromPattern(st) != null)
                : new TypedSlot(self, st => SlotAccepts(slotId, st)));

        // Registered before the inventory is returned so that loading saved contents, auto-fill
        // and player moves all pass through the same handler.
        inv.SlotModified += slotId =>
        {
            // Only the server owns progress; a client-side slot change must not reset or dirty
            // anything.
            if (Api?.Side != EnumAppSide.Server) return;
            // Changing the pattern invalidates banked progress.
            if (slotId == PatternSlotId) _progress = 0f;
            MarkDirty();
        };
        return inv;
    }

    /// <summary>
    /// Whether the item in <paramref name="slotId"/> is one the recipe would take in that
    /// position — slot i+1 is component i. Without a current recipe every material slot is shut.
    /// </summary>
    private bool SlotAccepts(int slotId, ItemStack? stack)
    {
        // A null stack or a loom not yet initialized refuses everything, so no material can land
        // before a recipe can be resolved.
        if (stack == null || Api == null) return false;
        var recipe = CurrentRecipe;
        // Material slot 1 maps to component 0, so slot ids 1..6 become indices 0..5.
        return recipe != null && recipe.SlotAccepts(Api.World, slotId - FirstMaterialSlot, stack);
    }

    public InventoryBase Inventory => Inv;
    IInventory IBlockEntityContainer.Inventory => Inventory;

    private InventoryBase? Contents => _inv;

    /// <summary>
    /// Wires the inventory's network handling once the api is known, if that has not happened yet.
    /// </summary>
    private void EnsureInventoryInitialized()
    {
        var contents = Contents;
        // LateInitialize runs only when network handling is still missing and Api is known, so
        // repeated calls from the Inv getter and Initialize wire it once.
        if (contents != null && contents.InvNetworkUtil == null && Api != null)
            contents.LateInitialize(contents.InventoryID, Api);
    }

    public override void OnBlockRemoved()
    {
        // Contents drop only on the server, and only if the inventory was ever created; a loom
        // never opened has nothing to drop.
        if (Api?.Side == EnumAppSide.Server) Contents?.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        base.OnBlockRemoved();
    }

    // ----- accessors for the renderers / UI ------------------------------------------------

    public string InventoryClassName => "tailoringloom";
    public bool   Sewing             => _sewing;
    public float  Progress           => _progress;
    public string LastDeny           => _lastDeny;
    public string CrafterName        => _crafterName;
    public int    Mode               => _mode;

    /// <summary>
    /// The recipe the loom is set up for — the one it sews in sew mode, the one it will mend in
    /// repair mode; null until there is something to make.
    /// </summary>
    public TailoringRecipe? CurrentRecipe
    {
        get
        {
            if (Api == null) return null;
            var pattern = _inv?[PatternSlotId]?.Itemstack;
            // In sew mode the recipe is resolved fresh on every call from the pattern and the
            // chosen cut; only repair mode caches.
            if (_mode != ModeRepair) return TailoringRecipes.ForPattern(Api, pattern, _selected);

            // Repair recipes are cached per garment code plus damage truncated to whole percent,
            // so a garment at damage 0.437 and one at 0.431 share key "code|43" and reuse one
            // built recipe. An empty slot gives no recipe, since its key "" would match the value
            // SetMode and FromTreeAttributes reset to.
            if (pattern == null) return null;
            var key = $"{pattern.Collectible.Code}|{(int) (TailoringRepair.Damage(pattern) * 100f)}";
            if (key != _repairKey)
            {
                _repairKey    = key;
                _repairRecipe = TailoringRepair.Build(Api, pattern);
            }
            return _repairRecipe;
        }
    }

    /// <summary>The recipes the pattern's collection offers (empty in repair mode).</summary>
    public System.Collections.Generic.List<TailoringRecipe> Choices =>
        Api != null && _mode != ModeRepair ? TailoringRecipes.ForCollection(Api, TailoringRecipes.CollectionFromPattern(_inv?[PatternSlotId]?.Itemstack)) : new();

    /// <summary>How many uses the pattern in slot 0 has left.</summary>
    public int PatternUsesLeft => _mode == ModeRepair ? 0 : TailoringRecipes.UsesLeft(_inv?[PatternSlotId]?.Itemstack);

    /// <summary>Picks the pattern's cut for the next recipe (clears banked progress).</summary>
    public void Select(string? code)
    {
        // Changing the cut is refused mid-sew, so the running job's recipe cannot change under it.
        if (Api?.Side != EnumAppSide.Server || _sewing) return;
        // Re-selecting the same cut is ignored, so banked progress survives a repeated click.
        if (_selected == code) return;
        _selected = code ?? "";
        _progress = 0f;
        _lastDeny = "";
        MarkDirty();
    }

    /// <summary>Current durability of the garment in the pattern slot (repair mode).</summary>
    public float GarmentDamage => TailoringRepair.Damage(_inv?[PatternSlotId]?.Itemstack);

    /// <summary>0..1 — the client draws the gauge from this.</summary>
    public float ProgressRatio
    {
        get
        {
            var recipe = CurrentRecipe;
            // A recipe with zero or negative seconds reports 0, which avoids dividing by zero in
            // the gauge.
            return recipe != null && recipe.Seconds > 0 ? Math.Clamp(_progress / recipe.Seconds, 0f, 1f) : 0f;
        }
    }

    /// <summary>The crafter's odds right now — the UI shows exactly these, so it never promises more than the roll will deliver.</summary>
    public double ChanceFor(IPlayer? player)
    {
        var recipe = CurrentRecipe;
        return recipe == null ? 0 : TailoringData.Chance(TailoringData.Count(player, TailoringRecipes.CountKey(recipe)), player);
    }

    private void Notify(IPlayer? player, string langKey)
    {
        if (player is IServerPlayer sp && Api is ICoreServerAPI sapi)
            sapi.SendMessage(sp, GlobalConstants.GeneralChatGroup, Lang.Get("talvovex:" + langKey), EnumChatType.Notification);
    }

    // ----- ticking -------------------------------------------------------------------------

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        EnsureInventoryInitialized();
        if (api.Side == EnumAppSide.Server)
            RegisterGameTickListener(OnTick, 500);   // 0.5s is fine: sewing is measured in seconds
    }

    private ItemSlot[] MaterialSlots()
    {
        var slots = new ItemSlot[MaterialSlotCount];
        for (int i = 0; i < MaterialSlotCount; i++) slots[i] = Inv[FirstMaterialSlot + i];
        return slots;
    }

    private void OnTick(float dt)
    {
        if (Api?.Side != EnumAppSide.Server || !_sewing) return;

        var recipe = CurrentRecipe;
        // The components are rechecked every tick, so removing the pattern or any component
        // mid-sew aborts the job and discards progress; nothing already placed is consumed.
        if (recipe == null || !recipe.ComponentsFilled(Api.World, MaterialSlots()))
        {
            // They pulled the pattern / a component out: abort, keep everything that is still there.
            _sewing = false;
            _progress = 0f;
            _lastDeny = "interrupted";
            MarkDirty();
            return;
        }

        float prev = _progress;
        // SewSpeed scales real time, so with speed 2 a 10 second recipe finishes after 5 real
        // seconds.
        _progress += dt * AttireConfigService.Tailoring.SewSpeed;

        // A quiet needle-through sound every couple of seconds while it is running.
        if ((int) (prev / 2f) != (int) (_progress / 2f))
            Api.World.PlaySoundAt(new AssetLocation("game", "sounds/player/clothrustle" + (1 + Api.World.Rand.Next(3))),
                Pos.X + 0.5, Pos.Y + 0.8, Pos.Z + 0.5, null, true, 12f, 0.7f);

        // The completion check runs after progress is added, so the tick that reaches Seconds
        // finishes the job in the same pass.
        if (_progress >= recipe.Seconds) Complete(recipe);
        MarkDirty();   // sync progress to clients
    }

    /// <summary>Switches mode; clears banked progress since the task changed.</summary>
    public void SetMode(int mode)
    {
        if (Api?.Side != EnumAppSide.Server || _sewing) return;
        // Any value other than ModeRepair falls back to ModeSew, so a bad client value cannot
        // leave an unknown mode.
        _mode        = mode == ModeRepair ? ModeRepair : ModeSew;
        _progress    = 0f;
        _lastDeny    = "";
        // Clearing the repair key forces the repair recipe to be rebuilt on next use.
        _repairKey   = "";
        MarkDirty();
    }

    public void RequestSew(IPlayer byPlayer)
    {
        if (Api?.Side != EnumAppSide.Server) return;
        var recipe = CurrentRecipe;
        if (recipe == null)
        {
            // Repair mode with a pattern still in the slot: that is "no worn garment", not
            // "no recipe" — and the two want very different advice.
            Deny(_mode == ModeRepair && _inv?[PatternSlotId]?.Itemstack != null ? "nowear" : "norecipe", byPlayer);
        }
        else if (_sewing)                                                   Deny("busy", null);
        else if (!recipe.ComponentsFilled(Api.World, MaterialSlots()))      Deny("missingparts", byPlayer);
        else if (!OutputHasRoom())                                          Deny("outputfull", byPlayer);
        else
        {
            _sewing     = true;
            _progress   = 0f;
            _lastDeny   = "";
            // The crafter is latched here because completion happens in a later tick with no
            // player at hand.
            _crafterUid = byPlayer.PlayerUID;
            _crafterName = byPlayer.PlayerName;
            MarkDirty();
        }
    }

    private void Deny(string key, IPlayer? notify)
    {
        _lastDeny = key;
        if (notify != null) Notify(notify, "gui-tailoring-deny-" + key);
        MarkDirty();
    }

    /// <summary>
    /// Output needs a fully empty slot, not just a matching stack, because a finished piece is
    /// written over the slot.
    /// </summary>
    private bool OutputHasRoom() => Inv[OutputSlotId].Itemstack == null;

    /// <summary>
    /// One finished job: consume the components, and either mend the worn garment or sew a new
    /// one, rolling for a masterwork.
    /// </summary>
    private void Complete(TailoringRecipe recipe)
    {
        // The state is cleared before anything is consumed, so no later tick can run Complete a
        // second time.
        _sewing   = false;
        _progress = 0f;

        // Take each component's quantity (or whatever is left in its slot).
        for (int i = 0; i < recipe.Components.Length; i++)
        {
            ItemSlot src = Inv[FirstMaterialSlot + i];
            // The take is capped at what is left in the slot, so a slot emptied since the last
            // check takes zero instead of failing.
            src.TakeOut(Math.Min(recipe.Components[i].Quantity, src.Itemstack?.StackSize ?? 0));
            src.MarkDirty();
        }

        if (_mode == ModeRepair)
        {
            // The garment keeps its own attributes and comes back at full condition.
            var garment = Inv[PatternSlotId].TakeOutWhole();
            if (garment != null)
            {
                garment.Attributes.SetFloat("condition", 1f);
                Inv[OutputSlotId].Itemstack = garment;
                Inv[OutputSlotId].MarkDirty();
            }
            Inv[PatternSlotId].MarkDirty();

            // The message reaches the crafter only if that player is online on this server;
            // otherwise the repair still completes quietly.
            if (Api is ICoreServerAPI rsapi && rsapi.World.PlayerByUid(_crafterUid) is IServerPlayer rsp)
                rsapi.SendMessage(rsp, GlobalConstants.GeneralChatGroup,
                    Lang.Get("talvovex:tailoring-repaired", garment?.GetName() ?? ""), EnumChatType.Notification);
            Api?.World?.PlaySoundAt(new AssetLocation("game", "sounds/player/build"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 14f, 1f);
            MarkDirty();
            return;
        }

        // Pattern: usually worn out, but a tailor's sparse hands let one last an extra cut.
        var crafter = Api?.World?.PlayerByUid(_crafterUid);
        // A non-tailor always spends one pattern use; a tailor spends it only when the roll is at
        // or above TailorSpareUse, so with 0.2 about one cut in five is free.
        if (!TailoringData.IsTailor(crafter) || Api!.World.Rand.NextDouble() >= TailoringData.TailorSpareUse)
            TailoringRecipes.UseOne(Inv[PatternSlotId]);

        // The recipe's output is cloned so the attributes written below never touch the shared
        // recipe stack.
        var output = recipe.OutputStack?.Clone();
        if (output != null && Api is ICoreServerAPI sapi)
        {
            var crafterPlayer = sapi.World.PlayerByUid(_crafterUid);
            int woven = TailoringData.Count(crafterPlayer, TailoringRecipes.CountKey(recipe));
            // The chance uses the count before this sew is added, matching what ChanceFor showed
            // the player when the job started.
            bool masterwork = Api.World.Rand.NextDouble() < TailoringData.Chance(woven, crafterPlayer);
            output.Attributes.SetFloat("condition", 1f);
            // An empty crafter name is stored as "?", so the crafted-by tag is never blank.
            output.Attributes.SetString("cyterex:craftedBy",     string.IsNullOrEmpty(_crafterName) ? "?" : _crafterName);
            output.Attributes.SetString("cyterex:craftedByUid",  _crafterUid);
            // The crafted day is the world calendar's whole day count, truncated.
            output.Attributes.SetInt("cyterex:craftedDay",       (int) Api.World.Calendar.TotalDays);
            if (masterwork)
            {
                output.Attributes.SetBool("cyterex:masterwork", true);
                output.Attributes.SetFloat("cyterex:wearMult",  TailoringData.MasterworkWearMult);
            }
            // The woven count banks whether or not this particular roll was the masterwork.
            TailoringData.Increment(crafterPlayer, TailoringRecipes.CountKey(recipe));
            Inv[OutputSlotId].Itemstack = output;
            Inv[OutputSlotId].MarkDirty();

            if (crafterPlayer is IServerPlayer sp)
                sapi.SendMessage(sp, GlobalConstants.GeneralChatGroup,
                    Lang.Get(masterwork ? "talvovex:tailoring-done-master" : "talvovex:tailoring-done", output.GetName()), EnumChatType.Notification);
        }
        Api?.World?.PlaySoundAt(new AssetLocation("survival", "sounds/player/clothrepair"),
            Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 14f, 1.4f);
        MarkDirty();
    }

    // ----- auto-fill -----------------------------------------------------------------------

    /// <summary>
    /// What the recipe still wants that is not yet sitting in the material slots, per component.
    /// </summary>
    public System.Collections.Generic.List<(ItemStack stack, int count)> MissingParts()
    {
        var result = new System.Collections.Generic.List<(ItemStack, int)>();
        var recipe = CurrentRecipe;
        if (recipe == null || Api == null) return result;

        for (int i = 0; i < recipe.Components.Length && i < MaterialSlotCount; i++)
        {
            var comp = recipe.Components[i];
            var have = Inv[FirstMaterialSlot + i].Itemstack;
            int got  = have != null && comp.Ingredient.Matches(Api.World, have) ? have.StackSize : 0;
            if (got < comp.Quantity && comp.Ingredient.ResolvedItemStack != null)
                result.Add((comp.Ingredient.ResolvedItemStack, comp.Quantity - got));
        }
        return result;
    }

    /// <summary>Pull the right material straight out of the crafter's own backpack/hotbar into the loom's material slots. Returns how much moved.</summary>
    public int AutoFill(IPlayer player)
    {
        var recipe = CurrentRecipe;
        if (recipe == null || Api?.Side != EnumAppSide.Server || _sewing) return 0;

        // Source slots: hotbar first, then backpack.
        var sources = new System.Collections.Generic.List<ItemSlot>();
        // The hotbar is listed before the backpack, so hotbar stacks are drawn from first.
        foreach (var className in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
        {
            var inv = player.InventoryManager?.GetOwnInventory(className);
            if (inv == null) continue;
            // Only slots that held something at the start are considered; slots emptied during the
            // fill are skipped by the null check below.
            foreach (var s in inv) if (s?.Itemstack != null) sources.Add(s);
        }

        int moved = 0;
        for (int i = 0; i < recipe.Components.Length && i < MaterialSlotCount; i++)
        {
            var dest = Inv[FirstMaterialSlot + i];
            int want = recipe.Components[i].Quantity;
            foreach (var src in sources)
            {
                // The destination fill is re-read for each source, since earlier sources may have
                // filled it already.
                int have = dest.Itemstack?.StackSize ?? 0;
                if (have >= want) break;
                // The recipe's own slot rule decides fitness, so auto-fill can place only what a
                // player could place by hand.
                if (src.Itemstack == null || !recipe.SlotAccepts(Api.World, i, src.Itemstack)) continue;

                // Move only what the slot still lacks.
                int got = src.TryPutInto(Api.World, dest, want - have);
                if (got > 0)
                {
                    moved += got;
                    src.MarkDirty();
                }
            }
            dest.MarkDirty();
        }
        if (moved > 0)
        {
            _lastDeny = "";
            Api.World.PlaySoundAt(new AssetLocation("game", "sounds/player/build"),
                Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5, null, true, 12f, 0.8f);
            MarkDirty();
        }
        return moved;
    }

    public void DropContents(Vec3d atPos) => Inv.DropAll(atPos);

    public void CheckInventoryClearedMidTick() => MarkDirty();

    private bool HasAccess(IPlayer player) =>
        BlockEntityAccessGate.CheckAccess(Api as ICoreServerAPI, player as IServerPlayer, Pos, BlockEntityAction.Open, "talvovex");

    // Inventory slot packets go through ArcanumLib's access gate and slot-packet guard; opening the
    // GUI and every station packet require open access.
    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        // Ids below 1000 are the engine's inventory packets; each one must pass the packet-kind
        // check, inventory access and the slot-packet guard before the inventory handles it.
        if (packetid < 1000)
        {
            if (!BlockEntityAccessGate.IsInventoryPacket(packetid)) return;
            if (!BlockEntityAccessGate.CanUseInventory(Api as ICoreServerAPI, player as IServerPlayer, Pos, Inv, "talvovex")) return;
            if (!InventorySlotPacketGuard.IsValid(player, Inv, packetid, data)) return;
            Inv.InvNetworkUtil?.HandleClientPacket(player, packetid, data);
            return;
        }

        if (packetid == (int) EnumBlockEntityPacketId.Open)
        {
            if (HasAccess(player)) player.InventoryManager?.OpenInventory(Inventory);
            return;
        }

        if (packetid == (int) EnumBlockEntityPacketId.Close)
        {
            // Closing needs no access check, so a player can always close the screen.
            player.InventoryManager?.CloseInventory(Inventory);
            return;
        }

        if (packetid == PacketSew)          { if (HasAccess(player)) RequestSew(player); return; }
        if (packetid == PacketAutoFill)     { if (HasAccess(player)) AutoFill(player); return; }
        if (packetid == PacketSetMode)      { if (HasAccess(player)) SetMode(SerializerUtil.Deserialize<int>(data)); return; }
        // Every station packet is ignored unless the sender has open access; a failed check sends
        // nothing back.
        if (packetid == PacketSelect)       { if (HasAccess(player)) Select(SerializerUtil.Deserialize<string>(data)); return;
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // The inventory loads through Inv, so it is created and wired if this is the first touch.
        if (tree.GetTreeAttribute("inv") is ITreeAttribute inv) Inv.FromTreeAttributes(inv);
        _sewing      = tree.GetBool("sewing", false);
        _progress    = tree.GetFloat("progress", 0f);
        _lastDeny    = tree.GetString("deny", "");
        _crafterUid  = tree.GetString("crafterUid", "");
        _crafterName = tree.GetString("crafterName", "");
        _mode        = tree.GetInt("mode", ModeSew);
        _selected    = tree.GetString("selected", "");
        // The repair cache is dropped on load, because the restored garment may differ from what
        // was cached.
        _repairKey   = "";
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        Inv.ToTreeAttributes(tree.GetOrAddTreeAttribute("inv"));
        tree.SetBool("sewing", _sewing);
        tree.SetFloat("progress", _progress);
        tree.SetString("deny", _lastDeny);
        tree.SetString("crafterUid", _crafterUid);
        tree.SetString("crafterName", _crafterName);
        tree.SetInt("mode", _mode);
        tree.SetString("selected", _selected);
    }

    /// <summary>
    /// Slot that only holds or takes stacks its filter accepts.
    /// </summary>
    private sealed class TypedSlot : ItemSlot
    {
        private readonly System.Func<ItemStack, bool> _accept;
        public TypedSlot(InventoryBase inventory, System.Func<ItemStack, bool> accept) : base(inventory) => _accept = accept;
        /// <summary>
        /// A null source stack is passed to the filter as is; the material filter refuses null,
        /// while the pattern filter passes it to the collectible lookups.
        /// </summary>
        public override bool CanHold(ItemSlot sourceSlot) => _accept(sourceSlot.Itemstack);
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => _accept(sourceSlot.Itemstack);
    }
}
