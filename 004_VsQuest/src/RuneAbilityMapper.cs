/*
 * Turns a rune's ResolvedAbility into an AbilityDef and AbilityContext that a server-side cast can
 * run, and draws a client cast bar for it. Map tries three routes in order: it clones a registered
 * def looked up by DefId, builds a def from the rune's own effect list, or falls back to one
 * effect whose type comes from MapEffectType. On every route the rune's float params overwrite
 * same-named effect args, rune sounds and colour go into the first effect's args, and cooldowns
 * are scaled by the player's cooldown multiplier. RuneAbilityCastMessage and PendingCast only
 * carry data. RuneCastBarHud is set up by StartCast and redrawn on a throttle, and OnDraw works
 * out progress from the time elapsed since the start.
 */
using Cairo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using ArcanumLib.Gui.Audio;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

namespace VsQuest
{
    /// <summary>
    /// Maps ResolvedAbility data to AbilityDef objects.
    /// Runes reference canonical ability defs by defId and carry tuned params/cooldown/cast data.
    /// </summary>
    public static class RuneAbilityMapper
    {
        /// <summary>
        /// Copies float params into an object-valued dictionary with case-insensitive keys so they
        /// can serve as effect args. Keys that differ only by case end up as one entry holding the
        /// last value. Callers pass a non-null source.
        /// </summary>
        private static Dictionary<string, object> ToObjectDict(Dictionary<string, float> source)
        {
            var result = new Dictionary<string, object>(source.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in source) result[kvp.Key] = kvp.Value;
            return result;
        }

