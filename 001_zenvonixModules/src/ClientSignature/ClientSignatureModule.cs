using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using zenvonix.Core;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.ClientSignature
{
    /// <summary>
    /// Identifies mods hooking the client by what the client is actually running: the loaded
    /// mods, the loaded assemblies, and — crucially — the owner of every Harmony patch
    /// currently applied to a game method.
    ///
    /// Detection by mod id alone is insufficient: renaming a mod changes its id, so a hidden
    /// cheat must be recognised by what it *does*, i.e. which code patches which game method.
    ///
    /// First runs roughly twenty seconds after the level finalizes, then every five minutes.
    /// Only findings not reported before are sent.
    /// </summary>
    public class ClientSignatureModule : IModule
    {
        private const string ChannelName = "CyterexClientSignature";
        private const int FirstScanDelayMs = 20000;
        /// <summary>
        /// Five minutes between scans after the first one.
        /// </summary>
        private const int RescanIntervalMs = 300000;

        public string Name => "ClientSignature";

        private ICoreClientAPI? _capi;
        private IClientNetworkChannel? _channel;
        /// <summary>
        /// Findings already sent in this session. Each is reported at most once per level load.
        /// </summary>
        private readonly HashSet<string> _sent = new HashSet<string>();
        private long _tickListenerId = -1;
        private long _nextScanAtMs;

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api is not ICoreClientAPI capi) return;

            _capi = capi;
            _channel = capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType(typeof(ClientSignatureReportPacket));

            capi.Event.LevelFinalize += OnLevelFinalize;
        }

        public void Dispose(Harmony harmony)
        {
            if (_capi == null) return;

            _capi.Event.LevelFinalize -= OnLevelFinalize;
            // Handles the case where Dispose runs before any level finalized and no listener was
            // ever registered.
            if (_tickListenerId >= 0)
                _capi.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = -1;
        }

        private void OnLevelFinalize()
        {
            // A new level means a new session, so earlier findings are reported again.
            _sent.Clear();
            _nextScanAtMs = _capi!.ElapsedMilliseconds + FirstScanDelayMs;

            // Registers only once. Later level loads just reset the timer.
            if (_tickListenerId < 0)
                _tickListenerId = _capi.Event.RegisterGameTickListener(OnTick, 1000);
        }

        private void OnTick(float dt)
        {
            if (_capi!.ElapsedMilliseconds < _nextScanAtMs) return;
            // The next scan is scheduled before scanning, so an exception still waits a full
            // interval.
            _nextScanAtMs = _capi.ElapsedMilliseconds + RescanIntervalMs;

            ScanAndReport();
        }

        private void ScanAndReport()
        {
            try
            {
                var findings = SignatureScanner.Scan(
                    LoadedModIds(),
                    PatchedMethods(),
                    AssemblyNames(),
                    Signatures.Known);

                var fresh = findings.Where(f => !_sent.Contains(f)).ToArray();
                if (fresh.Length == 0) return;

                // If the channel is not connected, fresh findings stay unsent and are retried on
                // the next scan.
                if (_channel == null || !_channel.Connected) return;

                _channel.SendPacket(new ClientSignatureReportPacket { Findings = fresh });

                // Findings are marked as sent only after SendPacket returns.
                foreach (var f in fresh) _sent.Add(f);
            }
            catch (Exception)
            {
            }
        }

        private IEnumerable<string> LoadedModIds() =>
            _capi!.ModLoader.Mods.Select(mod => mod.Info.ModID);

        /// <summary>
        /// The core of the detection. Every method patched by Harmony, each with the deduplicated
        /// set of owners of a prefix, postfix, transpiler or finalizer on it.
        /// </summary>
        private static IEnumerable<PatchedMethod> PatchedMethods()
        {
            foreach (var method in Harmony.GetAllPatchedMethods())
            {
                Patches? info = Harmony.GetPatchInfo(method);
                if (info == null) continue;

                // Distinct means an owner with both a prefix and a postfix on one method counts
                // once for that method.
                string[] owners = info.Prefixes.Concat(info.Postfixes)
                    .Concat(info.Transpilers).Concat(info.Finalizers)
                    .Select(patch => patch.owner)
                    .Distinct()
                    .ToArray();

                yield return new PatchedMethod(
                    (method.DeclaringType?.Name ?? "?") + "." + method.Name, owners);
            }
        }

        private static IEnumerable<string> AssemblyNames() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Concat(AssemblyLoadContext.All.SelectMany(context => context.Assemblies))
                .Select(assembly => assembly.GetName().Name)
                .Where(name => name != null)
                .Select(name => name!)
                .Distinct();
    }

    public sealed record PatchedMethod(
        string Name,
        IReadOnlyList<string> Owners);
}
