/*
 * Hands a workplace dialog a client API whose network object only lets inventory packets for one
 * mobile workplace through, and sends those packets on as sequenced commands. Every call on the
 * Api proxy except the Network getter is passed by reflection to the real client API. The Network
 * getter returns a second proxy, and its only accepted call is non-generic SendBlockEntityPacket
 * in a few fixed argument shapes. Accepted payloads are checked against the module inventory id
 * and the slot limits, copied to bytes, and handed to the send delegate with an increasing
 * sequence number. A Close packet with no payload ends the session through Dispose, which calls
 * the close delegate once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
namespace GondolaCableCar;
internal sealed class LargeWorkshopClientTransport:IDisposable{
    private readonly ICoreClientAPI source;
    private readonly LargeWorkshopClientAddress address;
    private readonly Action<LargeWorkshopClientCommand> send;
    private readonly Action<LargeWorkshopClientAddress> close;
    private readonly Func<string,int?> personalInventorySize;
    private readonly int slots;
    private long sequence;
    private bool closed;
    internal LargeWorkshopClientTransport(
        ICoreClientAPI source,
        Guid cabin,
        Guid module,
        Guid session,
        int slots,
        Func<string,int?> personalInventorySize,
        Action<LargeWorkshopClientCommand> send,
        Action<LargeWorkshopClientAddress> close
    ){
        // Slot counts must lie in 1..512, and every identity GUID must be non-empty. A server-side
        // API is rejected too.
        if(source is null||source.Side!=EnumAppSide.Client||cabin==Guid.Empty||module==Guid.Empty||session==Guid.Empty||slots<=0||slots>512)throw new ArgumentException("Invalid mobile dialog identity.");
        this.source=source;
        address=new(cabin,module,session);
        this.slots=slots;
        this.personalInventorySize=personalInventorySize??throw new ArgumentNullException(nameof(personalInventorySize));
        this.send=send??throw new ArgumentNullException(nameof(send));
        this.close=close??throw new ArgumentNullException(nameof(close));
        // Dialog packets must name this id. It is made of the cabin and module GUIDs in 32-digit
        // "N" form, joined by a slash.
        InventoryId="gccworkplace-"+cabin.ToString("N")+"/"+module.ToString("N");
        // The network proxy is built once, before the Api proxy, so every read of Api.Network
        // returns this same instance.
        var network=Make<IClientNetworkAPI>(NetworkCall);
        Api=Make<ICoreClientAPI>((method,args)=>method.Name=="get_Network"?network:Forward(method,source,args));
    }
    internal string InventoryId{get;}
    internal LargeWorkshopClientAddress Address=>address;
    internal int SlotCount=>slots;
    public ICoreClientAPI Api{get;}
    private object NetworkCall(MethodInfo method,object[] args){
        if(method.Name!=nameof(IClientNetworkAPI.SendBlockEntityPacket)||method.IsGenericMethod)throw Denied(method);
        object payload;
        int? packet;
        // First accepted shape: a position at 0,0,0 in dimension 0, an int packet id, and a
        // payload.
        if(
            args.Length==3
            &&args[0] is BlockPos{X:0,Y:0,Z:0,dimension:0}
            &&args[1] is int blockEntityPacket
        ){
            packet=blockEntityPacket;
            payload=args[2];
        }else if(
            args.Length>=4
            &&args[0] is int owner
            &&owner==0
            &&args[1] is int inventory
            &&inventory==0
            &&args[2] is int handledSlot
            &&handledSlot==0
        ){
            if(args.Length==4){
                packet=null;
                payload=args[3];
            }else if(args.Length==5&&args[3] is int prefixedPacket){
                packet=prefixedPacket;
                payload=args[4];
            }else throw Denied(method);
        }else throw Denied(method);
        // This check runs before the closed check, so a repeated Close after disposal is quietly
        // accepted.
        if(packet==(int)EnumBlockEntityPacketId.Close&&payload is null){
            Dispose();
            return null!;
        }
        if(closed)throw new ObjectDisposedException(nameof(LargeWorkshopClientTransport));
        byte[] copied;
        // With no explicit id, the packet's own Id is used. The packet is validated, serialized
        // and capped at MaximumBytes (16 KiB).
        if(packet is null&&payload is Packet_Client proto&&LargeWorkshopInventoryPackets.Validate(proto.Id,proto,InventoryId,slots,personalInventorySize)){
            packet=proto.Id;
            copied=Packet_ClientSerializer.SerializeToBytes(proto);
            if(copied.Length>LargeWorkshopInventoryPackets.MaximumBytes)throw Denied(method);
        }else if(packet is int id&&payload is byte[] raw&&LargeWorkshopInventoryPackets.TryDecode(id,raw,InventoryId,slots,personalInventorySize,out _)){
            // The raw bytes are cloned so that later changes by the caller to its array cannot
            // alter the command being sent.
            copied=(byte[])raw.Clone();
        }else throw Denied(method);
        // Sequences start at 0 and each accepted packet takes the current value, so the first two
        // sends carry 0 and 1. The receiving side expects exactly this order.
        if(sequence==long.MaxValue)throw new InvalidOperationException("Mobile inventory session sequence exhausted.");
        send(new(address,sequence++,packet.Value,copied));
        return null!;
    }
    /// <summary>
    /// Idempotent, so the close delegate runs at most once whether it is reached through a Close
    /// packet or a direct call.
    /// </summary>
    public void Dispose(){
        if(closed)return;
        closed=true;
        close(address);
    }
    private static InvalidOperationException Denied(MethodInfo method)=>new("Unsupported mobile workplace dialog network operation: "+method.Name);
    /// <summary>
    /// Rethrows the target's own exception with its original stack trace, so callers see the client
    /// API's error and not the reflection wrapper.
    /// </summary>
    private static object Forward(MethodInfo method,object target,object[] args){
        try{return method.Invoke(target,args)!;
        }catch(TargetInvocationException error)when(error.InnerException is not null){ExceptionDispatchInfo.Capture(error.InnerException).Throw();throw;}
    }
    private static T Make<T>(Func<MethodInfo,object[],object> call)where T:class{
        var value=DispatchProxy.Create<T,ClientTransportProxy>();
        ((ClientTransportProxy)(object)value).Call=call;
        return value;
    }
    public class ClientTransportProxy:DispatchProxy{
        internal Func<MethodInfo,object[],object>Call=null!;
        /// <summary>
        /// A null argument array is replaced by an empty one, so handlers can read args.Length
        /// without a null check.
        /// </summary>
        protected override object Invoke(MethodInfo method,object[]args)=>Call(method,args??[]);
    }
}
