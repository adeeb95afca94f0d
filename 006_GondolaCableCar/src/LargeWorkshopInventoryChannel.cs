/*
 * Serves one workplace's slot inventory to remote players on the server. It attaches its own
 * InventoryNetworkUtil to the container inventory and keeps at most one viewer per player UID,
 * each with a random session GUID and an expected next sequence. Client packets are applied only
 * in exact sequence order, after being decoded and validated. Snapshots are produced only when the
 * combined inventory revision has moved past the one the client reports. Dialog values follow the
 * boundary revision in the same way. Every entry point rechecks the session, the open state and
 * canInteract, and closes viewers that lose access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace GondolaCableCar;
internal sealed class LargeWorkshopInventoryChannel:IDisposable{
    private readonly LargeLiveWorkplace live;
    private readonly InventoryBase inventory;
    private readonly InventoryNetworkUtil network;
    private readonly Func<IServerPlayer,bool>canInteract;
    /// <summary>
    /// The live workplace is disposed with this channel only when this is true.
    /// </summary>
    private readonly bool ownsLive;
    private bool disposed;
    /// <summary>
    /// Bumped on every slot change and after every handled packet, which makes snapshots come due.
    /// </summary>
    private long inventoryRevision;
    internal int ViewerCount=>viewers.Count;
    /// <summary>
    /// Requires the same player object and session, and that the player's inventory manager
    /// resolves the id to this exact inventory.
    /// </summary>
    internal bool IsOpen(IServerPlayer player,Guid session)=>!disposed&&!live.Released&&viewers.TryGetValue(player.PlayerUID,out var tracked)&&tracked.Player==player&&tracked.Session==session&&inventory.HasOpened(player)&&player.InventoryManager.GetInventory(inventory.InventoryID)==inventory;
    private readonly Dictionary<string,Viewer>viewers=new();
    internal LargeWorkshopInventoryChannel(ICoreServerAPI api,LargeLiveWorkplace live,Func<IServerPlayer,bool>canInteract,bool ownsLive=true){
        if(live.Owner.Native is not BlockEntityContainer{Inventory:var target}){
            throw new ArgumentException("This workplace has no slot inventory.");
        }
        this.live=live;
        this.canInteract=canInteract??throw new ArgumentNullException(nameof(canInteract));
        this.ownsLive=ownsLive;
        inventory=target;
        network=new(inventory,api);
        // Attaching fails rather than replacing a transport that is already on the inventory.
        if(inventory.InvNetworkUtil is not null)throw new InvalidOperationException("Inventory already has a transport.");
        inventory.InvNetworkUtil=network;
        inventory.SlotModified+=InventoryChanged;
    }
    /// <summary>
    /// The checked add throws instead of wrapping on overflow.
    /// </summary>
    private void InventoryChanged(int _)=>inventoryRevision=checked(inventoryRevision+1);
    internal bool TryCaptureInventory(IServerPlayer player,Guid session,long previousRevision,LargeWorkshopClientAddress address,out LargeWorkshopInventorySnapshot snapshot){
        snapshot=null!;
        if(disposed||live.Released||address.Session!=session||!viewers.TryGetValue(player.PlayerUID,out var viewer)||viewer.Session!=session||viewer.Player!=player||!inventory.HasOpened(player)||player.InventoryManager.GetInventory(inventory.InventoryID)!=inventory)return false;
        if(!canInteract(player)){Close(player);return false;}
        // For example, 5 slot changes plus a processing revision of 2 gives 7. A client reporting
        // 7 gets nothing, and one reporting 6 gets a snapshot at 7.
        var revision=checked(inventoryRevision+live.Owner.InventoryProcessingRevision);
        if(previousRevision>=revision)return false;
        // Encode throws if the contents exceed 1 MiB.
        var bytes=LargeWorkshopInventorySnapshot.Encode(network.ToPacket(player));
        snapshot=new(address,revision,bytes);
        return true;
    }
    internal bool TryOpen(IServerPlayer player)=>TryOpen(player,out _);
    internal bool TryOpen(IServerPlayer player,out Guid session){
        session=Guid.Empty;
        if(disposed||live.Released||!canInteract(player))return false;
        // A live reopen by the same player object returns its existing session. Any other stale
        // entry is closed, and a new session is made for the player.
        if(viewers.TryGetValue(player.PlayerUID,out var existing)){
            if(existing.Player==player&&inventory.HasOpened(player)){session=existing.Session;return true;}
            Close(existing.Player);
        }
        player.InventoryManager.OpenInventory(inventory);
        // If the inventory manager did not register the open, the inventory is closed again so no
        // half-open state remains.
        if(!inventory.HasOpened(player)||player.InventoryManager.GetInventory(inventory.InventoryID)!=inventory){
            player.InventoryManager.CloseInventory(inventory);
            return false;
        }
        var viewer=new Viewer(player);
        viewers.Add(player.PlayerUID,viewer);
        session=viewer.Session;
        return true;
    }
    internal bool TryHandle(IServerPlayer player,Guid session,long sequence,int packetId,byte[]data){
        // The sequence must equal NextSequence. long.MaxValue is refused so the increment below
        // cannot overflow.
        if(disposed||live.Released||!viewers.TryGetValue(player.PlayerUID,out var viewer)||viewer.Player!=player||viewer.Session!=session||sequence!=viewer.NextSequence||sequence==long.MaxValue||!inventory.HasOpened(player)||player.InventoryManager.GetInventory(inventory.InventoryID)!=inventory)return false;
        if(!canInteract(player)){Close(player);return false;}
        // A personal inventory is sized only when it belongs to this player. Any other id yields
        // null, which makes validation reject the packet.
        if(!LargeWorkshopInventoryPackets.TryDecode(packetId,data,inventory.InventoryID,inventory.Count,id=>(player.InventoryManager.GetInventory(id) as InventoryBasePlayer)?.Player?.PlayerUID==player.PlayerUID?((InventoryBase)player.InventoryManager.GetInventory(id)!).Count:null,out var packet))return false;
        // The sequence is advanced before handling, so a packet whose handling throws still uses
        // up its number.
        viewer.NextSequence+=1;
        try{
            network.HandleClientPacket(player,packetId,packet);
        }finally{
            // Runs even if handling throws, so the next capture sends a fresh snapshot.
            InventoryChanged(-1);
        }
        return true;
    }
    internal bool TryCaptureDialogValues(IServerPlayer player,Guid session,long previousRevision,out long revision,out TreeAttribute values){
        revision=previousRevision;values=null!;
        if(disposed||live.Released||!viewers.TryGetValue(player.PlayerUID,out var viewer)||viewer.Player!=player||viewer.Session!=session||!inventory.HasOpened(player)||player.InventoryManager.GetInventory(inventory.InventoryID)!=inventory)return false;
        if(!canInteract(player)){Close(player);return false;}
        revision=live.Owner.Boundary.Revision;
        // An unchanged boundary revision means the client already has these values.
        if(revision==previousRevision)return false;
        values=live.Owner.CaptureDialogValues();
        return true;
    }
    internal void Close(IServerPlayer player){
        // Entries held by a different player object are left untouched.
        if(!viewers.TryGetValue(player.PlayerUID,out var viewer)||viewer.Player!=player)return;
        player.InventoryManager.CloseInventory(inventory);
        viewers.Remove(player.PlayerUID);
    }
    internal bool Close(IServerPlayer player,Guid session){
        if(!viewers.TryGetValue(player.PlayerUID,out var viewer)||viewer.Player!=player||viewer.Session!=session)return false;
        Close(player);
        return true;
    }
    internal void PruneAccess(){
        // The viewers are copied first because Close removes entries from the dictionary.
        foreach(var viewer in viewers.Values.ToArray())if(!canInteract(viewer.Player)||!inventory.HasOpened(viewer.Player))Close(viewer.Player);
    }
    public void Dispose(){
        if(disposed)return;
        foreach(var viewer in viewers.Values.ToArray())Close(viewer.Player);
        if(ownsLive)live.Dispose();
        inventory.SlotModified-=InventoryChanged;
        // Detaching lets another channel attach to this inventory later.
        inventory.InvNetworkUtil=null;
        disposed=true;
    }
    private sealed class Viewer{
        internal readonly IServerPlayer Player;
        internal readonly Guid Session;
        internal long NextSequence;
        /// <summary>
        /// Each open gets a new random session, and its sequence starts at 0 to match the client's
        /// counter.
        /// </summary>
        public Viewer(IServerPlayer player){Player=player;Session=Guid.NewGuid();}
    }
}
internal static class LargeWorkshopInventoryPackets{
    internal const int MaximumBytes=16*1024;
    internal static bool TryDecode(int packetId,byte[]data,string moduleInventory,int moduleSlots,Func<string,int?>personalInventorySize,out Packet_Client packet){
        packet=null!;
        // Only packet ids 7 to 9 are accepted, with non-empty data of at most 16 KiB.
        if(packetId<7||packetId>9||data is null||data.Length==0||data.Length>MaximumBytes||string.IsNullOrEmpty(moduleInventory)||moduleSlots<=0)return false;
        var candidate=new Packet_Client();
        try{Packet_ClientSerializer.DeserializeBuffer(data,data.Length,candidate);
        }catch(Exception error)when(error is not OutOfMemoryException and not StackOverflowException){return false;}
        if(!Validate(packetId,candidate,moduleInventory,moduleSlots,personalInventorySize))return false;
        packet=candidate;
        return true;
    }
    internal static bool Validate(int id,Packet_Client packet,string moduleInventory,int moduleSlots,Func<string,int?>personalInventorySize){
        // A slot is valid when it lies in 0..size-1. The size is moduleSlots for the module
        // inventory, otherwise it comes from the callback, and null rejects.
        bool Endpoint(string inventory,int slot){
            if(string.IsNullOrEmpty(inventory)||inventory.Length>256||slot<0)return false;
            int? size=inventory==moduleInventory?moduleSlots:personalInventorySize(inventory);
            return size is int allocated&&slot<allocated;
        }
        bool Pair(string source,int sourceSlot,string target,int targetSlot){
            // At least one side must be the module inventory. Backpack slot 3 to module slot 0
            // passes if both fit, but a move between two personal inventories is refused.
            if(source!=moduleInventory&&target!=moduleInventory)return false;
            return Endpoint(source,sourceSlot)&&Endpoint(target,targetSlot);
        }
        if(packet is null||packet.Id!=id||moduleSlots<=0||string.IsNullOrEmpty(moduleInventory))return false;
        // Each id needs exactly its own sub-message with tab index 0. Slot activation is allowed
        // only inside the module, and moves need a positive quantity.
        return id switch{
            7=>packet.ActivateInventorySlot is{}activate
                &&packet.MoveItemstack is null
                &&packet.Flipitemstacks is null
                &&activate.TargetInventoryId==moduleInventory
                &&activate.TabIndex==0
                &&Endpoint(activate.TargetInventoryId,activate.TargetSlot),
            8=>packet.MoveItemstack is{}move
                &&packet.ActivateInventorySlot is null
                &&packet.Flipitemstacks is null
                &&move.Quantity>0
                &&move.TabIndex==0
                &&Pair(move.SourceInventoryId,move.SourceSlot,move.TargetInventoryId,move.TargetSlot),
            9=>packet.Flipitemstacks is{}flip
                &&packet.ActivateInventorySlot is null
                &&packet.MoveItemstack is null
                &&flip.SourceTabIndex==0
                &&flip.TargetTabIndex==0
                &&Pair(flip.SourceInventoryId,flip.SourceSlot,flip.TargetInventoryId,flip.TargetSlot),
            _=>false,
        };
    }
}
internal sealed record LargeWorkshopInventorySnapshot(LargeWorkshopClientAddress Address,long Revision,byte[]Contents){
    internal const int MaximumBytes=1024*1024;
    internal static byte[] Encode(Packet_InventoryContents packet){
        // The size is checked before serializing, so an oversized snapshot is never built.
        if(Packet_InventoryContentsSerializer.GetSize(packet)>MaximumBytes)throw new InvalidOperationException("Mobile workplace inventory snapshot exceeds the supported size.");
        return Packet_InventoryContentsSerializer.SerializeToBytes(packet);
    }
}
