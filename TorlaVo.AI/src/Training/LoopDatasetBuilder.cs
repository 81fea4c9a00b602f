using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TorlaVo.AI.Knowledge;
using TorlaVo.AI.Quality.Orchestration;

namespace TorlaVo.AI.Training;

/// <summary>
/// Converts archived iteration-run artifacts into SFT records and preference pairs. A model reply becomes
/// a record only when it is a round's successfully parsed reply and the round carries a measured outcome
/// for it: the counterfactual execution delta when the round was probed, else whether the round was
/// committed or reverted. Findings whose measured delta was rejected are kept out of the positive record;
/// they yield a corrected record without them, carrying the rejection reasons, and a preference pair.
/// </summary>
public static class LoopDatasetBuilder
{
    /// <summary>The SFT system prompt for the specialist role.</summary>
    public const string SpecialistSystemPrompt = "You are a PCB design quality specialist reviewer in an automated iteration loop. You review a design's evidence for issues in your domain and reply with ONLY a JSON array of findings, each choosing a suggestedAction from the closed repair vocabulary and encoding its target in the region field. Reply with an empty array when there is nothing worth repairing.";
    /// <summary>The SFT system prompt for the master-planner role.</summary>
    public const string PlannerSystemPrompt = "You are the master planner for an automated PCB design quality-iteration loop. You either select which domain specialists are worth spending this round's budget on (replying with a JSON array of specialist ids) or synthesize their findings into one prioritized, deduplicated repair agenda (replying with a JSON object of items and notes). Reply with ONLY the requested JSON.";

    /// <summary>Scenario types of the records this builder emits.</summary>
    private const string SpecialistScenarioType = "loop_specialist";
    private const string PlannerScenarioType = "loop_planner";

    /// <summary>The evidence provenances a record can cite.</summary>
    private const string PositiveProvenance = "measured-positive";
    private const string CorrectedProvenance = "measured-corrected";

    /// <summary>Invariant signed format for measured DQA deltas.</summary>
    private const string SignedDeltaFormat = "+0.00;-0.00";

    /// <summary>Invariant signed format for ERC error / DRC violation deltas.</summary>
    private const string SignedCountFormat = "+0;-0;0";

    /// <summary>Serializer options of the training records.</summary>
    private static readonly JsonSerializerOptions s_assistantJson = PcbaLlmRecord.SerializerOptions;

