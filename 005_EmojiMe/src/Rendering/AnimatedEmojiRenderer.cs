/*
 * Advances animated emoji frames on every orthographic render pass and re-lays out chat when a
 * frame changes. It picks up every path that PackAssetStore holds frames for and keeps an
 * elapsed-time state for each one. It writes each new frame index back with SetCurrentFrame. It
 * recomposes the chat rich text no more often than AnimationMaxFps allows.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace EmojiMe.Rendering;

internal class AnimatedEmojiRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI _capi;
    private readonly Dictionary<string, AnimState> _states = new();
    /// <summary>
    /// Minimum milliseconds between recomposes; AnimationMaxFps is held to 1..60, so a value of 30
    /// gives about 33.3 ms.
    /// </summary>
    private readonly float _recomposeIntervalMs;

    /// <summary>
    /// The first chat rich-text element found, reused afterwards so later recomposes skip the
    /// reflection search.
    /// </summary>
    private GuiElementRichtext? _cachedRichtext;
    private bool _needsRecompose;
    private float _timeSinceRecompose;

    public double RenderOrder => 1.0;
    public int RenderRange => 0;

    public AnimatedEmojiRenderer(ICoreClientAPI capi)
    {
        _capi = capi;

        int maxFps = Math.Clamp(EmojiModSystem.Config.AnimationMaxFps, 1, 60);
        _recomposeIntervalMs = 1000.0f / maxFps;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        try
        {
            // A new animated path gets a state the first time it appears; paths with fewer than
            // two frames are left out.
            foreach (var animPath in PackAssetStore.GetAnimatedPaths())
            {
                if (_states.ContainsKey(animPath)) continue;
                var durations = PackAssetStore.GetFrameDurations(animPath);
                var frames = PackAssetStore.GetFrames(animPath);
                if (durations != null && frames != null && frames.Count > 1)
                    _states[animPath] = new AnimState(frames.Count, durations);
            }

            if (_states.Count == 0) return;

            _needsRecompose = false;

            foreach (var (animPath, state) in _states)
            {
                // Example: with a 100 ms frame and 16 ms ticks, Elapsed reaches 112 on the seventh
                // tick, the frame advances and 12 ms carry over.
                state.Elapsed += deltaTime * 1000.0f;
                int delay = state.Durations[state.CurrentFrame];
                if (state.Elapsed >= delay)
                {
                    state.Elapsed -= delay;
                    // At most one frame is advanced per tick, wrapping to frame 0 after the last.
                    state.CurrentFrame = (state.CurrentFrame + 1) % state.FrameCount;
                    PackAssetStore.SetCurrentFrame(animPath, state.CurrentFrame);
                    _needsRecompose = true;
                }
            }

            _timeSinceRecompose += deltaTime * 1000.0f;

            // A recompose happens only when some frame changed on this tick and at least the
            // interval has passed since the last recompose.
            if (_needsRecompose && _timeSinceRecompose >= _recomposeIntervalMs)
            {
                _timeSinceRecompose = 0;
                RecomposeChat();
            }
        }
        catch (Exception ex)
        {
            EmojiModSystem.Logger?.Error("[EmojiMe] Animation renderer error: {0}", ex.Message);
        }
    }

    private void RecomposeChat()
    {
        try
        {
            if (_cachedRichtext != null)
            {
                _cachedRichtext.RecomposeText();
                return;
            }

            foreach (var gui in _capi.Gui.OpenedGuis)
            {
                if (gui is HudDialogChat chat)
                {
                    foreach (var composer in chat.Composers.Values)
                    {
                        var field = composer.GetType().GetField("interactiveElements",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        if (field?.GetValue(composer) is not System.Collections.IDictionary dict) continue;

                        foreach (System.Collections.DictionaryEntry entry in dict)
                        {
                            if (entry.Value is not GuiElementRichtext richtext) continue;

                            _cachedRichtext = richtext;
                            richtext.RecomposeText();
                            return;
                        }
                    }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            EmojiModSystem.Logger?.Error("[EmojiMe] RecomposeChat error: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Forces a chat recompose.
    /// </summary>
    public void TriggerRecompose() => RecomposeChat();

    public void Dispose()
    {
    }

    /// <summary>
    /// Per-path playback position: the current frame index and the milliseconds spent on it.
    /// </summary>
    private class AnimState
    {
        public int FrameCount;
        public List<int> Durations;
        public int CurrentFrame;
        public float Elapsed;

        public AnimState(int frameCount, List<int> durations)
        {
            FrameCount = frameCount;
            Durations = durations;
        }
    }
}
