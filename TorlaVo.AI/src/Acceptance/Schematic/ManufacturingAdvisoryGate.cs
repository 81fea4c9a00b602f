/*
 * Copies the design's manufacturing implications into a gate result as message strings, with no
 * score or threshold. Evaluation is synchronous and ignores the cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Design.Verification;
using TorlaVo.Core.Design.Verification;
using TorlaVo.Core.Design;

namespace TorlaVo.AI.Acceptance.Schematic
{
    // Carries the design's manufacturing implications forward as findings.
    // Advisory, never blocking.
    public sealed class ManufacturingAdvisoryGate : IAcceptanceGate<SchematicAcceptanceSubject>
    {
        public string GateId => "manufacturing-advisory";
        public string GateVersion => "v1";
        public GateCostTier Cost => GateCostTier.Deterministic;

        public Task<GateResult> EvaluateAsync(SchematicAcceptanceSubject subject, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(subject);
            // When there are no implications the list is empty rather than null.
            var findings = subject.Design.ManufacturingImplications?.ToFindings() ?? Array.Empty<string>();
            return Task.FromResult(new GateResult(GateId, GateVersion, true, null, null, findings, GateExecution.Ran, null));
        }
    }
}
