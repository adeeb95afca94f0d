/*
 * Tracks which player sleeps in which bed, and whether the cabin is starting or moving, all under
 * one lock. TrySleep grants a per-bed lease tagged with a random token. ReleaseLease and OwnsLease
 * need bed, player and token to match, while ReleasePlayer frees a player's bed by uid alone.
 * TryReserveStart succeeds only while no bed is taken and holds the moving flag until
 * ConfirmStopped, so starting and sleeping exclude each other.
 */
namespace GondolaCableCar;

internal sealed class LargeHouseUseState
{
  private readonly object sync = new();
  /// <summary>
  /// Keyed by bed id. A player holds at most one bed, because TrySleep refuses anyone already
  /// present.
  /// </summary>
  private readonly Dictionary<Guid, (string Player, Guid Token)> sleepers = new();
  private bool movingOrStarting;
  /// <summary>
  /// Same checks as the full overload, with the issued token discarded.
  /// </summary>
  public bool TrySleep(Guid bedId, string playerUid, Func<bool> bedAvailable) => this.TrySleep(bedId, playerUid, bedAvailable, out _);
  public bool TrySleep(
    Guid bedId,
    string playerUid,
    Func<bool> bedAvailable,
    out Guid token)
  {
    token = Guid.Empty;
    if (bedId == Guid.Empty || string.IsNullOrEmpty(playerUid)) return false;
    lock (sync)
    {
      bool playerSleeping = false;
      foreach (var current in sleepers.Values) playerSleeping |= current.Player == playerUid;
      // bedAvailable runs last and inside the lock, so the callback executes while sync is held
      // and only after every cheaper check passes.
      if (movingOrStarting || sleepers.ContainsKey(bedId) || playerSleeping
        || !bedAvailable()) return false;
      token = Guid.NewGuid();
      sleepers.Add(bedId, (playerUid, token));
      return true;
    }
  }
  public bool TryReserveStart()
  {
    lock (sync)
    {
      if (sleepers.Count != 0) return false;
      movingOrStarting = true;
      return true;
    }
  }
  public void ConfirmStopped() { lock (sync) movingOrStarting = false; }
  public void ReleasePlayer(string playerUid)
  {
    lock (sync)
    {
      Guid bedId = Guid.Empty;
      // Stopping at the first match is enough because each player occupies at most one bed.
      foreach (var current in sleepers)
        if (current.Value.Player == playerUid) { bedId = current.Key; break; }
      if (bedId != Guid.Empty) sleepers.Remove(bedId);
    }
  }
  public bool ReleaseLease(Guid bedId, string playerUid, Guid token)
  {
    lock (sync)
    {
      if (!sleepers.TryGetValue(bedId, out var lease) || lease.Player != playerUid
        || lease.Token != token) return false;
      sleepers.Remove(bedId);
      return true;
    }
  }
  public bool OwnsLease(Guid bedId, string playerUid, Guid token)
  {
    lock (sync)
      return sleepers.TryGetValue(bedId, out var lease) && lease.Player == playerUid
        && lease.Token == token;
  }
  public bool HasSleeper(string playerUid)
  {
    lock (sync)
    {
      foreach (var current in sleepers.Values)
        if (current.Player == playerUid) return true;
      return false;
    }
  }
  public bool IsOccupied(Guid bedId) { lock (sync) return sleepers.ContainsKey(bedId); }
  internal bool IsOccupiedBy(Guid bedId, string playerUid)
  { lock (sync) return sleepers.TryGetValue(bedId, out var lease)
      && lease.Player == playerUid; }
}