        /// <summary>
        /// Returns (null, null) when the rune, the player entity or the API is missing. Otherwise
        /// it ends with a non-null def: a DefId that is set but unknown skips the inline-effects
        /// route and drops to the fallback at the bottom, even when the rune has Effects.
        /// </summary>
        public static (AbilityDef, AbilityContext) Map(ResolvedAbility resolved, IServerPlayer player, ICoreServerAPI sapi)
        {
            if (resolved == null || player?.Entity == null || sapi == null)
                return (null, null);

            // Read once so the main cooldown and the charge cooldown further down are scaled by
            // the same factor.
            float cdMult = RuneCooldownProvider.GetMultiplier(player);

            AbilityDef def = null;
            if (!string.IsNullOrWhiteSpace(resolved.DefId))
            {
                var abilitySystem = sapi.ModLoader.GetModSystem<AbilitySystem>();
                var sourceDef = abilitySystem?.GetDef(resolved.DefId);
                if (sourceDef != null)
                {
                    // Cloning keeps the registered def unchanged, since rune params are written
                    // into the copy's effect args. The rune's identity, timing and charge values
                    // then replace the ones copied from the source.
                    def = CloneWithResolved(sourceDef, resolved.Params);
                    def.Id = resolved.Id;
                    def.AbilityCode = resolved.AbilityType;
                    def.NameLangKey = resolved.NameLangKey;
                    def.DescriptionLangKey = resolved.DescriptionLangKey;
                    // The source def's own cooldown is replaced, but its ChargeCooldownSeconds is
                    // kept and only scaled in the block near the end.
                    def.CooldownSeconds = ResolveEffectiveCooldown(resolved.CooldownSeconds, cdMult);
                    def.CastTimeSeconds = resolved.CastTimeSec;
                    def.MaxCharges = resolved.Charges;
                    def.InitialCharges = resolved.Charges;
                    // Only casts with a positive cast time can be interrupted, so instant casts
                    // never are.
                    def.Interruptible = resolved.CastTimeSec > 0;
                    def.AllowMoveDuringCast = true;
                    // Falls back to the source def's sound only when the rune gives none.
                    def.CastSound = !string.IsNullOrWhiteSpace(resolved.CastSound) ? resolved.CastSound : sourceDef.CastSound;
                    // Sounds are written before the visual and special args, so for a key both
                    // set, such as "sound" on a teleport, the later call wins.
                    ApplyRuneSounds(def, resolved);
                    ApplyRuneVisualAndSpecialArgs(def, resolved);
                }
                else
                {
                    // def stays null here, so control continues to the single-effect fallback
                    // below.
                    QuestLog.Warning("system/errors", "[RuneAbilityMapper] Unknown ability def '{0}' for rune '{1}', falling back to legacy mapping", resolved.DefId, resolved.Id);
                }
            }
            else if (resolved.Effects?.Count > 0)
            {
                // There is no source def on this route, so CastSound is only the rune's and
                // ChargeCooldownSeconds is never set.
                def = new AbilityDef
                {
                    Id = resolved.Id,
                    AbilityCode = resolved.AbilityType,
                    NameLangKey = resolved.NameLangKey,
                    DescriptionLangKey = resolved.DescriptionLangKey,
                    CooldownSeconds = ResolveEffectiveCooldown(resolved.CooldownSeconds, cdMult),
                    CastTimeSeconds = resolved.CastTimeSec,
                    MaxCharges = resolved.Charges,
                    InitialCharges = resolved.Charges,
                    Interruptible = resolved.CastTimeSec > 0,
                    AllowMoveDuringCast = true,
                    CastSound = resolved.CastSound,
                    Effects = CloneEffects(resolved.Effects, resolved.Params)
                };
                ApplyRuneSounds(def, resolved);
                ApplyRuneVisualAndSpecialArgs(def, resolved);
            }

            if (def == null)
            {
                // Fallback route: the rune's params become the args of a single effect, or an
                // empty case-insensitive dictionary when there are none.
                Dictionary<string, object> effectArgs = resolved.Params == null
                    ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    : ToObjectDict(resolved.Params);

                // Called before the encounter keys are added; for randomteleport it also writes
                // "mode" into effectArgs.
                string effectType = MapEffectType(resolved.AbilityType, effectArgs);

                // Passes the encounter scope into the effect args; the list form below is added
                // alongside it when both are present.
                if (!string.IsNullOrWhiteSpace(resolved.EncounterId))
                {
                    effectArgs["encounterId"] = resolved.EncounterId;
                }
                if (resolved.EncounterIds != null && resolved.EncounterIds.Count > 0)
                {
                    effectArgs["encounterIds"] = resolved.EncounterIds;
                }
                // trackencounter maps to Tracker but is not an altar tracker, so it gets no
                // trackAltar flag.
                if (IsAltarTracker(resolved.AbilityType))
                {
                    effectArgs["trackAltar"] = true;
                }

                def = new AbilityDef
                {
                    Id = resolved.Id,
                    AbilityCode = resolved.AbilityType,
                    NameLangKey = resolved.NameLangKey,
                    DescriptionLangKey = resolved.DescriptionLangKey,
                    CooldownSeconds = ResolveEffectiveCooldown(resolved.CooldownSeconds, cdMult),
                    CastTimeSeconds = resolved.CastTimeSec,
                    MaxCharges = resolved.Charges,
                    InitialCharges = resolved.Charges,
                    Interruptible = resolved.CastTimeSec > 0,
                    AllowMoveDuringCast = true,
                    CastSound = resolved.CastSound,
                    Effects = new List<AbilityEffect>
                    {
                        new AbilityEffect
                        {
                            Type = effectType,
                            Args = effectArgs
                        }
                    }
                };
                ApplyRuneSounds(def, resolved);
                ApplyRuneVisualAndSpecialArgs(def, resolved);
            }

            // Only the cloned-def route can carry a non-zero charge cooldown. The value is scaled
            // and floored at 0.001 so it never reaches zero, for example 4 × 0.5 = 2 seconds.
            if (def != null && def.ChargeCooldownSeconds > 0)
            {
                def.ChargeCooldownSeconds = Math.Max(0.001f, def.ChargeCooldownSeconds * cdMult);
            }

            // ResolvedParams is a new case-insensitive copy, so later changes to the context leave
            // resolved.Params alone. Targets starts empty.
            var ctx = new AbilityContext
            {
                Sapi = sapi,
                Api = sapi,
                Player = player,
                Source = player.Entity,
                SourceKind = AbilitySource.PlayerCast,
                ResolvedParams = resolved.Params == null
                    ? new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, float>(resolved.Params, StringComparer.OrdinalIgnoreCase),
                ParticleColor = resolved.ParticleColor,
                CastStyle = resolved.CastStyle,
                IconAsset = resolved.IconAsset,
                Cost = resolved.Cost,
                Targets = new AbilityTarget()
            };

            return (def, ctx);
        }

