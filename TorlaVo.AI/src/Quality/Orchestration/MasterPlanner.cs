/*
 * Builds a repair agenda from an evidence bundle and a round's specialist findings. When a sender
 * delegate is present, SynthesizeAsync builds a synthesis prompt, passes it through StrictJson's
 * parse-with-one-repair, and maps the reply with ToAgenda. In dry-run mode, or when parsing
 * returns null, it falls back to HeuristicSynthesize, which works only from the findings. The
 * selection helpers pick specialist ids from the lowest subscores or from category tags in
 * violation lines. SynthesisFraming reads PromptRefinementSwitch's async-local flag, so the prompt
 * text depends on whether the caller is inside a suppression scope.
 */
using System.Linq;
using System.Text.Json;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Quality.Orchestration
{
    public sealed class MasterPlanner
    {
        /// <summary>
        /// Cap for keyword selection. SelectFromKeywords stops adding once it holds
        /// MaxHeuristicSelection - 1 = 2 ids, but the check runs before each line and a line adds
        /// every id its category maps to.
        /// </summary>
        private const int MaxHeuristicSelection = 3;
        /// <summary>
        /// Uses camelCase property names and writes enums as strings, so the findings JSON shows
        /// action names such as "RerouteNets" instead of integers, matching the vocabulary the
        /// model is told to use.
        /// </summary>
        private static readonly JsonSerializerOptions s_findingsSerializeOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };
        /// <summary>
        /// Fallback ids used to top up keyword selection when the violation lines yield fewer than
        /// two ids.
        /// </summary>
        private static readonly string[] s_defaultSelectionIds = ["power_integrity", "signal_wiring"];
        /// <summary>
        /// Null only for instances made by CreateDryRun. SynthesizeAsync treats null as "no model"
        /// and goes straight to the heuristic agenda.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<string>>? _sender;

        /// <summary>
        /// Appended as the last block of the selection prompt, so the reply format is the final
        /// instruction the model reads.
        /// </summary>
        private const string SelectionContract = """
            Reply with ONLY a JSON array of specialist ids drawn from AVAILABLE SPECIALISTS, no prose, no
            markdown code fences. Example: ["power_integrity","signal_wiring"]

            If none look worth reviewing this round, reply with an empty JSON array: []
            """;

        /// <summary>
        /// ToAgenda maps "action" back onto RepairAction case-insensitively. Any value outside the
        /// enum becomes ReportOnly, and its rationale goes into notes rather than items.
        /// </summary>
        private const string SynthesisVocabularyAndContract = """
            Choose "action" from this closed vocabulary only — do not invent other values (encode "target"
            exactly as the TARGET/REGION ENCODINGS table below shows):
            - RegenerateSchematic: recompile the schematic from the workflow spec (full regeneration).
            - RegenerateBoard: rebuild, re-place and re-route the board from the workflow spec (full regeneration).
            - RerouteNets: re-route the named nets' unrouted or offending edges via the single-edge router.
            - AddDecoupling: add the advised decoupling capacitors for one IC (a small, targeted repair —
              prefer it over a full RegenerateSchematic when only decoupling is missing).
            - InsertBlock: materialize a catalog block anchored at a connector (e.g. an ESD-protection array).
            - SetZoneConnection: override one net's zone pad-connection (thermal relief vs. solid).
            - BiasPlacement: nudge one footprint's placement by a millimetre offset.
            - AdjustBoardSize: adjust board width/height on the spec, then regenerate the board.
            - ReportOnly: no deterministic implementation exists for this finding — do not put it in "items";
              put its rationale in "notes" instead.

            Specialists sometimes double-report the same underlying problem from different lenses (for
            example placement_review and manufacturability both flagging the same crowded region for
            spacing issues). Deduplicate by region/target and action before emitting items — one finding's
            worth of rationale is enough per duplicate. Order "items" by expected score impact, most
            impactful first.

            Reply with ONLY a JSON object, no prose, no markdown code fences, in this exact shape:
            {"items":[{"action":"RegenerateBoard","target":"","rationale":"<one or two sentences>"}],"notes":["<free text>"]}

            If there is nothing actionable, reply with {"items":[],"notes":[]}
            """;

        public MasterPlanner(Func<string, CancellationToken, Task<string>> sender)
        {
            // Rejecting null here means a null sender can only come from CreateDryRun.
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }

        private MasterPlanner()
        {
            _sender = null;
        }

        /// <summary>
        /// A planner with no sender, so every synthesis uses the deterministic heuristic and makes
        /// no model call.
        /// </summary>
        public static MasterPlanner CreateDryRun()
            => new MasterPlanner();

        public async Task<RepairAgenda> SynthesizeAsync(
            EvidenceBundle evidence,
            IReadOnlyList<SpecialistFinding> findings,
            IReadOnlyList<IterationRound>? revertedRounds = null,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(evidence);
            ArgumentNullException.ThrowIfNull(findings);
            if (_sender is null)
            {
                return HeuristicSynthesize(findings);
            }

            // A null revertedRounds is replaced with an empty collection before formatting. When
            // the formatted history is empty, Section drops it from the prompt.
            var prompt = BuildSynthesisPrompt(evidence, findings, RevertHistoryFormatter.Format(revertedRounds ?? []));
            var raw = await StrictJson.ParseWithOneRepairAsync<RawAgenda>(_sender, prompt, ct).ConfigureAwait(false);
            // A reply that still fails after the one repair attempt yields null, so the caller
            // still gets a heuristic agenda instead of an exception or an empty result.
            return raw is null ? HeuristicSynthesize(findings) : ToAgenda(raw);
        }

        /// <summary>
        /// Lays out digests, advisories, worst violations, the available ids and the remaining
        /// token budget, then the target-encoding help and the reply contract. Empty optional
        /// sections disappear through Section.
        /// </summary>
        private static string BuildSelectionPrompt(EvidenceBundle evidence, IReadOnlyList<string> availableIds, long remainingTokens, string revertedHistory = "")
        {
            return $"""
            You are the master planner for an automated PCB design quality-iteration loop. Decide which
            domain specialists are worth spending this round's review budget on, given the design's current
            evidence.

            {Section(revertedHistory)}SCHEMATIC DIGEST:
            {evidence.SchematicDigest}

            BOARD DIGEST:
            {evidence.BoardDigest}

            {Section(EvidencePromptFormatter.FormatProfileAdvisories(evidence))}CURRENT WORST VIOLATIONS:
            {string.Join('\n', evidence.WorstViolationLines)}

            AVAILABLE SPECIALISTS: {string.Join(", ", availableIds)}

            REMAINING TOKEN BUDGET THIS ROUND: {remainingTokens}

            Pick only the specialists whose domain looks likely to surface issues worth reporting given the
            evidence above — do not pick a specialist just because it is available. Prefer fewer,
            well-targeted specialists over reviewing everything every round; each specialist call spends
            part of the remaining budget.

            For context, the deterministic repairs available downstream encode their targets like this:
            {RepairActionVocabulary.TargetEncodingHelp}

            {SelectionContract}
            """;
        }

        private static string BuildSynthesisPrompt(
            EvidenceBundle evidence,
            IReadOnlyList<SpecialistFinding> findings,
            string revertedHistory = "")
        {
            // Findings are embedded as JSON so the model sees suggested actions, regions and
            // rationales in the same string form it must echo back.
            var findingsJson = JsonSerializer.Serialize(findings, s_findingsSerializeOptions);

            return $"""
            You are the master planner for an automated PCB design quality-iteration loop, synthesizing
            this round's specialist findings into one prioritized, deduplicated repair agenda.

            {Section(revertedHistory)}SCHEMATIC DIGEST:
            {evidence.SchematicDigest}

            BOARD DIGEST:
            {evidence.BoardDigest}

            {Section(EvidencePromptFormatter.FormatProfileAdvisories(evidence))}SPECIALIST FINDINGS (JSON):
            {findingsJson}

            {SynthesisFraming()}{SynthesisVocabularyAndContract}

            {RepairActionVocabulary.TargetEncodingHelp}
            """;
        }

        private static string SynthesisFraming()
        {
            // Suppressed is true only within a SuppressForComparison scope on the current async
            // flow. In that case the vocabulary block follows the findings with no framing
            // paragraph between them.
            return PromptRefinementSwitch.Suppressed
                ? string.Empty
                : "Repairs are measured on the combined schematic and board score after regeneration and re-routing. Component insertions consume board area and routing corridors. Prefer the single highest-value targeted repair over broad sweeps.\n\n";
        }

        private static string Section(string section)
        {
            // An empty section contributes nothing. A non-empty one gets a trailing blank line so
            // the next heading starts its own paragraph.
            return section.Length == 0 ? string.Empty : $"{section}\n\n";
        }

        private static RepairAgenda ToAgenda(RawAgenda raw)
        {
            var items = new List<RepairAgendaItem>();
            var notes = new List<string>();
            foreach (var item in raw.Items ?? [])
            {
                // Enum.TryParse also accepts numeric strings such as "42", which give undefined
                // values, so IsDefined rejects those. A null or unknown action falls back to
                // ReportOnly. For example, "reroutenets" parses to RerouteNets, while "Fix"
                // becomes ReportOnly.
                var action = item.Action is not null
                    && Enum.TryParse<RepairAction>(item.Action, ignoreCase: true, out var parsed)
                    && Enum.IsDefined(parsed)
                    ? parsed
                    : RepairAction.ReportOnly;

                if (action == RepairAction.ReportOnly)
                {
                    // A ReportOnly item keeps only its rationale, as a note. A null rationale
                    // becomes an empty string.
                    notes.Add(item.Rationale ?? string.Empty);
                    continue;
                }

                items.Add(new RepairAgendaItem(action, item.Target ?? string.Empty, item.Rationale ?? string.Empty));
            }

            // The model's own notes follow the rationales demoted from ReportOnly items.
            notes.AddRange(raw.Notes ?? []);
            return new RepairAgenda(items, notes);
        }

        private static List<string> SelectFromSubscores(SchematicQualityScore? schematicScore, BoardQualityScore? boardScore)
        {
            // Merges schematic and board subscores and keeps the two lowest. Ties are broken by
            // domain, where ordinal order puts "board" before "schematic", and then by category.
            // For example, schematic Routing 0.4, board Routing 0.4 and board Placement 0.9 give
            // routing_review, then signal_wiring.
            var ranked = (schematicScore?.Subscores ?? new Dictionary<QualityCategory, double>())
                .Select(kv => (Category: kv.Key, Domain: "schematic", Score: kv.Value))
                .Concat((boardScore?.Subscores ?? new Dictionary<QualityCategory, double>()).Select(kv => (Category: kv.Key, Domain: "board", Score: kv.Value)))
                .OrderBy(e => e.Score)
                .ThenBy(e => e.Domain, StringComparer.Ordinal)
                .ThenBy(e => e.Category)
                .Take(2);

            var ids = new List<string>();
            foreach (var entry in ranked)
            {
                ids.AddRange(CategoryToIds(entry.Category, entry.Domain));
            }

            return ids;
        }

        private static List<string> SelectFromKeywords(IReadOnlyList<string> worstViolationLines)
        {
            var ids = new List<string>();
            foreach (var line in worstViolationLines)
            {
                if (ids.Count >= MaxHeuristicSelection - 1)
                {
                    break;
                }

                // Categories are tried in enum declaration order, matching the literal tag
                // "[Category]" ordinally. The break below means only the first tag found in a line
                // counts.
                foreach (QualityCategory category in Enum.GetValues<QualityCategory>())
                {
                    if (!line.Contains($"[{category}]", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Always uses the schematic domain, so a Routing tag maps to signal_wiring,
                    // never routing_review. Ids already chosen are skipped.
                    foreach (var id in CategoryToIds(category, "schematic").Where(id => !ids.Contains(id, StringComparer.Ordinal)))
                    {
                        ids.Add(id);
                    }

                    break;
                }
            }

            // Tops up from the defaults in order, skipping ids already present, until two ids are
            // held.
            foreach (var defaultId in s_defaultSelectionIds)
            {
                if (ids.Count >= MaxHeuristicSelection - 1)
                {
                    break;
                }

                if (!ids.Contains(defaultId, StringComparer.Ordinal))
                {
                    ids.Add(defaultId);
                }
            }

            return ids;
        }

        /// <summary>
        /// Routing depends on the domain. Any category not listed maps to both
        /// schematic_readability and manufacturability.
        /// </summary>
        private static IReadOnlyList<string> CategoryToIds(QualityCategory category, string domain) => category switch
        {
            QualityCategory.Routing => domain == "board" ? ["routing_review"] : ["signal_wiring"],
            QualityCategory.Placement => ["placement_review"],
            QualityCategory.PowerIntegrity => ["power_integrity"],
            _ => ["schematic_readability", "manufacturability"]
        };

        /// <summary>
        /// Every field is nullable because the parsed reply may omit "items" or "notes". ToAgenda
        /// treats a missing list as empty.
        /// </summary>
        private sealed record RawAgenda(List<RawAgendaItem>? Items, List<string>? Notes);

        private sealed record RawAgendaItem(string? Action, string? Target, string? Rationale);

        private static RepairAgenda HeuristicSynthesize(IReadOnlyList<SpecialistFinding> findings)
        {
            var items = new List<RepairAgendaItem>();

            // Delta-append actions pass straight through, one item per finding, with the finding's
            // region as the target.
            foreach (var finding in findings.Where(f => RepairActionVocabulary.IsDeltaAppendAction(f.SuggestedAction)))
            {
                items.Add(new RepairAgendaItem(finding.SuggestedAction, finding.Region, finding.Rationale));
            }

            // The regeneration and reroute actions collapse into one item per action. Groups are
            // ranked by how many findings have severity "error" (case-insensitive), then by group
            // size, then by enum value.
            foreach (var grouping in findings
                .Where(f => f.SuggestedAction is RepairAction.RegenerateSchematic or RepairAction.RegenerateBoard or RepairAction.RerouteNets)
                .GroupBy(f => f.SuggestedAction)
                .OrderByDescending(g => g.Count(f => string.Equals(f.Severity, "error", StringComparison.OrdinalIgnoreCase)))
                .ThenByDescending(g => g.Count())
                .ThenBy(g => g.Key))
            {
                // For RerouteNets, the target joins the distinct non-empty regions with commas.
                // For example, regions "GND", "", "GND", "VCC" give "GND,VCC". Other actions in
                // this group get an empty target.
                var target = grouping.Key == RepairAction.RerouteNets
                    ? string.Join(",", grouping.Select(f => f.Region).Where(r => r.Length > 0).Distinct(StringComparer.Ordinal))
                    : string.Empty;
                // The group's rationale is taken from its first finding only.
                items.Add(new RepairAgendaItem(grouping.Key, target, grouping.First().Rationale));
            }

            // ReportOnly and NoAction findings contribute only their rationale, as notes.
            var notes = findings
                .Where(f => f.SuggestedAction is RepairAction.ReportOnly or RepairAction.NoAction)
                .Select(f => f.Rationale)
                .ToList();

            return new RepairAgenda(items, notes);
        }
    }
}
