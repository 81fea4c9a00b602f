/*
 * Applies the non-LLM checks to a schematic subject: the resolved ERC and connectivity check, the
 * overall hierarchy score, and the protected-readability policy, all using the same quality
 * settings. The pass flag depends only on the ERC result and on whether protected readability is
 * clean. Each problem adds a human-readable message. Protected-readability violations,
 * unauthorized suppressions and obstructed rule executions also add Blocking structured findings,
 * while a low score adds an Advisory one. The result carries the score, the floor, the messages,
 * the findings and a projected census of rule executions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Design.Verification;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Acceptance.Schematic
{
    public sealed class DeterministicAcceptanceGate : IAcceptanceGate<SchematicAcceptanceSubject>
    {
        private readonly double _dqaFloor;
        private readonly QualityProfile _profile;

        /// <summary>
        /// Defaults: a floor of 85 and the Generated profile when no profile is supplied.
        /// </summary>
        public DeterministicAcceptanceGate(double dqaFloor = 85, QualityProfile? profile = null)
        {
            _dqaFloor = dqaFloor;
            _profile = profile ?? QualityProfile.Generated;
        }

        public string GateId => "deterministic";
        public string GateVersion => "v3";
        public GateCostTier Cost => GateCostTier.Deterministic;

        public Task<GateResult> EvaluateAsync(SchematicAcceptanceSubject subject, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(subject);
            var settings = new QualitySettings { Profile = _profile };
            var erc = AssembledDesignGate.EvaluateResolved(subject.Design, subject.Schematic);
            double score = SchematicHierarchyScore.ScoreOverall(subject.Schematic, settings, subject.Annotations);
            var protectedReadability = SchematicProtectedReadabilityPolicy.EvaluateAuthority(subject.Schematic, settings, subject.Annotations);
            // The score plays no part here, so a design below the floor can still pass.
            bool passed = erc.Passed && protectedReadability.IsClean;
            var messages = new List<string>();
            var findings = new List<GateFinding>();
            // ERC and connectivity problems get plain messages only, with no structured finding.
            if (erc.ErcErrors > 0)
                messages.Add($"ERC: {erc.ErcErrors} error(s)");
            if (!erc.ConnectivityConsistent)
                messages.Add("connectivity: resolved net partition does not match declared intent");
            foreach (var violation in protectedReadability.Findings)
            {
                string message = $"DQA protected (schematic-protected-readability/v2): {violation.SheetName}: {violation.Violation.RuleId}/{violation.Violation.ViolationId}: {violation.Violation.Description}";
                messages.Add(message);
                // The finding id is "dqa." followed by the rule id, so a rule "x" yields "dqa.x".
                findings.Add(new GateFinding("dqa." + violation.Violation.RuleId, GateFindingDisposition.Blocking, message, "schematic-protected-readability", "v2"));
            }
            foreach (var suppression in protectedReadability.Suppressions)
            {
                string message = $"DQA protected suppression unauthorized (schematic-protected-readability/v2): {suppression.SheetName}: {suppression.Suppression.RuleId}/{suppression.Suppression.Kind} via {suppression.Suppression.Source}";
                messages.Add(message);
                // Every unauthorized suppression shares one finding id whatever its rule, and it
                // carries a projection of the suppression tagged with its sheet name.
                findings.Add(new GateFinding("dqa.protected-suppression-unauthorized", GateFindingDisposition.Blocking, message, "schematic-protected-readability", "v2", Suppression: QualityRuleSuppressionProjection.Project(suppression.Suppression, suppression.SheetName)));
            }
            // Only Masked, Unknown or Failed executions are reported; an execution with any other
            // status adds nothing.
            foreach (var execution in protectedReadability.Results.Where(result => result.Status is SchematicQualityRuleExecutionStatus.Masked or SchematicQualityRuleExecutionStatus.Unknown or SchematicQualityRuleExecutionStatus.Failed))
            {
                // A Failed execution shows its diagnostic text, while Masked and Unknown show
                // their lowercased status name in that slot.
                string obstruction = execution.Status == SchematicQualityRuleExecutionStatus.Failed
                    ? execution.Diagnostic
                    : execution.Status.ToString().ToLowerInvariant();
                string message = $"DQA protected execution {execution.Status.ToString().ToLowerInvariant()} (schematic-protected-readability/v2): {execution.SheetName}: {execution.RuleId}: {execution.DiagnosticCode}/{obstruction}";
                messages.Add(message);
                // The finding id follows the status, e.g. "dqa.protected-masked" or
                // "dqa.protected-failed".
                findings.Add(new GateFinding("dqa.protected-" + execution.Status.ToString().ToLowerInvariant(), GateFindingDisposition.Blocking, message, "schematic-protected-readability", "v2"));
            }
            // A score below the DQA floor is recorded as an advisory finding in the message list
            // but does not flip `passed`; ERC, connectivity and protected-readability findings
            // above remain blocking.
            if (score < _dqaFloor)
            {
                // The comparison is strict, so a score equal to the floor is not flagged.
                // Formatting rounds to two decimals, e.g. 82.456 against 85 reads "82.46 below
                // floor 85.00", and the measurements keep the raw values.
                string message = $"DQA: {score:F2} below floor {_dqaFloor:F2}";
                messages.Add(message);
                // This finding cites the gate's own id and version as its source, unlike the
                // protected-readability findings above.
                findings.Add(new GateFinding("dqa.minimum-score", GateFindingDisposition.Advisory, message, GateId, GateVersion, Measurements: new[]
                {
                    new GateMeasurement("dqa-overall", score, "score"),
                    new GateMeasurement("dqa-minimum", _dqaFloor, "score")
                }));
            }
            var projectedCensus = SchematicProtectedRuleExecutionProjection.Project(protectedReadability);
            // Evaluation is fully synchronous and the cancellation token is not consulted.
            return Task.FromResult(new GateResult(GateId, GateVersion, passed, score, _dqaFloor, messages, GateExecution.Ran, projectedCensus)
            { StructuredFindings = findings });
        }
    }
}
