/*
 * Sets up one message channel under ChannelId for pet traffic, building it from the server
 * constructor (with a PetService) or the client constructor (with the client API). The server side
 * forwards the equip, rename, command, skin and reveal-seen requests to PetService and sends
 * open-wheel, heart-burst and skin-unlock notices. The client side sends requests and reacts to
 * those notices. Each constructor publishes its instance through a static property so other code
 * can reach the channel without holding a reference.
 */
using zenvonix.Modules.Pets.Entity;
using zenvonix.Modules.Pets.Gui;
using zenvonix.Modules.Pets.Server;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Pets.Network;

/// <summary>Pet channel messages. Client-to-server carries the few actions a player triggers from the UI; server-to-client carries the
/// command-wheel open signal, heart bursts and skin unlocks.</summary>
public class PetNetwork
{
	/// <summary>
	/// Both constructors register this id and the same eight message types in the same order, so
	/// any change to the list has to be made on both sides.
	/// </summary>
	public const string ChannelId = "cyterex-pets";

	/// <summary>
	/// Each instance fills only the channel for its own side, so calling a send method meant for
	/// the other side does nothing through the null-conditional call.
	/// </summary>
	private IServerNetworkChannel? serverChannel;
	private IClientNetworkChannel? clientChannel;
	/// <summary>
	/// Only the client constructor sets this, and OnOpenWheel returns early without it.
	/// </summary>
	private ICoreClientAPI? capi;

	public static PetNetwork? ClientInstance { get; private set; }
	public static PetNetwork? ServerInstance { get; private set; }

	public PetNetwork(ICoreServerAPI sapi, PetService service)
	{
		serverChannel = sapi.Network.RegisterChannel(ChannelId)
			.RegisterMessageType<PetEquipRequest>()
			.RegisterMessageType<PetRenameRequest>()
			.RegisterMessageType<PetCommandRequest>()
			.RegisterMessageType<PetSkinRequest>()
			.RegisterMessageType<PetOpenWheel>()
			.RegisterMessageType<PetSkinUnlocked>()
			.RegisterMessageType<PetHearts>()
			.RegisterMessageType<PetRevealSeen>()
			.SetMessageHandler<PetRevealSeen>((player, packet) => service.MarkRevealSeen(player, packet.Species, packet.Skin))
			.SetMessageHandler<PetEquipRequest>((player, packet) =>
			{
				// A null or empty PetId means unequip, and any other value is passed to Equip. A
				// client clears its pet by calling SendEquip("").
				if (string.IsNullOrEmpty(packet.PetId)) service.Unequip(player);
				else service.Equip(player, packet.PetId);
			})
			.SetMessageHandler<PetCommandRequest>((player, packet) => service.HandleCommand(player, packet))
			.SetMessageHandler<PetSkinRequest>((player, packet) => service.SelectSkin(player, packet.Species, packet.Skin))
			.SetMessageHandler<PetRenameRequest>((player, packet) => service.Rename(player, packet.PetId, packet.Name));
		// Assigned after the channel is fully registered, and a later server instance replaces it.
		ServerInstance = this;
	}

	public PetNetwork(ICoreClientAPI capi)
	{
		this.capi = capi;
		clientChannel = capi.Network.RegisterChannel(ChannelId)
			.RegisterMessageType<PetEquipRequest>()
			.RegisterMessageType<PetRenameRequest>()
			.RegisterMessageType<PetCommandRequest>()
			.RegisterMessageType<PetSkinRequest>()
			.RegisterMessageType<PetOpenWheel>()
			.RegisterMessageType<PetSkinUnlocked>()
			.RegisterMessageType<PetHearts>()
			.RegisterMessageType<PetRevealSeen>()
			.SetMessageHandler<PetOpenWheel>(OnOpenWheel)
			.SetMessageHandler<PetHearts>(p => PetHeartRenderer.Instance?.Burst(p.EntityId, p.Count))
			.SetMessageHandler<PetSkinUnlocked>(p => { PetRevealStore.MarkPending(p.Species, p.Skin); new PetSkinRevealGui(capi, p.Species, p.Skin).TryOpen(); });
		// Assigned after the handlers are attached, and a later client instance replaces it.
		ClientInstance = this;
	}

	public void SendHearts(IServerPlayer[] players, long entityId, int count)
	{
		// With no recipients it returns before building a packet; otherwise one PetHearts packet
		// goes to every listed player.
		if (players.Length == 0) return;
		serverChannel?.SendPacket(new PetHearts { EntityId = entityId, Count = count }, players);
	}

	/// <summary>Tells the server the player has witnessed a skin's reveal animation.</summary>
	public void SendRevealSeen(string species, string skin)
		=> clientChannel?.SendPacket(new PetRevealSeen { Species = species, Skin = skin });

	private void OnOpenWheel(PetOpenWheel packet)
	{
		if (capi == null) return;
		var entity = capi.World.GetEntityById(packet.EntityId);
		if (entity == null) return;
		var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
		// The wheel opens only for an entity this client can resolve, that carries
		// EntityBehaviorCosmeticPet, and whose OwnerUid matches the local player. Every other case
		// is dropped silently.
		if (behavior == null || behavior.OwnerUid != capi.World.Player.PlayerUID) return; // nobody else's companion gets the wheel
		PetCommandWheel.TryOpen(capi, entity);
	}

	public void SendOpenWheel(IServerPlayer player, long entityId)
		=> serverChannel?.SendPacket(new PetOpenWheel { EntityId = entityId }, player);

	public void SendSkinUnlocked(IServerPlayer player, string species, string skin)
		=> serverChannel?.SendPacket(new PetSkinUnlocked { Species = species, Skin = skin }, player);

	/// <summary>
	/// Passing an empty id asks the server to unequip rather than equip.
	/// </summary>
	public void SendEquip(string petId)
		=> clientChannel?.SendPacket(new PetEquipRequest { PetId = petId });

	public void SendRename(string petId, string name)
		=> clientChannel?.SendPacket(new PetRenameRequest { PetId = petId, Name = name });

	public void SendCommand(string command, long entityId)
		=> clientChannel?.SendPacket(new PetCommandRequest { Command = command, EntityId = entityId });

	public void SendSkin(string species, string skin)
		=> clientChannel?.SendPacket(new PetSkinRequest { Species = species, Skin = skin });
}

/// <summary>
/// With ImplicitFields.AllPublic, protobuf-net numbers the public fields in alphabetical order of
/// their names, so renaming or adding a field can change the wire tags on both ends.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetEquipRequest { public string PetId = ""; }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetRenameRequest { public string PetId = ""; public string Name = ""; }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetCommandRequest { public long EntityId; public string Command = ""; }

/// <summary>Selects a skin for a species.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetSkinRequest { public string Species = ""; public string Skin = ""; }

/// <summary>Server tells the client to open the command wheel around a cosmetic pet. The client shows it only if the
/// entity turns out to be one of its own companions.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetOpenWheel { public long EntityId; }

/// <summary>Announces a skin that was just unlocked, so the client can queue its reveal animation.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetSkinUnlocked { public string Species = ""; public string Skin = ""; }

/// <summary>
/// On the client, EntityId and Count go unchanged to PetHeartRenderer.Instance.Burst, and nothing
/// happens if no renderer instance exists.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetHearts { public long EntityId; public int Count; }

/// <summary>Tells the server a skin's pending reveal has been shown.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PetRevealSeen { public string Species = ""; public string Skin = ""; }
