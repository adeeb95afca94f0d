/*
 * Draws client-side particles for the burning ovens inside a moving gondola cabin by letting a
 * detached native oven entity run its own particle tick. A DispatchProxy stands in for the
 * particle manager and catches each Spawn call, rotating and shifting the particle onto the
 * cabin's oven position before handing it to the world. Advance runs at most once per 200 ms and
 * services up to four burning ovens per call in round-robin order, with one cached emitter per
 * module id. Emitters of ovens that are no longer listed as burning are dropped, and any exception
 * turns the effects off for this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GondolaCableCar;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar {
    /// <summary>
    /// Per-cabin state: the cached emitters, the next allowed run time, the round-robin cursor and
    /// the flag that disables the effects.
    /// </summary>
    internal sealed class LargeOvenEffects {
        private readonly IAsyncParticleManager manager;
        private readonly ParticleProxy proxy;
        private readonly Dictionary<Guid, Emitter> emitters = [];
        private long next;
        private int cursor;
        private bool failed;

        internal LargeOvenEffects() {
            manager = System.Reflection.DispatchProxy.Create<IAsyncParticleManager, ParticleProxy>();
            proxy = (ParticleProxy)manager;
        }

        /// <summary>
        /// Builds an unplaced oven entity whose random generator is seeded from the module id's
        /// hash and whose rotation is fixed at 90 degrees, so MoveParticle alone applies the
        /// cabin's direction.
        /// </summary>
        internal static BlockEntityOven ParticleOwner(Guid module) {
            BlockEntityOven oven = new BlockEntityOven();
            AccessTools.Field(typeof(BlockEntityOven), "prng").SetValue(oven, new Random(module.GetHashCode()));
            AccessTools.Field(typeof(BlockEntityOven), "rotationDeg").SetValue(oven, 90);
            return oven;
        }

        /// <summary>
        /// Returns clones of the block's prepared particle definitions, or builds them on a
        /// throwaway oven block from at least four burning properties; cloning keeps the position
        /// changes made by MoveParticle off the block's shared definitions.
        /// </summary>
        internal static AdvancedParticleProperties[] ParticleDefinitions(Block block) {
            if (block is not BlockClayOven ovenBlock) return [];
            System.Reflection.FieldInfo particleField = AccessTools.Field(typeof(BlockClayOven), "particles");
            AdvancedParticleProperties[]?
                particles = particleField.GetValue(ovenBlock) as AdvancedParticleProperties[];
            if (particles is not { Length: > 0 }) {
                AdvancedParticleProperties[]? burning = ovenBlock.ParticleProperties;
                if (burning is not { Length: >= 4 })
                    return [];
                BlockClayOven initializer = new BlockClayOven {
                    ParticleProperties = burning.Select(p => p.Clone()).ToArray()
                };
                AccessTools.Method(typeof(BlockClayOven), "InitializeParticles").Invoke(initializer, null);
                particles = (AdvancedParticleProperties[]?)particleField.GetValue(initializer);
            }
            return particles!.Select(p => p.Clone()).ToArray();
        }

        internal void Advance(ICoreClientAPI api, EntityLargeGondolaCabin cabin) {
            if (failed || api.World.Player?.Entity is not { } player ||
                player.Pos.Dimension != cabin.Pos.Dimension ||
                api.World.ElapsedMilliseconds < next) return;
            // Throttles the work to one run per 200 ms of world time.
            next = api.World.ElapsedMilliseconds + 200;
            var ovens = cabin.DisplayedUtilities.Where(u => u.Placement.Kind == LargeHouseModuleKind.Oven && u.Body.GetBool("burning")).ToArray();
            var used = ovens.Select(u => u.Placement.Id).ToHashSet();
            // Drops emitters for modules that are no longer burning or displayed, so a relit oven
            // gets a fresh emitter.
            foreach (Guid id in emitters.Keys.Where(id => !used.Contains(id)).ToArray()) emitters.Remove(id);
            try {
                for (int count = 0; count < Math.Min(4, ovens.Length); count++) {
                    // The cursor wraps over the burning list, so with six ovens successive calls
                    // handle ovens 0 to 3, then 4, 5, 0 and 1.
                    var (module, state) = ovens[cursor++ % ovens.Length];
                    Vec3d point = cabin.WorkplacePosition(module.Cell);
                    const double floorToDefaultZ = 0.5;
                    // The workplace position sits half a block above the floor, and particles are
                    // placed relative to the floor.
                    point.Y -= floorToDefaultZ;
                    if (module.Upper)
                        point.Y += LargeContainerFurniture.SupportHeight(cabin.PublicHouseLayout, api, module.Cell, module.Level);
                    // Ovens more than 24 blocks from the player are skipped.
                    if (player.Pos.XYZ.SquareDistanceTo(point) > 24.0 * 24.0) continue;
                    if (!emitters.TryGetValue(module.Id, out Emitter? emitter)) {
                        if (module.BlockCode is null) continue;
                        Block? block = api.World.GetBlock(new AssetLocation(module.BlockCode));
                        if (block is null) continue;
                        emitters.Add(module.Id, emitter = new Emitter(block, module.Id));
                    }
                    // A native oven without particles cannot draw an equivalent effect.
                    if (emitter.Particles.Length == 0) continue;
                    // Copies the synced fuel stack and burn time into the detached oven so its
                    // native particle choice follows the real oven state.
                    emitter.Oven.FuelSlot.Itemstack = state.GetItemstack("item0")?.Clone();
                    AccessTools.Field(typeof(BlockEntityOven), "fuelBurnTime").SetValue(emitter.Oven, state.GetFloat("burnTime"));
                    // Example: rotation 1 with cabin yaw 0 gives an angle of pi/2, a quarter turn.
                    proxy.Api = api; proxy.Point = point; proxy.Angle = module.Rotation * Math.PI / 2.0 + cabin.Pos.Yaw;
                    // Every spawn from this tick goes through the proxy, which uses the point and
                    // angle set just above.
                    emitter.Oven.RenderParticleTick(manager, new BlockPos(0), 0, 0, emitter.Particles);
                }
            } catch (Exception ex) {
                // One failure disables the effects for good and releases the cached emitters,
                // rather than throwing every frame.
                failed = true; emitters.Clear();
                api.Logger.Warning("[GondolaCableCar] Mobile oven particles disabled for cabin {0}: {1}", cabin.EntityId, ex.Message);
            }
        }

        /// <summary>Rotate the horizontal base position around the floor point; the vertical offset is added to the floor.</summary>
        internal static void MoveParticle(AdvancedParticleProperties particle, Vec3d floor, double angle) {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            const double floorToVanillaBlockCenter = 0.5;
            double x = particle.basePos.X - floorToVanillaBlockCenter, z = particle.basePos.Z - floorToVanillaBlockCenter;
            // Example: base position (1, 0.3, 0.5) at angle pi/2 gives x=0.5 and z=0, which lands
            // at floor plus (0, 0.3, 0.5).
            particle.basePos.Set(floor.X + x * cos - z * sin, floor.Y + particle.basePos.Y, floor.Z + x * sin + z * cos);
        }

        /// <summary>
        /// Pairs the detached oven that drives the particle tick with the particle definitions it
        /// renders.
        /// </summary>
        private sealed class Emitter {
            internal readonly BlockEntityOven Oven;
            internal readonly AdvancedParticleProperties[] Particles;
            public Emitter(Block block, Guid module) { Oven = ParticleOwner(module); Particles = ParticleDefinitions(block); }
        }

        public class ParticleProxy : DispatchProxy {
            internal ICoreClientAPI? Api; internal Vec3d Point = new Vec3d(); internal double Angle;
            /// <summary>
            /// Only Spawn with a particle argument is expected; anything else throws, which Advance
            /// turns into disabling the effects.
            /// </summary>
            protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) {
                if (method?.Name != "Spawn" || args?[0] is not AdvancedParticleProperties particle) throw new InvalidOperationException("Unexpected native oven particle call.");
                MoveParticle(particle, Point, Angle);
                Api!.World.SpawnParticles(particle);
                return 0;
            }
        }
    }
}
