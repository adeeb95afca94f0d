using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

// Owns cloned collectible particle definitions until Clear; shared block arrays are never mutated.
internal sealed class LargeWorkplaceEffects
{
    /// <summary>
    /// Particle clones keyed by block id, trimmed to blocks still emitting whenever the firepit
    /// list changes.
    /// </summary>
    private readonly Dictionary<int, AdvancedParticleProperties[]> particles = [];
    /// <summary>
    /// List identity is compared by reference, so callers must pass a new list when firepits
    /// change.
    /// </summary>
    private IReadOnlyList<LargeFirepitVisual>? previous;
    private IReadOnlyList<LargeFirepitVisual> emitting = [];
    internal const int MaximumEmittersPerPulse = 4;
    // Spawn the authored particle rate once per pulse instead of multiplying it with frame rate.
    internal const int PulseMilliseconds = 200;
    private int cursor;
    private long nextPulse;
    private Vintagestory.API.MathTools.Vec3d? priorPosition;
    private long priorAt;
    private bool failed;

    /// <summary>
    /// Brightest light wins, lanterns included; ties keep the earlier entry. The result is a copy
    /// so callers cannot alter block data.
    /// </summary>
    internal static byte[]? Light(byte[]? lanterns, IReadOnlyList<LargeFirepitVisual> firepits)
    {
        var chosen = lanterns;
        foreach (var fire in firepits)
        {
            // Only three-byte HSV with a positive value counts; dark or malformed entries are
            // skipped.
            if (fire.Block.LightHsv is not { Length: 3 } hsv || hsv[2] <= 0) continue;
            if (chosen is null || hsv[2] > chosen[2]) chosen = hsv;
        }
        return chosen is null ? null : (byte[])chosen.Clone();
    }

    internal static AdvancedParticleProperties[] OwnedParticles(Block block) =>
        block.ParticleProperties?.Take(8).Select(p => p.Clone()).ToArray() ??
        Array.Empty<AdvancedParticleProperties>();

    internal void Advance(ICoreClientAPI api, EntityLargeGondolaCabin cabin,
        IReadOnlyList<LargeFirepitVisual> firepits)
    {
        // Without a local player entity nothing is emitted.
        if (api.World.Player?.Entity is { } listener) Advance(api, cabin, firepits, listener.Pos);
    }

    // Emit at most a few firepits per 200 ms pulse instead of multiplying frame rate and firepit count.
    internal void Advance(ICoreClientAPI api, EntityLargeGondolaCabin cabin,
        IReadOnlyList<LargeFirepitVisual> firepits, EntityPos listener)
    {
        // Once a provider has thrown, emission stays off until a new instance is made; Clear does
        // not reset it.
        if (failed || listener.Dimension != cabin.Pos.Dimension) return;
        if (!ReferenceEquals(previous, firepits))
        {
            previous = firepits;
            emitting = firepits.Where(f => f.Block.ParticleProperties is { Length: > 0 }).ToArray();
            cursor = 0;
            var used = emitting.Select(f => f.Block.Id).ToHashSet();
            // Drops cached clones for blocks no longer emitting.
            foreach (var key in particles.Keys.Where(k => !used.Contains(k)).ToArray()) particles.Remove(key);
        }
        if (emitting.Count == 0) return;
        var now = api.World.ElapsedMilliseconds;
        if (now < nextPulse) return;
        nextPulse = now + PulseMilliseconds;
        var velocity = new Vintagestory.API.MathTools.Vec3f();
        var position = cabin.Pos.XYZ;
        // Only a sample from the last 500 ms counts; equal or backwards clocks yield zero
        // velocity.
        if (priorPosition is not null && now > priorAt && now - priorAt <= 500L)
        {
            var seconds = (now - priorAt) / 1000.0;
            var vx = (position.X - priorPosition.X) / seconds;
            var vy = (position.Y - priorPosition.Y) / seconds;
            var vz = (position.Z - priorPosition.Z) / seconds;
            // Inherit cabin motion only from a recent sample below 5 blocks per second,
            // so teleports and clock skips add no velocity.
            if (vx * vx + vy * vy + vz * vz <= 25) velocity.Set((float)vx, (float)vy, (float)vz);
        }
        priorPosition = position;
        priorAt = now;
        // Built-in fire-cloud/smoke definitions are process-global; never mutate or swap those.
        try
        {
            // Round-robin over emitters: with 6 firepits, pulses cover 0-3 then 4,5,0,1.
            for (var count = 0; count < Math.Min(emitting.Count, MaximumEmittersPerPulse); count++)
            {
                var firepit = emitting[cursor++ % emitting.Count];
                var placed = cabin.WorkplacePosition(firepit.Placement.Cell, false);
                // Firepits beyond 24 blocks of the listener still use up a turn of the pulse.
                if (listener.XYZ.SquareDistanceTo(placed) > 24f * 24f) continue;
                if (!particles.TryGetValue(firepit.Block.Id, out var owned))
                    particles.Add(firepit.Block.Id, owned = OwnedParticles(firepit.Block));
                foreach (var particle in owned)
                {
                    particle.basePos.Set(placed);
                    particle.baseVelocity.Set(velocity);
                    api.World.SpawnParticles(particle);
                }
            }
        }
        catch (Exception exception)
        {
            // Block particle implementations are collectibles. A provider exception must
            // not escape the client's update loop.
            failed = true;
            particles.Clear();
            api.Logger.Warning("[GondolaCableCar] Large fireplace particles disabled for cabin {0}: {1}",
                cabin.EntityId, exception);
        }
    }

    /// <summary>
    /// Resets caches and timing for a new run but leaves the failed flag as is.
    /// </summary>
    internal void Clear()
    {
        particles.Clear();
        previous = null;
        emitting = [];
        priorPosition = null;
        priorAt = nextPulse = 0;
        cursor = 0;
    }
}
