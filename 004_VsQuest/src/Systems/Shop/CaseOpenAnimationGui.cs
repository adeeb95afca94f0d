/*
 * Runs a client-side case-opening reveal: Show closes certain quest, shop and dialogue windows,
 * bursts particles around the player, and opens a dialog whose carousel scrolls toward the rolled
 * item. Each rendered frame, OnRenderGUI drives AdvanceCarousel, which eases the scroll offset
 * over a duration taken from the message or the case tier, ticks once per slot crossed, emits
 * particles every quarter second and bends the looping sound. When the duration runs out it pins
 * the carousel, plays the result sound and swaps the hint text for the result text. The dialog
 * refuses to close before then, auto-closes three seconds later and sends any claim token on the
 * shop channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Particles;
using VsQuest;
using VsQuest.Items;
using VsQuest.Systems.Combat;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Systems.Shop
{

  /// <summary>
  /// Client-side case opening animation GUI.
  /// Shows a horizontal carousel of items sliding past a fixed pointer/pedestal.
  /// The pedestal sits at the CENTER; the winning item must END UP at the center.
  /// The result animation is slow and cannot be closed before the result is shown.
  /// </summary>
  public partial class CaseOpenAnimationGui : GuiDialog
  {
    /// <summary>
    /// Shared colour strings used in the rich-text markup for the tier label, hint and result text.
    /// </summary>
    public static GuiThemeConfig Theme = new GuiThemeConfig();

    /// <summary>
    /// Everything shown comes from this message: the rolled item, quality, tier, theme, sounds,
    /// duration and claim token.
    /// </summary>
    private readonly StartCaseOpenAnimationMessage message;

    private CaseCarouselElement carousel; // Reference for live updating carousel state
    /// <summary>
    /// Seconds of rolling so far; divided by TotalDuration to get the animation progress.
    /// </summary>
    private float elapsed = 0;
    /// <summary>
    /// Seconds since the result appeared; at AutoCloseDelay the dialog claims and closes.
    /// </summary>
    private float autoCloseTimer = 0;
    /// <summary>
    /// Set once the duration is over; it switches OnRenderGUI from rolling to the close countdown
    /// and is what lets TryClose succeed.
    /// </summary>
    private bool showingResult = false;
    /// <summary>
    /// Keeps the result sound and the result recompose to a single run.
    /// </summary>
    private bool finalRevealStarted = false;

    /// <summary>
    /// Animation duration in seconds for the lowest tier and for unknown tiers.
    /// </summary>
    private const float BaseDuration = 11f;

    /// <summary>
    /// Auto close delay after showing result, in seconds.
    /// </summary>
    private const float AutoCloseDelay = 3f;

    // Animation state
    private float scrollOffset;      // Total scroll distance in slots
    /// <summary>
    /// End scroll distance in slots; scrollOffset eases from 0 to it and is pinned to it at the
    /// reveal.
    /// </summary>
    private float totalScroll;
    private string[] sequence;       // Item codes shown
    private int resultIndex = -1;    // Index in sequence array
    private int lastSlotIndex = -1;  // For tick SFX detection
    /// <summary>
    /// Time since the last continuous particle burst, reset to zero at each burst.
    /// </summary>
    private float particleTimer = 0;
    /// <summary>
    /// Looping roll sound; null when none is configured or once it has been stopped.
    /// </summary>
    private ILoadedSound loopSound;
    /// <summary>
    /// Duration of the case opening animation (tier 1-4).
    /// </summary>
    private static float GetDurationForTier(int tier) => tier switch
    {
      1 => 11f,
      2 => 13.5f,
      3 => 16.5f,
      4 => 19.5f,
      _ => BaseDuration
    };

    /// <summary>
    /// A positive CaseDuration from the message overrides the tier table, so a message with 8 runs
    /// 8 seconds at any tier, while 0 with tier 3 gives 16.5 and an unknown tier such as 7 gives
    /// BaseDuration.
    /// </summary>
    private float TotalDuration => message.CaseDuration > 0 ? message.CaseDuration : GetDurationForTier(message.CaseTier);

    // Layout
    private const double DialogWidth = 720;
    /// <summary>
    /// The inner layout is fixed to this 720 by 340 area; the bands below are placed inside it.
    /// </summary>
    private const double DialogHeight = 340;

    /// <summary>
    /// Particle colour palette for a case theme.
    /// </summary>
    public static CaseThemePalette GetThemePalette(string theme) => theme?.ToLowerInvariant() switch
    {
      "desert" => new CaseThemePalette
      {
        PrimaryColor = ColorUtil.ToRgba(255, 220, 170, 50),
        SparkColor = ColorUtil.ToRgba(255, 255, 245, 180),
        SecondaryColor = ColorUtil.ToRgba(255, 180, 110, 40)
      },
      "abyss" => new CaseThemePalette
      {
        PrimaryColor = ColorUtil.ToRgba(255, 30, 60, 120),
        SparkColor = ColorUtil.ToRgba(255, 120, 160, 220),
        SecondaryColor = ColorUtil.ToRgba(255, 20, 40, 80)
      },
      _ => new CaseThemePalette
      {
        PrimaryColor = Constants.Colors.ShopTier1,
        SparkColor = Constants.Colors.ShopSpark,
        SecondaryColor = Constants.Colors.ShopTier2
      }
    };

    /// <summary>
    /// No key combination opens or closes this dialog; it is opened only through Show.
    /// </summary>
    public override string ToggleKeyCombinationCode => null;

    /// <summary>
    /// Draw order that decides how the dialog stacks against other open dialogs.
    /// </summary>
    public override double DrawOrder => 0.5;

    /// <summary>
    /// Asks for the mouse to be released so the player can see the animation without the view being
    /// grabbed.
    /// </summary>
    public override bool PrefersUngrabbedMouse => true;

    public CaseOpenAnimationGui(ICoreClientAPI capi, StartCaseOpenAnimationMessage message) : base(capi)
    {
      // The resets below match the field initialisers, so a freshly built dialog always starts
      // from zero progress.
      this.message = message;
      this.elapsed = 0;
      this.autoCloseTimer = 0;
      this.showingResult = false;
      this.finalRevealStarted = false;
      this.scrollOffset = 0;

      // BuildSequence runs before ComposeAnimation so whatever sequence and resultIndex it
      // produces reach the carousel element at construction.
      BuildSequence();
      ComposeAnimation();
      // The loop starts at construction, before Show calls TryOpen.
      StartLoopSound();
    }

    /// <summary>
    /// Start the looping animation sound.
    /// </summary>
    private void StartLoopSound()
    {
      // No sound name means no loop; the pitch and volume updates in OnRenderGUI are then skipped
      // because loopSound stays null.
      string soundName = message.CaseOpenSound;
      if (string.IsNullOrWhiteSpace(soundName)) return;
      try
      {
        // Names without a domain are looked up in the game domain.
        AssetLocation loc = AssetLocation.Create(soundName, "game");
        if (loc == null) return;
        loopSound = capi.World.LoadSound(new SoundParams
        {
          Location = loc,
          ShouldLoop = true,
          Volume = 0.35f,
          Range = 16,
          Pitch = 1.0f
        });
        // Its volume of 0.35 is the same base that OnRenderGUI scales down as the reveal nears.
        loopSound?.Start();
      }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
    }

    /// <summary>
    /// Nulls the field after disposing, so the later calls from the reveal, TryClose and Dispose do
    /// nothing a second time.
    /// </summary>
    private void StopLoopSound()
    {
      try
      {
        if (loopSound != null)
        {
          loopSound.Stop();
          loopSound.Dispose();
          loopSound = null;
        }
      }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
    }


    private void ComposeAnimation()
    {
      ElementBounds dialogBounds = ElementStdBounds
          .AutosizedMainDialog
          .WithAlignment(EnumDialogArea.CenterMiddle);

      // The background and the child elements all share these fixed bounds, so every band below is
      // positioned relative to its top-left corner.
      ElementBounds bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

      string title = ShopGui.Localization?.caseOpeningTitle;
      string dispTitle = LocalizationUtils.GetSafe(title);
      // A blank lookup or one equal to the key itself (case-insensitive) counts as untranslated
      // and falls through to the default title key, then to a fixed key.
      if (string.IsNullOrWhiteSpace(dispTitle) || string.Equals(dispTitle, title, StringComparison.OrdinalIgnoreCase))
      {
        string roleplayTitle = ShopGui.Localization?.caseOpeningDefaultTitle;
        dispTitle = LocalizationUtils.GetSafe(roleplayTitle);
        if (string.IsNullOrWhiteSpace(dispTitle) || string.Equals(dispTitle, roleplayTitle, StringComparison.OrdinalIgnoreCase))
          dispTitle = LocalizationUtils.GetSafe("brinevan:rune-case-opening");
      }
      string tierLabel = "";
      if (!string.IsNullOrWhiteSpace(ShopGui.Localization.caseTierLabelPrefix))
      {
        // The key is the prefix followed by the tier number, so prefix P and tier 2 look up P2; an
        // untranslated result equal to the key leaves the label empty.
        string nativePkey = $"{ShopGui.Localization.caseTierLabelPrefix}{message.CaseTier}";
        tierLabel = LocalizationUtils.GetSafe(nativePkey);
        if (tierLabel == nativePkey) tierLabel = "";
      }

      // Carousel band with a text band above and below it.
      double carouselTop = 40;
      // Bands stack without overlap: the top band spans 8 to 36, the carousel 40 to 240 and the
      // bottom band 258 to 286, all inside the 340-high dialog.
      double carouselHeight = 200;
      var carouselBounds = ElementBounds.Fixed(0, carouselTop, DialogWidth, carouselHeight);
      var bandTopBounds = ElementBounds.Fixed(0, 8, DialogWidth, 28);
      var bandBottomBounds = ElementBounds.Fixed(0, carouselTop + carouselHeight + 18, DialogWidth, 28);

      // Hint = the localized case opening text.
      string rawHint = ShopGui.Localization?.caseOpeningHint;
      // An empty hint key skips the lookup, and an untranslated result equal to the key takes the
      // fixed fallback text.
      string hintText = !string.IsNullOrWhiteSpace(rawHint) ? LocalizationUtils.GetSafe(rawHint) : "";
      if (string.IsNullOrWhiteSpace(hintText) || hintText == rawHint)
        hintText = LocalizationUtils.GetSafeMatching("brinevan:rune-case-opening", "Opening...");
      string safeHint = $"<i><font color=\"{Theme.TextSecondary}\">{hintText}</font></i>";

      // Tiers 1 and 2 share the accent colour, 3 and 4 get warmer warning colours, and any other
      // tier uses the primary text colour.
      string tierColor = message.CaseTier switch
      {
        1 => Theme.PrimaryAccent,
        2 => Theme.PrimaryAccent,
        3 => Theme.HudProgressYellow,
        4 => Theme.Danger,
        _ => Theme.TextPrimary
      };
      // With no translated tier label the top band gets empty rich text.
      string safeTierLabel = string.IsNullOrEmpty(tierLabel) ? "" : $"<font color=\"{tierColor}\" weight=\"bold\" size=\"20\">{tierLabel}</font>";

      // The carousel is kept in a field so OnRenderGUI can push the live scroll offset, time and
      // result flag into it every frame.
      carousel = new CaseCarouselElement(
          capi, carouselBounds, sequence,
          message.ResultItemCode ?? "",
          message.ResultQualityColor ?? Theme.PrimaryAccent,
          message.CaseTier,
          message.CaseTheme,
          message.ResultItemQuantity,
          resultIndex,
          message.CurrencyCodes
      );

      var font = CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center);

      // The title bar's close callback does nothing, so closing goes only through TryClose, which
      // is blocked until the result shows. The bottom band is registered as hint because
      // RecomposeForResult later replaces its text with the result.
      var composer = capi.Gui
          .CreateCompo("CaseOpenAnimation", dialogBounds)
          .AddArcanumDialogBackground(bgBounds, true, true)
          .AddDialogTitleBar(dispTitle, () => { })
          .BeginChildElements(bgBounds)
          .AddRichtext(safeTierLabel, font, bandTopBounds, "tierlabel")
          .AddInteractiveElement(carousel, "carousel")
          .AddRichtext(safeHint, font, bandBottomBounds, "hint")
          .EndChildElements()
          .Compose();

      SingleComposer = composer;
    }

    /// <summary>
    /// Tries a per-theme key built from the lower-cased theme, so theme Abyss looks up the key
    /// ending in abyss, and falls back to the general case-open title when that key is
    /// untranslated.
    /// </summary>
    private string ThemedTitle()
    {
      string theme = message.CaseTheme;
      if (!string.IsNullOrWhiteSpace(theme))
      {
        string key = $"brinevan:case-open-title-{theme.ToLowerInvariant()}";
        string localized = LocalizationUtils.GetSafe(key);
        if (!string.IsNullOrWhiteSpace(localized) && localized != key) return localized;
      }
      return LocalizationUtils.GetSafe("brinevan:case-open-title");
    }

    /// <summary>
    /// Resolves an item/block asset code to its human-readable in-game name,
    /// using the held item name in the player's current client language.
    /// Returns null when the code can't be resolved.
    /// </summary>
    private string CollectibleName(string code)
    {
      // Blank input and text without a colon after at least one character are rejected, so x and
      // :x give null while a domain:path code is looked up.
      if (string.IsNullOrWhiteSpace(code)) return null;
      if (code.IndexOf(':') <= 0) return null; // not an asset code
      try
      {
        var loc = new AssetLocation(code);
        // Items are tried before blocks; the name is read from a one-item stack of whichever is
        // found.
        var obj = (CollectibleObject)capi.World.GetItem(loc)
                  ?? capi.World.GetBlock(loc);
        return obj?.Code != null ? obj.GetHeldItemName(new ItemStack(obj, 1)) : null;
      }
      catch { return null; }
    }

    /// <summary>
    /// Show the result text once the carousel has fully decelerated.
    /// The winning item stays at CENTER (pedestal) — we do NOT snap it out of place.
    /// </summary>
    private void RecomposeForResult()
    {
      // Quality flash at the landing moment, tinted with the result quality colour.
      string flashCol = message.ResultQualityColor ?? Theme.PrimaryAccent;
      // The flash fires before the composer check, so it still plays when there is no composer to
      // update.
      capi.ModLoader.GetModSystem<VsQuest.Systems.Combat.QualityFlashSystem>(true)?.ShowFlash(flashCol);

      if (SingleComposer == null) return;

      string rawQuality = message.ResultQualityName ?? "";
      // Both the quality name and the item name go through ResolveKeyOrText, so they may be either
      // localization keys or plain text.
      string qualityQuest = LocalizationUtils.ResolveKeyOrText(rawQuality);

      string rawName = message.ResultItemName ?? "";
      string itemQuest = LocalizationUtils.ResolveKeyOrText(rawName);
      // The item text falls back from the display name to the item id and then to the item code,
      // taking the first that resolves to non-blank text.
      if (string.IsNullOrWhiteSpace(itemQuest))
        itemQuest = LocalizationUtils.ResolveKeyOrText(message.ResultItemId ?? "");

      if (string.IsNullOrWhiteSpace(itemQuest))
        itemQuest = LocalizationUtils.ResolveKeyOrText(message.ResultItemCode ?? "");

      // Text that still looks like an asset code, with a colon after the first character and no
      // spaces, is replaced by the in-game name of that code, then of ResultItemCode, and is kept
      // as it is if neither resolves.
      if (!string.IsNullOrWhiteSpace(itemQuest) && itemQuest.IndexOf(':') > 0 && itemQuest.IndexOf(' ') < 0)
      {
        itemQuest = CollectibleName(itemQuest)
                    ?? CollectibleName(message.ResultItemCode)
                    ?? itemQuest;
      }

      // The result shows the quality name, else the rolled item when a quality colour
      // is set, else the themed case title.
      string safeResult;
      // Quality name wins; the item name is used only when a quality colour exists, otherwise the
      // themed case title is shown in the accent colour.
      if (!string.IsNullOrWhiteSpace(qualityQuest))
      {
        safeResult = $"<font color=\"{flashCol}\" weight=\"bold\" size=\"22\">{qualityQuest}</font>";
      }
      else if (!string.IsNullOrWhiteSpace(itemQuest) && !string.IsNullOrWhiteSpace(message.ResultQualityColor))
      {
        safeResult = $"<font color=\"{flashCol}\" weight=\"bold\" size=\"22\">{itemQuest}</font>";
      }
      else
      {
        safeResult = $"<font color=\"{Theme.PrimaryAccent}\" weight=\"bold\" size=\"22\">{ThemedTitle()}</font>";
      }

      try
      {
        var font = CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center);
        // The result text replaces the hint band rather than adding a new element, so the carousel
        // keeps its place.
        var hintElem = GuiComposerHelpers.GetRichtext(SingleComposer, "hint");
        hintElem?.SetNewText(safeResult, font);
      }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
    }

    public override void OnRenderGUI(float deltaTime)
    {
      // Base rendering runs first, and nothing advances while the dialog is closed or before the
      // carousel exists.
      base.OnRenderGUI(deltaTime);
      if (!IsOpened()) return;
      if (carousel == null) return;

      // Carousel time keeps running after the result appears, unlike scroll progress.
      carousel.Time += deltaTime;

      if (!showingResult)
      {
        AdvanceCarousel(deltaTime);

        // Loop sound: pitch falls 1.4 → 0.6 as reveal approaches
        if (loopSound != null && loopSound.IsPlaying)
        {
          // Pitch runs from 1.4 at the start to 0.6 at the end; halfway, progress 0.5 gives 0.6 +
          // 0.5 × 0.8 = 1.0.
          float progress = Math.Min(1f, elapsed / TotalDuration);
          float targetPitch = 0.6f + (1f - progress) * 0.8f;
          loopSound.SetPitch(targetPitch);
          // Volume drops slightly at the end so result sound is clear
          float targetVol = 0.35f * (1f - progress * 0.5f);
          loopSound.SetVolume(targetVol);
        }
      }
      else
      {
        autoCloseTimer += deltaTime;
        if (autoCloseTimer >= AutoCloseDelay)
        {
          // Returns straight away so no state is pushed into a carousel whose dialog has just
          // closed.
          OnClaim();
          return;
        }
      }

      // Update carousel state AFTER AdvanceCarousel
      carousel.ScrollOffset = scrollOffset;
      carousel.ShowingResult = showingResult;
    }

    private void AdvanceCarousel(float deltaTime)
    {
      elapsed += deltaTime;
      float progress = Math.Min(1f, elapsed / TotalDuration);

      // Ease-out cubic: 1 - (1-t)^3
      float eased = 1f - (1f - progress) * (1f - progress) * (1f - progress);
      // Most of the distance is covered early: at progress 0.5, eased is 1 − 0.125 = 0.875, so an
      // 11-second tier-1 roll has scrolled 87.5% of totalScroll by 5.5 seconds and crawls over the
      // rest.
      scrollOffset = totalScroll * eased;

      // Continuous particle bursts during rolling animation (every 0.25s)
      particleTimer += deltaTime;
      if (particleTimer >= 0.25f)
      {
        // Resetting to zero instead of subtracting 0.25 drops the leftover time, so bursts come at
        // least 0.25 seconds apart.
        particleTimer = 0f;
        try { SpawnContinuousParticles(capi, message.CaseTier, message.CaseTheme); }
        catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
      }

      // Tick SFX when crossing a new slot
      int currentSlot = (int)Math.Floor(scrollOffset);
      // lastSlotIndex starts at −1, so the first frame ticks at slot 0; crossing several slots in
      // one frame still plays a single tick.
      if (currentSlot != lastSlotIndex)
      {
        lastSlotIndex = currentSlot;
        try
        {
          // Pitch randomisation is on only for a configured tick sound; the fallback tick plays at
          // fixed pitch with range 16 and volume 0.3.
          capi.World.PlaySoundAt(
              string.IsNullOrWhiteSpace(message.CaseTickSound)
                  ? new AssetLocation("game", "sounds/tick")
                  : AssetLocation.Create(message.CaseTickSound, "game"),
              capi.World.Player.Entity,
              null,
              !string.IsNullOrWhiteSpace(message.CaseTickSound),
              16f,
              0.3f
          );
        }
        catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
      }

      if (elapsed >= TotalDuration)
      {
        // Final reveal: stop at the result, play the result sound, then show the result text.
        showingResult = true;
        // At progress 1 the eased value is already 1, so this pins the end position exactly on
        // totalScroll.
        scrollOffset = totalScroll;
        // Once showingResult is set OnRenderGUI stops calling AdvanceCarousel, so the loop is
        // stopped here, before the result sound plays.
        StopLoopSound();

        if (!finalRevealStarted)
        {
          finalRevealStarted = true;
          try
          {
            // The result sound carries twice as far as the ticks (32 versus 16) and is never
            // pitch-randomised.
            capi.World.PlaySoundAt(
                string.IsNullOrWhiteSpace(message.CaseResultSound)
                    ? new AssetLocation("game", "sounds/effect/translocate-active.ogg")
                    : AssetLocation.Create(message.CaseResultSound, "game"),
                capi.World.Player.Entity,
                null,
                false,
                32f,
                0.35f
            );
          }
          catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }

          RecomposeForResult();
        }
      }
    }

    /// <summary>
    /// Reached from the auto-close countdown; it sends a claim for the token on the shop channel
    /// when one is set and then closes through TryClose.
    /// </summary>
    private void OnClaim()
    {
      if (!string.IsNullOrWhiteSpace(message.ClaimToken))
      {
        try
        {
          capi.Network
              .GetChannel("brinevan:shop")
              .SendPacket(new ClaimCaseRewardMessage { ClaimToken = message.ClaimToken });
        }
        catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
      }

      TryClose();
    }

    public override bool TryClose()
    {
      // Returning false before the result keeps the dialog open against any close request,
      // including Escape and the title bar.
      if (!showingResult) return false;

      StopLoopSound();

      // A closing dialog sends its claim token, if any, on the shop channel, so closing by hand
      // after the result also claims.
      if (!string.IsNullOrWhiteSpace(message.ClaimToken))
      {
        try
        {
          capi.Network
              .GetChannel("brinevan:shop")
              .SendPacket(new ClaimCaseRewardMessage { ClaimToken = message.ClaimToken });
        }
        catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
      }

      return base.TryClose();
    }

    /// <summary>
    /// Stops the loop on disposal as well, so a dialog torn down without TryClose leaves no sound
    /// playing.
    /// </summary>
    public override void Dispose()
    {
      StopLoopSound();
      base.Dispose();
    }

    /// <summary>
    /// Entry point: clears the listed dialogs and spawns the opening burst before the animation
    /// dialog is built and opened.
    /// </summary>
    public static void Show(StartCaseOpenAnimationMessage message, ICoreClientAPI capi)
    {
      CloseInterferingDialogs(capi);
      try { SpawnLocalOpeningParticles(capi, message.CaseTier, message.CaseTheme); }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
      new CaseOpenAnimationGui(capi, message).TryOpen();
    }

    private static void CloseInterferingDialogs(ICoreClientAPI capi)
    {
      try
      {
        var open = capi?.Gui?.OpenedGuis;
        if (open == null) return;
        // Matching dialogs are collected first and closed afterwards, so the opened list is not
        // walked while closing them may change it.
        var snapshot = new List<GuiDialog>(open.Count);
        foreach (var dlg in open)
        {
          // Only these dialog types are closed; any other open dialog stays as it is.
          if (dlg is QuestSelectGui || dlg is ShopGui || dlg is QuestFinalDialogGui || dlg is QuizDialogGui || dlg is GuiDialogueDialog)
          {
            snapshot.Add(dlg);
          }
        }
        foreach (var dlg in snapshot)
        {
          // Each close is guarded on its own, so one failing dialog does not stop the rest from
          // closing.
          try { dlg.TryClose(); } catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
        }
      }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
    }

    /// <summary>
    /// Client-local opening burst around the player when the animation opens.
    /// </summary>
    private static void SpawnLocalOpeningParticles(ICoreClientAPI capi, int tier, string theme)
    {
      if (capi?.World?.Player?.Entity == null) return;
      EntityPlayer originPlayer = capi.World.Player.Entity;
      // Particles centre one block above the player's position.
      Vec3d origin = originPlayer.Pos.XYZ.Add(0.0D, 1.0D, 0.0D);
      CaseThemePalette palette = GetThemePalette(theme);
      // Tiers 1 and 2 (and anything lower) use the primary colour; tier 3 and above use the
      // secondary colour.
      int mainColor = tier <= 2 ? palette.PrimaryColor : palette.SecondaryColor;
      // The burst grows with tier: tier 3 gives 60 + 60 = 120, so 120 to 140 main particles and 40
      // to 60 sparks.
      int count = 60 + (tier * 20);
      try
      {
        capi.World.SpawnParticles(new ParticleEffectBuilder()
            .Count(count, count + 20)
            .Color(mainColor)
            .Position(origin.AddCopy(-1.5D, -0.5D, -1.5D), origin.AddCopy(1.5D, 1.5D, 1.5D))
            .Velocity(new Vec3f(-0.4f, -0.05f, -0.4f), new Vec3f(0.4f, 0.5f, 0.4f))
            .Life(1.5f)
            .Gravity(-0.05f)
            .Size(0.3f, 0.6f)
            .Quad()
            .Build());

        // A tighter, shorter-lived spark layer sits inside the main burst, at a third to half of
        // its count.
        capi.World.SpawnParticles(new ParticleEffectBuilder()
            .Count(count / 3, count / 2)
            .Color(palette.SparkColor)
            .Position(origin.AddCopy(-0.6D, 0.0D, -0.6D), origin.AddCopy(0.6D, 0.8D, 0.6D))
            .Velocity(new Vec3f(-0.2f, 0.1f, -0.2f), new Vec3f(0.2f, 0.4f, 0.2f))
            .Life(1.0f)
            .Gravity(0.0f)
            .Size(0.1f, 0.3f)
            .Quad()
            .Build());
      }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
    }

    /// <summary>
    /// Continuous ambient burst during the rolling animation — rises from the player.
    /// Spawns every 0.25s while the carousel is scrolling.
    /// </summary>
    private static void SpawnContinuousParticles(ICoreClientAPI capi, int tier, string theme)
    {
      if (capi?.World?.Player?.Entity == null) return;
      EntityPlayer originPlayer = capi.World.Player.Entity;
      Vec3d origin = originPlayer.Pos.XYZ.Add(0.0D, 1.0D, 0.0D);
      CaseThemePalette palette = GetThemePalette(theme);
      // Uses the same tier-to-colour rule as the opening burst.
      int mainColor = tier <= 2 ? palette.PrimaryColor : palette.SecondaryColor;
      // Light continuous burst, scaled by tier
      int count = 8 + (tier * 4);
      try
      {
        // The main layer drifts upward slightly from negative gravity, within a box 1.6 blocks
        // wide around the player.
        capi.World.SpawnParticles(new ParticleEffectBuilder()
            .Count(count, count + 8)
            .Color(mainColor)
            .Position(origin.AddCopy(-0.8D, -0.2D, -0.8D), origin.AddCopy(0.8D, 1.0D, 0.8D))
            .Velocity(new Vec3f(-0.3f, -0.05f, -0.3f), new Vec3f(0.3f, 0.4f, 0.3f))
            .Life(1.2f)
            .Gravity(-0.05f)
            .Size(0.2f, 0.5f)
            .Quad()
            .Build());

        // Sparkle variant for continuous animation
        capi.World.SpawnParticles(new ParticleEffectBuilder()
            .Count(count / 2, count)
            .Color(palette.SparkColor)
            .Position(origin.AddCopy(-0.4D, 0.0D, -0.4D), origin.AddCopy(0.4D, 0.6D, 0.4D))
            .Velocity(new Vec3f(-0.15f, 0.05f, -0.15f), new Vec3f(0.15f, 0.3f, 0.15f))
            .Life(0.8f)
            .Gravity(0.0f)
            .Size(0.1f, 0.25f)
            .Quad()
            .Build());
      }
      catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseOpenAnimationGui] non-critical GUI operation failed: {0}", ex); }
    }
  }
}
