/*
 * Runs the client side of a mobile firepit inventory session. The constructor builds the
 * transport, the view and the dialog, and connects layout changes to dialog refreshes. Progress
 * and inventory updates are accepted only after TryOpen succeeds and until the session closes.
 * When the transport reports a close, the server is told once and disposal is queued on the main
 * thread.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class LargeFirepitClientSession : ILargeInventoryClientSession, IDisposable {
  private readonly ICoreClientAPI api;
  private readonly Action<LargeWorkshopClientAddress> closeServer;
  private LargeWorkshopClientTransport transport;
  private LargeFirepitClientView view;
  private LargeFirepitDialog dialog;
  private bool opened;
  private bool closed;
  private bool disposed;
  private bool cleanupQueued;
  public bool Closed => closed;
  public LargeWorkshopClientAddress Address { get; }
  internal LargeFirepitClientSession(
      ICoreClientAPI api, LargeWorkshopOpenSnapshot snapshot, string title,
      Func<string, int?> personalInventorySize, Action<LargeWorkshopClientCommand> send,
      Action<LargeWorkshopClientAddress> closeServer, Func<Vec3d> position, Func<bool> canInteract) {
    this.api = api ?? throw new ArgumentNullException(nameof(api));
    this.closeServer = closeServer ?? throw new ArgumentNullException(nameof(closeServer));
    Address = new LargeWorkshopClientAddress(snapshot.Cabin, snapshot.Module, snapshot.Session);
    try {
      transport = new LargeWorkshopClientTransport(api, snapshot.Cabin, snapshot.Module, snapshot.Session,
        7, personalInventorySize, send, OnClosed);
      view = new LargeFirepitClientView(api, snapshot, transport);
      dialog = new LargeFirepitDialog(title, view.Inventory, view.DialogValues, transport, position, canInteract);
      view.LayoutChanged += dialog.RefreshLayout;
    } catch {
      Dispose();
      throw;
    }
  }
  /// <summary>
  /// A failed open disposes the session, so it cannot be opened again.
  /// </summary>
  public bool TryOpen() {
    if (closed || disposed || dialog == null) return false;
    try {
      if (dialog.TryOpen()) { opened = true; return true; }
      Dispose();
      return false;
    } catch {
      Dispose();
      throw;
    }
  }
  /// <summary>
  /// Returns false and drops the update before opening or after closing or disposal.
  /// </summary>
  public bool ApplyProgress(LargeWorkshopClientAddress address, long revision, TreeAttribute values) =>
    opened && !closed && !disposed && view?.ApplyProgress(address, revision, values) == true;

  public bool ApplyInventory(LargeWorkshopInventorySnapshot snapshot) =>
    opened && !closed && !disposed && view?.ApplyInventory(snapshot) == true;

  /// <summary>
  /// The closed flag makes repeat callbacks no-ops. The finally block queues disposal even if
  /// closeServer throws, and cleanupQueued stops a second enqueue.
  /// </summary>
  private void OnClosed(LargeWorkshopClientAddress address) {
    if (closed) return;
    closed = true;
    opened = false;
    try { closeServer(address); } finally {
      if (!disposed && !cleanupQueued) {
        cleanupQueued = true;
        api.Event.EnqueueMainThreadTask(Dispose, "gcc-dispose-mobile-firepit-session");
      }
    }
  }
  /// <summary>
  /// Unsubscribes before tearing down; the nested finally blocks make sure the view and transport
  /// are still disposed if an earlier Dispose throws, and setting closed makes later updates be
  /// ignored.
  /// </summary>
  public void Dispose() {
    if (disposed) return;
    disposed = true;
    if (view != null && dialog != null) view.LayoutChanged -= dialog.RefreshLayout;
    try { dialog?.Dispose(); } finally {
      try { view?.Dispose(); } finally { transport?.Dispose(); }
      closed = true;
    }
  }
}