    /// <summary>Matches a knowledge specification id bundled in a governed message body.</summary>
    private static readonly Regex s_knowledgeId = new(@"\bKB-[A-Z0-9-]+\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds the governed training corpus from archived runs. Each record is grounded to the approved
    /// knowledge ids its messages cite, the source ids of those knowledge ids plus a prefixed run id, and
    /// the current knowledge bundle version and hash.
    /// </summary>
    public static DatasetBuild Build(IReadOnlyList<RunArtifacts> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        var specialist = new List<PcbaLlmRecord>();
        var planner = new List<PcbaLlmRecord>();
        var pairs = new List<PreferencePair>();
        foreach (var run in runs)
            BuildRun(run, specialist, planner, pairs);

        IReadOnlyList<PcbaLlmRecord> Govern(IEnumerable<PcbaLlmRecord> records)
            => [.. records.Select(GovernCandidate)];

        // Grounding runs after every run has been collected. Preference pairs are passed through
        // without grounding.
        return new DatasetBuild(Govern(specialist), Govern(planner), pairs);
    }

    /// <summary>
    /// Grounds one candidate to the governed bundle: the approved ids its messages cite, their source ids
    /// plus a plainly prefixed run-level evidence id, one deterministic ScenarioId from the content hash,
    /// a scenarioIntent derived from the record's own scenarioType and provenance, and candidate approval
    /// status with no reviewer.
    /// </summary>
    private static PcbaLlmRecord GovernCandidate(PcbaLlmRecord record)
    {
        // The content hash covers the messages only, so identical conversations from different
        // runs get the same ScenarioId.
        var contentHash = PcbaLlmRecord.ComputeContentHash(record.Messages);
        // Only ids matching the KB pattern in any message, and then approved by the catalog, are
        // cited. Unapproved ids are dropped silently.
        var citedIds = KnowledgeCatalog.FilterApprovedIds(record.Messages
            .SelectMany(message => s_knowledgeId.Matches(message.Content)
                .Select(match => match.Value)));
        // The run id is always appended, so SourceIds is never empty even when nothing is cited.
        // Ordinal distinct and sort keep the list deterministic.
        var sourceIds = KnowledgeCatalog.SourceIdsForKnowledgeIds(citedIds)
            .Append("RUN:" + record.Metadata.RunId)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        return record with
        {
            Metadata = record.Metadata with
            {
                ScenarioId = "TR-LOOP-" + contentHash[..16].ToUpperInvariant(),
                ScenarioIntent = $"{record.Metadata.ScenarioType}_{record.Metadata.Provenance.Replace('-', '_')}",
                KnowledgeIds = citedIds,
                SourceIds = sourceIds,
                BundleVersion = KnowledgeCatalog.KnowledgeVersion,
                BundleSha256 = KnowledgeCatalog.BundleSha256,
                ContentHash = contentHash,
                ApprovalStatus = "candidate",
                Reviewer = null,
            },
        };
    }

    /// <summary>Converts one archived run's rounds into specialist, planner-select, and planner-synthesize records.</summary>
    private static void BuildRun(
        RunArtifacts run,
        List<PcbaLlmRecord> specialist,
        List<PcbaLlmRecord> planner,
        List<PreferencePair> pairs)
    {
        var roundsByNumber = new Dictionary<int, RoundReport>();
        // When round numbers repeat, the later report overwrites the earlier one in both maps.
        foreach (var round in run.Rounds)
            roundsByNumber[round.Round] = round;
        var labelsByRound = new Dictionary<int, RoundLabels>();
        foreach (var round in run.Rounds)
            labelsByRound[round.Round] = RoundLabels.ForRound(round);

        // Calls in emitted order. `json-repair` calls are repairs, never training inputs, and are skipped.
        foreach (var call in run.Calls.OrderBy(c => c.Round).ThenBy(c => c.CallIndex))
        {
            // Calls that failed to parse are skipped, since their reply is not a well-formed
            // training target.
            if (string.Equals(call.Stage, "json-repair", StringComparison.Ordinal) || !call.ParseOk)
                continue;
            // Calls whose round has no report have no measured outcome and are skipped.
            if (!roundsByNumber.TryGetValue(call.Round, out var round))
                continue;
            // Both maps are keyed from the same rounds, so this lookup always succeeds once the
            // round is found.
            var labels = labelsByRound[call.Round];
            switch (call.Stage)
            {
                case "specialist":
                    EmitSpecialist(run.RunId, call, round, labels, specialist, pairs);
                    break;
                case "planner-select":
                    EmitPlannerSelect(run.RunId, call, round, labels, run.Calls, planner);
                    break;
                case "planner-synthesize":
                    EmitPlannerSynthesize(run.RunId, call, round, labels, planner, pairs);
                    break;
            }
        }
    }

    /// <summary>
    /// Specialist case. Findings are attributed by specialistId. When the round was probed, the positive
    /// record holds the findings whose measured delta was positive; otherwise it holds all findings unless
    /// the round was reverted. Findings with a negative measured delta additionally yield a corrected record
    /// without them, carrying the rejection reasons, and a preference pair against the full reply.
    /// </summary>
    private static void EmitSpecialist(
        string runId,
        TranscriptCall call,
        RoundReport round,
        RoundLabels labels,
        List<PcbaLlmRecord> specialist,
        List<PreferencePair> pairs)
    {
        // A missing specialist id becomes empty, and only findings whose id matches ordinally are
        // attributed to it.
        var specialistId = call.SpecialistId ?? string.Empty;
        var findings = round.Findings
            .Where(f => string.Equals(f.SpecialistId, specialistId, StringComparison.Ordinal))
            .ToList();
        // No attributed findings means no measured outcome for this reply, so nothing is emitted.
        if (findings.Count == 0)
            return;

        // The pattern "is < 0" never matches null, so only findings with a measured negative delta
        // count as rejected.
        var labeledRejected = findings.Where(f => labels.FindingLabel(f) is < 0).ToList();
        // "is not < 0" also matches null, so unlabeled and zero-delta findings stay in this list
        // alongside positive ones.
        var positive = findings.Where(f => labels.FindingLabel(f) is not < 0).ToList();
        // Probed rounds select by the per-finding delta label; an unlabeled round emits
        // its findings only when it was not reverted.
        var governed = labels.LabelsPresent
            ? findings.Where(f => labels.FindingLabel(f) is > 0).ToList()
            : (round.Reverted ? [] : findings);

        if (governed.Count > 0)
        {
            specialist.Add(new PcbaLlmRecord(
                BuildMessages(SpecialistSystemPrompt, call.Prompt, SerializeFindings(governed)),
                new PcbaLlmMetadata
                {
                    ScenarioType = SpecialistScenarioType,
                    RunId = runId,
                    Round = call.Round,
                    SpecialistId = specialistId,
                    Provenance = PositiveProvenance,
                }));
        }

        if (labeledRejected.Count > 0)
        {
            // This list is every finding except the measured-negative ones, so it equals the
            // governed list only when all remaining labels are positive.
            var rejectedText = SerializeFindings(positive);
            var acceptedText = SerializeFindings(findings);
            specialist.Add(new PcbaLlmRecord(
                BuildMessages(SpecialistSystemPrompt, call.Prompt, rejectedText),
                new PcbaLlmMetadata
                {
                    ScenarioType = SpecialistScenarioType,
                    RunId = runId,
                    Round = call.Round,
                    SpecialistId = specialistId,
                    Provenance = CorrectedProvenance,
                    RejectionReason = labeledRejected
                        .Select(f => RejectionReason(f, labels.FindingLabel(f), round.Diagnosis))
                        .ToList(),
                }));
            // The pair holds the reply without the measured-negative findings and the full reply
            // as recorded, over the same system and user turns.
            pairs.Add(new PreferencePair(
                [new PcbaLlmMessage("system", SpecialistSystemPrompt), new PcbaLlmMessage("user", call.Prompt)],
                rejectedText, acceptedText));
        }
    }

    /// <summary>
    /// Planner-select case: on a round judged positive for the planner, the assistant reply is the list of
    /// specialists the round actually invoked, in invocation order.
    /// </summary>
    private static void EmitPlannerSelect(
        string runId,
        TranscriptCall call,
        RoundReport round,
        RoundLabels labels,
        IReadOnlyList<TranscriptCall> allCalls,
        List<PcbaLlmRecord> planner)
    {
        // Selection and synthesis share the same round-level gate, so both are either emitted or
        // skipped together.
        if (!labels.PlannerPositive(round))
            return;
        // The reply is rebuilt from the specialist calls that actually ran in the round. The first
        // call index decides each id's position, and repeat calls are removed.
        var canonicalOrder = allCalls
            .Where(c => c.Round == call.Round && string.Equals(c.Stage, "specialist", StringComparison.Ordinal) && c.SpecialistId is not null)
            .OrderBy(c => c.CallIndex)
            .Select(c => c.SpecialistId!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // A round that invoked no specialists gives no selection to learn from.
        if (canonicalOrder.Count == 0)
            return;
        planner.Add(new PcbaLlmRecord(
            BuildMessages(PlannerSystemPrompt, call.Prompt, JsonSerializer.Serialize(canonicalOrder, s_assistantJson)),
            new PcbaLlmMetadata
            {
                ScenarioType = PlannerScenarioType,
                RunId = runId,
                Round = call.Round,
                Provenance = PositiveProvenance,
            }));
    }

    /// <summary>
    /// Planner-synthesize case: on a round judged positive for the planner, the positive record holds the
    /// agenda items whose measured delta was positive when the round was probed, else the whole agenda.
    /// When that differs from the full agenda, the pair additionally rides a preference-pair record.
    /// </summary>
    private static void EmitPlannerSynthesize(
        string runId,
        TranscriptCall call,
        RoundReport round,
        RoundLabels labels,
        List<PcbaLlmRecord> planner,
        List<PreferencePair> pairs)
    {
        if (!labels.PlannerPositive(round))
            return;
        // On a probed round, items with a null or zero label are dropped, as are items whose
        // action is not delta-append.
        var survivedItems = labels.LabelsPresent
            ? round.AgendaItems.Where(i => labels.ItemLabel(i) is > 0)
            : round.AgendaItems;
        var survivedText = SerializeAgenda(survivedItems, round.Notes);
        var fullText = SerializeAgenda(round.AgendaItems, round.Notes);
        planner.Add(new PcbaLlmRecord(
            BuildMessages(PlannerSystemPrompt, call.Prompt, survivedText),
            new PcbaLlmMetadata
            {
                ScenarioType = PlannerScenarioType,
                RunId = runId,
                Round = call.Round,
                Provenance = PositiveProvenance,
            }));
        // Ordinal text comparison decides whether any item was dropped. An unprobed round, or one
        // where every item measured positive, adds no pair.
        if (!string.Equals(survivedText, fullText, StringComparison.Ordinal))
        {
            pairs.Add(new PreferencePair(
                [new PcbaLlmMessage("system", PlannerSystemPrompt), new PcbaLlmMessage("user", call.Prompt)],
                survivedText, fullText));
        }
    }

    private static IReadOnlyList<PcbaLlmMessage> BuildMessages(string systemContent, string userContent, string assistantContent) =>
        [
            new PcbaLlmMessage("system", systemContent),
            new PcbaLlmMessage("user", userContent),
            new PcbaLlmMessage("assistant", assistantContent),
        ];

    /// <summary>Serializes findings in the recorded field order; missing knowledge ids serialize as an empty array.</summary>
    private static string SerializeFindings(IReadOnlyList<ReportFinding> findings) =>
        JsonSerializer.Serialize(findings.Select(f => new FindingReply(
            f.Severity, f.Region, f.Rationale, f.FindingKind, f.ObservedEvidence, f.InferredConcern,
            f.Recommendation, f.MissingContext, f.KnowledgeIds ?? [], f.SuggestedAction, f.Confidence)).ToList(), s_assistantJson);

    /// <summary>Serializes a planner agenda with recorded field order.</summary>
    private static string SerializeAgenda(IEnumerable<ReportAgendaItem> items, IReadOnlyList<string> notes) =>
        JsonSerializer.Serialize(new AgendaReply(items.Select(i => new AgendaItemReply(i.Action, i.Target, i.Rationale)).ToList(), notes), s_assistantJson);

    /// <summary>Invariant-culture rejected-finding reason, carrying the measured delta and the round diagnosis when present.</summary>
    private static string RejectionReason(ReportFinding finding, double? label, ReportDiagnosis? diagnosis)
    {
        // A null label is shown as +0.00. Callers pass only negative labels, so in practice this
        // is a fallback.
        var label0 = label ?? 0d;
        var reason = $"{finding.SuggestedAction} {finding.Region}: measured {label0.ToString(SignedDeltaFormat, CultureInfo.InvariantCulture)} mean DQA";
        if (diagnosis is not null)
        {
            // A diagnosis is reported as a revert, so its presence is taken to mean the round was
            // rolled back.
            reason += $"; round reverted (schematic {diagnosis.SchematicDelta.ToString(SignedDeltaFormat, CultureInfo.InvariantCulture)}, " +
                      $"board {diagnosis.BoardDelta.ToString(SignedDeltaFormat, CultureInfo.InvariantCulture)}, " +
                      $"mean {diagnosis.MeanDelta.ToString(SignedDeltaFormat, CultureInfo.InvariantCulture)})";
            // Count deltas are appended only when at least one of them is nonzero. The "+0;-0;0"
            // format prints zero without a sign.
            if (diagnosis.ErcErrorDelta != 0 || diagnosis.DrcViolationDelta != 0)
                reason += $"; ERC errors {diagnosis.ErcErrorDelta.ToString(SignedCountFormat, CultureInfo.InvariantCulture)}; " +
                          $"DRC violations {diagnosis.DrcViolationDelta.ToString(SignedCountFormat, CultureInfo.InvariantCulture)}";
            if (diagnosis.WorsenedViolations.Count > 0)
                reason += "; worsened: " + string.Join("; ", diagnosis.WorsenedViolations);
        }
        return reason;
    }

    /// <summary>The measured per-(action,target) counterfactual labels of one round, positional-joined.</summary>
    private sealed class RoundLabels
    {
        /// <summary>(action, trimmed target) → label; null when the action had no probe outcome.</summary>
        private readonly Dictionary<(RepairAction Action, string Target), double?> _labelByKey;

        /// <summary>(action, anchor) → label, the fallback match between a finding's region and an agenda item's target.</summary>
        private readonly Dictionary<(RepairAction Action, string Anchor), double?> _labelByAnchor;

        /// <summary>Anchors that map to two different probed targets in one round — never guess between them.</summary>
        private readonly HashSet<(RepairAction Action, string Anchor)> _ambiguousAnchors;

        /// <summary>The round's summed counterfactual delta (0 when unprobed).</summary>
        private readonly double _netDelta;

        /// <summary>
        /// Labels and anchors are built once per round in ForRound and only read afterwards.
        /// </summary>
        private RoundLabels(
            Dictionary<(RepairAction, string), double?> labelByKey,
            Dictionary<(RepairAction, string), double?> labelByAnchor,
            HashSet<(RepairAction, string)> ambiguousAnchors,
            bool labelsPresent,
            double netDelta)
        {
            _labelByKey = labelByKey;
            _labelByAnchor = labelByAnchor;
            _ambiguousAnchors = ambiguousAnchors;
            // LabelsPresent is stored separately from the maps because a probed round can still
            // have empty maps.
            LabelsPresent = labelsPresent;
            _netDelta = netDelta;
        }

        /// <summary>True when any of the round's outcomes carries a measured counterfactual delta.</summary>
        public bool LabelsPresent { get; }

        /// <summary>Builds the labels of one round by positional-joining its delta-append items onto its delta-append outcomes.</summary>
        public static RoundLabels ForRound(RoundReport round)
        {
            // Non-delta-append actions are filtered out on both sides before the positional join,
            // so they never shift the pairing.
            var items = round.AgendaItems.Where(i => TryParseDeltaAction(i.Action, out _)).ToList();
            var outcomes = round.Outcomes.Where(o => TryParseDeltaAction(o.Action, out _)).ToList();
            var labelByKey = new Dictionary<(RepairAction, string), double?>();
            var labelByAnchor = new Dictionary<(RepairAction, string), double?>();
            var anchorTarget = new Dictionary<(RepairAction, string), string>();
            var ambiguous = new HashSet<(RepairAction, string)>();
            // Only the first min(items, outcomes) pairs are joined, by position: the Nth
            // delta-append agenda item is labeled with the Nth delta-append outcome. Any surplus
            // on either side stays unlabeled.
            var aligned = Math.Min(items.Count, outcomes.Count);
            for (var i = 0; i < aligned; i++)
            {
                // Every item in this list already parsed once, so the parse here only recovers the
                // action value.
                if (!TryParseDeltaAction(items[i].Action, out var action))
                    continue;
                // Targets are trimmed both when stored and when resolved, so surrounding
                // whitespace never breaks an exact match.
                var target = items[i].Target.Trim();
                var counterfactual = outcomes[i].CounterfactualDelta;
                labelByKey[(action, target)] = counterfactual;
                var anchor = (action, AnchorOf(action, target));
                // A second target under the same anchor marks the anchor ambiguous, and the first
                // target's anchor label is kept but never served. The exact-target entry written
                // just above still resolves normally.
                if (anchorTarget.TryGetValue(anchor, out var previousTarget) && !string.Equals(previousTarget, target, StringComparison.Ordinal))
                    ambiguous.Add(anchor);
                else
                {
                    anchorTarget[anchor] = target;
                    labelByAnchor[anchor] = counterfactual;
                }
            }
            // Presence is judged over all outcomes, not just delta-append ones. A round can
            // therefore count as probed while none of its findings resolve to a label.
            var labelsPresent = round.Outcomes.Any(o => o.CounterfactualDelta is not null);
            // The sum skips null deltas. For example, measured outcomes of +0.40, -0.15 and null
            // give a net delta of +0.25.
            var netDelta = round.Outcomes.Where(o => o.CounterfactualDelta is not null).Sum(o => o.CounterfactualDelta!.Value);
            return new RoundLabels(labelByKey, labelByAnchor, ambiguous, labelsPresent, netDelta);
        }

        /// <summary>The finding's label: the measured delta of the repair decision it cites (exact target, else unambiguous anchor), null when unlabeled.</summary>
        public double? FindingLabel(ReportFinding finding)
        {
            if (!TryParseDeltaAction(finding.SuggestedAction, out var action))
                return null;
            return Resolve(action, finding.Region);
        }

        /// <summary>The agenda item's label, resolved like <see cref="FindingLabel"/>.</summary>
        public double? ItemLabel(ReportAgendaItem item)
        {
            if (!TryParseDeltaAction(item.Action, out var action))
                return null;
            return Resolve(action, item.Target);
        }

        private double? Resolve(RepairAction action, string rawTarget)
        {
            var target = rawTarget.Trim();
            if (_labelByKey.TryGetValue((action, target), out var exact))
                return exact;
            var anchor = (action, AnchorOf(action, target));
            // An exact trimmed target wins. Otherwise the anchor is used, but only when it is not
            // ambiguous. A null result means "unlabeled", which callers treat differently from a
            // measured zero.
            return _ambiguousAnchors.Contains(anchor) || !_labelByAnchor.TryGetValue(anchor, out var pinned) ? null : pinned;
        }

        /// <summary>The anchor a repair target is matched under when its exact text differs.</summary>
        private static string AnchorOf(RepairAction action, string target)
        {
            return action switch
            {
                // The anchor is the text after the last '@'.
                RepairAction.InsertBlock => target.LastIndexOf('@') is var at && at >= 0 ? target[(at + 1)..].Trim() : target,
                // The anchor is the text before the first ':'.
                RepairAction.SetZoneConnection or RepairAction.BiasPlacement =>
                    target.IndexOf(':', StringComparison.Ordinal) is var colon && colon >= 0 ? target[..colon].Trim() : target,
                _ => target,
            };
        }

        /// <summary>True when the round was not reverted, or it was probed and its net counterfactual delta was positive.</summary>
        public bool PlannerPositive(RoundReport round) => !round.Reverted || (LabelsPresent && _netDelta > 0d);

        /// <summary>Parses an action name into the loop's closed action set, accepting only delta-append actions.</summary>
        private static bool TryParseDeltaAction(string actionName, out RepairAction action) =>
            Enum.TryParse(actionName, ignoreCase: true, out action) && Enum.IsDefined(action) && RepairActionVocabulary.IsDeltaAppendAction(action);
    }

    /// <summary>Emits a <see cref="ReportFinding"/> in the recorded property order.</summary>
    private sealed record FindingReply(
        [property: JsonPropertyName("severity")] string Severity,
        [property: JsonPropertyName("region")] string Region,
        [property: JsonPropertyName("rationale")] string Rationale,
        [property: JsonPropertyName("findingKind")] string FindingKind,
        [property: JsonPropertyName("observedEvidence")] string ObservedEvidence,
        [property: JsonPropertyName("inferredConcern")] string InferredConcern,
        [property: JsonPropertyName("recommendation")] string Recommendation,
        [property: JsonPropertyName("missingContext")] string MissingContext,
        [property: JsonPropertyName("knowledgeIds")] IReadOnlyList<string> KnowledgeIds,
        [property: JsonPropertyName("suggestedAction")] string SuggestedAction,
        [property: JsonPropertyName("confidence")] double Confidence);

    /// <summary>Emits a planner agenda in the recorded property order.</summary>
    private sealed record AgendaReply(
        [property: JsonPropertyName("items")] IReadOnlyList<AgendaItemReply> Items,
        [property: JsonPropertyName("notes")] IReadOnlyList<string> Notes);

    /// <summary>Emits one agenda item in the recorded property order.</summary>
    private sealed record AgendaItemReply(
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("target")] string Target,
        [property: JsonPropertyName("rationale")] string Rationale);
}
