/*
 * Checks quest and encounter JSON content for authoring mistakes and collects every finding as an
 * issue carrying file, severity, code and message. The folder path takes the folder name as the
 * domain and builds indexes of lang keys and of entity, block and item codes. It then parses and
 * validates all quests, and passes the resulting quest-id set into encounter validation. The
 * loaded path takes already parsed quests and encounter objects, derives each domain from the id
 * prefix, and passes null indexes, so code-existence and localization checks become no-ops. Every
 * check appends to one shared issue list, and an empty id set in the options turns off the
 * matching unknown-id check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsQuest
{
    /// <summary>
    /// QuestPack bundle validator + shared per-object validation logic.
    ///
    /// Quest and encounter packs are pure JSON. This validator reports authoring mistakes — unknown
    /// objective or action ids, unresolved references, miswired predecessors, missing lang keys —
    /// as errors and warnings.
    ///
    /// It is deliberately tolerant: anything referenced by another pack can't be resolved from a
    /// single folder, so cross-pack references are reported as warnings, never errors.
    ///
    /// Both entry points (ValidatePack for a pack folder, ValidateLoaded for already parsed content)
    /// call the SAME per-object routines (ValidateQuestObject / ValidateEncounterJson).
    /// </summary>
    public static class QuestPackValidator
    {
        /// <summary>
        /// Validates one asset domain directory.
        /// Returns issues; never throws on bad pack content (only on filesystem errors).
        /// </summary>
        public static List<QuestPackIssue> ValidatePack(string assetsDomainDir, QuestPackValidatorOptions options = null)
        {
            var issues = new List<QuestPackIssue>();
            // A null options argument becomes a default instance, so every later check can read
            // opts without null tests.
            var opts = options ?? new QuestPackValidatorOptions();

            // A missing or blank path yields exactly one P001 error and stops; the File field
            // falls back to an empty string when the path is null.
            if (string.IsNullOrWhiteSpace(assetsDomainDir) || !Directory.Exists(assetsDomainDir))
            {
                issues.Add(new QuestPackIssue { File = assetsDomainDir ?? "", Severity = QuestPackSeverity.Error, Code = "P001", Message = "Pack assets directory not found" });
                return issues;
            }

            // The domain is the last path segment, e.g. "assets/mypack" gives "mypack". It is
            // compared case-insensitively with id prefixes to decide which references belong to
            // this pack and can be verified.
            var domain = new DirectoryInfo(assetsDomainDir).Name;

            // Localization keys for the configured locales (domain:-prefixed forms are counted too).
            var langKeys = opts.CheckLocalization ? LoadLangKeys(assetsDomainDir, domain, opts.Locales) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Entity codes declared anywhere in this pack (for same-domain reference checks).
            var entityCodes = LoadAssetCodes(Path.Combine(assetsDomainDir, "entities"));
            // Block codes only feed the encounter activationBlock check, item codes only the quest
            // reward check, and entity codes the objective validCodes check.
            var blockCodes = LoadAssetCodes(Path.Combine(assetsDomainDir, "blocktypes"));
            var itemCodes = LoadAssetCodes(Path.Combine(assetsDomainDir, "itemtypes"));

            // Quests must be validated first because the returned id set is what lets encounter
            // hooks recognise a first token as a quest id.
            var questIds = ValidateQuests(assetsDomainDir, domain, opts, langKeys, entityCodes, itemCodes, issues);
            ValidateEncounters(assetsDomainDir, domain, opts, langKeys, blockCodes, questIds, issues);
            return issues;
        }

        /// <summary>
        /// Validates quests/encounters ALREADY PARSED by the game's own loaders. Domains are taken
        /// from the ids themselves and only the quests/encounters actually passed in are checked.
        /// Runs the SAME ValidateQuestObject/ValidateEncounterJson rules as ValidatePack.
        /// </summary>
        public static List<QuestPackIssue> ValidateLoaded(IEnumerable<Quest> quests, IEnumerable<JObject> encounters, QuestPackValidatorOptions options = null)
        {
            var issues = new List<QuestPackIssue>();
            // Same null-options fallback as the folder path.
            var opts = options ?? new QuestPackValidatorOptions();

            // Known ids = everything passed in (covers predecessor/hook cross-pack refs).
            var allIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This first pass fills allIds before any quest is validated, so a predecessor that
            // appears later in the sequence still resolves. Null entries are skipped here and
            // return early during validation.
            foreach (var q in quests ?? Enumerable.Empty<Quest>())
            {
                if (q == null) continue;
                if (string.IsNullOrWhiteSpace(q.id))
                {
                    issues.Add(Issue("(loaded)", QuestPackSeverity.Error, "Q002", "Quest is missing 'id'"));
                }
                else if (!allIds.Add(q.id))
                {
                    // When ids repeat, the first one wins the set; both quests are still validated
                    // by the next loop.
                    issues.Add(Issue("(loaded)", QuestPackSeverity.Error, "Q004", "Duplicate quest id '" + q.id + "' in the loaded registry"));
                }
            }

            foreach (var q in quests ?? Enumerable.Empty<Quest>())
            {
                // The domain is the text before the first colon, so "pack:intro" gives "pack" and
                // an id without a colon uses the whole id. A null quest gives "", and
                // ValidateQuestObject returns at once because the id is missing.
                var domain = q?.id?.Split(':')[0] ?? "";
                // Passing null for the entity, item and lang sets makes those checks run against
                // empty sets, which each treat as "corpus unavailable" and skip.
                ValidateQuestObject(q, "(loaded)", domain, opts, allIds, null, null, null, issues);
            }

            // The filtered list is materialised because it is walked twice: once for per-encounter
            // rules and once for the prefix-collision scan.
            var encList = (encounters ?? Enumerable.Empty<JObject>()).Where(e => e != null).ToList();
            foreach (var e in encList)
            {
                var domain = e.Value<string>("encounterId")?.Split(':')[0] ?? "";
                // Null langKeys and blockCodes skip the activationBlock existence and localization
                // checks. Hooks are matched against every quest id passed in, not only one pack's
                // ids.
                ValidateEncounterJson(e, "(loaded)", domain, opts, null, null, allIds, issues);
            }

            // Cross-encounter watchedAttributePrefix sharing.
            CheckAttrPrefixCollisions(encList, "(loaded)", issues);
            // Issues come back in the order found: quest issues first, then encounter issues, then
            // prefix collisions.
            return issues;
        }

        // ----------------------------------------------------------------- Quests

        private static HashSet<string> ValidateQuests(string domainDir, string domain, QuestPackValidatorOptions opts,
                                                        HashSet<string> langKeys, HashSet<string> entityCodes,
                                                        HashSet<string> itemCodes, List<QuestPackIssue> issues)
        {
            // Quest sources are every *.json under config/quests at any depth, plus the two
            // single-file locations checked below.
            var questFiles = new List<string>();
            var perQuestDir = Path.Combine(domainDir, "config", "quests");
            if (Directory.Exists(perQuestDir)) questFiles.AddRange(Directory.GetFiles(perQuestDir, "*.json", SearchOption.AllDirectories));
            foreach (var rel in new[] { "config/quests.json", "config/quest.json" })
            {
                // The relative path is written with '/' and converted to the platform separator
                // before combining.
                var p = Path.Combine(domainDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(p)) questFiles.Add(p);
            }

            // Remembers the file that first defined each id so a duplicate message can point back
            // to it.
            var idToFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var allIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // All parsed quests are kept, including ones without an id; ValidateQuestObject
            // returns early for those, so they only produce the Q002 reported here.
            var parsedQuests = new List<(Quest Quest, string File)>();

            foreach (var file in questFiles)
            {
                // ParseQuestFile yields one entry per quest in the file, or a single entry
                // carrying the error when the file can't be read or parsed.
                foreach (var (q, parseError) in ParseQuestFile(file))
                {
                    if (parseError != null)
                    {
                        issues.Add(Issue(file, QuestPackSeverity.Error, "Q001", "JSON parse error: " + parseError));
                        continue;
                    }
                    parsedQuests.Add((q, file));
                    if (string.IsNullOrWhiteSpace(q?.id))
                    {
                        issues.Add(Issue(file, QuestPackSeverity.Error, "Q002", "Quest is missing 'id'"));
                        continue;
                    }
                    // A missing domain prefix is only a warning; the quest is still indexed and
                    // validated normally.
                    if (!q.id.Contains(':')) issues.Add(Issue(file, QuestPackSeverity.Warning, "Q003", "Quest id '" + q.id + "' has no 'domain:' prefix"));

                    // Example: "pack:intro" defined in a.json and again in b.json gives Q004 on
                    // b.json naming a.json; the id map keeps a.json.
                    if (idToFile.TryGetValue(q.id, out var firstFile))
                        issues.Add(Issue(file, QuestPackSeverity.Error, "Q004", $"Duplicate quest id '{q.id}' (first defined in {firstFile})"));
                    else
                        idToFile[q.id] = file;
                    allIds.Add(q.id);
                }
            }

            // Validation runs only after every file is parsed, so predecessors defined in later
            // files are already in allIds.
            foreach (var (q, file) in parsedQuests)
                ValidateQuestObject(q, file, domain, opts, allIds, entityCodes, itemCodes, langKeys, issues);
            // The returned set is the pack's quest ids, used by ValidateEncounters to accept hook
            // tokens that name a quest.
            return allIds;
        }

        /// <summary>
        /// THE per-quest rule set, shared by pack validation and loaded validation.
        /// Optional params scope which cross-checks can run for the caller (entity/item/lang corpora
        /// are per-pack, so the loaded path passes null and skips those).
        /// </summary>
        public static void ValidateQuestObject(Quest quest, string file, string domain, QuestPackValidatorOptions opts,
                                                HashSet<string> allIds, HashSet<string> entityCodes, HashSet<string> itemCodes,
                                                HashSet<string> langKeys, List<QuestPackIssue> issues)
        {
            // Quests without an id were already reported by the callers, so no further rules run
            // on them.
            if (string.IsNullOrWhiteSpace(quest?.id)) return;

            // Q005 and Q006 are warnings only; the remaining checks run regardless.
            if (quest.HasStages && RootHasObjectives(quest))
                issues.Add(Issue(file, QuestPackSeverity.Warning, "Q005", "Quest '" + quest.id + "' defines both 'stages' and root-level objectives — the root objectives are ignored at runtime"));

            // Q006 needs all three to be absent: no stages, no root objective list with entries,
            // and no reward of any kind.
            if (!quest.HasStages && !RootHasObjectives(quest) && !HasAnyReward(quest))
                issues.Add(Issue(file, QuestPackSeverity.Warning, "Q006", "Quest '" + quest.id + "' has no objectives and no rewards"));

            CheckPredecessors(quest, file, allIds, issues);
            // Null corpora are replaced by empty sets, and each check treats an empty set as "not
            // loaded" and skips its membership test.
            CheckObjectives(quest, file, opts, entityCodes ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), domain, issues);
            CheckActions(quest, file, opts, issues);
            CheckItemRewards(quest, file, itemCodes ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), domain, issues);
            CheckQuestLocalization(quest, file, domain, langKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), issues);
        }

        /// <summary>
        /// Quest and QuestStage are separate types, so this helper and the next list the same seven
        /// names. A new objective list needs both helpers and the name arrays in
        /// CheckObjectiveLists updated together.
        /// </summary>
        static bool RootHasObjectives(Quest q) =>
            NonEmpty(q.gatherObjectives) || NonEmpty(q.killObjectives) || NonEmpty(q.blockPlaceObjectives) ||
            NonEmpty(q.blockBreakObjectives) || NonEmpty(q.interactObjectives) || NonEmpty(q.actionObjectives) ||
            NonEmpty(q.customObjectives);

        static bool StageHasObjectives(QuestStage s) =>
            NonEmpty(s.gatherObjectives) || NonEmpty(s.killObjectives) || NonEmpty(s.blockPlaceObjectives) ||
            NonEmpty(s.blockBreakObjectives) || NonEmpty(s.interactObjectives) || NonEmpty(s.actionObjectives) ||
            NonEmpty(s.customObjectives);

        /// <summary>
        /// Random rewards count only when their items list exists and has at least one entry.
        /// </summary>
        static bool HasAnyReward(Quest q) => NonEmpty(q.itemRewards) || NonEmpty(q.actionRewards) || (q.randomItemRewards?.items != null && q.randomItemRewards.items.Count > 0);

        static bool NonEmpty<T>(List<T> l) => l != null && l.Count > 0;

        static void CheckPredecessors(Quest q, string file, HashSet<string> allIds, List<QuestPackIssue> issues)
        {
            // The single predecessor and the predecessor list are merged, and blank entries are
            // dropped before checking.
            var preds = new List<string>();
            if (!string.IsNullOrWhiteSpace(q.predecessor)) preds.Add(q.predecessor);
            if (q.predecessors != null) preds.AddRange(q.predecessors.Where(s => !string.IsNullOrWhiteSpace(s)));

            foreach (var p in preds)
            {
                // Self-reference is an error; an unknown id is only a warning because it may live
                // in another pack. Both comparisons ignore case.
                if (string.Equals(p, q.id, StringComparison.OrdinalIgnoreCase))
                    issues.Add(Issue(file, QuestPackSeverity.Error, "Q010", "Quest '" + q.id + "' lists itself as predecessor"));
                else if (!allIds.Contains(p))
                    issues.Add(Issue(file, QuestPackSeverity.Warning, "Q011", $"Quest '{q.id}' predecessor '{p}' not found in this pack (cross-pack references are allowed but unverifiable)"));
            }
        }

        static void CheckObjectives(Quest q, string file, QuestPackValidatorOptions opts, HashSet<string> entityCodes, string domain, List<QuestPackIssue> issues)
        {
            // When stages are in use, root-level lists are not checked at all, which matches the
            // Q005 warning that they are ignored.
            if (q.HasStages)
            {
                for (int i = 0; i < q.stages.Count; i++)
                {
                    var st = q.stages[i];
                    // A null stage is reported and skipped so the loop can continue with the next
                    // index; indices are zero-based.
                    if (st == null) { issues.Add(Issue(file, QuestPackSeverity.Error, "Q020", $"Quest '{q.id}' stage {i} is null")); continue; }
                    if (!StageHasObjectives(st)) issues.Add(Issue(file, QuestPackSeverity.Warning, "Q021", $"Quest '{q.id}' stage {i} has no objectives"));

                    // The prefix keeps its trailing space so messages read e.g. "Quest 'x' stage 2
                    // killObjectives[0]"; root lists pass an empty prefix.
                    CheckObjectiveLists(q.id, file, $"stage {i} ", st, opts, entityCodes, domain, issues);
                }
            }
            else
            {
                CheckObjectiveLists(q.id, file, "", q, opts, entityCodes, domain, issues);
            }
        }

        /// <summary>Validates a Quest or QuestStage (both expose the same list names).</summary>
        static void CheckObjectiveLists(string questId, string file, string prefix, object lists,
                                        QuestPackValidatorOptions opts, HashSet<string> entityCodes, string domain, List<QuestPackIssue> issues)
        {
            // Main objective lists (each has validCodes / validTags)
            foreach (var name in new[] { "gatherObjectives", "killObjectives", "blockPlaceObjectives", "blockBreakObjectives", "interactObjectives" })
            {
                // GetProp looks up a public instance property by name, ignoring case. A property
                // that is missing or of another type yields null and the list is skipped, which is
                // how one routine serves both Quest and QuestStage.
                var list = GetProp<List<Objective>>(lists, name);
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    var o = list[i];
                    if (o == null) continue;
                    // A demand of zero or less is an error; the other checks on the same objective
                    // still run.
                    if (o.demand <= 0) issues.Add(Issue(file, QuestPackSeverity.Error, "Q030", $"Quest '{questId}' {prefix}{name}[{i}] has demand <= 0 ({o.demand})"));
                    // With both lists empty the objective can never match, so it is flagged as a
                    // warning.
                    if (!NonEmpty(o.validCodes) && !NonEmpty(o.validTags))
                        issues.Add(Issue(file, QuestPackSeverity.Warning, "Q031", $"Quest '{questId}' {prefix}{name}[{i}] has neither validCodes nor validTags — matches nothing"));

                    // Codes from all five lists go to the entity-code check, which only reports
                    // same-domain codes missing from the entity index.
                    foreach (var code in o.validCodes ?? new List<string>()) CheckEntityCode(code, file, $"Quest '{questId}' {prefix}{name}[{i}]", entityCodes, domain, issues);
                }
            }

            var acts = GetProp<List<ActionWithArgs>>(lists, "actionObjectives");
            if (acts != null)
            {
                for (int i = 0; i < acts.Count; i++)
                {
                    var a = acts[i];
                    if (a == null) continue;
                    // An empty id is an error. Unknown ids are checked only when the options list
                    // objective ids; an empty set accepts any id.
                    if (string.IsNullOrWhiteSpace(a.id)) issues.Add(Issue(file, QuestPackSeverity.Error, "Q032", $"Quest '{questId}' {prefix}actionObjectives[{i}] has empty id"));
                    else if (opts.ActionObjectiveIds.Count > 0 && !opts.ActionObjectiveIds.Contains(a.id))
                        issues.Add(Issue(file, QuestPackSeverity.Error, "Q033", $"Quest '{questId}' {prefix}actionObjectives[{i}] uses unknown objective type '{a.id}'"));
                    // The nested action string is parsed and checked the same way as other action
                    // strings.
                    if (!string.IsNullOrWhiteSpace(a.onCompleteActions)) CheckActionString(a.onCompleteActions, file, $"Quest '{questId}' {prefix}actionObjectives[{i}].onCompleteActions", opts, issues);
                }
            }

            var customs = GetProp<List<CustomObjective>>(lists, "customObjectives");
            if (customs != null)
            {
                for (int i = 0; i < customs.Count; i++)
                {
                    var c = customs[i];
                    if (c == null) continue;
                    // An unknown custom type is only a warning, unlike unknown action objective
                    // ids, since other mods may provide the tracker.
                    if (string.IsNullOrWhiteSpace(c.type)) issues.Add(Issue(file, QuestPackSeverity.Error, "Q034", $"Quest '{questId}' {prefix}customObjectives[{i}] has empty 'type'"));
                    else if (opts.CustomObjectiveTypes.Count > 0 && !opts.CustomObjectiveTypes.Contains(c.type))
                        issues.Add(Issue(file, QuestPackSeverity.Warning, "Q035", $"Quest '{questId}' {prefix}customObjectives[{i}] type '{c.type}' is not a built-in tracker type (mods may still provide it)"));
                }
            }

            // Stage-completion actions get the same per-entry checks as accepted actions and
            // action rewards.
            var stageAcqs = GetProp<List<ActionWithArgs>>(lists, "onStageCompleteActions");
            if (stageAcqs != null) CheckActionList(stageAcqs, file, $"Quest '{questId}' {prefix}onStageCompleteActions", opts, issues);
        }

        static void CheckActions(Quest q, string file, QuestPackValidatorOptions opts, List<QuestPackIssue> issues)
        {
            // Both lists may be null; CheckActionList returns at once in that case.
            CheckActionList(q.onAcceptedActions, file, "Quest '" + q.id + "' onAcceptedActions", opts, issues);
            CheckActionList(q.actionRewards, file, "Quest '" + q.id + "' actionRewards", opts, issues);
        }

        static void CheckActionList(List<ActionWithArgs> actions, string file, string where, QuestPackValidatorOptions opts, List<QuestPackIssue> issues)
        {
            if (actions == null) return;
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                if (a == null) continue;
                // Empty ids are errors. An id not in ActionIds is an error only when that set is
                // non-empty. Nested onCompleteActions strings are checked either way.
                if (string.IsNullOrWhiteSpace(a.id)) issues.Add(Issue(file, QuestPackSeverity.Error, "Q040", $"{where}[{i}] has empty action id"));
                else if (opts.ActionIds.Count > 0 && !opts.ActionIds.Contains(a.id)) issues.Add(Issue(file, QuestPackSeverity.Error, "Q041", $"{where}[{i}] uses unknown action id '{a.id}'"));
                if (!string.IsNullOrWhiteSpace(a.onCompleteActions)) CheckActionString(a.onCompleteActions, file, $"{where}[{i}].onCompleteActions", opts, issues);
            }
        }

        static void CheckActionString(string actionString, string file, string where, QuestPackValidatorOptions opts, List<QuestPackIssue> issues)
        {
            // An action string is semicolon-separated, and the first whitespace-separated token of
            // each segment is the action id: "a x 1; b" checks "a" and "b".
            foreach (var seg in actionString.Split(';'))
            {
                var t = seg.Trim();
                // Empty segments, such as those left by a trailing ';', are skipped.
                if (t.Length == 0) continue;
                // After Trim the segment has a non-whitespace character, so splitting always
                // yields at least one token.
                var id = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
                // With an empty ActionIds set no id is reported.
                if (opts.ActionIds.Count > 0 && !opts.ActionIds.Contains(id))
                    issues.Add(Issue(file, QuestPackSeverity.Error, "Q042", where + ": unknown action id '" + id + "' in action string"));
            }
        }

        /// <summary>
        /// Encounter questHooks actions are a DIFFERENT surface from objective actions: the first
        /// token may be a QUEST ID, not just an action id. Accept either; anything else is suspicious.
        /// </summary>
        static void CheckHookString(string hook, string file, string where, QuestPackValidatorOptions opts, HashSet<string> questIds, List<QuestPackIssue> issues)
        {
            foreach (var seg in hook.Split(';'))
            {
                var t = seg.Trim();
                if (t.Length == 0) continue;
                var id = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
                // With an empty ActionIds set no token counts as an action, so only quest ids are
                // accepted. In the folder path those are this pack's ids only, in the loaded path
                // every id passed in.
                bool knownAction = opts.ActionIds.Count > 0 && opts.ActionIds.Contains(id);
                bool knownQuest = questIds != null && questIds.Contains(id);
                if (knownAction || knownQuest) continue;
                // Unmatched tokens are warnings, not errors, because they may still be quest ids
                // from another pack.
                issues.Add(Issue(file, QuestPackSeverity.Warning, "E050", where + ": '" + id + "' is neither a registered action id nor a quest id in this pack — the hook will be treated as a quest id and fail silently at runtime"));
            }
        }

        static void CheckItemRewards(Quest q, string file, HashSet<string> itemCodes, string domain, List<QuestPackIssue> issues)
        {
            if (q.itemRewards != null)
            {
                for (int i = 0; i < q.itemRewards.Count; i++)
                {
                    var ir = q.itemRewards[i];
                    if (ir == null) continue;
                    // An amount of zero or less is an error; the item code is still checked
                    // afterwards.
                    if (ir.amount <= 0) issues.Add(Issue(file, QuestPackSeverity.Error, "Q051", $"Quest '{q.id}' itemRewards[{i}] has amount <= 0 ({ir.amount})"));
                    CheckItemCode(ir.itemCode, $"itemRewards[{i}]");
                }
            }
            if (q.randomItemRewards?.items != null)
            {
                for (int i = 0; i < q.randomItemRewards.items.Count; i++)
                {
                    var ri = q.randomItemRewards.items[i];
                    if (ri == null) continue;
                    // Example: min 3 and max 2 fails, min 0 fails, and min equal to max passes.
                    if (ri.minAmount <= 0 || ri.maxAmount < ri.minAmount) issues.Add(Issue(file, QuestPackSeverity.Error, "Q052", $"Quest '{q.id}' randomItemRewards[{i}] has invalid range {ri.minAmount}-{ri.maxAmount}"));
                    CheckItemCode(ri.itemCode, $"randomItemRewards[{i}]");
                }
            }

            // The local function reads q, file, domain, itemCodes and issues from the enclosing
            // method, so only the code and a position label are passed in.
            void CheckItemCode(string code, string where)
            {
                if (string.IsNullOrWhiteSpace(code)) return;
                // An unprefixed code gets Q050 and no existence check.
                if (!code.Contains(':'))
                {
                    issues.Add(Issue(file, QuestPackSeverity.Warning, "Q050", $"Quest '{q.id}' {where} itemCode '{code}' has no 'domain:' prefix"));
                    return;
                }
                // Only the text before the first colon is compared; "other:stick" in pack "mypack"
                // returns without a check.
                var itemDomain = code.Split(':')[0];
                if (!string.Equals(itemDomain, domain, StringComparison.OrdinalIgnoreCase)) return; // other domain → can't verify
                // An empty item index means no itemtypes were found or none were passed in, so
                // nothing is reported.
                if (itemCodes.Count > 0 && !itemCodes.Contains(code))
                    issues.Add(Issue(file, QuestPackSeverity.Warning, "Q053", $"Quest '{q.id}' {where} itemCode '{code}' not found in this pack's itemtypes (vanilla/cross-pack items are fine)"));
            }
        }

        static void CheckQuestLocalization(Quest q, string file, string domain, HashSet<string> langKeys, List<QuestPackIssue> issues)
        {
            // The set is also empty when CheckLocalization is off or the pack has no lang folder,
            // so in those cases no Q060 is ever raised.
            if (langKeys.Count == 0) return; // corpus not loaded (e.g. loaded-registry path)

            void Req(string key, string what)
            {
                if (!langKeys.Contains(key))
                    issues.Add(Issue(file, QuestPackSeverity.Warning, "Q060", $"Quest '{q.id}': missing lang key '{key}' for {what}"));
            }

            // Keys are the id plus a suffix, e.g. "pack:intro-title". A lang file key
            // "intro-title" also matches because unprefixed keys are indexed with the pack's
            // domain.
            Req(q.id + "-title", "quest title");
            Req(q.id + "-desc", "quest description");

            if (q.HasStages)
            {
                for (int i = 0; i < q.stages.Count; i++)
                {
                    var st = q.stages[i];
                    // Stage title and description keys are only required when the stage sets them;
                    // null stages are skipped by the null-conditional.
                    if (!string.IsNullOrWhiteSpace(st?.stageTitleLangKey)) Req(st.stageTitleLangKey, $"stage {i} title");
                    if (!string.IsNullOrWhiteSpace(st?.descriptionLangKey)) Req(st.descriptionLangKey, $"stage {i} description");
                }
            }
        }

        static void CheckEntityCode(string code, string file, string where, HashSet<string> entityCodes, string domain, List<QuestPackIssue> issues)
        {
            // Nothing is checked when the entity index is empty, the code has no prefix or it
            // names another domain. Only "mypack:wolf" inside pack "mypack" is looked up.
            if (string.IsNullOrWhiteSpace(code) || entityCodes.Count == 0) return;
            var parts = code.Split(':');
            if (parts.Length < 2) return; // no domain prefix
            if (!string.Equals(parts[0], domain, StringComparison.OrdinalIgnoreCase)) return; // cross-pack → can't verify
            if (!entityCodes.Contains(code))
                issues.Add(Issue(file, QuestPackSeverity.Warning, "Q061", where + ": entity code '" + code + "' not found in this pack's entities (vanilla or cross-pack codes are fine)"));
        }

        // ------------------------------------------------------- Asset code index

        /// <summary>
        /// Scans every JSON file under the directory and collects declared "code" values plus every
        /// expanded variant ("*" replaced by each variant value), each also in its "domain:code" form.
        /// </summary>
        static HashSet<string> LoadAssetCodes(string dir)
        {
            // Each call returns a fresh set; a missing directory gives an empty set, which callers
            // treat as "skip the check".
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(dir)) return codes;
            // The parent of entities/, blocktypes/ or itemtypes/ is the pack folder, so this
            // matches the domain ValidatePack derives.
            var domain = new DirectoryInfo(dir).Parent?.Name ?? "";

            // Files are read recursively, and any file that fails to read or parse just adds no
            // codes.
            foreach (var file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    var token = JToken.Parse(File.ReadAllText(file));
                    CollectCodes(token, codes, domain);
                }
                catch
                {
                    // Unparseable asset files are skipped.
                }
            }
            return codes;
        }

        /// <summary>
        /// The walk visits every object at any depth, so any nested object with a "code" string
        /// contributes a code, not just the top-level one.
        /// </summary>
        static void CollectCodes(JToken token, HashSet<string> codes, string domain)
        {
            if (token is JObject obj)
            {
                var code = obj.Value<string>("code");
                if (!string.IsNullOrWhiteSpace(code))
                {
                    codes.Add(code);
                    // Unprefixed codes are also stored with the domain, e.g. "wolf" adds "wolf"
                    // and "mypack:wolf", so prefixed references resolve.
                    if (!code.Contains(':') && !string.IsNullOrEmpty(domain)) codes.Add(domain + ":" + code);
                }

                // Expanded variants: code replaces "*" with each variant value.
                if (obj["variants"] is JObject variants)
                {
                    foreach (var v in variants.Properties())
                    {
                        // Only string entries of array-valued variant groups are used. Each group
                        // expands on its own: "rock-*" with type ["a","b"] gives "rock-a" and
                        // "rock-b", and every "*" in the code is replaced by the same value.
                        foreach (var val in (v.Value as JArray ?? new JArray()).OfType<JValue>())
                        {
                            var s = val.Value as string;
                            if (s == null || string.IsNullOrWhiteSpace(code)) continue;
                            var expanded = code.Replace("*", s);
                            codes.Add(expanded);
                            if (!expanded.Contains(':') && !string.IsNullOrEmpty(domain)) codes.Add(domain + ":" + expanded);
                        }
                    }
                }

                // Recursion covers every property value, including the variants object itself.
                foreach (var prop in obj.Properties()) CollectCodes(prop.Value, codes, domain);
            }
            else if (token is JArray arr)
            {
                foreach (var t in arr) CollectCodes(t, codes, domain);
            }
        }

        // ------------------------------------------------------ Localization corpus

        /// <summary>
        /// Top-level keys from lang/&lt;locale&gt;/*.json and lang/&lt;locale&gt;.json for each locale
        /// (default "en"); keys without a domain are also indexed with the pack's domain prefix.
        /// </summary>
        static HashSet<string> LoadLangKeys(string domainDir, string domain, string[] locales)
        {
            // All listed locales feed one set, so a key present in any of them satisfies the
            // check; a null locales array means just "en".
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var langRoot = Path.Combine(domainDir, "lang");
            if (!Directory.Exists(langRoot)) return keys;

            foreach (var locale in locales ?? new[] { "en" })
            {
                var localeDir = Path.Combine(langRoot, locale);
                if (!Directory.Exists(localeDir)) continue;
                // Files under a locale folder are read at any depth; a missing locale folder is
                // skipped.
                foreach (var file in Directory.GetFiles(localeDir, "*.json", SearchOption.AllDirectories))
                    IndexLangFile(file, domain, keys);
            }

            // Flat (all-in-one) files sit directly in lang/ — e.g. en.json.
            foreach (var locale in locales ?? new[] { "en" })
            {
                // Flat files such as lang/en.json are read after the folders and add to the same
                // set.
                var flat = Path.Combine(langRoot, locale + ".json");
                if (File.Exists(flat)) IndexLangFile(flat, domain, keys);
            }
            return keys;
        }

        static void IndexLangFile(string file, string domain, HashSet<string> keys)
        {
            try
            {
                // Only top-level property names become keys; nested objects are not indexed.
                // Unreadable or invalid files add nothing.
                var root = JObject.Parse(File.ReadAllText(file));
                if (root == null) return;
                foreach (var prop in root.Properties())
                {
                    var name = prop.Name;
                    keys.Add(name);
                    // The domain-prefixed copy lets quest ids like "pack:intro" find keys written
                    // without a prefix.
                    if (!name.Contains(':')) keys.Add(domain + ":" + name);
                }
            }
            catch { }
        }

        // -------------------------------------------------------------- Encounters

        static void ValidateEncounters(string domainDir, string domain, QuestPackValidatorOptions opts,
                                       HashSet<string> langKeys, HashSet<string> blockCodes, HashSet<string> questIds, List<QuestPackIssue> issues)
        {
            // Encounters are every *.json under config/encounters at any depth; without the folder
            // no encounter checks or prefix scan run.
            var dir = Path.Combine(domainDir, "config", "encounters");
            if (!Directory.Exists(dir)) return;

            var encounterFiles = new List<JObject>();

            foreach (var file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
            {
                // The relative path is normalised to '/' so the fxstyles prefix test also works
                // with Windows separators.
                var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
                if (rel.StartsWith("fxstyles/", StringComparison.OrdinalIgnoreCase))
                    continue; // fx style files are not encounters

                JObject root;
                // A parse failure becomes E001 and the file is left out of both the rule check and
                // the prefix scan.
                try { root = JObject.Parse(File.ReadAllText(file)); }
                catch (Exception ex) { issues.Add(Issue(file, QuestPackSeverity.Error, "E001", "JSON parse error: " + ex.Message)); continue; }
                encounterFiles.Add(root);
                ValidateEncounterJson(root, file, domain, opts, langKeys, blockCodes, questIds, issues);
            }

            // Two encounters sharing watchedAttributePrefix share FightSession tracking — scan ALL across the pack.
            CheckAttrPrefixCollisions(encounterFiles, dir, issues);
        }

        /// <summary>
        /// THE per-encounter rule set, shared by pack validation and loaded validation.
        /// </summary>
        public static void ValidateEncounterJson(JObject root, string file, string domain, QuestPackValidatorOptions opts,
                                                  HashSet<string> langKeys, HashSet<string> blockCodes, HashSet<string> questIds, List<QuestPackIssue> issues)
        {
            var encId = root.Value<string>("encounterId");
            // Messages name the encounter as "'pack:arena'" when it has an id and fall back to the
            // file name, e.g. "arena.json", when it doesn't.
            string whereId = string.IsNullOrWhiteSpace(encId) ? Path.GetFileName(file) : "'" + encId + "'";

            if (string.IsNullOrWhiteSpace(encId))
                issues.Add(Issue(file, QuestPackSeverity.Error, "E002", "Encounter is missing 'encounterId'"));

            var activationBlock = root.Value<string>("activationBlock");
            // A missing block is a warning. Existence is only checked when a block index was
            // supplied and the code contains a colon, so unprefixed codes pass.
            if (string.IsNullOrWhiteSpace(activationBlock))
                issues.Add(Issue(file, QuestPackSeverity.Warning, "E003", "Encounter " + whereId + " has no 'activationBlock'"));
            else if (blockCodes != null && blockCodes.Count > 0 && activationBlock.Contains(':') && !blockCodes.Contains(activationBlock))
                issues.Add(Issue(file, QuestPackSeverity.Warning, "E004", $"Encounter {whereId} activationBlock '{activationBlock}' not found in this pack's blocktypes"));

            var mode = root["mode"] as JObject;
            if (mode != null)
            {
                // An unknown spawnMode is an error only when the options list spawn modes; the
                // message lists every known mode.
                var spawnMode = mode.Value<string>("spawnMode");
                if (!string.IsNullOrWhiteSpace(spawnMode) && opts.SpawnModes.Count > 0 && !opts.SpawnModes.Contains(spawnMode))
                    issues.Add(Issue(file, QuestPackSeverity.Error, "E005", $"Encounter {whereId} has unknown mode.spawnMode '{spawnMode}' (known: {string.Join(", ", opts.SpawnModes)})"));

                // Missing fields pass, because only fields present in the mode object are
                // range-checked.
                CheckNonNegative(mode, "rotationDays", file, whereId, issues);
                CheckNonNegative(mode, "modifierIntervalDays", file, whereId, issues);
                CheckPositive(mode, "activationRange", file, whereId, issues);
                CheckPositive(mode, "summonActivationRange", file, whereId, issues);
                CheckNonNegative(mode, "anchorCooldownDays", file, whereId, issues);
            }

            // The same range rules apply to the root-level fields, and a field missing from the
            // root is not reported.
            CheckPositive(root, "zoneRadius", file, whereId, issues);
            CheckPositive(root, "activationRange", file, whereId, issues);
            CheckNonNegative(root, "cooldownMinutes", file, whereId, issues);
            CheckNonNegative(root, "abandonTimeoutMinutes", file, whereId, issues);
            CheckPositive(root, "maxConcurrentPlayers", file, whereId, issues);

            // Backfill key must be encounter-specific or reusing it locks out other encounters.
            var backfill = root["backfill"] as JObject;
            // The leaf is the text after the last colon, e.g. "pack:arena" gives "arena". A key
            // "arenaBackfilled" passes and "backfilled" warns; the containment test ignores case.
            var bfAttrKey = backfill != null ? backfill.Value<string>("playerBackfilledAttributeKey") : null;
            var encLeaf = encId != null ? encId.Split(':').Last() : null;
            if (!string.IsNullOrWhiteSpace(bfAttrKey) && !string.IsNullOrWhiteSpace(encLeaf) && !bfAttrKey.Contains(encLeaf, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(Issue(file, QuestPackSeverity.Warning, "E-BACKFILL-KEY", $"Encounter {whereId} backfill key '{bfAttrKey}' does not look encounter-specific — " +
                    "if another encounter reuses it, claiming one backfill silently locks out the rest"));
            }

            // difficulties vs endlessPool
            var difficulties = root["difficulties"] as JObject;
            var endless = root["endlessPool"] as JObject;
            // Encounters with a mode object never get E010; for the rest, an empty difficulties
            // object counts as absent.
            if (mode == null && (difficulties == null || !difficulties.Properties().Any()) && endless == null)
                issues.Add(Issue(file, QuestPackSeverity.Warning, "E010", "Encounter " + whereId + " has neither 'difficulties' nor 'endlessPool'"));

            if (difficulties != null)
            {
                foreach (var prop in difficulties.Properties())
                {
                    if (!(prop.Value is JObject diff)) continue;
                    // A missing waveCount reads as 0, which switches off both wave checks for that
                    // difficulty.
                    var waveCount = diff.Value<int?>("waveCount") ?? 0;
                    var waves = diff["waves"] as JArray;
                    if (waveCount > 0 && (waves == null || waves.Count == 0))
                        issues.Add(Issue(file, QuestPackSeverity.Warning, "E011", $"Encounter {whereId} difficulty '{prop.Name}' sets waveCount={waveCount} but defines no 'waves'"));
                    // Example: waveCount 3 with 5 waves gives E012; 3 with 3 or fewer passes.
                    if (waves != null && waveCount > 0 && waves.Count > waveCount)
                        issues.Add(Issue(file, QuestPackSeverity.Warning, "E012", $"Encounter {whereId} difficulty '{prop.Name}' has {waves.Count} waves but waveCount={waveCount} — extra waves never run"));
                }
            }

            if (endless != null)
                CheckEndlessPool(endless, file, whereId, issues);

            // Quest hooks: each entry must start with a known action id or quest id.
            var questHooks = root["questHooks"] as JObject;
            if (questHooks != null)
            {
                foreach (var hookName in new[] { "onStart", "onWaveStart", "onComplete", "onFail" })
                    if (questHooks[hookName] is JArray arr)
                        foreach (var v in arr.OfType<JValue>())
                            if (v.Value is string s && !string.IsNullOrWhiteSpace(s))
                                CheckHookString(s, file, "Encounter " + whereId + " questHooks." + hookName, opts, questIds, issues);
            }
            // The null-conditional covers encounters without questHooks; each entry must be an
            // object with an "actions" array to be checked.
            var onWaveReached = questHooks?["onWaveReached"] as JArray;
            if (onWaveReached != null)
            {
                foreach (var entry in onWaveReached.OfType<JObject>())
                {
                    var actions = entry["actions"] as JArray;
                    if (actions == null) continue;
                    foreach (var v in actions.OfType<JValue>())
                        if (v.Value is string s && !string.IsNullOrWhiteSpace(s))
                            CheckHookString(s, file, "Encounter " + whereId + " questHooks.onWaveReached", opts, questIds, issues);
                }
            }

            // Localization keys
            if (opts.CheckLocalization && langKeys != null && langKeys.Count > 0)
            {
                foreach (var field in new[] { "nameKey", "descKey" })
                {
                    var key = root.Value<string>(field);
                    if (!string.IsNullOrWhiteSpace(key) && !langKeys.Contains(key))
                        issues.Add(Issue(file, QuestPackSeverity.Warning, "E020", $"Encounter {whereId}: missing lang key '{key}' ({field})"));
                }
                var tierKeys = root["tierNameKeys"] as JObject;
                if (tierKeys != null)
                {
                    foreach (var prop in tierKeys.Properties())
                    {
                        // Each tier name value is read as a string key; blank values are not
                        // reported.
                        var key = prop.Value?.Value<string>();
                        if (!string.IsNullOrWhiteSpace(key) && !langKeys.Contains(key))
                            issues.Add(Issue(file, QuestPackSeverity.Warning, "E021", $"Encounter {whereId}: missing lang key '{key}' (tierNameKeys[{prop.Name}])"));
                    }
                }
            }
        }

        /// <summary>Two encounters with the same watchedAttributePrefix share FightSession state → cross-contamination.</summary>
        static void CheckAttrPrefixCollisions(IEnumerable<JObject> encounters, string file, List<QuestPackIssue> issues)
        {
            // Encounter ids are grouped by prefix, ignoring case. A missing id is listed as "?",
            // and encounters without a mode object are left out.
            var byPrefix = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in encounters)
            {
                var mode = root["mode"] as JObject;
                if (mode == null) continue; // encounters without 'mode' are skipped
                var encId = root.Value<string>("encounterId") ?? "?";
                var prefix = mode.Value<string>("watchedAttributePrefix");
                // Blank prefixes take a fixed default, so two mode encounters that both omit the
                // prefix are reported as colliding.
                if (string.IsNullOrWhiteSpace(prefix)) prefix = "brinevan:ambient"; // runtime default
                if (!byPrefix.TryGetValue(prefix, out var ids)) byPrefix[prefix] = ids = new List<string>();
                ids.Add(encId);
            }
            // Each prefix shared by two or more encounters yields one E060, filed against the
            // passed location (the encounters folder or "(loaded)") rather than a single file.
            foreach (var kv in byPrefix)
                if (kv.Value.Count > 1)
                    issues.Add(Issue(file, QuestPackSeverity.Error, "E060",
                        $"Ambient encounters {string.Join(", ", kv.Value.Select(x => "'" + x + "'"))} share watchedAttributePrefix '{kv.Key}' — " +
                        "per-player fight state (FightSession/ChallengeStatuses) is keyed by prefix+questId and will bleed between them. Give each encounter a unique prefix."));
        }

        static void CheckEndlessPool(JObject pool, string file, string where, List<QuestPackIssue> issues)
        {
            foreach (var name in new[] { "miniBosses", "bosses" })
            {
                var arr = pool[name] as JArray;
                if (arr == null) continue;
                // The index counts only object entries, so it can differ from the raw array
                // position when non-object entries are present.
                int i = 0;
                foreach (var sched in arr.OfType<JObject>())
                {
                    // A missing everyNWave reads as 0 and is reported, so every schedule entry
                    // must set it to at least 1.
                    var every = sched.Value<int?>("everyNWave") ?? 0;
                    if (every <= 0) issues.Add(Issue(file, QuestPackSeverity.Error, "E030", $"Encounter {where} endlessPool.{name}[{i}]: everyNWave must be >= 1 (was {every}) — caused DivideByZero before the runtime guard"));
                    i++;
                }
            }
            var mobs = pool["mobs"] as JArray;
            // A missing or empty mob list is a warning, not an error.
            if (mobs == null || mobs.Count == 0)
                issues.Add(Issue(file, QuestPackSeverity.Warning, "E031", "Encounter " + where + " endlessPool has no 'mobs' — endless waves will be empty"));
        }

        static void CheckPositive(JObject obj, string field, string file, string where, List<QuestPackIssue> issues)
        {
            double? v;
            // A present value that can't convert to a number (e.g. "abc") is caught and reported.
            // A missing or null field gives null and passes.
            try { v = obj.Value<double?>(field); }
            catch (Exception) { issues.Add(Issue(file, QuestPackSeverity.Warning, "E040", $"Encounter {where}: '{field}' should be a number > 0 (was {obj[field]})")); return; }
            // Zero counts as a failure here; CheckNonNegative below accepts it.
            if (v.HasValue && v.Value <= 0) issues.Add(Issue(file, QuestPackSeverity.Warning, "E040", $"Encounter {where}: '{field}' should be > 0 (was {v.Value})"));
        }

        static void CheckNonNegative(JObject obj, string field, string file, string where, List<QuestPackIssue> issues)
        {
            double? v;
            // Conversion failures are reported as E041 with the raw token in the message.
            try { v = obj.Value<double?>(field); }
            catch (Exception) { issues.Add(Issue(file, QuestPackSeverity.Warning, "E041", $"Encounter {where}: '{field}' should be a number >= 0 (was {obj[field]})")); return; }
            // Only values strictly below zero fail, so 0 is accepted.
            if (v.HasValue && v.Value < 0) issues.Add(Issue(file, QuestPackSeverity.Warning, "E041", $"Encounter {where}: '{field}' should be >= 0 (was {v.Value})"));
        }

        // ------------------------------------------------------------------ Utils

        static T GetProp<T>(object obj, string name) where T : class => obj?.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(obj) as T;

        /// <summary>
        /// All issues are built here, so every issue carries the same four fields.
        /// </summary>
        static QuestPackIssue Issue(string file, QuestPackSeverity sev, string code, string message) =>
            new QuestPackIssue { File = file, Severity = sev, Code = code, Message = message };

        /// <summary>Handles both single-object quest files and arrays-of-quests files.</summary>
        static List<(Quest Quest, string ParseError)> ParseQuestFile(string file)
        {
            // A read or parse failure returns a single (null, message) entry, which the caller
            // turns into one Q001 for the file.
            var results = new List<(Quest, string)>();
            string text;
            try { text = File.ReadAllText(file); }
            catch (Exception ex) { results.Add((null, ex.Message)); return results; }

            JToken token;
            try { token = JToken.Parse(text); }
            catch (Exception ex) { results.Add((null, ex.Message)); return results; }

            // Array elements are converted one by one, so a bad element only produces its own
            // error entry and the other quests are still returned.
            if (token is JArray arr)
            {
                foreach (var t in arr) results.Add(TryConvert(t));
            }
            else
            {
                results.Add(TryConvert(token));
            }
            return results;
        }

        /// <summary>
        /// A conversion exception becomes (null, message). A JSON null element converts to a null
        /// quest with no error, which ValidateQuests then reports as Q002.
        /// </summary>
        internal static (Quest, string) TryConvert(JToken t)
        {
            try { return (t.ToObject<Quest>(), null); }
            catch (Exception ex) { return (null, ex.Message); }
        }
    }
}
