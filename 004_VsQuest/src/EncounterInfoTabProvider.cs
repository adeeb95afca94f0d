/*
 * Builds the content of an info tab for a quest-giver entity, describing the combat encounter tied
 * to it. BuildTabData gets the encounter system, resolves an encounter definition from the
 * entity's quest-giver behavior, and picks a localization prefix. It then assembles an about
 * section plus one of two layouts: the instanced one (difficulties, linked encounters) when the
 * definition has difficulties, or the ambient one (rotating modifier, challenges, active bosses or
 * rotation chain) otherwise. Most visible text is looked up through GetForPlayer, which returns
 * null when no translation is found, so each builder drops entries and whole sections whose text
 * is missing. A missing system, definition, prefix or section list makes BuildTabData return null
 * instead of an empty tab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Systems;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.Interfaces;

namespace VsQuest
{
    /// <summary>
    /// Custom tab provider for combat encounter information.
    /// Shows encounter info including bosses, challenges, difficulties and rotation.
    /// </summary>
    public class EncounterInfoTabProvider : ICustomTabProvider
    {
        /// <summary>
        /// Unique key for this tab type.
        /// </summary>
        public string Key => "trials";

        /// <summary>
        /// Builds tab data for the encounter info tab.
        /// </summary>
        public CustomTabData BuildTabData(ICoreServerAPI sapi, IServerPlayer player, long entityId)
        {
            if (sapi == null) return null;

            // The true argument to GetModSystem makes the lookup accept a subclass of
            // EncounterRunnerSystem; a null result means no tab is built.
            var encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (encounterSystem == null) return null;

            // Resolution can succeed even when the entity has no matching quest data, because
            // ResolveEncounterDefinition falls back to the first definition that has a
            // localization prefix.
            var encounterDef = ResolveEncounterDefinition(sapi, encounterSystem, entityId);
            if (encounterDef == null) return null;

            // Text is localized for the requesting player; when the player reports no language
            // code, the server's current locale is used instead.
            var langCode = player.LanguageCode ?? Lang.CurrentLocale;
            // Only the first registered combat module is consulted, and it may be null; the
            // ambient layout then skips the modifier section.
            var combatModule = Systems.Combat.CombatModuleRegistry.GetFirst();

            // All section builders receive this same langCode, so every entry in the tab is in one
            // language.
            return BuildInfoTab(sapi, langCode, combatModule, encounterSystem, encounterDef);
        }

        private static CustomTabData BuildInfoTab(
            ICoreServerAPI sapi,
            string langCode,
            ICombatQuestModule combatModule,
            EncounterRunnerSystem system,
            EncounterDefinition def)
        {
            // The prefix is the root of every language key in the tab, for example
            // "{prefix}-tab-info" and "{prefix}-about-text"; with no usable prefix nothing can be
            // looked up, so no tab is built.
            var infoPrefix = ResolveInfoPrefix(def, langCode);
            if (string.IsNullOrWhiteSpace(infoPrefix)) return null;

            var sections = new List<CustomTabSection>();

            // The about section comes first; the definition's descKey is passed as fallback text
            // when "{prefix}-about-text" has no translation.
            var aboutSection = BuildAboutSection(langCode, infoPrefix, def.descKey);
            if (aboutSection != null)
                sections.Add(aboutSection);

            // The layout choice rests only on difficulties: a definition with at least one
            // difficulty entry gets the instanced layout, while an absent or empty difficulties
            // map gets the ambient one.
            var modeSections = def.difficulties is { Count: > 0 }
                ? BuildInstancedInfoTab(langCode, system, def, infoPrefix)
                : BuildAmbientInfoTab(sapi, langCode, combatModule, system, def, infoPrefix);

            if (modeSections != null)
                sections.AddRange(modeSections);

            // Reached with zero sections when neither the about text nor any mode section
            // resolved, and the caller then gets null.
            if (sections.Count == 0) return null;

            return new CustomTabData
            {
                tabNameKey       = $"{infoPrefix}-tab-info",
                sections         = sections,
                decorPrefix      = infoPrefix
            };
        }

        /// <summary>
        /// Chooses the key prefix for the whole tab.
        /// </summary>
        private static string ResolveInfoPrefix(EncounterDefinition def, string langCode)
        {
            if (def == null) return null;
            // Without a mode the name-derived prefix wins: a nameKey "dom:arena-name" yields
            // "dom:arena", and LocalizationPrefix is used only when nameKey lacks the "-name"
            // suffix.
            if (!def.HasMode) return ResolvePrefixFromName(def) ?? def.LocalizationPrefix;

            var modePrefix = def.LocalizationPrefix;
            // With a mode, a prefix is accepted only if its "-tab-info" key actually translates,
            // so a mode prefix with no text falls through to the name-derived one.
            if (!string.IsNullOrWhiteSpace(modePrefix)
                && !string.IsNullOrWhiteSpace(GetForPlayer(langCode, $"{modePrefix}-tab-info")))
                return modePrefix;

            var basePrefix = ResolvePrefixFromName(def);
            if (!string.IsNullOrWhiteSpace(basePrefix)
                && !string.IsNullOrWhiteSpace(GetForPlayer(langCode, $"{basePrefix}-tab-info")))
                return basePrefix;

            // When neither prefix has a translated tab title, the mode prefix is still preferred
            // and the base prefix is used only if the mode prefix is null.
            return modePrefix ?? basePrefix;
        }

        private static List<CustomTabSection> BuildAmbientInfoTab(
            ICoreServerAPI sapi,
            string langCode,
            ICombatQuestModule combatModule,
            EncounterRunnerSystem system,
            EncounterDefinition def,
            string infoPrefix)
        {
            // Builds the ambient layout in a fixed order: how-it-works, current modifier,
            // challenges, then active bosses.
            var sections = new List<CustomTabSection>();

            // The definition may override which how-it-works topics appear; each key becomes a
            // "{prefix}-howitworks-{key}" lookup, and the defaults apply only when the override
            // list is absent or empty.
            var sectionKeys = def.infoTab?.howItWorksKeys?.Count > 0
                ? def.infoTab.howItWorksKeys.ToArray()
                : ["tiers", "solo", "challenges", "rewards", "rotation"];

            // Colors are matched to keys by position, so an override key list and its color list
            // are expected to line up index for index.
            var sectionColors = def.infoTab?.howItWorksColors?.Count > 0
                ? def.infoTab.howItWorksColors.ToArray()
                : ["#C58948", "#FCA5A5", "#A78BFA", "#FDE68A", "#9BC5E6"];

            var howItWorksSection = BuildHowItWorksSection(langCode, infoPrefix, sectionKeys, sectionColors);
            if (howItWorksSection != null)
                sections.Add(howItWorksSection);

            // The modifier section needs the combat module's rotation state, so it is only added
            // when a module is registered.
            if (combatModule != null)
            {
                var modifierSection = BuildModifierSection(langCode, combatModule, infoPrefix);
                if (modifierSection != null)
                    sections.Add(modifierSection);
            }

            var challengesSection = BuildChallengesSection(langCode, def, infoPrefix);
            if (challengesSection != null)
                sections.Add(challengesSection);

            // Needs the live world for the calendar when the rotation chain variant is chosen.
            var activeSection = BuildActiveBossesSection(sapi, langCode, system, def, infoPrefix);
            if (activeSection != null)
                sections.Add(activeSection);

            return sections;
        }

        private static List<CustomTabSection> BuildInstancedInfoTab(
            string langCode,
            EncounterRunnerSystem system,
            EncounterDefinition def,
            string infoPrefix)
        {
            // Builds the instanced layout: how-it-works, one entry per difficulty, then links to
            // related encounters.
            var sections = new List<CustomTabSection>();

            // Same override rule as the ambient layout, with defaults suited to difficulty-based
            // encounters.
            var sectionKeys = def.infoTab?.howItWorksKeys?.Count > 0
                ? def.infoTab.howItWorksKeys.ToArray()
                : ["difficulties", "participants", "rewards", "cooldown"];

            var sectionColors = def.infoTab?.howItWorksColors?.Count > 0
                ? def.infoTab.howItWorksColors.ToArray()
                : ["#C58948", "#FCA5A5", "#FDE68A", "#9BC5E6"];

            var howItWorksSection = BuildHowItWorksSection(langCode, infoPrefix, sectionKeys, sectionColors);
            if (howItWorksSection != null)
                sections.Add(howItWorksSection);

            var difficultiesSection = BuildDifficultiesSection(langCode, def, infoPrefix);
            if (difficultiesSection != null)
                sections.Add(difficultiesSection);

            // The linked section is only attempted when the definition lists at least one linked
            // encounter id.
            if (def.infoTab?.linkedEncounters is { Count: > 0 })
            {
                var linkedSection = BuildLinkedEncountersSection(langCode, system, def, infoPrefix);
                if (linkedSection != null)
                    sections.Add(linkedSection);
            }

            return sections;
        }

        /// <summary>
        /// Finds the encounter definition to describe for a given entity by trying several links in
        /// order.
        /// </summary>
        private static EncounterDefinition ResolveEncounterDefinition(
            ICoreServerAPI sapi,
            EncounterRunnerSystem system,
            long entityId)
        {
            // A non-positive entity id returns null at once, before the fallback scan at the end
            // of the method.
            if (sapi?.World == null || entityId <= 0) return null;

            var entity = sapi.World.GetEntityById(entityId);
            var behavior = entity?.GetBehavior<EntityBehaviorQuestGiver>();
            if (behavior != null)
            {
                // An explicit info encounter id on the quest-giver wins; if it names no known
                // definition, the quest-based lookups below still run.
                if (!string.IsNullOrWhiteSpace(behavior.InfoEncounterId))
                {
                    var def = system.GetDefinition(behavior.InfoEncounterId);
                    if (def != null) return def;
                }

                // Quest ids from both lists are merged case-insensitively, so an id listed twice
                // or in different casing is looked up once.
                var questIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var q in behavior.QuestIds) if (!string.IsNullOrWhiteSpace(q)) questIds.Add(q);
                foreach (var q in behavior.AlwaysQuestIds) if (!string.IsNullOrWhiteSpace(q)) questIds.Add(q);

                foreach (var questId in questIds)
                {
                    // The first quest id that maps to an encounter decides the result; HashSet
                    // enumeration order is not the order of the behavior's lists.
                    var def = system.FindDefinitionByQuestId(questId);
                    if (def != null) return def;
                }

                // As a last entity-based link, a definition whose progression uses the same
                // reputation NPC key, compared case-insensitively, is chosen.
                var repKey = behavior.ReputationNpcId;
                if (!string.IsNullOrWhiteSpace(repKey))
                {
                    foreach (var d in system.GetDefinitions())
                    {
                        if (d?.mode?.progression == null) continue;
                        if (string.Equals(d.mode.progression.npcReputationKey, repKey, StringComparison.OrdinalIgnoreCase))
                            return d;
                    }
                }
            }

            // Reached when the entity is missing, has no quest-giver behavior, or none of its
            // links matched: the first definition with a non-blank LocalizationPrefix is returned.
            foreach (var d in system.GetDefinitions())
            {
                if (!string.IsNullOrWhiteSpace(d?.LocalizationPrefix)) return d;
            }

            return null;
        }

        /// <summary>
        /// Builds the single-entry introduction section, or null when neither the about key nor the
        /// fallback key yields text.
        /// </summary>
        private static CustomTabSection BuildAboutSection(string langCode, string infoPrefix, string descKeyFallback = null)
        {
            var aboutText = GetForPlayer(langCode, $"{infoPrefix}-about-text");
            if (string.IsNullOrWhiteSpace(aboutText) && !string.IsNullOrWhiteSpace(descKeyFallback))
                aboutText = GetForPlayer(langCode, descKeyFallback);
            if (string.IsNullOrWhiteSpace(aboutText)) return null;

            // The about entry has no name, so it renders as a plain paragraph under the section
            // title.
            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-about-section-title"),
                introKey = null,
                entries  = new List<CustomTabEntry>
                {
                    new CustomTabEntry { nameKey = null, descKey = "<font size=\"14\" color=\"#C4B5FD\">" + aboutText + "</font>", isActive = false }
                }
            };
        }

        /// <summary>
        /// Builds one entry per how-it-works topic, looking up "{prefix}-howitworks-{key}" for the
        /// body and the same key plus "-title" for the entry name.
        /// </summary>
        private static CustomTabSection BuildHowItWorksSection(string langCode, string infoPrefix, string[] sectionKeys, string[] sectionColors)
        {
            if (sectionKeys == null || sectionKeys.Length == 0) return null;

            var entries = new List<CustomTabEntry>();
            for (int i = 0; i < sectionKeys.Length; i++)
            {
                var sectionText = GetForPlayer(langCode, $"{infoPrefix}-howitworks-{sectionKeys[i]}");
                // Topics without translated text are skipped but keep their index, so the colors
                // of later topics do not shift.
                if (string.IsNullOrWhiteSpace(sectionText)) continue;

                // Keys beyond the end of the color list use the default color; with three keys and
                // two colors, the third entry gets that default.
                var color = i < (sectionColors?.Length ?? 0) ? sectionColors[i] : "#C58948";

                entries.Add(new CustomTabEntry
                {
                    nameKey  = GetForPlayer(langCode, $"{infoPrefix}-howitworks-{sectionKeys[i]}-title"),
                    descKey  = $"<font size=\"14\" color=\"{color}\">{sectionText}</font>",
                    isActive = false
                });
            }
            // A section whose topics all lack text is dropped entirely.
            if (entries.Count == 0) return null;

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-howitworks-section-title"),
                introKey = GetForPlayer(langCode, $"{infoPrefix}-howitworks-section-intro"),
                entries  = entries
            };
        }

        /// <summary>
        /// Lists each difficulty with its name, a line of wave and time figures, and its
        /// description.
        /// </summary>
        private static CustomTabSection BuildDifficultiesSection(string langCode, EncounterDefinition def, string infoPrefix)
        {
            if (def?.difficulties is not { Count: > 0 }) return null;

            var entries = new List<CustomTabEntry>();
            foreach (var kvp in def.difficulties)
            {
                var diff = kvp.Value;
                if (diff == null) continue;

                // The difficulty's dictionary key is the fallback name, used when nameKey is blank
                // or has no translation.
                var nameText = !string.IsNullOrWhiteSpace(diff.nameKey)
                    ? GetForPlayer(langCode, diff.nameKey) ?? kvp.Key
                    : kvp.Key;

                var descText = !string.IsNullOrWhiteSpace(diff.descKey)
                    ? GetForPlayer(langCode, diff.descKey)
                    : null;

                // A difficulty is skipped only when both its name and description end up blank.
                if (string.IsNullOrWhiteSpace(nameText) && string.IsNullOrWhiteSpace(descText))
                    continue;

                var detailBuilder = new StringBuilder();
                var chipParts = new List<string>();
                // The localized text receives the number as a format argument; without a
                // translation a literal fallback is used, e.g. waveCount 3 and timeLimitMinutes 10
                // give "3 waves — 10 min".
                if (diff.waveCount   > 0) chipParts.Add(GetForPlayer(langCode, "brinevan:encounter-waves",   diff.waveCount)   ?? $"{diff.waveCount} waves");
                if (diff.timeLimitMinutes > 0d) chipParts.Add(GetForPlayer(langCode, "brinevan:encounter-minutes", diff.timeLimitMinutes) ?? $"{diff.timeLimitMinutes} min");

                // The figures line is only written when at least one figure is positive, so a
                // difficulty with neither shows only its description.
                if (chipParts.Count > 0)
                    detailBuilder.Append($"<font size=\"12\" color=\"#9BC5E6\">{string.Join(" — ", chipParts)}</font>");

                if (!string.IsNullOrWhiteSpace(descText))
                {
                    // A newline separates the figures line from the description only when both are
                    // present.
                    if (detailBuilder.Length > 0) detailBuilder.Append("\n");
                    detailBuilder.Append($"<font size=\"13\" color=\"#8F806A\">{descText}</font>");
                }

                entries.Add(new CustomTabEntry
                {
                    nameKey  = nameText,
                    descKey  = detailBuilder.Length > 0 ? detailBuilder.ToString() : null,
                    isActive = false
                });
            }

            if (entries.Count == 0) return null;

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-difficulties-section-title"),
                introKey = GetForPlayer(langCode, $"{infoPrefix}-difficulties-section-intro"),
                entries  = entries
            };
        }

        /// <summary>
        /// Lists other encounters named by the definition's linkedEncounters, showing their names
        /// and descriptions.
        /// </summary>
        private static CustomTabSection BuildLinkedEncountersSection(
            string langCode,
            EncounterRunnerSystem system,
            EncounterDefinition def,
            string infoPrefix)
        {
            if (def?.infoTab?.linkedEncounters is not { Count: > 0 }) return null;

            var entries = new List<CustomTabEntry>();
            foreach (var linkedId in def.infoTab.linkedEncounters)
            {
                if (string.IsNullOrWhiteSpace(linkedId)) continue;

                // An id that matches no definition is still listed, using the raw id as its name
                // and with no description.
                var linked = system?.GetDefinition(linkedId);

                // The raw id is also the name when the linked definition has a name key but no
                // translation for it.
                var linkedName = linked != null && !string.IsNullOrWhiteSpace(linked.nameKey)
                    ? GetForPlayer(langCode, linked.nameKey) ?? linkedId
                    : linkedId;

                var linkedDesc = linked != null && !string.IsNullOrWhiteSpace(linked.descKey)
                    ? GetForPlayer(langCode, linked.descKey)
                    : null;

                if (string.IsNullOrWhiteSpace(linkedName) && string.IsNullOrWhiteSpace(linkedDesc))
                    continue;

                entries.Add(new CustomTabEntry
                {
                    nameKey  = linkedName,
                    descKey  = !string.IsNullOrWhiteSpace(linkedDesc) ? $"<font size=\"13\" color=\"#8F806A\">{linkedDesc}</font>" : null,
                    isActive = false
                });
            }

            if (entries.Count == 0) return null;

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-linked-section-title"),
                introKey = GetForPlayer(langCode, $"{infoPrefix}-linked-section-intro"),
                entries  = entries
            };
        }

        /// <summary>
        /// Combines fixed rule texts about how challenges work with one entry per challenge type
        /// found on the definition's boss tiers.
        /// </summary>
        private static CustomTabSection BuildChallengesSection(
            string langCode, EncounterDefinition def, string infoPrefix)
        {
            var entries = new List<CustomTabEntry>();

            var ruleKeys   = new[] { "roll-system", "fixed", "rolled" };
            var ruleColors = new[] { "#A78BFA",     "#C58948", "#FCA5A5" };
            // The three rule keys pair by index with the three colors, and rules without
            // translated text are skipped.
            for (int i = 0; i < ruleKeys.Length; i++)
            {
                var ruleText = GetForPlayer(langCode, $"{infoPrefix}-challenges-{ruleKeys[i]}");
                if (string.IsNullOrWhiteSpace(ruleText)) continue;

                entries.Add(new CustomTabEntry
                {
                    nameKey  = GetForPlayer(langCode, $"{infoPrefix}-challenges-{ruleKeys[i]}-title"),
                    descKey  = $"<font size=\"14\" color=\"{ruleColors[i]}\">{ruleText}</font>",
                    isActive = false
                });
            }

            var challengeTypes = CollectChallengeTypes(def);
            // Each distinct challenge type gets an entry only if "{prefix}-challenges-{type}-desc"
            // translates.
            foreach (var challengeType in challengeTypes)
            {
                var descKey = $"{infoPrefix}-challenges-{challengeType}-desc";
                var desc    = GetForPlayer(langCode, descKey);
                // GetForPlayer returns a key with no colon unchanged, so comparing against the key
                // drops an untranslated description when the prefix has no domain.
                if (string.IsNullOrWhiteSpace(desc) || desc == descKey) continue;

                var titleKey = $"{infoPrefix}-challenges-{challengeType}-title";
                var title = GetForPlayer(langCode, titleKey);
                // For the same reason a title equal to its key is replaced by the raw challenge
                // type.
                if (title == titleKey) title = challengeType;

                entries.Add(new CustomTabEntry
                {
                    nameKey  = title,
                    descKey  = $"<font size=\"13\" color=\"#8F806A\">{desc}</font>",
                    isActive = false
                });
            }

            if (entries.Count == 0) return null;

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-challenges-section-title"),
                introKey = GetForPlayer(langCode, $"{infoPrefix}-challenges-section-intro"),
                entries  = entries
            };
        }

        /// <summary>
        /// Shows the combat module's active modifier with the time until it rotates, as a single
        /// highlighted entry.
        /// </summary>
        private static CustomTabSection BuildModifierSection(
            string langCode, ICombatQuestModule combatModule, string infoPrefix)
        {
            string modifierKey = combatModule.GetActiveModifierNameKey();
            double hoursUntilRotation = combatModule.GetHoursUntilRotation();
            // Hours are converted to days and rounded to one decimal, e.g. 36 hours gives 1.5
            // days.
            double modifierDaysRounded = Math.Round(hoursUntilRotation / 24.0, 1);

            // With no active modifier key there is nothing to show, so the section is dropped.
            if (string.IsNullOrWhiteSpace(modifierKey)) return null;

            var entries = new List<CustomTabEntry>();
            var modifierName = GetForPlayer(langCode, modifierKey);
            if (string.IsNullOrWhiteSpace(modifierName))
                modifierName = modifierKey.Split(':').LastOrDefault() ?? modifierKey;
            // The localized label receives the rounded day count as its format argument; otherwise
            // a plain "{days} days" text is used.
            var modifierLabel = GetForPlayer(langCode, $"{infoPrefix}-modifier-rotation-in", modifierDaysRounded) ?? $"{modifierDaysRounded} days";
            var modifierText = $"<font size=\"15\" color=\"#FDE68A\">{modifierName}</font>\n<font size=\"12\" color=\"#9BC5E6\">{modifierLabel}</font>";

            entries.Add(new CustomTabEntry
            {
                nameKey  = null,
                descKey  = modifierText,
                isActive = true
            });

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-modifier-section-title"),
                introKey = null,
                entries  = entries
            };
        }

        /// <summary>
        /// Adds an "Active bosses" section showing which bosses are currently active in rotation.
        /// Without tier names and with several bosses, shows the full rotation chain instead.
        /// </summary>
        private static CustomTabSection BuildActiveBossesSection(
            ICoreServerAPI sapi,
            string langCode,
            EncounterRunnerSystem system,
            EncounterDefinition def,
            string infoPrefix)
        {
            // Only definitions that list bosses get this section.
            if (def?.mode?.bosses is not { Count: > 0 }) return null;

            var activeKeys = GetActiveBossKeysForDefinition(system, def);
            // An empty active list, for example from a zero activeBossCount and no live rotation,
            // drops the section.
            if (activeKeys == null || activeKeys.Count == 0) return null;

            bool hasTierNames = def.tierNameKeys != null && def.tierNameKeys.Count > 0;
            // With no tier names and more than one boss, a rotation chain across all bosses is
            // shown instead of per-tier entries.
            if (!hasTierNames && def.mode.bosses.Count > 1)
                return BuildRotationChainSection(sapi, langCode, system, def, infoPrefix, activeKeys);

            var entries = new List<CustomTabEntry>();
            for (int i = 0; i < activeKeys.Count; i++)
            {
                var bossKey = activeKeys[i];

                // Active keys are matched to the definition's bosses case-insensitively; a key
                // with no matching boss entry is skipped.
                var bossEntry = def.mode.bosses.Find(b => string.Equals(b?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase));
                if (bossEntry == null) continue;

                // The boss name falls back to the last colon segment of its key when nameKey is
                // blank or untranslated.
                var bossName = !string.IsNullOrWhiteSpace(bossEntry.nameKey)
                    ? GetForPlayer(langCode, bossEntry.nameKey) ?? ExtractBossName(bossKey)
                    : ExtractBossName(bossKey);

                string tierLabel;
                string descText;
                if (hasTierNames)
                {
                    // Tiers follow the position in the active key list, so the first active boss
                    // is tier 1; a skipped key still uses up its tier number.
                    int tier   = i + 1;
                    tierLabel = GetTierName(langCode, def, tier, infoPrefix);
                    var descSb = new StringBuilder();
                    descSb.AppendLine($"<font size=\"14\" color=\"#C58948\">{bossName}</font>");
                    var descKey = $"{infoPrefix}-tier{tier}-desc";
                    var desc    = GetForPlayer(langCode, descKey);
                    // The tier description is added only when it translates, and TrimEnd removes
                    // the trailing newline from the last AppendLine.
                    if (!string.IsNullOrWhiteSpace(desc) && desc != descKey)
                        descSb.AppendLine($"<font size=\"13\" color=\"#8F806A\">{desc}</font>");
                    descText = descSb.ToString().TrimEnd();
                }
                else
                {
                    // Without tier names, the entry name is just the boss name and there is no
                    // body text.
                    tierLabel = bossName;
                    descText  = null;
                }

                entries.Add(new CustomTabEntry
                {
                    nameKey  = tierLabel,
                    descKey  = descText,
                    isActive = false
                });
            }

            if (entries.Count == 0) return null;

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-active-section-title"),
                introKey = GetForPlayer(langCode, $"{infoPrefix}-active-section-intro"),
                entries  = entries
            };
        }

        /// <summary>
        /// Shows the full rotation order as a "showcase" using BossRotationSystem state:
        /// all bosses in the rotation are listed; the currently active ones are highlighted,
        /// upcoming ones are dimmed, and the time until next rotation is shown.
        /// Uses the live BossRotationSystem if available, falls back to the definition.
        /// </summary>
        private static CustomTabSection BuildRotationChainSection(
            ICoreServerAPI sapi,
            string langCode,
            EncounterRunnerSystem system,
            EncounterDefinition def,
            string infoPrefix,
            List<string> activeKeys)
        {
            // The orchestrator for this encounter holds the live rotation; it is null when no
            // ambient run exists for this encounter id.
            var orchestrator = system?.GetAmbientOrchestrator(def.encounterId);

            // Live rotation order is preferred; the definition's boss order is used when there is
            // no live rotation or it has no entries.
            var allRotationKeys = orchestrator?.RotationSystem?.AllEntries
                                      ?.Select(e => e.Key)
                                      .ToList();
            if (allRotationKeys == null || allRotationKeys.Count == 0)
                allRotationKeys = def.mode.bosses
                                      .Select(b => b.bossKey)
                                      .ToList();

            var chainParts = new List<string>();
            foreach (var key in allRotationKeys)
            {
                var bossEntry = def.mode.bosses
                    .Find(b => string.Equals(b?.bossKey, key, StringComparison.OrdinalIgnoreCase));
                // Keys missing from the definition still appear, named by their last colon
                // segment.
                var name = !string.IsNullOrWhiteSpace(bossEntry?.nameKey)
                    ? GetForPlayer(langCode, bossEntry.nameKey) ?? ExtractBossName(key)
                    : ExtractBossName(key);

                // Active bosses are drawn larger and in bold, and the others dimmed, so the
                // current position in the rotation stands out.
                var isActive = activeKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                chainParts.Add(isActive
                    ? $"<font size=\"15\" color=\"#FDE68A\"><strong>{name}</strong></font>"
                    : $"<font size=\"13\" color=\"#6B6355\">{name}</font>");
            }

            var chainSb = new StringBuilder();
            // Names are joined with an arrow in rotation order, e.g. three bosses yield "A → B →
            // C".
            chainSb.Append(string.Join(" <font color=\"#8F806A\">→</font> ", chainParts));

            // Both times are in in-game calendar hours; with no live rotation the next time is 0
            // and the countdown line is left out.
            double next = orchestrator?.RotationSystem?.GetNextRotationTime() ?? 0;
            double now  = sapi?.World?.Calendar?.TotalHours ?? 0;
            if (next > now)
            {
                var hoursPerDay = sapi?.World?.Calendar?.HoursPerDay ?? 24f;
                // Remaining time is rounded up to whole in-game days and never shown below one,
                // e.g. 30 hours left with 24 hours per day gives 2 days.
                int days     = Math.Max(1, (int)Math.Ceiling((next - now) / (double)hoursPerDay));
                var daysLabel = GetForPlayer(langCode, $"{infoPrefix}-rotation-next-in", days) ?? $"{days} d";
                chainSb.Append($"\n<font size=\"12\" color=\"#9BC5E6\">{daysLabel}</font>");
            }

            return new CustomTabSection
            {
                titleKey = GetForPlayer(langCode, $"{infoPrefix}-active-section-title"),
                introKey = GetForPlayer(langCode, $"{infoPrefix}-active-section-intro"),
                entries  = new List<CustomTabEntry>
                {
                    new CustomTabEntry
                    {
                        // The chain is a single unnamed entry marked active, so it renders as one
                        // highlighted block.
                        nameKey  = null,
                        descKey  = chainSb.ToString(),
                        isActive = true
                    }
                }
            };
        }

        /// <summary>
        /// Gets the currently active boss keys from the BossRotationSystem if available.
        /// Falls back to the first <c>activeBossCount</c> entries in the definition.
        /// </summary>
        private static List<string> GetActiveBossKeysForDefinition(
            EncounterRunnerSystem system,
            EncounterDefinition def)
        {
            // An empty list means no active bosses, which makes the active section return null.
            if (def == null) return new List<string>();

            var orchestrator = system?.GetAmbientOrchestrator(def.encounterId);

            var liveKeys = orchestrator?.RotationSystem?.GetActiveKeys();
            // Live rotation keys take priority over the definition whenever the rotation reports
            // any.
            if (liveKeys is { Count: > 0 }) return liveKeys;

            var result = new List<string>();
            if (def.mode?.bosses == null) return result;

            // Without a live rotation the first activeBossCount bosses in definition order count
            // as active, capped at the list size: activeBossCount 2 with five bosses gives the
            // first two.
            int count = Math.Min(def.mode.activeBossCount, def.mode.bosses.Count);
            for (int i = 0; i < count; i++)
                result.Add(def.mode.bosses[i].bossKey);

            return result;
        }

        /// <summary>
        /// Resolves the display name for a tier by its 1-based index.
        /// Checks explicit tierNameKeys first, then falls back to {prefix}-tier{N}-name.
        /// </summary>
        private static string GetTierName(string langCode, EncounterDefinition def, int tier, string infoPrefix)
        {
            string explicitKey = null;
            // tierNameKeys is keyed by the tier number as text, so tier 1 looks up "1"; a missing
            // map or entry falls back to the prefix-based key.
            def.tierNameKeys?.TryGetValue(tier.ToString(), out explicitKey);
            var key = string.IsNullOrWhiteSpace(explicitKey) ? $"{infoPrefix}-tier{tier}-name" : explicitKey;
            var localized = GetForPlayer(langCode, key);
            // When neither key translates, a fixed English label such as "Tier 2" is returned.
            return !string.IsNullOrWhiteSpace(localized) ? localized : $"Tier {tier}";
        }

        /// <summary>
        /// Localizes a challenge description for one condition, passing the condition's threshold
        /// as the format argument its type calls for.
        /// </summary>
        private static string ResolveChallengeDesc(
            string langCode, EncounterChallengeCondition ch, string challengeKey)
        {
            // The type is matched case-insensitively; unknown or null types get the plain text
            // without arguments.
            switch (ch.type?.ToLowerInvariant())
            {
                case "speedkill":
                    return GetForPlayer(langCode, challengeKey, ch.thresholdMinutes);
                case "lowgear":
                {
                    var mainDesc = GetForPlayer(langCode, challengeKey, ch.maxArmorTier);
                    // For the low-gear type, an optional extra line for the specific armor tier is
                    // appended under the main text when it translates.
                    var allowedKey = $"{challengeKey}-allowed-{ch.maxArmorTier}";
                    var allowed = GetForPlayer(langCode, allowedKey);
                    return !string.IsNullOrWhiteSpace(allowed) && allowed != allowedKey
                        ? mainDesc + "\n" + allowed
                        : mainDesc;
                }
                case "lowmaxhp":
                    return GetForPlayer(langCode, challengeKey,
                        GetFloatParam(ch.parameters, "maxHpThreshold", 0f));
                case "underhp":
                    return GetForPlayer(langCode, challengeKey,
                        GetFloatParam(ch.parameters, "hpThreshold", 0f));
                case "minimalhits":
                    return GetForPlayer(langCode, challengeKey,
                        GetIntParam(ch.parameters, "maxHits", 0));
                default:
                    return GetForPlayer(langCode, challengeKey);
            }
        }

        /// <summary>
        /// Gathers the distinct challenge types over every tier of every boss; the set ignores
        /// case, so "SpeedKill" and "speedkill" count once.
        /// </summary>
        private static HashSet<string> CollectChallengeTypes(EncounterDefinition def)
        {
            var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (def?.mode?.bosses is not { } bosses) return types;

            foreach (var boss in bosses)
            {
                if (boss?.tierSet?.tiers is not { } tiers) continue;
                foreach (var tier in tiers)
                {
                    if (tier.Value?.challenges == null) continue;
                    foreach (var ch in tier.Value.challenges)
                        if (!string.IsNullOrWhiteSpace(ch?.type))
                            types.Add(ch.type);
                }
            }

            return types;
        }

        /// <summary>
        /// Reads a float parameter, returning the default when the map is null, the key is missing
        /// or the text does not parse.
        /// </summary>
        private static float GetFloatParam(
            Dictionary<string, string> parameters, string key, float defaultValue = 0f)
        {
            if (parameters == null || string.IsNullOrWhiteSpace(key)) return defaultValue;
            // Parsing uses the invariant culture, so "0.5" reads the same whatever the server's
            // locale.
            if (parameters.TryGetValue(key, out var str) &&
                float.TryParse(str,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed))
                return parsed;
            return defaultValue;
        }

        /// <summary>
        /// Integer counterpart of GetFloatParam, with the same defaults and culture rules.
        /// </summary>
        private static int GetIntParam(
            Dictionary<string, string> parameters, string key, int defaultValue = 0)
        {
            if (parameters == null || string.IsNullOrWhiteSpace(key)) return defaultValue;
            if (parameters.TryGetValue(key, out var str) &&
                int.TryParse(str,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed))
                return parsed;
            return defaultValue;
        }

        /// <summary>
        /// Extracts a short display name from a bossKey like "EntityType:name".
        /// Uses the last segment after the final colon.
        /// </summary>
        private static string ExtractBossName(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return null;
            var parts = bossKey.Split(':');
            // Any key with a colon yields its last segment, so "a:b:c" gives "c"; a key without a
            // colon is returned whole.
            return parts.Length >= 2 ? parts[^1] : bossKey;
        }

        /// <summary>
        /// Central lookup for all tab text: null means no translation was found, and callers depend
        /// on that to drop entries.
        /// </summary>
        private static string GetForPlayer(string langCode, string key, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(key)) return key;
            // A key with no domain colon is treated as literal text and returned unchanged, which
            // is why some callers compare the result against the key.
            if (key.IndexOf(':') < 0) return key;

            // The nested localization source is checked first; its hit is returned even without a
            // flat entry.
            var nested = LocalizationUtils.GetFromNested(key, langCode);
            if (nested != null)
            {
                if (args is { Length: > 0 })
                {
                    // A format string that does not match the arguments is logged, and the
                    // unformatted text is returned.
                    try { nested = string.Format(nested, args); }
                    catch (Exception ex) { QuestLog.Swallow(ex, "bosses/boss-combat", "[EncounterInfoTabProvider]"); }
                }
                return nested;
            }

            var flat = LocalizationUtils.GetL(langCode, key, args);
            // An empty result or one that just echoes the key, ignoring case, counts as a missing
            // translation.
            if (string.IsNullOrWhiteSpace(flat) || string.Equals(flat, key, StringComparison.OrdinalIgnoreCase)) return null;

            // A result that still starts with the key's domain prefix (for example
            // "brinevan:...") is treated as an untranslated key and reported as missing.
            var domainPrefix = (key.Split(':')[0]) ?? "";
            if (!string.IsNullOrWhiteSpace(domainPrefix) && flat.StartsWith(domainPrefix + ":", StringComparison.OrdinalIgnoreCase)) return null;

            return flat;
        }

        /// <summary>
        /// Derives a key prefix from the encounter's name key by stripping a trailing "-name",
        /// ignoring case; other name keys give null.
        /// </summary>
        private static string ResolvePrefixFromName(EncounterDefinition def)
        {
            if (string.IsNullOrWhiteSpace(def.nameKey)) return null;
            const string suffix = "-name";
            if (def.nameKey.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return def.nameKey.Substring(0, def.nameKey.Length - suffix.Length);
            return null;
        }
    }
}