        /// <summary>
        /// Translates rune ability type names to effect type names, ignoring case, for example
        /// "trackencounter" to "Tracker" and "lifedrainnova" to "LifeDrain". Unknown names are
        /// returned unchanged and null or blank ones are returned as they came. Only randomteleport
        /// writes into effectArgs, which must then be non-null.
        /// </summary>
        public static string MapEffectType(string abilityType, Dictionary<string, object> effectArgs)
        {
            if (string.IsNullOrWhiteSpace(abilityType)) return abilityType;

            if (string.Equals(abilityType, "randomteleport", StringComparison.OrdinalIgnoreCase))
            {
                // A "directed" arg that converts to a float above 0 gives "directed", for example
                // 1. A missing, zero, negative or non-convertible value gives "random".
                effectArgs["mode"] = effectArgs.TryGetValue("directed", out var dirVal) &&
                    TryConvertToFloat(dirVal, out var dirF) && dirF > 0
                    ? "directed"
                    : "random";
                return "Teleport";
            }

            if (string.Equals(abilityType, "lifedrainnova", StringComparison.OrdinalIgnoreCase))
                return "LifeDrain";

            if (string.Equals(abilityType, "trackboss", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(abilityType, "tracktrial", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(abilityType, "trackencounter", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(abilityType, "trackduatgate", StringComparison.OrdinalIgnoreCase))
                return "Tracker";

            if (string.Equals(abilityType, "voidzone", StringComparison.OrdinalIgnoreCase))
                return "VoidZone";

            if (string.Equals(abilityType, "voidbarrage", StringComparison.OrdinalIgnoreCase))
                return "VoidBarrage";

            if (string.Equals(abilityType, "shardswarm", StringComparison.OrdinalIgnoreCase))
                return "ShardSwarm";

            if (string.Equals(abilityType, "sandanchor", StringComparison.OrdinalIgnoreCase))
                return "SandAnchor";

            if (string.Equals(abilityType, "grab", StringComparison.OrdinalIgnoreCase))
                return "Grab";

            if (string.Equals(abilityType, "hook", StringComparison.OrdinalIgnoreCase))
                return "Hook";

            if (string.Equals(abilityType, "sandwave", StringComparison.OrdinalIgnoreCase))
                return "SandWave";

            return abilityType;
        }

        /// <summary>
        /// Matches three of the four tracker types; trackencounter is left out.
        /// </summary>
        private static bool IsAltarTracker(string abilityType)
        {
            return string.Equals(abilityType, "trackboss", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(abilityType, "tracktrial", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(abilityType, "trackduatgate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes only into the first effect's args; later effects and Then chains are untouched.
        /// Does nothing when the def has no effects.
        /// </summary>
        private static void ApplyRuneVisualAndSpecialArgs(AbilityDef def, ResolvedAbility resolved)
        {
            if (def?.Effects == null || def.Effects.Count == 0) return;

            var mainEffect = def.Effects[0];
            if (mainEffect.Args == null)
            {
                mainEffect.Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            // Propagate rune color to projectile particles
            int? effectColor = null;
            if (!string.IsNullOrWhiteSpace(resolved.ParticleColor))
            {
                // The colour arg is set only when parsing succeeds, so a malformed string leaves
                // any inherited "color" arg in place.
                effectColor = ParseRgba(resolved.ParticleColor);
                if (effectColor.HasValue)
                {
                    mainEffect.Args["color"] = effectColor.Value;
                }
            }

            // Teleport mode: directed or random
            if (string.Equals(resolved.AbilityType, "randomteleport", StringComparison.OrdinalIgnoreCase))
            {
                // Reads the float params directly, where MapEffectType reads the object args
                // through TryConvertToFloat; both treat values above 0 as directed.
                bool isDirected = resolved.Params != null &&
                    resolved.Params.TryGetValue("directed", out var dirVal) && dirVal > 0;
                mainEffect.Args["mode"] = isDirected ? "directed" : "random";

                // Propagate sound from resolved sounds dict
                if (resolved.Sounds != null && resolved.Sounds.TryGetValue("sound", out var soundVal) && !string.IsNullOrWhiteSpace(soundVal))
                {
                    mainEffect.Args["sound"] = soundVal;
                }
            }

            // Encounter-scoped tracker
            if (!string.IsNullOrWhiteSpace(resolved.EncounterId))
            {
                mainEffect.Args["encounterId"] = resolved.EncounterId;
            }

            // Multi-encounter tracker support
            if (resolved.EncounterIds != null && resolved.EncounterIds.Count > 0)
            {
                mainEffect.Args["encounterIds"] = resolved.EncounterIds;
            }

            // Altar trail tracker enhancements
            if (IsAltarTracker(resolved.AbilityType))
            {
                // The trail args are added only when a colour was parsed, and colorSecondary
                // reuses that same colour.
                mainEffect.Args["trackAltar"] = true;
                if (effectColor.HasValue)
                {
                    mainEffect.Args["colorSecondary"] = effectColor.Value;
                    mainEffect.Args["trailDuration"] = 12;
                    mainEffect.Args["trailVisibilityRange"] = 20f;
                }
            }
        }

        /// <summary>
        /// Apply sound configuration from rune.Sounds dict.
        /// </summary>
        private static void ApplyRuneSounds(AbilityDef def, ResolvedAbility resolved)
        {
            // Copies every non-blank sound entry into the first effect's args under its own key,
            // replacing any arg of that name, rune params included. Blank values are skipped so
            // they cannot clear an inherited sound.
            if (def?.Effects == null || def.Effects.Count == 0) return;
            if (resolved.Sounds == null || resolved.Sounds.Count == 0) return;

            var mainEffect = def.Effects[0];
            if (mainEffect.Args == null)
            {
                mainEffect.Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            foreach (var kvp in resolved.Sounds)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Value))
                {
                    mainEffect.Args[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// A base of zero or less means no cooldown and returns 0 whatever the multiplier. Positive
        /// bases are scaled and rounded with at least 1 second kept: 10 × 0.84 = 8.4 gives 8, 1 ×
        /// 0.3 = 0.3 rounds to 0 and is raised to 1. Math.Round's default rounds halves to even, so
        /// 5 × 0.5 = 2.5 gives 2.
        /// </summary>
        private static int ResolveEffectiveCooldown(int baseCooldownSeconds, float cdMult)
        {
            if (baseCooldownSeconds <= 0) return 0;
            return (int)Math.Max(1, Math.Round(baseCooldownSeconds * (double)cdMult));
        }

        /// <summary>
        /// Parses "r,g,b" or "r,g,b,a" integers; int.TryParse accepts spaces around each part.
        /// Alpha defaults to 255 when the fourth part is missing or unparsable. Fewer than three
        /// parts, or an unparsable r, g or b, returns null. The result is packed by
        /// ColorUtil.ToRgba in a, r, g, b argument order.
        /// </summary>
        private static int? ParseRgba(string colorStr)
        {
            if (string.IsNullOrWhiteSpace(colorStr)) return null;
            var parts = colorStr.Split(',');
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out var r) &&
                int.TryParse(parts[1], out var g) &&
                int.TryParse(parts[2], out var b))
            {
                int a = parts.Length >= 4 && int.TryParse(parts[3], out var pA) ? pA : 255;
                return ColorUtil.ToRgba((byte)a, (byte)r, (byte)g, (byte)b);
            }
            return null;
        }

        /// <summary>
        /// Uses Convert.ToSingle, which handles boxed numbers and numeric strings. Any exception
        /// from a bad format, an unsupported type or overflow becomes false with result 0. Null
        /// returns false without trying.
        /// </summary>
        private static bool TryConvertToFloat(object value, out float result)
        {
            result = 0f;
            if (value == null) return false;
            try
            {
                result = Convert.ToSingle(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every field except Effects is assigned directly from the source. Only the effect list is
        /// rebuilt, so the rune params can go into args without touching the registered def. Map
        /// overwrites several of these fields afterwards.
        /// </summary>
        private static AbilityDef CloneWithResolved(AbilityDef source, Dictionary<string, float> resolved)
        {
            if (source == null) return null;

            return new AbilityDef
            {
                Id = source.Id,
                AbilityCode = source.AbilityCode,
                NameLangKey = source.NameLangKey,
                DescriptionLangKey = source.DescriptionLangKey,
                IconSymbol = source.IconSymbol,
                ColorHex = source.ColorHex,
                CooldownColorHex = source.CooldownColorHex,
                Triggers = source.Triggers,
                Conditions = source.Conditions,
                Effects = CloneEffects(source.Effects, resolved),
                CooldownSeconds = source.CooldownSeconds,
                MaxCharges = source.MaxCharges,
                InitialCharges = source.InitialCharges,
                ChargeCooldownSeconds = source.ChargeCooldownSeconds,
                CastTimeSeconds = source.CastTimeSeconds,
                DurationSeconds = source.DurationSeconds,
                TickIntervalSeconds = source.TickIntervalSeconds,
                Range = source.Range,
                MinRange = source.MinRange,
                Angle = source.Angle,
                Targeting = source.Targeting,
                ValidTargets = source.ValidTargets,
                RequiredItemCode = source.RequiredItemCode,
                RequiredItemAttributeKey = source.RequiredItemAttributeKey,
                Interruptible = source.Interruptible,
                AllowMoveDuringCast = source.AllowMoveDuringCast
            };
        }

        /// <summary>
        /// Null in gives null out. Order and count are kept, and null entries stay null because
        /// CloneEffect returns null for them.
        /// </summary>
        private static List<AbilityEffect> CloneEffects(
            List<AbilityEffect> source,
            Dictionary<string, float> resolved)
        {
            if (source == null) return null;

            var result = new List<AbilityEffect>(source.Count);
            foreach (var effect in source)
            {
                result.Add(CloneEffect(effect, resolved));
            }
            return result;
        }

        /// <summary>
        /// Builds a new case-insensitive args dictionary from the source, then lets every resolved
        /// param overwrite the key of the same name. For example, source radius 3 with param radius
        /// 5 gives 5. Follow-up effects in Then are cloned the same way, so the params reach the
        /// whole chain.
        /// </summary>
        private static AbilityEffect CloneEffect(AbilityEffect source, Dictionary<string, float> resolved)
        {
            if (source == null) return null;

            var clone = new AbilityEffect
            {
                Type = source.Type,
                Args = source.Args == null
                    ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, object>(source.Args, StringComparer.OrdinalIgnoreCase)
            };

            if (resolved != null)
            {
                foreach (var kvp in resolved)
                {
                    clone.Args[kvp.Key] = kvp.Value;
                }
            }

            if (source.Then != null)
            {
                clone.Then = CloneEffects(source.Then, resolved);
            }

            return clone;
        }
    }

    /// <summary>
    /// Network message with one protobuf field, tag 1, holding only the ability id.
    /// </summary>
    [ProtoContract]
    public class RuneAbilityCastMessage
    {
        [ProtoMember(1)]
        public string AbilityId { get; set; }
    }

    /// <summary>
    /// Plain holder for one cast: who cast it, the rune data, the def and context pair that Map
    /// returns, the start time and cast length, and counters for repeated casts.
    /// </summary>
    public class PendingCast
    {
        public string PlayerUID { get; set; }
        public IServerPlayer Player { get; set; }
        public string AbilityId { get; set; }
        public string AbilityType { get; set; }
        public string ParticleColor { get; set; }
        public string CastStyle { get; set; }
        public float CastTimeSec { get; set; }
        public long StartMs { get; set; }
        public int CooldownSeconds { get; set; }
        public string NameLangKey { get; set; }
        public ResolvedAbility Resolved { get; set; }

        public AbilityDef Def { get; set; }
        public AbilityContext Ctx { get; set; }

        public int RemainingCasts { get; set; }
        public int CastIndex { get; set; }
        public int RepeatDelayMs { get; set; }
        public long NextCastStartMs { get; set; }
    }

    /// <summary>
    /// Client-side cast bar HUD for rune abilities.
    /// </summary>
    public class RuneCastBarHud : HudElement
    {
        /// <summary>
        /// Cast length in seconds; OnDraw draws nothing while it is zero or less.
        /// </summary>
        private float _castTimeSec;
        /// <summary>
        /// Value of World.ElapsedMilliseconds when the cast started; progress and the countdown are
        /// measured from it.
        /// </summary>
        private long _startMs;
        /// <summary>
        /// Gates both the throttled redraw and all drawing in OnDraw.
        /// </summary>
        private bool _active;
        private string _abilityName;
        private string _abilityType;
        private string _iconAsset;
        /// <summary>
        /// Colour channel in the 0 to 1 range from ParseColorRgb; drawing multiplies it by 1.1 or
        /// 1.15 for brighter accents.
        /// </summary>
        private double _r;
        private double _g;
        private double _b;
        /// <summary>
        /// Set once ComposeHud has run, so later casts reuse the same composer.
        /// </summary>
        private bool _composed;
        /// <summary>
        /// Time of the last redraw, used to throttle redraws; starting at 0 makes the first active
        /// frame redraw.
        /// </summary>
        private long _lastRedrawMs;

        /// <summary>
        /// No toggle key and no mouse input, so the HUD opens and closes only through StartCast and
        /// StopCast.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override bool ShouldReceiveMouseEvents() => false;

        public RuneCastBarHud(ICoreClientAPI capi) : base(capi)
        {
        }

        /// <summary>
        /// Each call resets every field and the start time, so a new cast restarts progress even if
        /// one is already showing. The icon is preloaded before the first draw asks for it.
        /// </summary>
        public void StartCast(float castTimeSec, string abilityName, string abilityType, string particleColor, string iconAsset = null)
        {
            _castTimeSec = castTimeSec;
            _abilityName = abilityName;
            _abilityType = abilityType;
            _iconAsset = iconAsset;
            ImageIconCache.Preload(_iconAsset);
            var rgb = ParseColorRgb(particleColor);
            _r = rgb.Item1;
            _g = rgb.Item2;
            _b = rgb.Item3;
            _startMs = capi.World.ElapsedMilliseconds;
            _active = true;
            EnsureComposed();
            if (!IsOpened()) TryOpen();
        }

        /// <summary>
        /// Clearing _active first makes any pending redraw draw nothing before the HUD closes.
        /// </summary>
        public void StopCast()
        {
            _active = false;
            if (IsOpened()) TryClose();
        }

        /// <summary>
        /// Runs every frame but redraws the custom draw at most once per 50 ms, about 20 times a
        /// second; each redraw calls OnDraw.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);
            if (!_active) return;

            long now = capi.World.ElapsedMilliseconds;
            if (now - _lastRedrawMs > 50)
            {
                _lastRedrawMs = now;
                SingleComposer?.GetCustomDraw("background")?.Redraw();
            }
        }

        /// <summary>
        /// Composes only once while a composer exists; if SingleComposer was cleared, it is built
        /// again.
        /// </summary>
        private void EnsureComposed()
        {
            if (_composed && SingleComposer != null) return;
            ComposeHud();
        }

        /// <summary>
        /// A 140 by 120 box centred on screen and moved 60 units up from the centre; OnDraw lays
        /// out everything within these units.
        /// </summary>
        private void ComposeHud()
        {
            float width = 140;
            float height = 120;
            var bounds = ElementBounds.Fixed(0, 0, width, height);
            bounds.Alignment = EnumDialogArea.CenterMiddle;
            bounds.fixedOffsetY = -60;

            var drawBounds = ElementBounds.Fixed(0, 0, width, height);

            SingleComposer = capi.Gui.CreateCompo("runecastbarhud", bounds)
                .AddDynamicCustomDraw(drawBounds, OnDraw, "background")
                .Compose();
            _composed = true;
        }

        /// <summary>
        /// Progress is elapsed divided by total and clamped to 0 to 0.95, so the ring and bar never
        /// show full. For example, a 2 s cast at 1 s gives 0.5 and stays at 0.95 from 1.9 s on. The
        /// countdown is the remaining seconds, never below 0.
        /// </summary>
        private void OnDraw(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            if (!_active || _castTimeSec <= 0) return;

            // Later coordinates are in unscaled units because the context is scaled once here.
            float scale = RuntimeEnv.GUIScale;
            ctx.Scale(scale, scale);

            long now = capi.World.ElapsedMilliseconds;
            long elapsed = now - _startMs;
            long totalMs = (long)(_castTimeSec * 1000);
            float progress = Math.Clamp((float)elapsed / totalMs, 0f, 0.95f);
            float remaining = Math.Max(0f, _castTimeSec - (elapsed / 1000f));

            // Bounds come in scaled pixels and are divided back into the units used after
            // ctx.Scale.
            float innerWidth = (float)currentBounds.InnerWidth / scale;
            float innerHeight = (float)currentBounds.InnerHeight / scale;

            // --- Glow circle background ---
            float circleSize = 80;
            float centerX = innerWidth / 2;
            // An 80-unit circle centred horizontally with its top 4 units below the box's top
            // edge, so its centre sits at y 44.
            float centerY = circleSize / 2 + 4;

            // Outer glow
            ctx.SetSourceRGBA(0.06, 0.04, 0.10, 0.7);
            ctx.Arc(centerX, centerY, circleSize / 2, 0, Math.PI * 2);
            ctx.Fill();

            // Glow ring
            float glowIntensity = progress;
            // Ring alpha rises with progress from 0.5 to at most 0.5 + 0.3 × 0.95 = 0.785.
            ctx.SetSourceRGBA(_r, _g, _b, 0.5 + 0.3 * glowIntensity);
            ctx.LineWidth = 2;
            ctx.Arc(centerX, centerY, circleSize / 2, 0, Math.PI * 2);
            ctx.Stroke();

            // Progress arc
            if (progress > 0)
            {
                ctx.SetSourceRGBA(_r * 1.1, _g * 1.1, _b * 1.1, 0.9);
                ctx.LineWidth = 3;
                // The arc starts at the top of the circle and sweeps through progress × 2π, drawn
                // 2 units outside the ring.
                double startAngle = -Math.PI / 2;
                double endAngle = startAngle + (Math.PI * 2 * progress);
                ctx.Arc(centerX, centerY, circleSize / 2 + 2, startAngle, endAngle);
                ctx.Stroke();
            }

            // --- Draw ability icon ---
            var accent = new RGBA(_r * 1.15, _g * 1.15, _b * 1.15, 0.95);
            ctx.SetSourceRGBA(accent.R, accent.G, accent.B, accent.A);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = 2.5;

            // Tries the bundled image icon first and falls back to the vector icon for the ability
            // type. Both are drawn at 0.44 × 80 = 35.2 units.
            if (!string.IsNullOrWhiteSpace(_iconAsset) && ImageIconCache.TryDrawIcon(ctx, _iconAsset, centerX, centerY, circleSize * 0.44f, accent))
            {
                // Bundled rune icon rendered.
            }
            else
            {
                RuneAbilityIconRenderer.DrawIcon(ctx, _abilityType, centerX, centerY, circleSize * 0.44f);
            }

            // --- Progress bar below circle ---
            float barWidth = innerWidth;
            float barHeight = 6;
            float barX = 0;
            // The bar starts 6 units below the circle's bottom, at 44 + 40 + 6 = 90.
            float barY = centerY + circleSize / 2 + 6;

            // Bar background
            ctx.SetSourceRGBA(0.05, 0.04, 0.06, 0.85);
            ctx.Rectangle(barX, barY, barWidth, barHeight);
            ctx.Fill();

            // Bar fill
            float fillWidth = barWidth * progress;
            if (fillWidth > 0)
            {
                ctx.SetSourceRGBA(_r * 1.1, _g * 1.1, _b * 1.1, 0.95);
                ctx.Rectangle(barX, barY, fillWidth, barHeight);
                ctx.Fill();
            }

            // Bar border
            ctx.SetSourceRGBA(_r, _g, _b, 0.5);
            ctx.LineWidth = 1;
            ctx.Rectangle(barX + 0.5, barY + 0.5, barWidth - 1, barHeight - 1);
            ctx.Stroke();

            // --- Countdown text ---
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(14);
            // One decimal, for example "1.3s". It is centred over the bar using the text width and
            // x-bearing, with its baseline 4 units above the bar.
            string remainingText = $"{remaining:F1}s";
            var textExtents = ctx.TextExtents(remainingText);
            float textX = (barWidth / 2) - ((float)textExtents.Width / 2) - (float)textExtents.XBearing;
            float textY = barY - 4;

            // Text shadow
            ctx.SetSourceRGBA(0, 0, 0, 0.8);
            ctx.MoveTo(textX + 1, textY + 1);
            ctx.ShowText(remainingText);

            // Text
            ctx.SetSourceRGBA(_r * 1.15, _g * 1.15, _b * 1.15, 0.95);
            ctx.MoveTo(textX, textY);
            ctx.ShowText(remainingText);

            // --- Ability name below bar ---
            if (!string.IsNullOrEmpty(_abilityName))
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(10);
                var nameExtents = ctx.TextExtents(_abilityName);
                float nameX = (barWidth / 2) - ((float)nameExtents.Width / 2) - (float)nameExtents.XBearing;
                // Baseline 12 units below the bar's bottom edge, at 90 + 6 + 12 = 108, inside the
                // 120-unit box.
                float nameY = barY + barHeight + 12;

                ctx.SetSourceRGBA(0.65, 0.62, 0.7, 0.8);
                ctx.MoveTo(nameX, nameY);
                ctx.ShowText(_abilityName);
            }
        }

        /// <summary>
        /// Parse "r,g,b,a" string into RGB doubles (0-1 range).
        /// Falls back to cool violet default if invalid.
        /// </summary>
        private static (double r, double g, double b) ParseColorRgb(string colorStr)
        {
            // Components are divided by 255, so "255,128,0" gives (1.0, about 0.502, 0). A fourth
            // part is ignored, and fewer than three parts or a non-integer part keeps the default.
            double r = 0.6, g = 0.5, b = 0.9; // default purple
            if (string.IsNullOrWhiteSpace(colorStr)) return (r, g, b);

            var parts = colorStr.Split(',');
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out var iR) &&
                int.TryParse(parts[1], out var iG) &&
                int.TryParse(parts[2], out var iB))
            {
                r = iR / 255.0;
                g = iG / 255.0;
                b = iB / 255.0;
            }

            return (r, g, b);
        }
    }
}
