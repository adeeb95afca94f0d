/*
 * Serves a land-claim mod by answering map-window requests with view packets, applying claim
 * gestures to the world's LandClaim list and a companion ClaimRegistry, and adding a /claimsadmin
 * chat command. A gesture runs through OnAction, Execute and Apply to one handler, which edits
 * claims and registry records and calls Commit to re-add each changed claim. The actor then gets a
 * result and a fresh view; other affected players get a refresh signal and, when they changed, the
 * everyone flags. The registry keeps caps, trust, leases, plot parent links, everyone flags and
 * bonus chunks, while admin mode and throttle times live only in this object. A 30-second tick
 * expires leases, and joining players receive the map policy and the flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib;
using ArcanumLib.Network;
using ArcanumLib.Persistence;
using LorroTra.Shared;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LorroTra.Server;

public class ClaimsServer
{
	private readonly ICoreServerAPI sapi;
	private readonly TypedNetworkChannel channel;
	private readonly ModConfig<ClaimsConfig> config;
	private readonly ClaimRegistry registry;

	/// <summary>
	/// Per player UID, the ElapsedMilliseconds at which a view request was last answered.
	/// OnViewRequest drops requests that arrive within 80 ms of it and moves it forward only when
	/// it answers.
	/// </summary>
	private readonly Dictionary<string, long> lastViewMs = new();
	private string lastFlagsSignature = "";

	/// <summary>UIDs of staff members currently in admin mode. <see cref="IsStaff"/> is given by the role;
	/// <see cref="IsAdmin"/> additionally needs this switch.</summary>
	private readonly HashSet<string> adminMode = new();

	/// <summary>
	/// Per player UID, the time of the last claim action. OnAction overwrites it even for refused
	/// actions, so clicks arriving every 100 ms keep failing as busy until the player pauses for at
	/// least 120 ms.
	/// </summary>
	private readonly Dictionary<string, long> lastActionMs = new();

	/// <summary>Maximum number of chunks you may select in one gesture.</summary>
	private const int MaxSelectionChunks = 4096;

	/// <summary>
	/// The config and the registry are built before any network handler or chat command that reads
	/// them is registered. The view and action handlers are bound after ClaimsNet registers the
	/// packet types on the channel.
	/// </summary>
	public ClaimsServer(ICoreServerAPI sapi, TypedNetworkChannel channel)
	{
		this.sapi = sapi;
		this.channel = channel;

		config = new ModConfig<ClaimsConfig>(sapi, ConfigFile);
		config.Load();
		config.Save();    // fill in fields added since the previous file was written

		registry = new ClaimRegistry(sapi);

		ClaimsNet.RegisterTypes(channel)
			.OnServer<ClaimViewRequest>(OnViewRequest)
			.OnServer<ClaimAction>(OnAction);

		RegisterCommands();

		// Leases are checked every 30000 ms of server ticks, so a lease can outlive its end time
		// by up to about that long before ExpireLeases evicts the tenant.
		sapi.Event.RegisterGameTickListener(_ => ExpireLeases(), 30000);
		sapi.Event.PlayerNowPlaying += SendMapPolicy;
		sapi.Event.PlayerNowPlaying += SendFlags;
		// Block access tests ask FlagsAt for the combined everyone flags of the claims at a
		// position. The rule that uses those flags lives in ClaimAccessRules.Handler.
		sapi.Event.OnTestBlockAccessClaim += ClaimAccessRules.Handler(sapi.World, FlagsAt);
	}

	/// <summary>
	/// The parent command and every subcommand except reload ask for commandplayer, the same
	/// privilege IsStaff tests; reload asks for controlserver. These handlers read and write the
	/// same registry data as the network gestures.
	/// </summary>
	private void RegisterCommands()
	{
		CommandArgumentParsers parsers = sapi.ChatCommands.Parsers;

		sapi.ChatCommands
			.Create("claimsadmin")
			.WithDescription("Land claims administration")
			.RequiresPrivilege(Privilege.commandplayer)
			.BeginSubCommand("info")
				.WithDescription("Show a player's chunk allowance")
				.RequiresPrivilege(Privilege.commandplayer)
				.WithArgs(parsers.PlayerUids("player"))
				.HandleWith(args =>
				{
					// The PlayerUids parser can match several players, so one localized line is
					// built per player: name, used chunks, chunk allowance, bonus, region count
					// with plots excluded, and region limit.
					PlayerUidName[] players = (PlayerUidName[])args[0];
					List<string> lines = players.Select(p => Lang.Get("lorrotra:cmd-info",
						p.Name, UsedChunks(p.Uid), MaxChunks(p.Uid), Bonus(p.Uid),
						RegionsOf(p.Uid).Count(), MaxClaims(p.Uid))).ToList();
					return TextCommandResult.Success(string.Join("\n", lines));
				})
			.EndSubCommand()
			.BeginSubCommand("addchunks")
				.WithAlias("bonus").WithDescription("Give a player extra claim chunks (negative to take away)")
				.RequiresPrivilege(Privilege.commandplayer)
				.WithArgs(parsers.PlayerUids("player"), parsers.Int("chunks"))
				.HandleWith(args => SetBonus((PlayerUidName[])args[0], cur => cur + (int)args[1]))
			.EndSubCommand()
			.BeginSubCommand("setchunks")
				.WithDescription("Set a player's extra claim chunks on top of the role allowance")
				.RequiresPrivilege(Privilege.commandplayer)
				.WithArgs(parsers.PlayerUids("player"), parsers.Int("chunks"))
				.HandleWith(args => SetBonus((PlayerUidName[])args[0], _ => (int)args[1]))
			.EndSubCommand()
			.BeginSubCommand("admin")
				.WithDescription("Toggle full rights on every claim (admin override)")
				.RequiresPrivilege(Privilege.commandplayer)
				.RequiresPlayer()
				.HandleWith(args =>
				{
					// Toggles the mode: the new state is the opposite of whether the caller's UID
					// is already in adminMode. Both this command and the AdminMode gesture end in
					// SetAdminMode, which also resends the map policy.
					IServerPlayer p = (IServerPlayer)args.Caller.Player;
					bool on = !adminMode.Contains(p.PlayerUID);
					SetAdminMode(p, on);
					return TextCommandResult.Success(Lang.GetL(p.LanguageCode,
						on ? "lorrotra:ok-admin-on" : "lorrotra:ok-admin-off"));
				})
			.EndSubCommand()
			.BeginSubCommand("reload")
				.WithDescription("Reload lorrotra.json")
				.RequiresPrivilege(Privilege.controlserver)
				.HandleWith(_ =>
				{
					// A reload can change the map settings, so every online server player gets a
					// fresh map policy. BuildView reads the config afresh on each call.
					config.Reload();
					foreach (IPlayer pl in sapi.World.AllOnlinePlayers)
						if (pl is IServerPlayer sp) SendMapPolicy(sp);
					return TextCommandResult.Success("ok");
				})
			.EndSubCommand();
	}

	/// <summary>
	/// A player without an entry has a bonus of 0.
	/// </summary>
	private int Bonus(string uid) => registry.Data.BonusChunks.TryGetValue(uid, out int b) ? b : 0;

	/// <summary>
	/// Applies change to each player's current bonus. A result of 0 removes the entry, so the
	/// dictionary holds only nonzero bonuses. Example: setchunks 0 on a player with bonus 12
	/// deletes the entry, and addchunks 10 on a player with none stores 10. The registry is marked
	/// dirty once, after the loop.
	/// </summary>
	private TextCommandResult SetBonus(PlayerUidName[] players, Func<int, int> change)
	{
		List<string> lines = new();
		foreach (PlayerUidName p in players)
		{
			int b = change(Bonus(p.Uid));    // may go negative; MaxChunks floors the total at zero
			if (b == 0) registry.Data.BonusChunks.Remove(p.Uid);
			else registry.Data.BonusChunks[p.Uid] = b;
			lines.Add(Lang.Get("lorrotra:cmd-bonus", p.Name, b, MaxChunks(p.Uid), UsedChunks(p.Uid)));
		}
		registry.MarkDirty();
		return TextCommandResult.Success(string.Join("\n", lines));
	}

	// ───────────────────────────────────────────── gestures ──────────────────────────────────────

	private ClaimsConfig Cfg => config.Current;
	private const string ConfigFile = "lorrotra.json";
	/// <summary>
	/// World height in blocks. It is passed to every ChunkMath call that converts between chunk
	/// keys and areas or that tests alignment.
	/// </summary>
	private int MapSizeY => sapi.WorldManager.MapSizeY;

	/// <summary>Commits a mutation of this claim's geometry by removing and re-adding it, so clients
	/// receive the new shape.</summary>
	private void Commit(LandClaim claim)
	{
		// Removing and re-adding the same object is what publishes a claim's changed areas or
		// settings. After that, the claim's registry record is touched. Handlers that edit a live
		// claim finish with this call.
		sapi.World.Claims.Remove(claim);
		sapi.World.Claims.Add(claim);
		registry.Touch(claim);
	}

	private void OnAction(IServerPlayer p, ClaimAction a)
	{
		// Every action is answered with a full view refresh, so a click flood is throttled to one per 120ms.
		long now = sapi.World.ElapsedMilliseconds;
		// Example: actions come at 1000 and 1100 ms. The second is refused as busy and the stored
		// time becomes 1100. An action at 1200 is refused as well, and the next one passes only at
		// 1320 or later.
		bool busy = lastActionMs.TryGetValue(p.PlayerUID, out long last) && now - last < 120;
		lastActionMs[p.PlayerUID] = now;

		// focus starts as the claim the gesture named, which a busy refusal keeps. A handler may
		// replace it: with the surviving region after a merge, with the city after a plot change,
		// or with null after a deletion.
		string focus = a.ClaimId;
		ClaimActionResult result = busy ? Fail("error-busy") : Execute(p, a, out focus);
		channel.SendToPlayer(result, p);
		SendView(p, a.View, focus);

		// Only applied gestures are pushed to others.
		if (result.Ok)
		{
			// RefreshOthers looks up focus rather than the requested id. After a merge it
			// therefore notifies the people of the surviving region.
			RefreshOthers(p, focus);
			BroadcastFlagsIfChanged();
		}
	}

	/// <summary>Applies one gesture and produces its result line.</summary>
	public ClaimActionResult Execute(IServerPlayer p, ClaimAction a, out string focus)
	{
		// An oversized selection is refused before Apply touches anything. Any exception from
		// Apply is logged and turned into an error-internal result, so the caller still gets a
		// result packet.
		focus = a.ClaimId;
		if (a.Chunks != null && a.Chunks.Count > MaxSelectionChunks) return Fail("error-toomanychunks", MaxSelectionChunks);
		try { return Apply(p, a, ref focus); }
		catch (Exception e)
		{
			sapi.Logger.Error("[lorrotra] action {0} by {1} failed: {2}", a.Kind, p.PlayerName, e);
			return Fail("error-internal");
		}
	}

	/// <summary>
	/// Builds a view for an explicit request, without the 80 ms throttle that OnViewRequest
	/// applies.
	/// </summary>
	public ClaimViewPacket View(IServerPlayer p, ClaimViewRequest req) => BuildView(p, req, req.FocusClaimId);

	/// <summary>After someone changes a claim, everyone else listed in it is told so that their window
	/// refreshes. The actor already holds the result, so they are skipped.</summary>
	private void RefreshOthers(IServerPlayer actor, string claimId)
	{
		// Only the owner and players holding caps in the registry record are signalled; players
		// with just an access entry or trust are not. A null owner UID becomes an empty string in
		// the set. The signal is an Ok result with an empty language key. A focus that resolves to
		// no claim sends nothing.
		LandClaim claim = registry.Find(claimId); if (claim == null) return;
		ClaimRecord rec = registry.Get(claim);

		HashSet<string> touches = new(rec.Caps.Keys) { claim.OwnedByPlayerUid ?? "" };
		foreach (IServerPlayer other in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
			if (other.PlayerUID != actor.PlayerUID && touches.Contains(other.PlayerUID))
				channel.SendToPlayer(new ClaimActionResult { Ok = true, LangKey = "" }, other);
	}

	// ───────────────────────────────────────────── actions ───────────────────────────────────────

	private static ClaimActionResult Ok(string key, params object[] args) => new()
		{ Ok = true, LangKey = key, Args = args.Select(x => x?.ToString() ?? "").ToList() };
	/// <summary>
	/// Ok and Fail both turn each argument into a string for the client's localized message, using
	/// an empty string for null.
	/// </summary>
	private static ClaimActionResult Fail(string key, params object[] args) => new()
		{ Ok = false, LangKey = key, Args = args.Select(x => x?.ToString() ?? "").ToList() };

	/// <summary>
	/// Create and AdminMode run before the claim lookup because they do not act on an existing
	/// claim. For every other kind, caps are computed once, and owners and players in admin mode
	/// get ClaimCaps.All. Area gestures need the Area cap, rename and everyone settings need
	/// Settings, and convert, delete and transfer need ownership or admin mode. Dissolving, tenancy
	/// and member gestures check their rights in their handlers, and Evict checks inline against
	/// the parent city.
	/// </summary>
	private ClaimActionResult Apply(IServerPlayer p, ClaimAction a, ref string focus)
	{
		if (a.Kind == ClaimActionKind.Create) return Create(p, a, ref focus);
		// Unlike the chat toggle, this gesture sets the mode to a.Use instead of flipping it.
		if (a.Kind == ClaimActionKind.AdminMode)
		{
			if (!IsStaff(p)) return Fail("error-owneronly");    // no right to reach this mode - not a grant
			SetAdminMode(p, a.Use);
			return Ok(a.Use ? "ok-admin-on" : "ok-admin-off");
		}

		LandClaim claim = registry.Find(a.ClaimId);
		if (claim == null) return Fail("error-noclaim");

		ClaimCaps caps = CapsOf(p, claim);

		switch (a.Kind)
		{
			case ClaimActionKind.AddChunks:
				if (!caps.HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");
				return AddChunks(p, claim, a.Chunks, ref focus);

			case ClaimActionKind.RemoveChunks:
				if (!caps.HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");
				return RemoveChunks(p, claim, a.Chunks, ref focus);

			case ClaimActionKind.ConvertToChunks:
				if (!IsOwnerOrAdmin(p, claim)) return Fail("error-owneronly");
				return Convert(claim);

			case ClaimActionKind.Delete:
				if (!IsOwnerOrAdmin(p, claim)) return Fail("error-owneronly");
				// Deleting a plot dissolves it and gives its chunks back to the city. Deleting a
				// region also removes its plots, and focus is cleared because the claim is gone.
				if (IsPlot(claim)) return Dissolve(p, claim, ref focus);
				focus = null;
				return DeleteRegion(claim);

			case ClaimActionKind.CreatePlot:
				if (!caps.HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");
				return CreatePlot(claim, a, ref focus);

			case ClaimActionKind.DissolvePlot:
				// There is no check here because Dissolve itself requires the Area cap on the
				// plot's city.
				return Dissolve(p, claim, ref focus);

			case ClaimActionKind.SetTenant:
				return SetTenant(p, claim, a);

			case ClaimActionKind.ExtendLease:
				return ExtendLease(p, claim, a.Uid, a.Days);

			case ClaimActionKind.Evict:
			{
				// Evicting a tenant is the city manager's right, so the Area cap is checked on the
				// parent city, not on the plot.
				LandClaim city = ParentOf(claim);
				if (city == null || !CapsOf(p, city).HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");
				Dictionary<string, Lease> leases = registry.Get(claim).Leases();
				// When no tenant is named, the only lease is used if exactly one exists. Example:
				// two leases and no uid give error-notenant.
				string uid = a.Uid ?? (leases.Count == 1 ? leases.Keys.First() : null);
				if (uid == null || !leases.TryGetValue(uid, out Lease ev)) return Fail("error-notenant");
				Evict(claim, uid);
				return Ok("ok-evicted", ev.Name);
			}

			case ClaimActionKind.Rename:
			{
				if (!caps.HasFlag(ClaimCaps.Settings)) return Fail("error-nocap-settings");
				// A blank name is refused, and a longer name is cut to MaxNameLength instead of
				// being rejected.
				string name = (a.Text ?? "").Trim();
				if (name.Length == 0) return Fail("error-emptyname");
				if (name.Length > Cfg.Limits.MaxNameLength) name = name.Substring(0, Cfg.Limits.MaxNameLength);
				claim.Description = name;
				Commit(claim);
				return Ok("ok-renamed", name);
			}

			case ClaimActionKind.SetEveryone:
			{
				if (!caps.HasFlag(ClaimCaps.Settings)) return Fail("error-nocap-settings");
				claim.AllowUseEveryone      = a.Use;
				claim.AllowTraverseEveryone = a.Traverse || a.Use;   // using implies being able to walk in
				// Only the Doors and Containers bits are kept from the client's value; every other
				// bit is cleared.
				registry.Get(claim).Everyone = a.Everyone & (EveryoneFlags.Doors | EveryoneFlags.Containers);
				registry.MarkDirty();    // the flags live in the registry, not in the claim
				Commit(claim);
				return Ok("ok-saved");
			}

			case ClaimActionKind.SetMember:
				return SetMember(p, claim, caps, a);

			case ClaimActionKind.RemoveMember:
				return RemoveMember(p, claim, caps, a.Uid ?? "");

			case ClaimActionKind.SetGroup:
				return SetGroup(claim, caps, a);

			case ClaimActionKind.Transfer:
				if (!IsOwnerOrAdmin(p, claim)) return Fail("error-owneronly");
				return Transfer(p, claim, a.Text ?? "");
		}
		// Reached for any kind that has no case above.
		return Fail("error-internal");
	}

	/// <summary>The nearest claim the given chunks overlap or stand within its gap of. Players with a stake
	/// in that claim are not held to its gap.</summary>
	private LandClaim Conflict(ICollection<long> chunks, LandClaim self, string ownerUid)
		=> FindConflict(chunks, self, ownerUid, gaps: true);

	/// <summary>The claim the given chunks overlap, ignoring gaps.</summary>
	private LandClaim HardConflict(ICollection<long> chunks, LandClaim self)
		=> FindConflict(chunks, self, null, gaps: false);

	/// <summary>
	/// First computes the selection's bounding box in chunks, then tests each other claim. A claim
	/// whose chunk bounds, widened by its gap, miss that box is skipped. Otherwise each selected
	/// chunk, widened by the same gap on every side, is tested against the claim's areas. The first
	/// hit in Claims.All order is returned, which need not be the closest one. HardConflict passes
	/// gaps false, so every gap is 0 and ownerUid is never used.
	/// </summary>
	private LandClaim FindConflict(ICollection<long> chunks, LandClaim self, string ownerUid, bool gaps)
	{
		// An empty selection has no bounds and cannot conflict.
		if (chunks.Count == 0) return null;
		int mnx = int.MaxValue, mnz = int.MaxValue, mxx = int.MinValue, mxz = int.MinValue;
		foreach (long k in chunks)
		{
			int x = ChunkMath.X(k), z = ChunkMath.Z(k);
			mnx = Math.Min(mnx, x); mnz = Math.Min(mnz, z); mxx = Math.Max(mxx, x); mxz = Math.Max(mxz, z);
		}
		foreach (LandClaim other in sapi.World.Claims.All)
		{
			if (other == self || other.Areas.Count == 0) continue;
			// The gap depends on the kind of claim being approached; see GapOf.
			int gap = gaps ? GapOf(other) : 0;

			// Only land near the new claim can be involved - everything farther is skipped outright
			(int bx, int bz, int bX, int bZ) = ChunkBounds(other);
			if (bX + gap < mnx || bx - gap > mxx || bZ + gap < mnz || bz - gap > mxz) continue;

			// A player with a stake in the other claim may build right up to it. The bounds test
			// above already used the full gap, which only lets more claims through to the exact
			// test below.
			if (gap > 0 && HasStake(other, ownerUid)) gap = 0;
			foreach (long k in chunks)
			{
				int x = ChunkMath.X(k), z = ChunkMath.Z(k);
				if (x < bx - gap || x > bX + gap || z < bz - gap || z > bZ + gap) continue;
				// Example: a gap of 2 and chunk x 10 test the block span from 8 * Size to 13 *
				// Size, which is chunks 8 through 12.
				if (other.Intersects2d(new HorRectanglei((x - gap) * ChunkMath.Size, (z - gap) * ChunkMath.Size, (x + 1 + gap) * ChunkMath.Size, (z + 1 + gap) * ChunkMath.Size)))
					return other;
			}
		}
		return null;
	}

	/// <summary>Outer chunk bounds of a claim. Floored, because `MinX/32` would misplace rectangles
	/// straddling zero.</summary>
	private static (int bx, int bz, int bX, int bZ) ChunkBounds(LandClaim c)
	{
		// MaxX and MaxZ are exclusive, so the last covered block is Max - 1. Example: an area with
		// MinX -1 lies in chunk -1 by FloorDiv, while -1 / Size truncates to 0. A claim with no
		// areas returns MaxValue and MinValue bounds; FindConflict skips such claims before
		// calling this.
		int bx = int.MaxValue, bz = int.MaxValue, bX = int.MinValue, bZ = int.MinValue;
		foreach (Cuboidi r in c.Areas)
		{
			bx = Math.Min(bx, FloorDiv(r.MinX));  bz = Math.Min(bz, FloorDiv(r.MinZ));
			bX = Math.Max(bX, FloorDiv(r.MaxX - 1)); bZ = Math.Max(bZ, FloorDiv(r.MaxZ - 1));
		}
		return (bx, bz, bX, bZ);
	}

	/// <summary>
	/// Checks run in this order and stop at the first failure: distance from the actor's current
	/// chunk (non-staff only, and only when MaxDistanceChunks is above 0), then negative chunk
	/// coordinates (everyone), then the owner's chunk budget (non-staff), then conflicts. Staff
	/// skip gaps but not overlaps. The budget belongs to the owner, who is not the actor when a
	/// manager grows someone else's claim. A pass returns Ok with an empty key.
	/// </summary>
	private ClaimActionResult CheckNewChunks(IServerPlayer actor, LandClaim self, string ownerUid, ICollection<long> add)
	{
		if (!IsStaff(actor) && Cfg.Limits.MaxDistanceChunks > 0)
		{
			(int pcx, int pcz) = PlayerChunk(actor);
			if (add.Any(k => ChunkMath.Distance(ChunkMath.X(k), ChunkMath.Z(k), pcx, pcz) > Cfg.Limits.MaxDistanceChunks))
				return Fail("error-toofar", Cfg.Limits.MaxDistanceChunks);
		}
		if (add.Any(k => ChunkMath.X(k) < 0 || ChunkMath.Z(k) < 0)) return Fail("error-outofworld");

		if (!IsStaff(actor))
		{
			// Example: with 40 chunks used, 15 being added and a budget of 50, the total of 55
			// exceeds 50 and gives error-budget with the arguments 15, 40 and 50.
			int used = UsedChunks(ownerUid), budget = MaxChunks(ownerUid);
			if (used + add.Count > budget) return Fail("error-budget", add.Count, used, budget);
		}

		LandClaim conflict = IsStaff(actor) ? HardConflict(add, self) : Conflict(add, self, ownerUid);
		// The message depends on how the selection meets the blocker. If no selected chunk touches
		// it, only the gap was breached and it is reported as too close, with the gap size. If the
		// blocker has the same owner, it is overlap-own with that claim's name. Otherwise it is a
		// plain overlap naming the other owner.
		if (conflict != null)
		{
			// A selection that only comes within the gap is reported as too close, not as an overlap
			ClaimActionResult fail = !add.Any(k => ChunkMath.Touches(conflict, ChunkMath.X(k), ChunkMath.Z(k)))
				? Fail("error-tooclose", OwnerName(conflict), GapOf(conflict))
				: conflict.OwnedByPlayerUid == ownerUid
					? Fail("error-overlap-own", conflict.Description ?? "")
					: Fail("error-overlap", OwnerName(conflict));
			fail.BlockerId = registry.Get(conflict).Id;    // the window can center on what blocked it
			return fail;
		}
		return Ok("");
	}

	/// <summary>
	/// Needs land claiming enabled in the world and the claimland privilege. The selection is
	/// deduplicated and stripped of chunks the player already owns, plot ground included, before
	/// the checks run. Grow then creates, merges and numbers the regions without a main claim.
	/// </summary>
	private ClaimActionResult Create(IServerPlayer p, ClaimAction a, ref string focus)
	{
		if (!CanClaimAtAll(p)) return Fail("error-noclaimpriv");

		HashSet<long> chunks = new(a.Chunks);
		if (chunks.Count == 0) return Fail("error-noselection");

		// Selecting your own land again is no gesture at all; only genuinely new chunks are claimed
		chunks.ExceptWith(OwnedChunks(p.PlayerUID));
		if (chunks.Count == 0) return Fail("error-alreadyyours");

		ClaimActionResult check = CheckNewChunks(p, null, p.PlayerUID, chunks);
		if (!check.Ok) return check;

		// No name given: name it after yourself rather than carry an empty name
		string name = (a.Text ?? "").Trim();
		if (name.Length == 0) name = Lang.GetL(p.LanguageCode, "lorrotra:default-name", p.PlayerName);
		// The name, whether given or default, is cut to MaxNameLength.
		name = name.Substring(0, Math.Min(name.Length, Cfg.Limits.MaxNameLength));

		return Grow(p, p.PlayerUID, chunks, main: null, newName: name, ref focus);
	}

	/// <summary>The common path for Create and the add-gesture: claim the new chunks, merge every adjacent
	/// region of the owner into one, and create a new region for each piece that touches none.
	/// The region count is checked before anything is written, so a refusal leaves the claims as they were.</summary>
	private ClaimActionResult Grow(IServerPlayer actor, string ownerUid, HashSet<long> add,
		LandClaim main, string newName, ref string focus)
	{
		// own maps each of the owner's regions (plots excluded) that the actor holds the Area cap
		// on, plus main, to its chunk set. Regions that are not chunk-aligned are left out, so a
		// selection next to them does not merge into them.
		Dictionary<LandClaim, HashSet<long>> own = new(ReferenceEqualityComparer.Instance);
		foreach (LandClaim c in RegionsOf(ownerUid))
			if ((c == main || CapsOf(actor, c).HasFlag(ClaimCaps.Area))
				&& ChunkMath.TryGetChunks(c, MapSizeY, out HashSet<long> ck))
				own[c] = ck;

		// region is the reverse lookup, from a chunk key to the region holding that chunk.
		Dictionary<long, LandClaim> region = new();
		foreach ((LandClaim c, HashSet<long> ks) in own)
			foreach (long k in ks) region[k] = c;

		// A plot's chunks count as its city's for adjacency, but are never written into the city's areas
		HashSet<long> plotChunks = new();
		foreach (LandClaim c in own.Keys.ToList())
			foreach (LandClaim plot in PlotsOf(c))
				foreach (long k in ChunkMath.TouchedChunks(plot)) { plotChunks.Add(k); region[k] = c; }

		// all holds every chunk that can join a piece: the selection plus all chunks of the
		// eligible regions and of their plots.
		HashSet<long> all = new(add);
		all.UnionWith(region.Keys);

		List<(HashSet<long> P, List<LandClaim> Touched)> pieces = new();

		// Each connected component of all becomes one claim. Components holding no selected chunk
		// are existing regions that the gesture leaves alone.
		foreach (HashSet<long> piece in ChunkMath.Components(all))
		{
			if (!piece.Overlaps(add)) continue;          // a region the selection never reached is untouched

			List<LandClaim> touched = new();
			// touched lists the regions in a piece once each, in the order they are first met.
			foreach (long k in piece) if (region.TryGetValue(k, out LandClaim c) && !touched.Contains(c)) touched.Add(c);
			pieces.Add((piece, touched));
		}

		// delta is the change in the owner's region count. A piece touching no region adds one; a
		// piece touching k regions merges them into one, changing the count by 1 - k. Example: a
		// selection that joins regions A and B, plus a separate new patch, gives (1 - 2) + 1 = 0,
		// so ClaimRoom passes even at the limit.
		int delta = pieces.Sum(x => x.Touched.Count == 0 ? 1 : 1 - x.Touched.Count);
		ClaimActionResult paid = ClaimRoom(actor, ownerUid, delta);
		if (!paid.Ok) return paid;

		int claimed = 0, merged = 0;
		// With a main claim, n counts the owner's claims whose names start with main's name, and
		// split-off pieces are numbered from n + 1.
		int n = main != null ? NextNumber(main) : OwnedBy(ownerUid).Count() + 1;
		LandClaim head = null;

		foreach ((HashSet<long> piece, List<LandClaim> others) in pieces)
		{
			LandClaim c;
			if (others.Count == 0)
			{
				// While growing main, a piece connected to no region becomes a sibling of main
				// that copies its access, not a bare new claim.
				if (main != null)
					c = SplitOff(main, piece, ++n);
				else
				{
					// The new claim is created with the actor's role privilege level, and
					// ownership is set to ownerUid if that differs from the actor. Names run
					// newName, then newName 2, newName 3 and so on for later pieces.
					c = LandClaim.CreateClaim(actor, actor.Role.PrivilegeLevel);
					if (ownerUid != actor.PlayerUID) c.OwnedByPlayerUid = ownerUid;
					c.Description = claimed == 0 ? newName : Numbered(newName, claimed + 1);
					c.Areas = ChunkMath.ToAreas(piece, MapSizeY);
					sapi.World.Claims.Add(c);
					registry.Touch(c);
				}
				claimed++;
			}
			else
			{
				// The survivor is main when the piece reaches it, otherwise the touched region
				// with the most chunks. Ties go to the first region in the touched list, because
				// the ordering is stable.
				c = others.Contains(main) ? main : others.OrderByDescending(o => own[o].Count).First();
				foreach (LandClaim other in others)
				{
					if (other == c) continue;
					// Each absorbed region's access is merged into the survivor before the
					// absorbed claim is removed from the world and its record is forgotten.
					MergeAccess(other, c);

					// Any plot of the merged region moves to the surviving one
					foreach (LandClaim plot in PlotsOf(other)) registry.Get(plot).ParentId = registry.Get(c).Id;
					sapi.World.Claims.Remove(other);
					registry.Forget(other);
					merged++;
				}
				// Plot ground stays with the plots and is not written into the region's areas
				c.Areas = ChunkMath.ToAreas(piece.Where(k => !plotChunks.Contains(k)), MapSizeY);
				Commit(c);
			}

			head ??= c;
		}

		// Focus stays on main while it exists; otherwise it goes to the claim built from the first
		// piece.
		focus = registry.Get(main != null && sapi.World.Claims.All.Contains(main) ? main : head).Id;

		// Any merge reports ok-merged. Creating one claim reports ok-created, creating none (the
		// selection only extended a region) reports ok-joined, and creating several reports
		// ok-created-many. Growing main reports ok-added-split when new siblings arose, and
		// otherwise ok-added with main's total chunk count.
		if (merged > 0)    return Ok("ok-merged", add.Count, merged + 1);
		if (main == null)  return claimed switch { 1 => Ok("ok-created",     newName, add.Count),
												   _ => claimed == 0 ? Ok("ok-joined", add.Count, head.Description ?? "")
																	 : Ok("ok-created-many", claimed, add.Count) };
		return claimed > 0
			? Ok("ok-added-split", add.Count, claimed)
			: Ok("ok-added", add.Count, ChunkMath.TouchedChunks(main).Count);
	}

	/// <summary>Access entries, names, group grants, everyone flags and caps survive the merge. The owner of
	/// the surviving claim is never listed as a member of it.</summary>
	private void MergeAccess(LandClaim from, LandClaim into)
	{
		// Flags are OR'ed per player. Example: if into grants a player Use and from grants
		// BuildOrBreak, into grants both afterwards.
		foreach ((string uid, EnumBlockAccessFlags flags) in from.PermittedPlayerUids)
			if (uid != into.OwnedByPlayerUid)
				into.PermittedPlayerUids[uid] = (into.PermittedPlayerUids.TryGetValue(uid, out var f) ? f : 0) | flags;

		// TryAdd keeps the name already stored on into when both claims know the player.
		foreach ((string uid, string name) in from.PermittedPlayerLastKnownPlayerName)
			into.PermittedPlayerLastKnownPlayerName.TryAdd(uid, name);

		foreach ((int gid, EnumBlockAccessFlags flags) in from.PermittedPlayerGroupIds)
			into.PermittedPlayerGroupIds[gid] = (into.PermittedPlayerGroupIds.TryGetValue(gid, out var f) ? f : 0) | flags;

		// The merged claim is open to everyone if either source claim was.
		into.AllowUseEveryone        |= from.AllowUseEveryone;
		into.AllowTraverseEveryone   |= from.AllowTraverseEveryone;

		// Caps combine per player in the same way as access flags, again skipping the surviving
		// owner.
		Dictionary<string, ClaimCaps> caps = registry.Get(into).Caps;
		foreach ((string uid, ClaimCaps bits) in registry.Get(from).Caps)
			if (uid != into.OwnedByPlayerUid)
				caps[uid] = (caps.TryGetValue(uid, out var c) ? c : 0) | bits;

		ClaimRecord intoRec = registry.Get(into);
		foreach (string uid in registry.Get(from).Trusted)
			if (uid != into.OwnedByPlayerUid && !intoRec.Trusted.Contains(uid))
				intoRec.Trusted.Add(uid);
		intoRec.Everyone |= registry.Get(from).Everyone;

		registry.MarkDirty();
	}

	/// <summary>Suffixes a numeral inside whatever name length room there is.</summary>
	private string Numbered(string name, int n)
	{
		// Example: with MaxNameLength 10, the name Riverbanks and n 3, the suffix " 3" makes 12
		// characters, so the name is cut to 8 and the result is Riverban 3.
		string suffix = " " + n;
		return (name.Length + suffix.Length > Cfg.Limits.MaxNameLength
			? name.Substring(0, Cfg.Limits.MaxNameLength - suffix.Length) : name) + suffix;
	}

	/// <summary>Checks whether the owner may hold <paramref name="extra"/> more regions. Refuses the whole
	/// gesture rather than granting part of it.</summary>
	private ClaimActionResult ClaimRoom(IServerPlayer actor, string ownerUid, int extra)
	{
		// Growth that adds no regions always passes, and staff always pass. Example: with a limit
		// of 3, three regions and extra 1 fail with error-maxclaims; two regions and extra 2 fail
		// with error-maxclaims-split.
		if (extra <= 0 || IsStaff(actor)) return Ok("");

		int limit = MaxClaims(ownerUid);
		int count = RegionsOf(ownerUid).Count();
		return count + extra <= limit ? Ok("")
			: Fail(extra == 1 ? "error-maxclaims" : "error-maxclaims-split", limit, extra);
	}

	/// <summary>Turns <paramref name="piece"/> off from <paramref name="from"/> as a sibling that keeps every
	/// access entry - splitting someone's claim is not a way to take their entitlements away.</summary>
	private LandClaim SplitOff(LandClaim from, HashSet<long> piece, int n)
	{
		// The sibling starts as a Clone of from, then the fields below are set explicitly. The
		// name dictionary is a new copy, so later edits to one claim's names do not show in the
		// other.
		LandClaim c = from.Clone();
		c.Areas = ChunkMath.ToAreas(piece, MapSizeY);
		c.Description = Numbered(from.Description ?? "", n);
		c.LastKnownOwnerName = from.LastKnownOwnerName;

		c.AllowUseEveryone        = from.AllowUseEveryone;
		c.AllowTraverseEveryone   = from.AllowTraverseEveryone;

		c.PermittedPlayerLastKnownPlayerName = new(from.PermittedPlayerLastKnownPlayerName);

		sapi.World.Claims.Add(c);
		Dictionary<string, ClaimCaps> caps = registry.Get(from).Caps;
		ClaimRecord rec = registry.Get(c);
		// The registry record is filled after the claim is added to the world: caps are copied per
		// player, then trusted players, then the everyone flags.
		foreach ((string uid, ClaimCaps bits) in caps) rec.Caps[uid] = bits;
		foreach (string uid in registry.Get(from).Trusted)
			if (!rec.Trusted.Contains(uid)) rec.Trusted.Add(uid);
		rec.Everyone = registry.Get(from).Everyone;

		registry.Touch(c);
		registry.MarkDirty();
		return c;
	}

	/// <summary>
	/// Counts the owner's claims whose name starts with c's name, including c itself. Example: if
	/// Farm and Farm 2 exist, it returns 2 and the next split is named Farm 3. Any other claim
	/// whose name merely begins with Farm also counts.
	/// </summary>
	private int NextNumber(LandClaim c)
		=> OwnedBy(c.OwnedByPlayerUid ?? "")
				.Count(o => (o.Description ?? "").StartsWith(c.Description ?? "", StringComparison.Ordinal));

	/// <summary>Adds whole chunks to an existing region, merging any other region of the owner the selection
	/// connects to.</summary>
	private ClaimActionResult AddChunks(IServerPlayer p, LandClaim claim, List<long> req, ref string focus)
	{
		// A plot keeps the area it was cut with, and only chunk-aligned regions can grow by whole
		// chunks.
		if (IsPlot(claim)) return Fail("error-plot-area");
		if (!ChunkMath.TryGetChunks(claim, MapSizeY, out HashSet<long> have)) return Fail("error-notaligned");

		// Chunks count against the claim's owner, falling back to the actor when the claim has no
		// owner UID.
		string ownerUid = claim.OwnedByPlayerUid ?? p.PlayerUID;
		HashSet<long> add = new(req);
		add.ExceptWith(have);
		// Chunks already in this claim, or in any claim of the owner including plots, are dropped.
		// If none remain, the gesture is refused.
		add.ExceptWith(OwnedChunks(ownerUid));
		if (add.Count == 0) return Fail("error-alreadyyours");

		ClaimActionResult check = CheckNewChunks(p, claim, ownerUid, add);
		if (!check.Ok) return check;

		return Grow(p, ownerUid, add, main: claim, newName: claim.Description ?? "", ref focus);
	}

	/// <summary>Takes whole chunks out of a claim. If that separates the chunks, each piece becomes its own claim.
	/// A plot is refused outright.</summary>
	private ClaimActionResult RemoveChunks(IServerPlayer p, LandClaim claim, List<long> req, ref string focus)
	{
		if (IsPlot(claim)) return Fail("error-plot-area");
		if (!ChunkMath.TryGetChunks(claim, MapSizeY, out HashSet<long> have)) return Fail("error-notaligned");

		// rest is what the claim keeps. Requested chunks that the claim does not hold change
		// nothing, and if none of the requested chunks was held, the gesture is refused.
		HashSet<long> rest = new(have);
		int before = rest.Count;
		rest.ExceptWith(req);
		if (rest.Count == before) return Fail("error-noselection");

		// Removing every chunk counts as a deletion, so it needs ownership or admin mode, not just
		// the Area cap.
		if (rest.Count == 0)
		{
			// Taking the last chunk deletes the claim, which only its owner (or an admin) may do
			if (!IsOwnerOrAdmin(p, claim)) return Fail("error-owneronly-empty");
			focus = null;
			return DeleteRegion(claim);
		}

		// Plots go with the piece they sit in
		Dictionary<long, LandClaim> plotOf = new();
		foreach (LandClaim plot in PlotsOf(claim))
			foreach (long k in ChunkMath.TouchedChunks(plot)) plotOf[k] = plot;

		// Components are computed over the kept chunks plus the plot chunks, so a plot can hold
		// two parts of its city together as one piece. Example: kept chunks at x 0 and x 2 with a
		// plot at x 1 form one piece, not two.
		List<HashSet<long>> pieces = ChunkMath.Components(rest.Concat(plotOf.Keys));

		// A plot that would be left on no ground of its city is refused
		if (pieces.Any(pt => !pt.Overlaps(rest))) return Fail("error-plot-orphan");

		// Every piece beyond the first becomes a new region, so pieces.Count - 1 must fit under
		// the owner's region limit.
		ClaimActionResult paid = ClaimRoom(p, claim.OwnedByPlayerUid ?? p.PlayerUID, pieces.Count - 1);
		if (!paid.Ok) return paid;

		// Keep the original claim for the first piece, split the rest off
		int n = NextNumber(claim);
		// Plot chunks are filtered out with rest.Contains before the areas are written, because
		// that ground belongs to the plots.
		claim.Areas = ChunkMath.ToAreas(pieces[0].Where(rest.Contains), MapSizeY);
		Commit(claim);

		for (int i = 1; i < pieces.Count; i++)
		{
			// Each further piece becomes a sibling numbered after NextNumber, and the plots inside
			// it take the sibling as their new parent.
			LandClaim split = SplitOff(claim, pieces[i].Where(rest.Contains).ToHashSet(), ++n);
			foreach (LandClaim plot in pieces[i].Where(plotOf.ContainsKey).Select(k => plotOf[k]).Distinct())
				registry.Get(plot).ParentId = registry.Get(split).Id;
			registry.MarkDirty();
		}

		// Example: removing the middle chunk from a plotless row of three leaves two pieces and
		// reports ok-removed-split with 1 and 2.
		return pieces.Count == 1
			? Ok("ok-removed", have.Count - rest.Count, rest.Count)
			: Ok("ok-removed-split", have.Count - rest.Count, pieces.Count);
	}

	/// <summary>Widens a claim to the whole chunks it touches, refused where that would run into another claim.</summary>
	private ClaimActionResult Convert(LandClaim claim)
	{
		// Plots are refused, and a claim that is already chunk-aligned reports success unchanged.
		// Otherwise the claim grows to every chunk it touches. The gap rules are checked against
		// the claim's own owner, so claims where that owner has a stake do not hold it to their
		// gap. A blocker is reported as error-overlap with its id, so the window can centre on it.
		if (IsPlot(claim)) return Fail("error-plot-area");

		// Already chunk-aligned: nothing to change
		if (ChunkMath.TryGetChunks(claim, MapSizeY, out _)) return Ok("ok-saved");

		HashSet<long> touched = ChunkMath.TouchedChunks(claim);
		LandClaim blocker = Conflict(touched, claim, claim.OwnedByPlayerUid ?? "");
		if (blocker != null)
		{
			ClaimActionResult fail = Fail("error-overlap", OwnerName(blocker));
			fail.BlockerId = registry.Get(blocker).Id;
			return fail;
		}

		claim.Areas = ChunkMath.ToAreas(touched, MapSizeY);
		Commit(claim);
		return Ok("ok-converted", touched.Count);
	}

	/// <summary>Removes the claim and its plots.</summary>
	private ClaimActionResult DeleteRegion(LandClaim claim)
	{
		// The name is read first for the result. Each plot is removed from the world and the
		// registry along with the region.
		string name = claim.Description ?? "";
		foreach (LandClaim plot in PlotsOf(claim))
		{
			sapi.World.Claims.Remove(plot);
			registry.Forget(plot);
		}
		sapi.World.Claims.Remove(claim);
		registry.Forget(claim);
		return Ok("ok-deleted", name);
	}

	// ───────────────────────────────────────────── plots ─────────────────────────────────────────

	/// <summary>Cuts a connected set of chunks out of a city into a plot of its own.</summary>
	private ClaimActionResult CreatePlot(LandClaim city, ClaimAction a, ref string focus)
	{
		// The selection must be non-empty, lie wholly within the city and be connected. The city
		// must not itself be a plot and must be chunk-aligned. The city shrinks first; the plot is
		// then added and linked to the city through its ParentId.
		if (IsPlot(city)) return Fail("error-plot-nested");
		if (!ChunkMath.TryGetChunks(city, MapSizeY, out HashSet<long> landCk)) return Fail("error-notaligned");

		HashSet<long> sel = new(a.Chunks);
		if (sel.Count == 0) return Fail("error-noselection");
		if (!sel.IsSubsetOf(landCk)) return Fail("error-plot-outside");
		if (!ChunkMath.IsConnected(sel)) return Fail("error-plot-connected");

		// The city has to keep at least one chunk of its own
		List<long> keep = landCk.Where(k => !sel.Contains(k)).ToList();
		if (keep.Count == 0) return Fail("error-plot-all");

		city.Areas = ChunkMath.ToAreas(keep, MapSizeY);
		Commit(city);

		// The plot takes over the city's owner and protection level
		string name = (a.Text ?? "").Trim();
		// The default name numbers the plot one past the city's current plot count; for example,
		// when two plots exist the new one is the third.
		if (name.Length == 0) name = Lang.Get("lorrotra:plot-default-name", PlotsOf(city).Count + 1);
		LandClaim plot = new()
		{
			OwnedByPlayerUid         = city.OwnedByPlayerUid,
			OwnedByPlayerGroupUid    = city.OwnedByPlayerGroupUid,
			LastKnownOwnerName       = city.LastKnownOwnerName,
			ProtectionLevel          = city.ProtectionLevel,
			Description              = name.Substring(0, Math.Min(name.Length, Cfg.Limits.MaxNameLength)),
			Areas                    = ChunkMath.ToAreas(sel, MapSizeY),
		};
		sapi.World.Claims.Add(plot);
		registry.Get(plot).ParentId = registry.Get(city).Id;
		registry.Touch(plot);
		registry.MarkDirty();
		// Focus goes to the city rather than to the new plot.
		focus = registry.Get(city).Id;

		return Ok("ok-plot-created", plot.Description, sel.Count);
	}

	/// <summary>Removes a plot and gives its chunks back to its city. Tenants' leases disappear with it.</summary>
	private ClaimActionResult Dissolve(IServerPlayer p, LandClaim plot, ref string focus)
	{
		// The plot's city must exist, and the actor needs the Area cap on it. The plot's touched
		// chunks are added to the city's chunk set and the city's areas are rebuilt from that
		// union. The plot's leases live in its record, which is forgotten here.
		LandClaim city = ParentOf(plot);
		if (city == null) return Fail("error-notplot");
		if (!CapsOf(p, city).HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");

		if (!ChunkMath.TryGetChunks(city, MapSizeY, out HashSet<long> back)) return Fail("error-notaligned");
		back.UnionWith(ChunkMath.TouchedChunks(plot));

		string name = plot.Description ?? "";
		sapi.World.Claims.Remove(plot);
		registry.Forget(plot);

		city.Areas = ChunkMath.ToAreas(back, MapSizeY);
		Commit(city);
		focus = registry.Get(city).Id;
		return Ok("ok-plot-dissolved", name);
	}

	/// <summary>Puts a tenant in a plot, or renews them. Handing a plot to its current tenant again just
	/// changes the term.</summary>
	private ClaimActionResult SetTenant(IServerPlayer p, LandClaim plot, ClaimAction a)
	{
		// Needs the Area cap on the city. The tenant is found by name only, and the plot's owner
		// cannot become a tenant.
		LandClaim city = ParentOf(plot);
		if (city == null) return Fail("error-notplot");
		if (!CapsOf(p, city).HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");

		(string uid, string name)? who = ResolvePlayer(a.Text ?? "", null);
		if (who == null) return Fail("error-noplayer", a.Text ?? "");
		(string newUid, string newName) = who.Value;
		if (newUid == plot.OwnedByPlayerUid) return Fail("error-isowner", newName);

		ClaimRecord rec = registry.Get(plot);
		// A player who already holds a lease is renewed: access, caps and the lease are all
		// rewritten with the new term.
		bool renew = rec.Leases().ContainsKey(newUid);

		// Tenants get full access and exactly the Members and Settings caps, which replace any
		// caps they held on the plot.
		plot.PermittedPlayerUids[newUid] = Access.ToFlags(AccessLevel.All);
		plot.PermittedPlayerLastKnownPlayerName[newUid] = newName;
		rec.Caps[newUid] = ClaimCaps.Members | ClaimCaps.Settings;   // can manage their plot's members and settings; cannot alter its area
		// Until is in wall-clock Unix seconds. Days of 0 or less make an open lease with Until 0,
		// which never expires. Example: 7 days at Now T gives T + 604800. A non-blank price is
		// trimmed and cut to 60 characters; a blank one becomes null.
		rec.Leases()[newUid] = new() { Name = newName, Until = a.Days > 0 ? Now + (long)a.Days * 86400 : 0, Price = a.Price?.Trim() is { Length: > 0 } pr ? pr.Substring(0, Math.Min(pr.Length, 60)) : null };
		registry.MarkDirty();
		Commit(plot);

		if (sapi.World.PlayerByUid(newUid) is IServerPlayer online)
			online.SendMessage(GlobalConstants.GeneralChatGroup,
				Lang.GetL(online.LanguageCode, "lorrotra:lease-got", plot.Description ?? "", city.Description ?? ""),
				EnumChatType.Notification);

		if (renew) return Ok("ok-lease-updated", newName);
		return a.Days > 0 ? Ok("ok-rented", newName, a.Days) : Ok("ok-rented-open", newName);
	}

	/// <summary>
	/// Only fixed-term leases can be extended, and the new term counts from the later of now and
	/// the old end. Example: a lease ending in 2 days, extended by 5, ends in 7; a lease already
	/// past its end but not yet swept runs 5 days from now.
	/// </summary>
	private ClaimActionResult ExtendLease(IServerPlayer p, LandClaim plot, string uid, int days)
	{
		LandClaim city = ParentOf(plot);
		if (city == null) return Fail("error-notplot");
		if (!CapsOf(p, city).HasFlag(ClaimCaps.Area)) return Fail("error-nocap-area");

		Dictionary<string, Lease> leases = registry.Get(plot).Leases();
		uid ??= leases.Count == 1 ? leases.Keys.First() : null;
		if (uid == null || !leases.TryGetValue(uid, out Lease lease)) return Fail("error-notenant");

		if (days <= 0) return Fail("error-baddays");
		if (lease.Until == 0) return Fail("error-lease-open");
		lease.Until = Math.Max(Now, lease.Until) + days * (long)86400;
		registry.MarkDirty();
		return Ok("ok-extended", lease.Name, days);
	}

	/// <summary>Clears the tenant's entitlements and their lease.</summary>
	private void Evict(LandClaim plot, string uid)
	{
		ClaimRecord rec = registry.Get(plot);
		// Only a leaseholder is evicted; without a lease for the uid nothing else is touched.
		// Otherwise the tenant's access, stored name and caps are removed too, whatever their
		// origin.
		if (!rec.Leases().Remove(uid)) return;
		plot.PermittedPlayerUids.Remove(uid);
		plot.PermittedPlayerLastKnownPlayerName.Remove(uid);
		rec.Caps.Remove(uid);
		registry.MarkDirty();
		Commit(plot);
	}

	/// <summary>Called on a slow tick: removes every tenancy that has run out. Tenants who are online are told.</summary>
	private void ExpireLeases()
	{
		// The matching leases are copied with ToList before the loop, because Evict removes
		// entries from the same dictionary.
		long now = Now;
		foreach ((LandClaim plot, ClaimRecord rec) in registry.All())
			foreach ((string uid, Lease l) in rec.Leases().Where(x => x.Value.Until > 0 && x.Value.Until <= now).ToList())
			{
				Evict(plot, uid);
				if (sapi.World.PlayerByUid(uid) is IServerPlayer online)
					online.SendMessage(GlobalConstants.GeneralChatGroup,
						Lang.GetL(online.LanguageCode, "lorrotra:lease-ended", plot.Description ?? ""),
						EnumChatType.Notification);
			}
	}

	// ───────────────────────────────────────────── view ──────────────────────────────────────────

	private void OnViewRequest(IServerPlayer p, ClaimViewRequest req)
	{
		// Requests arrive continuously while the map is dragged; answer at most one per 80ms
		long now = sapi.World.ElapsedMilliseconds;
		// Unlike an action, a throttled view request gets no reply at all, and the stored time
		// moves only when a request is answered. Example: requests at 0, 50 and 90 ms; the ones at
		// 0 and 90 are answered and the one at 50 is dropped.
		if (lastViewMs.TryGetValue(p.PlayerUID, out long last) && now - last < 80) return;
		lastViewMs[p.PlayerUID] = now;
		SendView(p, req, req.FocusClaimId);
	}

	/// <summary>Sends a rebuilt view. <paramref name="focus"/> is the claim the client should centre on.</summary>
	private void SendView(IServerPlayer p, ClaimViewRequest req, string focus)
	{
		// Failures are logged instead of thrown, so by the time a view fails OnAction has already
		// delivered its result.
		try { channel.SendToPlayer(BuildView(p, req, focus), p); }
		catch (Exception e) { sapi.Logger.Error("[lorrotra] view for {0} failed: {1}", p.PlayerName, e); }
	}

	private ClaimViewPacket BuildView(IServerPlayer p, ClaimViewRequest req, string focus)
	{
		// The radius is clamped to at least 4 and at most MaxViewRadiusChunks, with that maximum
		// raised to 4 if it is set lower. Example: a request for 100 with a maximum of 32 gets 32.
		int radius = Math.Clamp(req.Radius, 4, Math.Max(4, Cfg.Window.MaxViewRadiusChunks));
		int pad = radius + MaxGap;   // claims just outside the window can still keep the visible ground away

		// These bounds are in chunks; the window rectangle is in blocks, with its max side
		// exclusive. Example: centre 10, radius 8 and MaxGap 2 give a pad of 10, chunks 0 to 20,
		// and blocks 0 to 21 * Size.
		int minX = req.CenterX - pad, maxX = req.CenterX + pad;
		int minZ = req.CenterZ - pad, maxZ = req.CenterZ + pad;
		HorRectanglei window = new(minX * ChunkMath.Size, minZ * ChunkMath.Size, (maxX + 1) * ChunkMath.Size, (maxZ + 1) * ChunkMath.Size);

		bool admin = IsAdmin(p);
		bool staff = IsStaff(p);
		(int pcx, int pcz) = PlayerChunk(p);
		// Staff get MaxDistance 0 and ForeignGap 0, matching CheckNewChunks, where staff skip the
		// distance limit and all gaps.
		ClaimViewPacket view = new()
		{
			CenterX = req.CenterX, CenterZ = req.CenterZ, Radius = radius,
			UsedChunks = UsedChunks(p.PlayerUID), MaxChunks = MaxChunks(p.PlayerUID),
			ClaimCount = RegionsOf(p.PlayerUID).Count(), MaxClaims = MaxClaims(p.PlayerUID),
			NowUnix = Now, MaxDistance = staff ? 0 : Cfg.Limits.MaxDistanceChunks, ForeignGap = staff ? 0 : MaxGap,
			IsStaff = staff, PlayerChunkX = pcx, PlayerChunkZ = pcz,
			CanClaim = CanClaimAtAll(p), IsAdmin = admin, FocusClaimId = focus,
		};

		LandClaim focused = registry.Find(focus);
		MapPolicyPacket pol = MapPolicyFor(p, forWindow: true);
		foreach (LandClaim c in sapi.World.Claims.All)
		{
			// Claims outside the window are skipped unless they are the focus, and the map policy
			// filters the rest. The focused claim bypasses both filters; when it lies outside the
			// window it is sent without chunks or rectangles.
			bool clips = c.Intersects2d(window);
			if (!clips && c != focused) continue;                     // never drop the subject of this view

			if (c != focused && !ClaimVisibleOnMap(p, c, pol, pcx, pcz)) continue;

			view.Claims.Add(BuildClaimView(p, c, clips ? window : null, minX, minZ, maxX, maxZ));
		}

		// Everything the player owns, manages or has a stake in, wherever it is
		foreach (LandClaim c in sapi.World.Claims.All)
		{
			// This list reads registry caps directly instead of CapsOf, so admin mode does not add
			// every claim to it. Owners get all caps.
			ClaimCaps caps = c.OwnedByPlayerUid == p.PlayerUID ? ClaimCaps.All
				: registry.Get(c).Caps.TryGetValue(p.PlayerUID, out var x) ? x : 0;
			bool stake = caps == 0 && HasStake(c, p.PlayerUID);
			if (caps == 0 && !stake) continue;
			// The owner's own plots are left out; a plot made from a city takes that city's owner.
			if (c.OwnedByPlayerUid == p.PlayerUID && IsPlot(c)) continue;
			BlockPos cen = c.Center;
			view.Mine.Add(new()
			{
				Id = registry.Get(c).Id, Name = c.Description ?? "", OwnerName = OwnerName(c),
				Relation = c.OwnedByPlayerUid == p.PlayerUID ? ClaimRelation.Owner
						 : stake ? ClaimRelation.Member : ClaimRelation.Manager,
				CenterX = FloorDiv(cen.X), CenterZ = FloorDiv(cen.Z),
				Chunks = ChunkMath.ChunkCount(c),
			});
		}
		// Higher ClaimRelation values sort first, then names sort case-insensitively.
		view.Mine.Sort((a, b) => b.Relation != a.Relation ? b.Relation.CompareTo(a.Relation)
																: string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

		// The online list leaves out the viewer and is sorted case-insensitively; the group list
		// holds the viewer's own memberships.
		foreach (IPlayer other in sapi.World.AllOnlinePlayers)
			if (other.PlayerUID != p.PlayerUID) view.OnlinePlayers.Add(other.PlayerName);
		view.OnlinePlayers.Sort(StringComparer.OrdinalIgnoreCase);

		foreach (PlayerGroupMembership g in p.Groups)
			view.MyGroups.Add(new() { Id = g.GroupUid, Name = g.GroupName });

		return view;
	}

	/// <summary>
	/// The relation is Owner for the owner. Otherwise it is Manager when CapsOf gives any cap,
	/// which for a player in admin mode is every claim. Otherwise it is Member when the game's own
	/// access test grants the viewer build, use or traverse by name or group, and Foreign if not.
	/// </summary>
	private ClaimView BuildClaimView(IServerPlayer p, LandClaim c, HorRectanglei window, int minX, int minZ, int maxX, int maxZ)
	{
		ClaimRecord rec = registry.Get(c);
		ClaimCaps caps = CapsOf(p, c);

		ClaimRelation relation;
		if (c.OwnedByPlayerUid == p.PlayerUID) relation = ClaimRelation.Owner;
		else if (caps != 0) relation = ClaimRelation.Manager;
		else
		{
			EnumPlayerAccessResult access = c.TestPlayerAccess(p,
				EnumBlockAccessFlags.BuildOrBreak | EnumBlockAccessFlags.Use | EnumBlockAccessFlags.Traverse);
			relation = access is EnumPlayerAccessResult.OkGrantedPlayer or EnumPlayerAccessResult.OkGrantedGroup
				? ClaimRelation.Member : ClaimRelation.Foreign;
		}

		ClaimView view = new()
		{
			Id = rec.Id, OwnerUid = c.OwnedByPlayerUid ?? "", OwnerName = OwnerName(c, p.LanguageCode),
			Relation = relation, MyCaps = caps,
			EveryoneUse = c.AllowUseEveryone, EveryoneTraverse = c.AllowTraverseEveryone, Everyone = rec.Everyone,
			TotalChunks = ChunkMath.ChunkCount(c), AreaBlocks = c.SizeXZ,
		};
		view.Name = string.IsNullOrWhiteSpace(c.Description) ? view.OwnerName : c.Description;
		// KeepAway is set for viewers who have no stake and are not staff: the same players whom
		// FindConflict holds to this claim's gap.
		view.KeepAway = !HasStake(c, p.PlayerUID) && !IsStaff(p);
		view.Gap = GapOf(c);

		// A plot carries its city's id and name and its tenants sorted by name; a region carries
		// its plot count.
		LandClaim parent = ParentOf(c);
		if (parent != null)
		{
			view.ParentId = registry.Get(parent).Id;
			view.ParentName = parent.Description ?? "";
			foreach ((string uid, Lease lease) in rec.Leases().OrderBy(x => x.Value.Name, StringComparer.OrdinalIgnoreCase))
				view.Tenants.Add(new() { Uid = uid, Name = lease.Name, Until = lease.Until, Price = lease.Price ?? "" });
		}
		else view.PlotCount = PlotsOf(c).Count;

		// MyAccess reflects only a direct per-player entry; access granted through a group does
		// not show here.
		view.MyAccess = c.PermittedPlayerUids.TryGetValue(p.PlayerUID, out EnumBlockAccessFlags mine)
			? Access.FromFlags(mine) : AccessLevel.None;

		if (window != null)
		{
			// Chunk-aligned claims are sent only as chunk keys clipped to the window. seen keeps a
			// key from being listed twice when two areas cover the same chunk.
			if (ChunkMath.IsAligned(c, MapSizeY))
			{
				view.ChunkAligned = true;
				HashSet<long> seen = new();
				foreach (Cuboidi r in c.Areas)
					for (int x = Math.Max(minX, r.MinX / ChunkMath.Size); x <= Math.Min(maxX, r.MaxX / ChunkMath.Size - 1); x++)
						for (int z = Math.Max(minZ, r.MinZ / ChunkMath.Size); z <= Math.Min(maxZ, r.MaxZ / ChunkMath.Size - 1); z++)
							if (seen.Add(ChunkMath.Key(x, z))) view.Chunks.Add(ChunkMath.Key(x, z));
			}
			else
			{
				// Unaligned claims send every area as four block coordinates, MinX, MinZ, MaxX and
				// MaxZ, whether or not that area lies in the window.
				foreach (Cuboidi r in c.Areas)
				{
					view.Rects.Add(r.MinX);
					view.Rects.Add(r.MinZ);
					view.Rects.Add(r.MaxX);
					view.Rects.Add(r.MaxZ);
				}

				// Chunks fully covered by a rectangle are listed as whole, the rest as partial
				foreach (Cuboidi r in c.Areas)
					for (int x = Math.Max(minX, FloorDiv(r.MinX)); x <= Math.Min(maxX, FloorDiv(r.MaxX - 1)); x++)
						for (int z = Math.Max(minZ, FloorDiv(r.MinZ)); z <= Math.Min(maxZ, FloorDiv(r.MaxZ - 1)); z++)
						{
							long key = ChunkMath.Key(x, z);
							// full means this one rectangle covers the whole chunk. Example: chunk
							// 2 spans blocks 2 * Size to 3 * Size, so an area from 2 * Size to 3 *
							// Size in X, and likewise in Z, covers it. A chunk found full by a
							// later rectangle moves from Partial to Chunks. A chunk covered only
							// by two rectangles together stays partial.
							bool full = r.MinX <= x * ChunkMath.Size && r.MaxX >= x * ChunkMath.Size + ChunkMath.Size && r.MinZ <= z * ChunkMath.Size && r.MaxZ >= z * ChunkMath.Size + ChunkMath.Size;
							if (full)
							{
								if (!view.Chunks.Contains(key)) view.Chunks.Add(key);
								view.Partial.Remove(key);
							}
							else if (!view.Chunks.Contains(key) && !view.Partial.Contains(key)) view.Partial.Add(key);
						}
			}
		}
		else view.ChunkAligned = ChunkMath.IsAligned(c, MapSizeY);

		// Member and group details go only to viewers holding caps on this claim, which includes
		// players in admin mode.
		if (caps != 0)
		{
			view.HasDetails = true;
			// The member list joins players with access entries, caps or trust, and leaves out the
			// owner.
			HashSet<string> uids = new(c.PermittedPlayerUids.Keys);
			uids.UnionWith(rec.Caps.Keys);
			uids.UnionWith(rec.Trusted);
			uids.Remove(c.OwnedByPlayerUid ?? "");

			foreach (string uid in uids)
			{
				// A member's name comes from player data first, then from the name stored on the
				// claim, and finally falls back to the UID itself.
				string name = sapi.PlayerData.GetPlayerDataByUid(uid)?.LastKnownPlayername
					?? (c.PermittedPlayerLastKnownPlayerName.TryGetValue(uid, out string known) ? known : uid);
				view.Members.Add(new()
				{
					Uid = uid,
					Name = name,
					Access = c.PermittedPlayerUids.TryGetValue(uid, out EnumBlockAccessFlags flags) ? Access.FromFlags(flags) : AccessLevel.None,
					Caps = rec.Caps.TryGetValue(uid, out ClaimCaps memberCaps) ? memberCaps : ClaimCaps.None,
					Trusted = rec.Trusted.Contains(uid),
					Online = sapi.World.PlayerByUid(uid) is IServerPlayer online && online.ConnectionState == EnumClientState.Playing,
				});
			}
			// Members with higher caps values come first, then members sort by name.
			view.Members.Sort((a, b) => b.Caps != a.Caps ? ((int)b.Caps).CompareTo((int)a.Caps)
															: string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

			foreach ((int gid, EnumBlockAccessFlags flags) in c.PermittedPlayerGroupIds)
			{
				// Group names come from the server's group list. A group id missing from that list
				// shows as # followed by the id.
				sapi.Groups.PlayerGroupsById.TryGetValue(gid, out PlayerGroup group);
				view.Groups.Add(new() { Id = gid, Name = group?.Name ?? "#" + gid, Access = Access.FromFlags(flags) });
			}
		}

		return view;
	}

	// ───────────────────────────────────────────── map policy ────────────────────────────────────

	/// <summary>Pushes the map settings to one player on join, on reload and after an admin toggle.</summary>
	private void SendMapPolicy(IServerPlayer p)
	{
		// Errors are logged so that a failing policy does not break the join, command or toggle
		// that triggered it.
		try { channel.SendToPlayer(MapPolicyFor(p, false), p); }
		catch (Exception e) { sapi.Logger.Error("[lorrotra] map policy for {0} failed: {1}", p.PlayerName, e); }
	}

	/// <summary>The server's map settings for one viewer: the defaults, then the viewer's role, then
	/// the claims window's own settings when it is asking.</summary>
	private MapPolicyPacket MapPolicyFor(IServerPlayer p, bool forWindow = false)
	{
		// Starts from the Map section, defaulting to Everyone for player claims and Hidden for
		// vanilla, trader and ruin claims. Gap is the larger of the trader and ruin gaps, floored
		// at 0. Overlay replaces only the fields a section sets: first the viewer's role entry,
		// then the Window section when forWindow is set, so the window settings win. Example: a
		// role entry that sets only Players keeps Vanilla, Traders and Ruins from the layers
		// below.
		ClaimsConfig.MapSection map = Cfg.Map;
		MapPolicyPacket pkt = new()
		{
			PlayerClaims = map.Players ?? "Everyone",
			VanillaClaims = map.Vanilla ?? "Hidden",
			TraderClaims = map.Traders ?? "Hidden",
			RuinClaims = map.Ruins ?? "Hidden",
			NearbyChunks = map.NearbyRadiusChunks,
			Gap = Math.Max(0, Math.Max(Cfg.Gaps.ToTraders, Cfg.Gaps.ToRuins)),
			SeesAll = SeesAllClaims(p),
			WorldMapEnabled = map.ShowOnWorldMap,
		};
		Dictionary<string, string> byEntity = map.TradersByEntityCode;

		void Overlay(ClaimsConfig.MapKinds k)
		{
			if (k == null) return;
			pkt.PlayerClaims = k.Players ?? pkt.PlayerClaims;
			pkt.VanillaClaims = k.Vanilla ?? pkt.VanillaClaims;
			pkt.TraderClaims = k.Traders ?? pkt.TraderClaims;
			pkt.RuinClaims = k.Ruins ?? pkt.RuinClaims;
			byEntity = k.TradersByEntityCode ?? byEntity;
		}

		string role = p.Role?.Code;
		if (role != null && map.ByRole != null && map.ByRole.TryGetValue(role, out ClaimsConfig.MapKinds kinds)) Overlay(kinds);
		if (forWindow) Overlay(Cfg.Window);

		// The entity-code overrides from the last layer that set them are flattened into two
		// parallel lists, pairing pattern i with mode i.
		foreach ((string pattern, string mode) in byEntity ?? new Dictionary<string, string>())
		{
			pkt.OverridePatterns.Add(pattern);
			pkt.OverrideModes.Add(mode);
		}
		return pkt;
	}

	/// <summary>
	/// A claim counts as non-player when an entity owns it or when it has no player owner UID.
	/// </summary>
	private static bool IsNonPlayerClaim(LandClaim c) => c.OwnedByEntityId != 0 || string.IsNullOrEmpty(c.OwnedByPlayerUid);

	private bool ClaimVisibleOnMap(IServerPlayer p, LandClaim c, MapPolicyPacket pol, int pcx, int pcz)
	{
		// Involvement counts only for player claims where the viewer has caps (admin mode
		// included) or a stake.
		bool involved = !IsNonPlayerClaim(c) && (CapsOf(p, c) != 0 || HasStake(c, p.PlayerUID));
		return ClaimMapRules.Visible(c, pol, sapi.World, p.PlayerUID, involved, pcx, pcz);
	}

	private string OwnerName(LandClaim c, string lang = null)
	{
		// The owner name is tried in this order: the owning creature's name from ChunkMath, the
		// owner's last known player name, the name stored on the claim, and finally ?.
		string creature = ChunkMath.CreatureOwnerName(sapi.World, c, lang ?? Lang.CurrentLocale);
		if (creature != null) return creature;
		if (c.OwnedByPlayerUid != null)
		{
			string name = sapi.PlayerData.GetPlayerDataByUid(c.OwnedByPlayerUid)?.LastKnownPlayername;
			if (!string.IsNullOrEmpty(name)) return name;
		}
		return c.LastKnownOwnerName ?? "?";
	}

	// ───────────────────────────────────────────── everyone flags ────────────────────────────────

	private EveryoneFlags FlagsAt(BlockPos pos)
	{
		// Overlapping claims at one position combine, so a flag set on any of them applies. A null
		// result from the claim lookup gives None.
		EveryoneFlags flags = EveryoneFlags.None;
		LandClaim[] claims = sapi.World.Claims.Get(pos);
		if (claims == null) return flags;
		foreach (LandClaim c in claims) flags |= registry.Get(c).Everyone;
		return flags;
	}

	private ClaimFlagsPacket BuildFlags()
	{
		// Only claims with at least one everyone flag are sent, each as its flags and its packed
		// areas.
		ClaimFlagsPacket packet = new();
		foreach ((LandClaim claim, ClaimRecord rec) in registry.All())
			if (rec.Everyone != EveryoneFlags.None)
				packet.Claims.Add(new() { Flags = rec.Everyone, Areas = ClaimAccessRules.Pack(claim.Areas) });
		return packet;
	}

	/// <summary>
	/// The signature follows the order of registry.All(), so identical flags enumerated in a
	/// different order count as a change and are sent again.
	/// </summary>
	private static string Signature(ClaimFlagsPacket p)
		=> string.Join(";", p.Claims.Select(c => ((int)c.Flags) + ":" + string.Join(",", c.Areas)));

	/// <summary>Sends the everyone flags to one client on login.</summary>
	private void SendFlags(IServerPlayer p)
	{
		try { channel.SendToPlayer(BuildFlags(), p); }
		catch (Exception e) { sapi.Logger.Error("[lorrotra] flags for {0} failed: {1}", p.PlayerName, e); }
	}

	/// <summary>Pushes flags to everyone after a change, only when the payload differs from the last one sent.</summary>
	private void BroadcastFlagsIfChanged()
	{
		// Recipients must be in the Playing state; players who are still joining get the packet
		// from SendFlags when PlayerNowPlaying fires.
		ClaimFlagsPacket packet = BuildFlags();
		string sig = Signature(packet);
		if (sig == lastFlagsSignature) return;
		lastFlagsSignature = sig;

		foreach (IServerPlayer online in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
			if (online.ConnectionState == EnumClientState.Playing)
				channel.SendToPlayer(packet, online);
	}

	// ───────────────────────────────────────────── members ───────────────────────────────────────

	/// <summary>Resolves a player by uid, online name or last-known name.</summary>
	private (string uid, string name)? ResolvePlayer(string text, string uid)
	{
		// A given UID takes precedence over the text and resolves only if player data exists for
		// it. Otherwise the trimmed text is matched against online names case-insensitively, then
		// against last known names in player data.
		if (!string.IsNullOrEmpty(uid))
		{
			IServerPlayerData data = sapi.PlayerData.GetPlayerDataByUid(uid);
			return data != null ? (uid, data.LastKnownPlayername) : null;
		}

		text = text.Trim();
		if (text.Length == 0) return null;

		foreach (IPlayer online in sapi.World.AllOnlinePlayers)
			if (string.Equals(online.PlayerName, text, StringComparison.OrdinalIgnoreCase))
				return (online.PlayerUID, online.PlayerName);

		IServerPlayerData known = sapi.PlayerData.GetPlayerDataByLastKnownName(text);
		return known != null ? (known.PlayerUID, known.LastKnownPlayername) : null;
	}

	/// <summary>Adds, promotes, demotes or removes someone on this one claim. Access and caps are independent.</summary>
	private ClaimActionResult SetMember(IServerPlayer p, LandClaim claim, ClaimCaps actorCaps, ClaimAction a)
	{
		(string uid, string name)? who = ResolvePlayer(a.Text ?? "", a.Uid);
		// Members are resolved by UID when the client sends one, and by name otherwise.
		if (who == null) return Fail("error-noplayer", a.Text ?? "");

		var (memberUid, memberName) = who.Value;
		if (memberUid == claim.OwnedByPlayerUid) return Fail("error-isowner", memberName);

		ClaimRecord rec = registry.Get(claim);
		bool admin = IsOwnerOrAdmin(p, claim);
		ClaimCaps oldCaps = rec.Caps.TryGetValue(memberUid, out ClaimCaps c) ? c : 0;   // absent from the dict means no caps at all
		ClaimCaps newCaps = a.Caps & ClaimCaps.All;   // nonsense bits from the client are dropped, not stored
		EnumBlockAccessFlags oldAccess = claim.PermittedPlayerUids.TryGetValue(memberUid, out EnumBlockAccessFlags f) ? f : 0;
		EnumBlockAccessFlags newAccess = Access.ToFlags(a.Access);

		// These rules apply to actors who are neither owner nor admin. Editing someone who already
		// holds caps needs Delegate, and a delegate may be edited only by themselves. Changing
		// caps needs Delegate, granting Delegate anew needs DelegatesCanGrantDelegate, and no
		// added bit may be one the actor lacks. Changing access or trust needs Members.
		if (!admin)
		{
			bool modify = actorCaps.HasFlag(ClaimCaps.Delegate);

			if (oldCaps != 0 && !modify) return Fail("error-nocap-delegate");

			if (oldCaps.HasFlag(ClaimCaps.Delegate) && memberUid != p.PlayerUID) return Fail("error-owneronly");

			// Example: an actor holding Members and Delegate raises a member from Members to
			// Members plus Settings. That adds Settings, which the actor lacks, so the result is
			// error-capsabove.
			if (newCaps != oldCaps)
			{
				if (!modify) return Fail("error-nocap-delegate");

				// Only the owner makes new delegates, unless the config lets delegates pass it on
				if (newCaps.HasFlag(ClaimCaps.Delegate) && !oldCaps.HasFlag(ClaimCaps.Delegate) && !Cfg.Rights.DelegatesCanGrantDelegate) return Fail("error-owneronly");

				if ((newCaps & ~oldCaps & ~actorCaps) != 0) return Fail("error-capsabove");   // never grant what you do not hold
			}

			if ((newAccess != oldAccess || a.Trusted != rec.Trusted.Contains(memberUid)) && !actorCaps.HasFlag(ClaimCaps.Members))
				return Fail("error-nocap-members");
		}

		bool wasTrusted = rec.Trusted.Contains(memberUid);

		// Clearing access, caps and trust together means removal, which goes through
		// RemoveMember's own rights checks.
		if (newAccess == EnumBlockAccessFlags.None && newCaps == ClaimCaps.None && !a.Trusted)
			return RemoveMember(p, claim, actorCaps, memberUid);

		// Removing before adding means that setting trust on an already trusted member does not
		// add a second entry.
		rec.Trusted.Remove(memberUid);
		if (a.Trusted) rec.Trusted.Add(memberUid);

		if (newAccess == EnumBlockAccessFlags.None) claim.PermittedPlayerUids.Remove(memberUid);
		else claim.PermittedPlayerUids[memberUid] = newAccess;
		claim.PermittedPlayerLastKnownPlayerName[memberUid] = memberName;

		if (newCaps == ClaimCaps.None) rec.Caps.Remove(memberUid);
		else rec.Caps[memberUid] = newCaps;
		registry.MarkDirty();
		Commit(claim);

		// fresh means the player had no access, caps or trust before, so the message says added
		// rather than changed.
		bool fresh = oldAccess == EnumBlockAccessFlags.None && oldCaps == ClaimCaps.None && !wasTrusted;
		return Ok(fresh ? "ok-memberadded" : "ok-memberchanged", memberName);
	}

	/// <summary>Ends someone's membership: access, caps, trust and any lease. A member may always remove themselves.</summary>
	private ClaimActionResult RemoveMember(IServerPlayer p, LandClaim claim, ClaimCaps actorCaps, string uid)
	{
		ClaimRecord rec = registry.Get(claim);
		bool self = uid == p.PlayerUID;
		ClaimCaps oldCaps = rec.Caps.TryGetValue(uid, out ClaimCaps c) ? c : 0;   // absent from the dict means no caps at all
		// A player may always remove themselves. Otherwise, removing a delegate is for the owner
		// or an admin only, removing someone with other caps needs Delegate, and any removal needs
		// Members.
		if (!self && !IsOwnerOrAdmin(p, claim))
		{
			if (oldCaps.HasFlag(ClaimCaps.Delegate)) return Fail("error-owneronly");   // only the owner removes a delegate
			if (oldCaps != 0 && !actorCaps.HasFlag(ClaimCaps.Delegate)) return Fail("error-nocap-delegate");
			if (!actorCaps.HasFlag(ClaimCaps.Members)) return Fail("error-nocap-members");
		}

		string name = sapi.PlayerData.GetPlayerDataByUid(uid)?.LastKnownPlayername ?? uid;
		// The non-short-circuit | runs all three removals. Only these three count as membership;
		// the lease and the stored name are cleared either way.
		bool removed = claim.PermittedPlayerUids.Remove(uid) | rec.Caps.Remove(uid) | rec.Trusted.Remove(uid);
		rec.Leases().Remove(uid);
		claim.PermittedPlayerLastKnownPlayerName.Remove(uid);
		if (!removed) return Fail("error-notmember", name);

		registry.MarkDirty();
		Commit(claim);
		return Ok(self ? "ok-left" : "ok-memberremoved", name);
	}

	private ClaimActionResult SetGroup(LandClaim claim, ClaimCaps caps, ClaimAction a)
	{
		// Needs the Members cap, and the group is looked up by its trimmed name. Access None
		// removes the grant and fails if there was none; any other level sets the grant.
		if (!caps.HasFlag(ClaimCaps.Members)) return Fail("error-nocap-members");

		PlayerGroup group = sapi.Groups.GetPlayerGroupByName((a.Text ?? "").Trim());
		if (group == null) return Fail("error-nogroup", a.Text ?? "");

		if (a.Access == AccessLevel.None)
		{
			if (!claim.PermittedPlayerGroupIds.Remove(group.Uid)) return Fail("error-notmember", group.Name);
			Commit(claim);
			return Ok("ok-groupremoved", group.Name);
		}

		claim.PermittedPlayerGroupIds[group.Uid] = Access.ToFlags(a.Access);
		Commit(claim);
		return Ok("ok-groupset", group.Name);
	}

	/// <summary>Hands a region and its plots to another player, within that player's limits unless staff do it.</summary>
	private ClaimActionResult Transfer(IServerPlayer p, LandClaim claim, string targetName)
	{
		// A plot can change owner only together with its region.
		if (IsPlot(claim)) return Fail("error-plot-transfer");

		(string uid, string name)? who = ResolvePlayer(targetName, null);
		if (who == null) return Fail("error-noplayer", targetName);
		(string newUid, string newName) = who.Value;
		if (newUid == claim.OwnedByPlayerUid) return Fail("error-isowner", newName);

		if (!IsStaff(p))
		{
			// For non-staff, the target needs room for the region and all its plots, counted in
			// touched chunks, plus a free region slot. Example: a size of 12 with the target using
			// 30 of 40 gives 42 > 40, and error-targetbudget reports 12 with 10 remaining.
			int size = ChunkMath.TouchedChunks(claim).Count + PlotsOf(claim).Sum(pl => ChunkMath.TouchedChunks(pl).Count);
			int used = UsedChunks(newUid), budget = MaxChunks(newUid);
			if (used + size > budget) return Fail("error-targetbudget", newName, size, budget - used);
			if (RegionsOf(newUid).Count() >= MaxClaims(newUid)) return Fail("error-targetmaxclaims", newName);
		}

		ClaimRecord rec = registry.Get(claim);
		claim.OwnedByPlayerUid = newUid;
		claim.LastKnownOwnerName = Lang.Get("Player " + newName);
		// The new owner's member entries are dropped, because owners are not kept as members.
		// rec.OwnerUid keeps the record in step with the claim.
		claim.PermittedPlayerUids.Remove(newUid);
		claim.PermittedPlayerLastKnownPlayerName.Remove(newUid);
		rec.Caps.Remove(newUid);
		rec.OwnerUid = newUid;
		registry.MarkDirty();
		Commit(claim);

		foreach (LandClaim plot in PlotsOf(claim))
		{
			plot.OwnedByPlayerUid = newUid;
			plot.LastKnownOwnerName = claim.LastKnownOwnerName;
			// On each plot, any lease the new owner held ends, and their access and caps there are
			// removed.
			if (registry.Get(plot).Leases().ContainsKey(newUid)) Evict(plot, newUid);
			plot.PermittedPlayerUids.Remove(newUid);
			registry.Get(plot).Caps.Remove(newUid);
			Commit(plot);
		}

		return Ok("ok-transferred", newName);
	}

	// ───────────────────────────────────────────── rights and limits ─────────────────────────────

	private static bool IsStaff(IServerPlayer p) => p.HasPrivilege(Privilege.commandplayer);

	/// <summary>
	/// Admin powers need both the commandplayer privilege and the player's UID in adminMode. If the
	/// privilege is lost, a leftover adminMode entry grants nothing.
	/// </summary>
	private bool IsAdmin(IServerPlayer p) => IsStaff(p) && adminMode.Contains(p.PlayerUID);

	private bool SeesAllClaims(IServerPlayer p) => IsAdmin(p);

	private int GapOf(LandClaim c)
	{
		ClaimsConfig.GapsSection gaps = Cfg.Gaps;
		// The gap depends on the claim's kind: entity-owned claims use ToTraders, claims without a
		// player owner use ToRuins, chunk-aligned player claims use ToPlayers, and all others use
		// ToVanilla. Negative values count as 0.
		int gap = c.OwnedByEntityId != 0 ? gaps.ToTraders
			: string.IsNullOrEmpty(c.OwnedByPlayerUid) ? gaps.ToRuins
			: ChunkMath.IsAligned(c, sapi.WorldManager.MapSizeY) ? gaps.ToPlayers : gaps.ToVanilla;
		return Math.Max(0, gap);
	}

	/// <summary>
	/// The largest configured gap, used to widen the view so that claims just outside it are still
	/// loaded.
	/// </summary>
	private int MaxGap => Math.Max(0, Math.Max(Math.Max(Cfg.Gaps.ToPlayers, Cfg.Gaps.ToVanilla), Math.Max(Cfg.Gaps.ToTraders, Cfg.Gaps.ToRuins)));

	/// <summary>
	/// Claiming needs both the world's allowLandClaiming setting, which is true when unset, and the
	/// claimland privilege.
	/// </summary>
	private bool CanClaimAtAll(IServerPlayer p)
		=> sapi.World.Config.GetBool("allowLandClaiming", true) && p.HasPrivilege(Privilege.claimland);

	private ClaimCaps CapsOf(IServerPlayer p, LandClaim c)
	{
		// Owners and players in admin mode hold all caps; everyone else holds what the record
		// lists, or none.
		if (c.OwnedByPlayerUid == p.PlayerUID || IsAdmin(p)) return ClaimCaps.All;
		return registry.Get(c).Caps.TryGetValue(p.PlayerUID, out ClaimCaps caps) ? caps : 0;
	}

	private bool IsOwnerOrAdmin(IServerPlayer p, LandClaim c) => c.OwnedByPlayerUid == p.PlayerUID || IsAdmin(p);

	private IPlayerRole RoleOf(string uid)
	{
		// Online players give their live role, offline players are looked up by their stored role
		// code, and unknown players give null.
		IServerPlayer online = sapi.World.PlayerByUid(uid) as IServerPlayer;
		if (online != null) return online.Role;
		IServerPlayerData data = sapi.PlayerData.GetPlayerDataByUid(uid);
		return data == null ? null : sapi.Permissions.GetRole(data.RoleCode);
	}

	private int MaxChunks(string uid)
	{
		IPlayerRole role = RoleOf(uid);
		// The allowance is the role's entry or DefaultChunks, plus any bonus, floored at 0.
		// Example: a role allowance of 64 with a bonus of -80 gives 0.
		int max = role != null && Cfg.Limits.ChunksByRole.TryGetValue(role.Code, out int byRole) ? byRole : Cfg.Limits.DefaultChunks;
		if (registry.Data.BonusChunks.TryGetValue(uid, out int bonus)) max += bonus;
		return Math.Max(0, max);
	}

	private int MaxClaims(string uid)
	{
		// A positive global MaxClaims replaces both the role limit and the player's extra areas.
		// Otherwise the limit is the role's LandClaimMaxAreas, or 3 without a role, plus
		// ExtraLandClaimAreas from player data.
		if (Cfg.Limits.MaxClaims > 0) return Cfg.Limits.MaxClaims;
		IPlayerRole role = RoleOf(uid);
		int extra = sapi.PlayerData.GetPlayerDataByUid(uid)?.ExtraLandClaimAreas ?? 0;
		return (role != null ? role.LandClaimMaxAreas : 3) + extra;
	}

	/// <summary>
	/// Includes plots, which share their city's owner; RegionsOf filters them out.
	/// </summary>
	private IEnumerable<LandClaim> OwnedBy(string uid) => sapi.World.Claims.All.Where(c => c.OwnedByPlayerUid == uid);

	/// <summary>Every chunk touched by any claim the player owns.</summary>
	private HashSet<long> OwnedChunks(string uid)
	{
		// Used to strip already-owned chunks, plot ground included, from new selections.
		HashSet<long> chunks = new();
		foreach (LandClaim c in OwnedBy(uid)) chunks.UnionWith(ChunkMath.TouchedChunks(c));
		return chunks;
	}

	/// <summary>
	/// Every owned claim, plots included, counts toward the chunk budget.
	/// </summary>
	private int UsedChunks(string uid) => OwnedBy(uid).Sum(c => ChunkMath.ChunkCount(c));

	/// <summary>
	/// Flooring keeps negative positions in the right chunk; for example, X -0.5 falls in chunk -1.
	/// </summary>
	private static (int, int) PlayerChunk(IServerPlayer p)
		=> ((int)Math.Floor(p.Entity.Pos.X / ChunkMath.Size), (int)Math.Floor(p.Entity.Pos.Z / ChunkMath.Size));

	/// <summary>Whether the player owns, is listed in, has caps on or is trusted by this claim, or is online
	/// in one of its permitted groups.</summary>
	private bool HasStake(LandClaim c, string uid)
	{
		ClaimRecord rec = registry.Get(c);
		if (c.OwnedByPlayerUid == uid
			|| c.PermittedPlayerUids.ContainsKey(uid)
			|| rec.Caps.ContainsKey(uid)
			|| rec.Trusted.Contains(uid)) return true;

		// Group grants count only for an online player, whose current groups can be read; offline
		// members of a permitted group have no stake.
		if (c.PermittedPlayerGroupIds.Count == 0) return false;
		return sapi.World.PlayerByUid(uid) is IServerPlayer holder &&
			holder.Groups.Any(g => c.PermittedPlayerGroupIds.ContainsKey(g.GroupUid));
	}

	private void SetAdminMode(IServerPlayer p, bool on)
	{
		if (on) adminMode.Add(p.PlayerUID); else adminMode.Remove(p.PlayerUID);
		SendMapPolicy(p);        // admin mode lets the player see every claim on the map
	}

	/// <summary>
	/// Wall-clock Unix seconds, not game time; lease terms and the view's NowUnix both use it.
	/// </summary>
	private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

	private LandClaim ParentOf(LandClaim c)
	{
		// A parent id that no longer resolves to a claim gives null, so such a claim is treated as
		// a region.
		string id = registry.Get(c).ParentId;
		return id != null ? registry.Find(id) : null;
	}

	/// <summary>A plot is a claim whose record names a parent city.</summary>
	private bool IsPlot(LandClaim c) => ParentOf(c) != null;

	private List<LandClaim> PlotsOf(LandClaim region)
	{
		string id = registry.Get(region).Id;
		// Scans every record in the registry on each call.
		return registry.All().Where(x => x.Item2.ParentId == id).Select(x => x.Item1).ToList();
	}

	/// <summary>A player's own claims, plots excluded.</summary>
	private IEnumerable<LandClaim> RegionsOf(string uid) => OwnedBy(uid).Where(c => !IsPlot(c));

	/// <summary>
	/// Floor division by the chunk size: -1 gives -1, whereas -1 / Size in C# gives 0 for any size
	/// above 1.
	/// </summary>
	private static int FloorDiv(int v) => (int)Math.Floor(v / (double)ChunkMath.Size);
}
