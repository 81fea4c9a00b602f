/*
 * Runs acceptance for one schematic subject and records the outcome. It builds a new pipeline for
 * each call from the stored collaborators and the options passed in, evaluates the subject, and
 * then renders a PNG on a best-effort basis. The ledger write always comes before publishing, so a
 * published verdict already has its project-side record. The verdict is returned whether or not it
 * was published.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Design.Verification;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Vision;
using TorlaVo.AI.Persistence;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Acceptance.Schematic
{
    public sealed class DesignAcceptanceService
    {
        private readonly ISchematicReviewJudge? _judge;
        private readonly ISchematicRasterizer? _rasterizer;
        private readonly ISimulationGate? _sim;
        private readonly IRenderCache _renderCache;
        private readonly AcceptanceLedger _ledger;
        private readonly IAcceptancePublisher _publisher;

        public DesignAcceptanceService(ISchematicReviewJudge? judge, ISchematicRasterizer? rasterizer, ISimulationGate? sim, IRenderCache renderCache, AcceptanceLedger ledger, IAcceptancePublisher publisher)
        {
            _judge = judge;
            _rasterizer = rasterizer;
            _sim = sim;
            _renderCache = renderCache;
            _ledger = ledger;
            _publisher = publisher;
        }

        public async Task<AcceptanceVerdict> AcceptAsync(SchematicAcceptanceSubject subject, string subjectId, string projectDir, AcceptanceOptions opts, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(subject);
            ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
            ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
            ArgumentNullException.ThrowIfNull(opts);

            // Building the pipeline per call applies these options and starts a new LLM call
            // budget for every subject.
            var pipeline = DesignAcceptancePipeline.Create(_judge, _rasterizer, _sim, _renderCache, opts);
            var verdict = await pipeline.EvaluateAsync(subject, subjectId, ct).ConfigureAwait(false);

            byte[]? png;
            try
            {
                // With no rasterizer the PNG is null, and the ledger and publisher receive null.
                png = _rasterizer?.RenderPng(subject.Schematic);
            }
            catch
            {
                png = null; // degraded renders must not block the audit record
            }

            // The project-side audit record is written first; a ledger failure propagates.
            await _ledger.WriteAsync(projectDir, verdict, png, ct).ConfigureAwait(false);

            // Only verdicts that require a spot audit are published.
            if (verdict.SpotAuditRequired)
            {
                // If publishing throws, the exception propagates after the ledger record has
                // already been written.
                await _publisher.PublishAsync(verdict, png, ct).ConfigureAwait(false);
            }

            return verdict;
        }
    }
}
