/*
 * Declares the message types of the mount channel and registers them on both sides. On the server
 * every request type except MountBagOpen is routed to the matching MountService method, and the
 * channel is handed to the service so it can push bag contents. On the client each MountBagOpen
 * opens the bag dialog. The client sends requests through the static instance. Both constructors
 * register the five types in the same order, since a type's id comes from its registration
 * position.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using zenvonix.Modules.Mounts.Gui;
using zenvonix.Modules.Mounts.Server;

namespace zenvonix.Modules.Mounts.Network;

/// <summary>
/// ImplicitFields.AllPublic serializes every public field without per-field attributes.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MountToggleRequest { public string MountId = ""; }
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MountSkinRequest { public string MountId = ""; public string Skin = ""; }
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MountEquipRequest { public string MountId = ""; }

/// <summary>Server → client: contents of one of the player's mount bags.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MountBagOpen
{
    public string InventoryId = "";
    /// <summary>
    /// The dialog reuses an existing client inventory only when it has at least this many slots.
    /// </summary>
    public int Slots;
    /// <summary>
    /// An empty array means there is nothing to load, so the dialog keeps whatever the client
    /// inventory already holds.
    /// </summary>
    public byte[] Contents = System.Array.Empty<byte>();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MountRenameRequest { public string MountId = ""; public string Name = ""; }

public class MountNetwork
{
    public const string ChannelId = "cyterex-mounts";

    private IServerNetworkChannel serverChannel;
    private IClientNetworkChannel clientChannel;
    /// <summary>
    /// Set only by the client constructor, so it stays null until a client instance exists.
    /// </summary>
    public static MountNetwork ClientInstance { get; private set; }

    public MountNetwork(ICoreServerAPI sapi, MountService service)
    {
        serverChannel = sapi.Network.RegisterChannel(ChannelId)
            .RegisterMessageType<MountToggleRequest>()
            .RegisterMessageType<MountSkinRequest>()
            .RegisterMessageType<MountEquipRequest>()
            .RegisterMessageType<MountBagOpen>()
            .RegisterMessageType<MountRenameRequest>()
            .SetMessageHandler<MountRenameRequest>((p, m) => service.Rename(p, m.MountId, m.Name))
            .SetMessageHandler<MountToggleRequest>((p, m) => service.Toggle(p, m.MountId))
            .SetMessageHandler<MountSkinRequest>((p, m) => service.SelectSkin(p, m.MountId, m.Skin))
            .SetMessageHandler<MountEquipRequest>((p, m) => service.Equip(p, m.MountId));
        // The server only sends MountBagOpen, so no handler is set for it here.
        service.Channel = serverChannel;
    }

    public MountNetwork(ICoreClientAPI capi)
    {
        clientChannel = capi.Network.RegisterChannel(ChannelId)
            .RegisterMessageType<MountToggleRequest>()
            .RegisterMessageType<MountSkinRequest>()
            .RegisterMessageType<MountEquipRequest>()
            .RegisterMessageType<MountBagOpen>()
            .RegisterMessageType<MountRenameRequest>()
            .SetMessageHandler<MountBagOpen>(m => MountBagDialog.Open(capi, m.InventoryId, m.Slots, m.Contents));
        // Static access lets client UI send requests without holding a reference.
        ClientInstance = this;
    }

    /// <summary>
    /// clientChannel is null on an instance built by the server constructor, so these sends do
    /// nothing there.
    /// </summary>
    public void Toggle(string mountId) => clientChannel?.SendPacket(new MountToggleRequest { MountId = mountId });
    public void SelectSkin(string mountId, string skin) => clientChannel?.SendPacket(new MountSkinRequest { MountId = mountId, Skin = skin });
    public void Rename(string mountId, string name) => clientChannel?.SendPacket(new MountRenameRequest { MountId = mountId, Name = name });
    public void Equip(string mountId) => clientChannel?.SendPacket(new MountEquipRequest { MountId = mountId });
}
