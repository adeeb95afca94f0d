/*
 * Runs a bed rest for a player seated on a cabin bed by driving a detached BlockEntityBed,
 * reaching its non-public rest routine and fields through Harmony accessors. TryBegin checks the
 * seat, the block domain and the player's tiredness, takes a sleep lease from LargeHouseUseState
 * and hands off to TryBeginReserved. TryBeginReserved rechecks the lease and builds the session,
 * and on any failure it releases the token. The owner then calls Advance with short steps, and
 * each step checks the lease, the mount and the sleeping flag before resting. Dispose releases the
 * lease and clears the native occupant once.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    // Rests through a detached block entity with a private sleeper.
    internal sealed class LargeBedRestSession : IDisposable
    {
        /// <summary>
        /// Entry point when no lease exists yet; TrySleep is given a predicate that reports whether
        /// the player is still mounted on this same seat.
        /// </summary>
        internal static bool TryBegin(ICoreAPI api, Guid cabinId, Guid bedId, BlockBed block,
            EntityAgent player, string playerUid, IMountableSeat seat,
            LargeHouseUseState use, out LargeBedRestSession session)
        {
            session = null;
            // Only game-domain beds qualify, and the player must be mounted on this exact seat
            // with tiredness above zero; a player without a tiredness behavior is rejected.
            if (block.Code?.Domain != "game" || seat == null || player.MountedOn != seat
                || !(player.GetBehavior("tiredness") is EntityBehaviorTiredness tiredness)
                || tiredness.Tiredness <= 0f)
                return false;

            if (!use.TrySleep(bedId, playerUid, () => player.MountedOn == seat, out var token))
                return false;

            return TryBeginReserved(api, cabinId, bedId, block, player, playerUid, seat, use, token, out session);
        }

        /// <summary>
        /// The caller already holds a token and hands it over here: on success the session keeps
        /// it, and on every false return or exception it is released.
        /// </summary>
        internal static bool TryBeginReserved(ICoreAPI api, Guid cabinId, Guid bedId, BlockBed block,
            EntityAgent player, string playerUid, IMountableSeat seat,
            LargeHouseUseState use, Guid token, out LargeBedRestSession session)
        {
            session = null;
            if (!use.OwnsLease(bedId, playerUid, token) || player.MountedOn != seat
                || !(player.GetBehavior("tiredness") is EntityBehaviorTiredness tiredness)
                || tiredness.Tiredness <= 0f)
            {
                use.ReleaseLease(bedId, playerUid, token);
                return false;
            }

            try
            {
                session = new LargeBedRestSession(api, cabinId, bedId, block, player, playerUid, seat,
                    tiredness, use, token);
                // The flag is set only after construction succeeds, so a throwing constructor
                // leaves the player's sleeping state untouched.
                tiredness.IsSleeping = true;
                return true;
            }
            catch
            {
                // The constructor throws on a bad sleep efficiency; releasing here keeps a lease
                // from outliving a session that was never created, and the exception is still
                // rethrown.
                use.ReleaseLease(bedId, playerUid, token);
                throw;
            }
        }

        /// <summary>
        /// Bound once per type to the bed entity's non-public RestPlayer; Advance calls it with the
        /// elapsed seconds.
        /// </summary>
        private static readonly Action<BlockEntityBed, float> Rest = HarmonyLib.AccessTools.Method(
            typeof(BlockEntityBed), "RestPlayer").CreateDelegate<Action<BlockEntityBed, float>>();
        /// <summary>
        /// These field references let this class write the private start-hour, efficiency and
        /// occupant fields of its own unplaced bed instance.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityBed, double> Hours =
            HarmonyLib.AccessTools.FieldRefAccess<BlockEntityBed, double>("hoursTotal");
        private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityBed, float> Efficiency =
            HarmonyLib.AccessTools.FieldRefAccess<BlockEntityBed, float>("sleepEfficiency");
        private static readonly HarmonyLib.AccessTools.FieldRef<BlockEntityBed, EntityAgent> Sleeper =
            HarmonyLib.AccessTools.FieldRefAccess<BlockEntityBed, EntityAgent>("MountedBy");

        private readonly LargeHouseUseState use;
        private readonly string playerUid;
        private readonly Guid bedId;
        private readonly Guid leaseToken;
        private readonly EntityAgent player;
        private readonly IMountableSeat seat;
        private readonly EntityBehaviorTiredness tiredness;
        /// <summary>
        /// A bed entity at the origin that is never placed in the world; only its rest logic is
        /// used.
        /// </summary>
        private readonly BlockEntityBed native;
        /// <summary>
        /// Set by Dispose so that cleanup runs once and later Advance calls return false.
        /// </summary>
        private bool disposed;

        private LargeBedRestSession(ICoreAPI api, Guid cabinId, Guid bedId, BlockBed block,
            EntityAgent player, string playerUid, IMountableSeat seat,
            EntityBehaviorTiredness tiredness, LargeHouseUseState use, Guid leaseToken)
        {
            this.use = use;
            this.playerUid = playerUid;
            this.player = player;
            this.seat = seat;
            this.tiredness = tiredness;
            this.bedId = bedId;
            this.leaseToken = leaseToken;
            // The boundary gives the detached bed an API scoped by cabin and bed id, and it is
            // told that this bed is its owner.
            var isolated = new LargeWorkshopBoundary(api, cabinId, bedId, block);
            native = new BlockEntityBed { Api = isolated.Api, Block = block, Pos = new BlockPos(0, 0, 0) };
            isolated.Owner = native;
            // Falls back to 0.5 without attributes or a value; a non-finite value or one at or
            // below 1/12 aborts, e.g. 0.08 fails because 1/12 is about 0.0833.
            Efficiency(native) = block.Attributes?["sleepEfficiency"].AsFloat(0.5f) ?? 0.5f;
            if (!float.IsFinite(Efficiency(native)) || Efficiency(native) <= 1f / 12f)
                throw new InvalidOperationException("Invalid native bed sleep efficiency.");
            // Starting the bed's hour counter at the current calendar total makes rest accrue from
            // now.
            Hours(native) = api.World.Calendar.TotalHours;
            Sleeper(native) = player;
        }

        // Apply at most one bounded native rest segment. A false result means the owner must stop this session.
        internal bool Advance(float seconds)
        {
            if (disposed) return false;
            // Steps are limited to (0, 1] seconds, so an elapsed 2.5 seconds throws and must be
            // fed as several calls.
            if (!float.IsFinite(seconds) || seconds <= 0f || seconds > 1f)
                throw new ArgumentOutOfRangeException(nameof(seconds));
            // Checked before resting so that a lost lease, an unmount or a wake from outside ends
            // the session without granting more rest.
            if (!use.OwnsLease(bedId, playerUid, leaseToken) || player.MountedOn != seat || !tiredness.IsSleeping)
            {
                Dispose();
                return false;
            }
            try
            {
                Rest(native, seconds);
            }
            catch
            {
                // A failing rest still disposes, so the lease and sleeping flag are not left held.
                Dispose();
                throw;
            }
            // Running out of tiredness or being moved off the seat during the step ends the
            // session; true tells the owner to keep calling.
            if (player.MountedOn != seat || tiredness.Tiredness <= 0f)
            {
                Dispose();
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            if (disposed) return;
            // Set before any release work so that repeated or re-entrant calls return immediately.
            disposed = true;
            // Never make a stale wake request override a newer request made before this owner could dispose.
            if ((use.ReleaseLease(bedId, playerUid, leaseToken) || !use.HasSleeper(playerUid))
                && (player.MountedOn == null || player.MountedOn == seat))
                tiredness.IsSleeping = false;
            // The native occupant is cleared whether or not the sleeping flag was reset above.
            Sleeper(native) = null;
        }
    }
}
