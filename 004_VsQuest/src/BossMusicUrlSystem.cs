/*
 * Keeps the client's HUD and music preferences in a JSON mod config and pushes them into the rune
 * ability system, the boss and ambient music systems and the notification overlay; it also
 * provides a static disk cache that turns a music URL or local file into a cached .mp3 path. On
 * client start, settings are loaded first, then the other systems are looked up, then the settings
 * are applied to them. Each public setter writes the file at once and forwards the new value to
 * the affected system. The cache hashes the URL into a fixed file name, returns an existing
 * non-empty file directly, and otherwise downloads through a per-path semaphore into a .tmp file
 * that is then moved into place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NLayer;
using OpenTK.Audio.OpenAL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// Holds one ClientHudSettings instance for the session. Every change made through this class
    /// is saved before it is forwarded, so what is on disk matches what the other systems were last
    /// told.
    /// </summary>
    public class ClientHudSettingsSystem : ModSystem
    {
        /// <summary>
        /// Relative name passed to LoadModConfig and StoreModConfig; changing it leaves existing
        /// saved settings behind and starts from defaults.
        /// </summary>
        private const string ConfigFile = "brinevan/client-hud-settings.json";

        /// <summary>
        /// Assigned in StartClientSide; the three system references below may stay null, and every
        /// use goes through ?. so a missing system is simply skipped.
        /// </summary>
        private ICoreClientAPI capi = null!;
        private ClientHudSettings settings = null!;
        private RuneAbilitySystem? runeSystem;
        private BossMusicUrlSystem? musicSystem;
        private AmbientMusicUrlSystem? ambientMusicSystem;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            // Runs only on the client, since everything it touches is client GUI and audio.
            return forSide == EnumAppSide.Client;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            // Order matters: ApplySettings reads settings, so loading must come first, and the
            // systems must be resolved before their values can be pushed.
            LoadSettings();
            ResolveSystems();
            ApplySettings();
        }

        public ClientHudSettings Settings => settings;

        public bool MuteBossMusic
        {
            get => settings.MuteBossMusic;
            set
            {
                // Unlike the HUD toggles, this saves even when the value is unchanged.
                settings.MuteBossMusic = value;
                SaveSettings();
                musicSystem?.SetUserMuted(value);
            }
        }

        public bool MuteAmbientMusic
        {
            // The stored value is nullable; null reads as not muted.
            get => settings.MuteAmbientMusic ?? false;
            set
            {
                settings.MuteAmbientMusic = value;
                SaveSettings();
                ambientMusicSystem?.SetUserMuted(value);
            }
        }

        public int MusicVolume
        {
            get => settings.MusicVolume;
            set
            {
                // Clamped before storing, so 150 becomes 100 and -5 becomes 0; both music systems
                // then get 100/100f = 1.0 or 0/100f = 0.0, and 75 gives 0.75.
                settings.MusicVolume = Math.Clamp(value, 0, 100);
                SaveSettings();
                musicSystem?.SetUserVolume(settings.MusicVolume / 100f);
                ambientMusicSystem?.SetUserVolume(settings.MusicVolume / 100f);
            }
        }

        public bool HideRuneHud
        {
            get => settings.HideRuneHud;
            set
            {
                // The guard is required because ToggleRuneHud flips the flag instead of assigning
                // it; without it, setting true while already true would turn the HUD back on.
                if (settings.HideRuneHud == value) return;
                ToggleRuneHud();
            }
        }

        public bool HideNotifications
        {
            get => settings.HideNotifications;
            set
            {
                // Same guard as HideRuneHud, because ToggleNotifications also flips rather than
                // assigns.
                if (settings.HideNotifications == value) return;
                ToggleNotifications();
            }
        }

        /// <summary>
        /// Null-safe, so it reads 0 when settings or the list is absent.
        /// </summary>
        public int HiddenRuneAbilityCount => settings?.HiddenRuneAbilities?.Count ?? 0;

        private void LoadSettings()
        {
            try
            {
                // A missing config yields fresh defaults rather than null.
                settings = capi.LoadModConfig<ClientHudSettings>(ConfigFile) ?? new ClientHudSettings();
                // A config with no MuteAmbientMusic value takes the MuteBossMusic value, so
                // ambient music starts muted exactly when boss music is.
                settings.MuteAmbientMusic ??= settings.MuteBossMusic;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ClientHudSettingsSystem] Failed to load settings: {0}", ex);
                settings = new ClientHudSettings();
            }

            // Saves after every load, so the file is written with all current fields, and after a
            // failed load the defaults overwrite the unreadable file.
            SaveSettings();
        }

        private void SaveSettings()
        {
            try
            {
                // Failures are only logged; the in-memory settings keep the change for this
                // session.
                capi.StoreModConfig(settings, ConfigFile);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ClientHudSettingsSystem] Failed to save settings: {0}", ex);
            }
        }

        private void ResolveSystems()
        {
            runeSystem = capi.ModLoader.GetModSystem<RuneAbilitySystem>();
            musicSystem = capi.ModLoader.GetModSystem<BossMusicUrlSystem>();
            ambientMusicSystem = capi.ModLoader.GetModSystem<AmbientMusicUrlSystem>();
        }

        /// <summary>
        /// Looks the rune system up again only if it was still null, so a system that was not found
        /// during startup can still be reached later.
        /// </summary>
        private void EnsureRuneSystem()
        {
            if (runeSystem == null)
            {
                runeSystem = capi?.ModLoader?.GetModSystem<RuneAbilitySystem>();
            }
        }

        private void ApplySettings()
        {
            // Negated because the setting stores "hide" while SetHudVisible takes "visible".
            runeSystem?.SetHudVisible(!settings.HideRuneHud);
            musicSystem?.SetUserMuted(settings.MuteBossMusic);
            ambientMusicSystem?.SetUserMuted(settings.MuteAmbientMusic ?? false);
            musicSystem?.SetUserVolume(settings.MusicVolume / 100f);
            ambientMusicSystem?.SetUserVolume(settings.MusicVolume / 100f);
            // A static flag, so it applies to every NotificationOverlay instance.
            VsQuest.Gui.Overlays.NotificationOverlay.Suppress = settings.HideNotifications;
        }

        public bool IsRuneAbilityHidden(string abilityId)
        {
            if (string.IsNullOrWhiteSpace(abilityId) || settings?.HiddenRuneAbilities == null) return false;
            // Case-insensitive, so "Fire" matches a stored "fire".
            return settings.HiddenRuneAbilities.Any(x => string.Equals(x, abilityId, StringComparison.OrdinalIgnoreCase));
        }

        public bool ToggleRuneAbilityHidden(string abilityId)
        {
            if (string.IsNullOrWhiteSpace(abilityId) || settings == null) return false;
            // Creates the list on first use so that toggling always has somewhere to store the id.
            settings.HiddenRuneAbilities ??= new List<string>();

            // Found ids are removed and missing ids are added with the caller's casing; for
            // example, toggling "Dash" twice returns true and then false, leaving the list as it
            // was.
            var index = settings.HiddenRuneAbilities.FindIndex(x => string.Equals(x, abilityId, StringComparison.OrdinalIgnoreCase));
            bool hiddenNow;
            if (index >= 0)
            {
                settings.HiddenRuneAbilities.RemoveAt(index);
                hiddenNow = false;
            }
            else
            {
                settings.HiddenRuneAbilities.Add(abilityId);
                hiddenNow = true;
            }

            // Saves, then redraws the rune HUD so the hidden set takes effect at once; the return
            // value is the new hidden state.
            SaveSettings();
            EnsureRuneSystem();
            runeSystem?.RefreshRuneHud();
            return hiddenNow;
        }

        public void ResetHiddenRuneAbilities()
        {
            // Does nothing when there is nothing to clear, which avoids a needless save and HUD
            // refresh.
            if (settings?.HiddenRuneAbilities == null || settings.HiddenRuneAbilities.Count == 0) return;
            settings.HiddenRuneAbilities.Clear();
            SaveSettings();
            EnsureRuneSystem();
            runeSystem?.RefreshRuneHud();
        }

        private string GetLabel(string key, string fallback)
        {
            return LocalizationUtils.GetSafeMatching(key, fallback);
        }

        private void ToggleRuneHud()
        {
            // Flips the stored value, saves it, then tells the rune system the new visibility.
            settings.HideRuneHud = !settings.HideRuneHud;
            SaveSettings();
            runeSystem?.SetHudVisible(!settings.HideRuneHud);
        }

        private void ToggleNotifications()
        {
            settings.HideNotifications = !settings.HideNotifications;
            SaveSettings();
            VsQuest.Gui.Overlays.NotificationOverlay.Suppress = settings.HideNotifications;

            // Only the hiding direction acts on open windows; when notifications are turned back
            // on, nothing is reopened.
            if (settings.HideNotifications)
            {
                // Looks up the first open GUI that is a NotificationOverlay and closes it, so
                // hiding also removes a notification already on screen.
                if (capi?.Gui?.OpenedGuis?.Find(g => g is VsQuest.Gui.Overlays.NotificationOverlay) is VsQuest.Gui.Overlays.NotificationOverlay notif)
                {
                    notif.TryClose();
                }
            }
        }
    }

    /// <summary>
    /// Disk cache for downloaded music tracks.
    /// Keyed by the SHA-256 of the URL.
    /// </summary>
    public static class MusicCache
    {
        // One shared HttpClient for all downloads. Creating an HttpClient per request leaks sockets.
        private static readonly HttpClient SharedHttpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        }) { Timeout = TimeSpan.FromSeconds(60) };

        // We must not let the same path get downloaded/re-created concurrently.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> PathLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true if the file exists and has content.
        /// </summary>
        private static bool IsUsableCacheFile(string path)
        {
            // A zero-length file, such as one left by an interrupted write, counts as unusable and
            // causes a new fetch; any exception, for example an invalid path, also returns false.
            try
            {
                var fi = new FileInfo(path);
                return fi.Exists && fi.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the local cache directory and ensures it exists (best-effort).
        /// </summary>
        public static string GetCacheDirectory()
        {
            // Keep cache under Temp so it doesn't pollute game dirs.
            string dir;
            try
            {
                // If this combine throws, the temp root itself is used as the cache folder.
                dir = Path.Combine(Path.GetTempPath(), "brinevan-bossmusic-cache");
            }
            catch
            {
                dir = Path.GetTempPath();
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists; on failure the path
                // is still returned, so later file writes there will fail and report their own
                // errors.
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[MusicCache] Failed to create cache directory: {0}", ex);
            }

            return dir;
        }

        /// <summary>
        /// Computes the deterministic cache file path for the given URL (creating the cache directory).
        /// </summary>
        public static string GetCachePathForUrl(string url)
        {
            string hash;
            try
            {
                using var sha = SHA256.Create();
                // A null URL is hashed as an empty string; the 32-byte digest becomes 64 lowercase
                // hex characters, so the same URL always maps to the same file.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(url ?? ""));
                hash = Convert.ToHexString(bytes).ToLowerInvariant();
            }
            catch
            {
                // Fallback if SHA fails for any reason
                hash = Guid.NewGuid().ToString("N");
            }

            // The extension is always .mp3, whatever the downloaded content is.
            return Path.Combine(GetCacheDirectory(), hash + ".mp3");
        }

        /// <summary>
        /// If the URL refers to a local file (absolute path or file:// URI), returns the full local path.
        /// </summary>
        public static string TryGetLocalFilePath(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            var u = url.Trim();
            if (u.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var uri = new Uri(u);
                    return uri.LocalPath;
                }
                catch
                {
                    // Malformed file URI: strip the scheme manually
                    var raw = u.Substring("file://".Length).TrimStart('/', '\\');
                    // handle Windows 'file:///C:/dir/file.mp3'
                    if (raw.Length > 2 && raw[1] == ':')
                    {
                        raw = raw.Replace('/', '\\');
                    }
                    return raw;
                }
            }

            // Plain absolute local path (e.g. E:\Games\... or /home/user/...)
            if (File.Exists(u))
            {
                return u;
            }

            return null;
        }

        public static float? GetDurationSeconds(string cachedFile)
        {
            if (string.IsNullOrWhiteSpace(cachedFile)) return null;
            try
            {
                // Opens the file read-only with shared read access and lets NLayer's MpegFile
                // report the duration; any failure, such as a missing or non-MPEG file, gives
                // null.
                using var fs = new FileStream(cachedFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var mpeg = new MpegFile(fs);
                return (float)mpeg.Duration.TotalSeconds;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ensures the URL is downloaded to disk and returns the local path.
        /// If the URL is already a local file, it is copied into the cache.
        /// Returns null on failure.
        /// </summary>
        public static async Task<string> EnsureCachedAsync(string url, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            // Allow direct local files
            var localFile = TryGetLocalFilePath(url);
            if (!string.IsNullOrWhiteSpace(localFile))
            {
                // Local files are copied by EnsureLocalFileCachedAsync without taking the per-path
                // semaphore used for downloads.
                return await EnsureLocalFileCachedAsync(url, localFile, token);
            }

            var path = GetCachePathForUrl(url);

            // Fast-path: already cached.
            if (IsUsableCacheFile(path))
            {
                return path;
            }

            // Slow-path: serialize downloads/copies per destination path.
            var gate = PathLocks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
            // If the token is cancelled while waiting, WaitAsync throws before the try block is
            // entered, so Release is correctly skipped; entries in PathLocks are never removed.
            await gate.WaitAsync(token);
            try
            {
                // Checked again inside the gate because an earlier holder of the semaphore may
                // have finished the same file while this call was waiting.
                if (IsUsableCacheFile(path)) return path;

                // HTTP and cancellation exceptions from the download are not caught here and reach
                // the caller.
                return await DownloadToCacheAsync(url, path, token);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Downloads the URL to the fixed path via a .tmp file and then moves it into place.
        /// </summary>
        private static async Task<string> DownloadToCacheAsync(string url, string path, CancellationToken token)
        {
            string temp = path + ".tmp";
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of being buffered in memory.
                using var resp = await SharedHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                // Throws for any non-2xx status before a temp file is created.
                resp.EnsureSuccessStatusCode();

                await using (var netStream = await resp.Content.ReadAsStreamAsync(token))
                await using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    await netStream.CopyToAsync(fs, 81920, token);
                }

                // Catches a cancellation that happens after the copy finishes, so the temp file is
                // not moved into the cache.
                token.ThrowIfCancellationRequested();
                TryMoveTempToPath(temp, path);
                return path;
            }
            finally
            {
                // Runs on success as well; after a successful move the temp file no longer exists,
                // so in that case this does nothing.
                TryDeleteTemp(temp, path);
            }
        }

        public static async Task<string> EnsureLocalFileCachedAsync(string url, string localFile, CancellationToken token)
        {
            try
            {
                // Every exception is turned into a logged warning and a null result, including
                // cancellation.
                token.ThrowIfCancellationRequested();
                if (!File.Exists(localFile))
                {
                    QuestLog.Warning("system/errors", "[MusicCache] Local file not found for URL '{0}': '{1}'.", url, localFile);
                    return null;
                }

                var path = GetCachePathForUrl(url);
                // Only checks existence here, so an empty file at the cache path is still returned
                // as cached.
                if (File.Exists(path)) return path; // already cached

                var temp = path + ".tmp";
                try
                {
                    token.ThrowIfCancellationRequested();
                    await using (var src = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true))
                    await using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize: 81920, useAsync: true))
                    {
                        await src.CopyToAsync(dst, 81920, token);
                    }
                    // If another copy reached the destination during this one, the new copy is
                    // discarded instead of replacing it.
                    if (File.Exists(path)) File.Delete(temp);
                    else File.Move(temp, path);
                    return path;
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[MusicCache] Failed to cache local file '{0}': {1}", localFile, ex);
                    return null;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[MusicCache] Error checking local file cache: {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Converts a float sample buffer to PCM16 samples. Clamps to [-1,1].
        /// </summary>
        public static int FloatToPcm16(float[] src, int srcCount, short[] dst)
        {
            // Converts at most as many samples as dst holds; for example, srcCount 1000 with a
            // 512-slot dst converts 512 and returns 512.
            int n = Math.Min(srcCount, dst.Length);
            for (int i = 0; i < n; i++)
            {
                float f = src[i];
                if (f > 1f) f = 1f;
                if (f < -1f) f = -1f;
                // Scales by 32767 and truncates toward zero, so 1.0 gives 32767, -1.0 gives
                // -32767, and 0.5 gives 16383.
                dst[i] = (short)(f * short.MaxValue);
            }
            return n;
        }

        private static void TryMoveTempToPath(string temp, string path)
        {
            try
            {
                // If another worker beat us to it (or the cache appeared), just delete our temp.
                if (IsUsableCacheFile(path))
                {
                    // The existing usable file is kept and this worker's temp copy is discarded.
                    File.Delete(temp);
                }
                else
                {
                    // Use overwrite move so we never leave a stale destination behind.
                    File.Move(temp, path, overwrite: true);
                }
            }
            catch
            {
                // If two downloads raced, the loser may fail to move. That's OK.
                try
                {
                    // The fallback move runs only when the destination is still missing and the
                    // temp file still exists.
                    if (!File.Exists(path) && File.Exists(temp))
                    {
                        // Last-chance move
                        File.Move(temp, path);
                    }
                }
                catch
                {
                    // Ignore; we'll just re-download next time.
                }
            }
        }

        private static void TryDeleteTemp(string temp, string path)
        {
            try
            {
                // Only delete if it still exists and the destination is still missing.
                if (File.Exists(temp) && !File.Exists(path))
                {
                    // Cleans up leftovers of a failed or cancelled download; a failure to delete
                    // is logged but not thrown, so the caller's result or exception is unchanged.
                    File.Delete(temp);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[MusicCache] Failed to clean up temp file: {0}", ex);
            }
        }
    }
}
