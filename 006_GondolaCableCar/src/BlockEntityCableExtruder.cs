/*
 * Runs the cable extruder on the lower cell. The server ticks every 100 ms, samples the drive from
 * the consumer behavior, and feeds speed and angle with the inventory and cable-spool product into
 * CableExtruderProcess. It marks the entity dirty when results or state change. Clients receive
 * work, maximum, speed and drive flags through tree attributes, then update any open dialog and
 * snapshot the renderer. Removal sets Removing first, then clears the upper cell and unhooks the
 * slot listener, the tick and the renderer.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

// Lower cell of the extruder: owns the inventory, the process state and the
// drive sample. The upper cell forwards to it.
public class BlockEntityCableExtruder : BlockEntityOpenableContainer
{
    /// <summary>
    /// Slot changes are hooked in Initialize and unhooked in Cleanup.
    /// </summary>
    readonly InventoryCableExtruder inventory = new(null, null);
    internal readonly CableExtruderProcess Process = new();
    /// <summary>
    /// Stays null when the cable spool item is not registered, which halts the server tick.
    /// </summary>
    ItemStack? product;
    /// <summary>
    /// Maximum read from saved or synced data, shown on clients in place of the config value.
    /// </summary>
    double displayMaximum = 30;
    CableExtruderRenderer? renderer;
    /// <summary>
    /// Tick listener id; it stays 0 on clients, where no listener is registered.
    /// </summary>
    long tick;
    /// <summary>
    /// Seconds since the last periodic sync mark, reset whenever the entity is marked dirty.
    /// </summary>
    double syncTime;
    internal bool Removing;

    ItemStack? Product => product ??= Api?.World?.GetItem(new("gondolacablecar", "cablespool")) is { } item
        ? new(item) : null;
    /// <summary>
    /// The server reads the configured work per spool, falling back to 30. Clients show the synced
    /// value so their dialog matches the server.
    /// </summary>
    internal double Maximum =>
        Api?.Side != EnumAppSide.Client
            ? Api?.ModLoader?.GetModSystem<GondolaCableCarModSystem>()?.Config.CableExtruderWorkPerSpool ?? 30
            : displayMaximum;

    // Exact GUI and renderer truth.
    internal bool CanWork => CableExtruderProcess.CanWork(inventory, Product!);
    internal double DisplaySpeed { get; private set; }
    internal bool HasDrive { get; private set; }
    /// <summary>
    /// Speeds at or below 1e-5 count as stopped even when a drive is present.
    /// </summary>
    internal bool Working => HasDrive && CanWork && DisplaySpeed > 1e-5;

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "gcc-extruder";

    /// <summary>
    /// The client gets a renderer and no tick; only the server advances the process.
    /// </summary>
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        product = api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool")) is { } item
            ? new(item) : null;
        inventory.SlotModified += SlotChanged;
        if (api is ICoreClientAPI client)
            renderer = new(client, this);
        else
            tick = RegisterGameTickListener(Advance, 100);
    }

    void SlotChanged(int slot) => MarkDirty();

    // Server tick: samples the mechanical drive and advances the process.
    void Advance(float seconds)
    {
        if (Removing || (object)product == null) return;
        var drive = GetBehavior<BEBehaviorCableExtruderConsumer>();
        // Keeps the previous drive flag so a change can trigger a sync below.
        var present = HasDrive;
        HasDrive = BEBehaviorCableExtruderConsumer.DrivePresent(drive?.Network);
        // Speed is forced to 0 without a valid drive, even if the behavior still reports a speed.
        var speed = HasDrive ? drive?.TrueSpeed ?? 0 : 0;
        var wasWorking = Working;
        DisplaySpeed = speed;

        // Returns how many spools finished this tick; the angle is passed along with the speed.
        var completed = Process.Advance(
            inventory, product!, new(speed, drive?.AngleRad ?? 0), seconds, Maximum);
        syncTime += seconds;
        // A sync happens on completions or on drive or working changes. Otherwise it happens
        // periodically while working: with 0.1 s ticks, syncTime passes .25 on the third tick
        // (0.3), so progress syncs about every third tick.
        if (completed > 0 || present != HasDrive || wasWorking != Working ||
            (syncTime >= .25 && CanWork && speed > 0))
        {
            syncTime = 0;
            MarkDirty();
        }
    }

    /// <summary>
    /// Status is chosen by priority. With no product it is unavailable; if the first slot holds no
    /// iron or fewer than two items it asks for input; when the output is full it reports full;
    /// without a drive it reports no drive; otherwise it reports working. The work values use the
    /// quern dialog's key names.
    /// </summary>
    internal TreeAttribute DialogValues()
    {
        var result = Product;
        var dialog = new TreeAttribute();
        dialog.SetFloat("grindTime", (float)Process.Work);
        dialog.SetFloat("maxGrindTime", (float)Maximum);
        dialog.SetString("status", result == null ? "extruder-unavailable" :
            !CableExtruderProcess.IsIron(inventory[0].Itemstack) || inventory[0].StackSize < 2 ? "extruder-input" :
            !CableExtruderProcess.OutputFits(inventory, result) ? "extruder-full" :
            !Working ? "extruder-no-drive" : "extruder-working");
        return dialog;
    }

    /// <summary>
    /// The dialog is built only on the client and seeded with current progress. Both sides report
    /// the click as handled.
    /// </summary>
    public override bool OnPlayerRightClick(IPlayer player, BlockSelection selection)
    {
        if (Api!.Side == EnumAppSide.Client)
            toggleInventoryDialogClient(player, () =>
            {
                var gui = new GuiDialogBlockEntityQuern(
                    Lang.Get("gondolacablecar:block-cableextruder-north"), inventory,
                    Pos, (ICoreClientAPI)Api);
                gui.Update((float)Process.Work, (float)Maximum);
                return gui;
            });
        return true;
    }

    // A malformed work setting or speed sample is rejected on load.
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetInt("extruderVersion", 2);
        tree.SetDouble("extruderWork", Process.Work);
        tree.SetLong("extruderCompleted", Process.Completed);
        tree.SetDouble("extruderSpeed", DisplaySpeed);
        tree.SetBool("extruderHasDrive", HasDrive);
        tree.SetDouble("extruderMaximum", Maximum);
    }
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
    {
        base.FromTreeAttributes(tree, world);
        // A missing maximum reads as 30, so only explicitly invalid values throw.
        var maximum = tree.GetDouble("extruderMaximum", 30);
        if (!double.IsFinite(maximum) || maximum <= 0)
            throw new InvalidOperationException("Invalid cable extruder work setting.");
        displayMaximum = maximum;
        var work = tree.GetDouble("extruderWork");
        // The server rescales against its config value, while the client keeps the saved one. For
        // example, work 15 saved with maximum 30 becomes 30 when the local setting is 60.
        var localMaximum = world.Side != EnumAppSide.Client
            ? world.Api?.ModLoader?.GetModSystem<GondolaCableCarModSystem>()?.Config.CableExtruderWorkPerSpool ?? 30
            : maximum;
        // Rescale the saved work when the local work setting differs.
        Process.Restore(
            localMaximum == maximum ? work : work / maximum * localMaximum,
            tree.GetLong("extruderCompleted"), localMaximum);
        var speed = tree.GetDouble("extruderSpeed");
        if (!double.IsFinite(speed) || speed < 0)
            throw new InvalidOperationException("Invalid cable extruder drive sample.");
        // The server discards the saved speed and drive flag; its next tick resamples them.
        DisplaySpeed = world.Side == EnumAppSide.Client ? speed : 0;
        HasDrive = world.Side == EnumAppSide.Client && tree.GetBool("extruderHasDrive");
        // Reapplies the spin axis from the current block variant.
        GetBehavior<BEBehaviorCableExtruderConsumer>()?.UpdateAxis();
        if (world.Side == EnumAppSide.Client)
        {
            (invDialog as GuiDialogBlockEntityQuern)?.Update((float)Process.Work, (float)Maximum);
            // Remesh only after all derived truth and the existing inventory
            // dialog have been restored.
            renderer?.Snapshot();
        }
    }
    public override void GetBlockInfo(IPlayer player, StringBuilder info)
    {
        base.GetBlockInfo(player, info);
        info.AppendLine(Lang.Get("gondolacablecar:" + DialogValues().GetString("status")));
    }
    /// <summary>
    /// In creative mode the slots are emptied first so nothing drops. With no player everything
    /// drops at the block centre; otherwise the base break handling runs.
    /// </summary>
    public override void OnBlockBroken(IPlayer? player)
    {
        Removing = true;
        if (player is { WorldData.CurrentGameMode: EnumGameMode.Creative })
            foreach (var slot in inventory) slot.Itemstack = null;
        if (player == null)
            inventory.DropAll(Pos.ToVec3d().Add(.5, .5, .5));
        else
            base.OnBlockBroken(player);
    }
    public override void OnBlockRemoved()
    {
        Removing = true;
        // Clear the companion upper cell on the server.
        if (Api?.Side == EnumAppSide.Server &&
            Api.World.BlockAccessor.GetBlock(Pos.UpCopy()) is BlockCableExtruderTop)
            Api.World.BlockAccessor.SetBlock(0, Pos.UpCopy());
        Cleanup();
        base.OnBlockRemoved();
    }
    public override void OnBlockUnloaded()
    {
        Cleanup();
        base.OnBlockUnloaded();
    }
    /// <summary>
    /// Uses the renderer's body mesh when one exists, otherwise default block meshing.
    /// </summary>
    public override bool OnTesselation(ITerrainMeshPool pool, ITesselatorAPI tesselator)
    {
        if (renderer?.Body is { } mesh)
        {
            pool.AddMeshData(mesh);
            return true;
        }
        return base.OnTesselation(pool, tesselator);
    }
    /// <summary>
    /// Resetting tick to 0 means a later call, such as unload after removal, skips unregistering.
    /// </summary>
    void Cleanup()
    {
        inventory.SlotModified -= SlotChanged;
        if (tick != 0)
        {
            UnregisterGameTickListener(tick);
            tick = 0;
        }
        renderer?.Dispose();
        renderer = null;
    }
}
