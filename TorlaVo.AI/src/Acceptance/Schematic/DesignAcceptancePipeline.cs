/*
 * Builds the schematic acceptance pipeline from one options object: five gates in a fixed order
 * plus a spot-audit policy driven by AuditRate and ForceAudit. Judge, rasterizer and simulator may
 * be null and are handed to their gates unchanged. Each call creates a new LLM call budget, so the
 * MaxLlmCalls cap counts calls per pipeline instance.
 */
using System;
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Vision;

namespace TorlaVo.AI.Acceptance.Schematic
{
    public static class DesignAcceptancePipeline
    {
        /// <summary>
        /// Composes the schematic-tier gates in order: SpecFidelity first, then Deterministic,
        /// Manufacturing, Llm, Simulation.
        /// </summary>
        public static AcceptancePipeline<SchematicAcceptanceSubject> Create(ISchematicReviewJudge? judge, ISchematicRasterizer? rasterizer, ISimulationGate? sim, IRenderCache renderCache, AcceptanceOptions opts)
        {
            // Only the options are checked here; a null judge, rasterizer or simulator is left for
            // the gates to handle.
            ArgumentNullException.ThrowIfNull(opts);
            var gates = new IAcceptanceGate<SchematicAcceptanceSubject>[]
            {
                new SpecFidelityGate(coverageFloor: opts.CoverageFloor, realizationFloor: opts.NetRealizationFloor),
                new DeterministicAcceptanceGate(dqaFloor: opts.DqaFloor),
                new ManufacturingAdvisoryGate(),
                new Review.LlmReviewGate(
                    judge,
                    rasterizer,
                    renderCache,
                    new CallCappedBudget(opts.MaxLlmCalls),
                    scoreThreshold: opts.LlmThreshold,
                    enabled: opts.LlmEnabled,
                    tier: VisionTier.Architecture),
                new SimulationAcceptanceGate(sim)
            };
            // ForceAudit flags every accepted subject, as does a gate that ran only as a
            // deterministic fallback; otherwise one in round(1/AuditRate) accepted ids is chosen
            // by hash, e.g. 0.25 gives 1 in 4.
            return new AcceptancePipeline<SchematicAcceptanceSubject>(gates, new SamplingSpotAuditPolicy(opts.AuditRate, opts.ForceAudit));
        }
    }
}
