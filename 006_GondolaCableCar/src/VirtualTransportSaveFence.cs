/*
 * Holds virtual transport checkpoints staged per key, each kept as a byte length and SHA-256 hash,
 * and runs its confirmation callback once a save for this world is seen to hold the same bytes.
 * Stage adds or replaces a key's entry with a fresh token, and Cancel removes it only while that
 * token is current. ObservePersisted copies the entries under the lock and reads saves outside it.
 * It then queues confirmation through the injected scheduler, and the scheduled set stops a token
 * from being queued twice.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Security.Cryptography;

namespace GondolaCableCar;

internal sealed class VirtualTransportSaveFence : IDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<string, Pending> pending = new(StringComparer.Ordinal);
    private readonly HashSet<long> scheduled = [];
    private readonly Action<Action> scheduleMain;
    private long sequence;
    private bool disposed;
    internal string WorldId { get; }

    internal VirtualTransportSaveFence(string worldId, Action<Action> scheduleMain)
    {
        if (string.IsNullOrWhiteSpace(worldId)) throw new ArgumentException("World identity is required.", nameof(worldId));
        WorldId = worldId;
        this.scheduleMain = scheduleMain ?? throw new ArgumentNullException(nameof(scheduleMain));
    }

    internal long Stage(string key, byte[] combinedCheckpoint, Action confirmed)
    {
        if (!key.StartsWith("gondolacablecar:virtual-", StringComparison.Ordinal) || combinedCheckpoint.Length == 0)
        {
            throw new ArgumentException("A nonempty dedicated virtual transport checkpoint is required.");
        }
        ArgumentNullException.ThrowIfNull(confirmed);
        byte[] hash = SHA256.HashData(combinedCheckpoint);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The limit of 32 applies only to new keys; restaging a key already pending always
            // succeeds.
            if (!pending.ContainsKey(key) && pending.Count >= 32)
                throw new InvalidOperationException("Too many pending transport checkpoints.");
            long token = checked(++sequence);
            // Replacing an entry drops the old token's queued mark, and a confirmation already
            // queued for it then sees a token mismatch and does nothing.
            if (pending.TryGetValue(key, out Pending? old))
                scheduled.Remove(old.Token);
            pending[key] = new Pending(token, combinedCheckpoint.Length, hash, confirmed);
            return token;
        }
    }

    internal bool Cancel(string key, long token)
    {
        lock (gate)
        {
            // The scheduled removal runs whenever key and token match, and its result is ignored
            // so the key is still removed.
            return pending.TryGetValue(key, out Pending? checkpoint)
                && checkpoint.Token == token
                && (scheduled.Remove(token) || true)
                && pending.Remove(key);
        }
    }

    internal void ObservePersisted(string worldId, Func<string, byte[]?> readSaved)
    {
        KeyValuePair<string, Pending>[] snapshot;
        lock (gate)
        {
            if (disposed || worldId != WorldId) return;
            snapshot = [.. pending];
        }
        foreach (var pair in snapshot)
        {
            byte[]? actual = readSaved(pair.Key);
            if (actual is null || actual.Length != pair.Value.Length
                || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(actual), pair.Value.Hash)) continue;
            lock (gate)
            {
                // Add fails for a token already queued, so repeated observations before the main
                // thread runs queue it once.
                if (disposed || !pending.TryGetValue(pair.Key, out Pending? current)
                    || current.Token != pair.Value.Token || !scheduled.Add(current.Token))
                    continue;
            }
            try
            {
                scheduleMain(() =>
                {
                    lock (gate)
                    {
                        scheduled.Remove(pair.Value.Token);
                        if (disposed || !pending.TryGetValue(pair.Key, out Pending? current0)
                            || current0.Token != pair.Value.Token)
                            return;
                        pending.Remove(pair.Key);
                    }
                    // The callback runs outside the lock, after its entry is gone.
                    pair.Value.Confirmed();
                });
            }
            catch
            {
                // Unmarking lets a later observation retry; the rethrow skips the remaining
                // snapshot entries.
                lock (gate) scheduled.Remove(pair.Value.Token);
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // After this, Stage throws, while observations and already queued confirmations return
            // without effect.
            disposed = true;
            pending.Clear();
            scheduled.Clear();
        }
    }

    private sealed record Pending(long Token, int Length, byte[] Hash, Action Confirmed);

    internal int Count
    {
        get { lock (gate) return pending.Count; }
    }
}
