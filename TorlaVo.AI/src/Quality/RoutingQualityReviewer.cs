/*
 * Summarises a board as plain counts, places that summary in a fixed rubric prompt, sends it
 * through the injected sender and turns the reply into at most one warning. The rating and
 * reasoning are read from the reply with PlacementQualityReviewer's parsers, and the gap below a
 * perfect 10 becomes the violation's deduction. The only state is the sender delegate, so one
 * instance can review any number of boards. CreateFromKernel is one way to build that delegate
 * from a Semantic Kernel chat service.
 */
using System.Text;

using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

using TorlaVo.Core.Design;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Quality
{
    /// <summary>
    /// An LLM-backed rubric check of board-level routing quality. Where
    /// <see cref="PlacementQualityReviewer"/> sees component geometry, this one summarises the
    /// routing — track counts, via usage, layer distribution — and asks the model whether the
    /// routing follows good practice. It cannot see actual copper geometry; its value is in
    /// catching "obviously bad" boards during iteration, before DRC confirms it numerically.
    /// </summary>
    public sealed class RoutingQualityReviewer
    {
        public const string RuleId = "routing_quality_assessment";

        /// <summary>
        /// Base for the deduction: a rating of 7 yields a deduction of 3.
        /// </summary>
        private const double PerfectRating = 10.0;

        /// <summary>
        /// Takes the prompt and a cancellation token and returns the model's raw reply text; the
        /// constructor refuses null.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<string>> _sender;

        public RoutingQualityReviewer(Func<string, CancellationToken, Task<string>> sender)
        {
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }

        public static RoutingQualityReviewer CreateFromKernel(Kernel kernel)
        {
            ArgumentNullException.ThrowIfNull(kernel);
            return new RoutingQualityReviewer(async (prompt, ct) =>
            {
                // The chat service is resolved on every call rather than at creation, so a kernel
                // without one only fails once CheckAsync runs.
                var svc = kernel.GetRequiredService<IChatCompletionService>();
                // A fresh history holding only this prompt means no earlier review leaks into the
                // next one.
                var history = new ChatHistory();
                history.AddUserMessage(prompt);
                var reply = await svc.GetChatMessageContentAsync(history, kernel: kernel, cancellationToken: ct).ConfigureAwait(false);
                return reply.Content ?? string.Empty;
            });
        }

        /// <summary>
        /// The board summary is inserted verbatim; the closing Reasoning/Rating lines set the shape
        /// of the reply that CheckAsync parses.
        /// </summary>
        internal static string BuildPrompt(string boardSummary) =>
            "You are a senior PCB layout engineer evaluating board routing quality.\n\n" +
            $"BOARD ROUTING SUMMARY:\n{boardSummary}\n\n" +
            "RUBRIC (score each axis 1–10, then give a single overall 1–10 rating):\n" +
            "1. Via economy — minimal unnecessary vias; layer changes happen purposefully.\n" +
            "2. Acute-angle avoidance — no trace junctions below 90 degrees (acid-trap prevention).\n" +
            "3. Return-path discipline — power and ground traces run close and parallel to their signal traces; no long return-path detours.\n" +
            "4. Differential-pair discipline — differential traces are length-matched and tightly coupled; no stubs or asymmetric splits.\n" +
            "5. Power routing directness — VCC/GND planes or wide traces run from the supply to each consumer without zig-zag paths.\n\n" +
            "Return your assessment in this exact format:\n" +
            "Reasoning: <one paragraph>\n" +
            "Rating: <integer 1–10>";

        public async Task<IReadOnlyList<BoardQualityViolation>> CheckAsync(Board board, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(board);

            var summary = BuildBoardSummary(board);
            var prompt = BuildPrompt(summary);
            var content = await _sender(prompt, cancellationToken).ConfigureAwait(false);
            var rating = PlacementQualityReviewer.ParseRating(content);
            // A rating of 10 or more clamps to zero, so no violation is returned and the reasoning
            // is never parsed.
            var deduction = Math.Max(0, PerfectRating - rating);
            if (deduction <= 0) return Array.Empty<BoardQualityViolation>();

            var reasoning = PlacementQualityReviewer.ParseReasoning(content);
            return new[]
            {
                new BoardQualityViolation(
                    "routing_quality_assessment:aggregate",
                    RuleId,
                    $"AI routing assessment (rating {rating:F0}/10): {reasoning}",
                    DrcSeverity.Warning,
                    QualityCategory.Idiom,
                    Vector2L.Zero,
                    board.Tracks.Count > 0 ? new BoardItem[] { board.Tracks[0] } : Array.Empty<BoardItem>(),
                    deduction,
                    null,
                    QualityConfidence.Medium,
                    1),
            };
        }

        private static string BuildBoardSummary(Board board)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Footprint count: {board.Footprints.Count}");
            sb.AppendLine($"Track segments: {board.Tracks.Count}");
            sb.AppendLine($"Arcs: {board.Arcs.Count}");
            sb.AppendLine($"Vias: {board.Vias.Count}");
            sb.AppendLine($"Zones: {board.Zones.Count}");

            // Net coverage: count distinct nets that reach a footprint pad.
            var netWithCopper = board.Footprints
                .SelectMany(f => f.Pads)
                .Select(p => p.NetCode)
                .Distinct()
                .Count(n => n > 0);
            sb.AppendLine($"Nets with copper: {netWithCopper}");

            // Via density.
            if (board.Footprints.Count > 0)
            {
                var viaPerFootprint = (double)board.Vias.Count / board.Footprints.Count;
                sb.AppendLine($"Via/footprint ratio: {viaPerFootprint:F2} (< 0.5 is good; > 2.0 may indicate over-viasing)");
            }

            // Only tracks are inspected, so layers reached solely by arcs, vias or zones are not
            // listed; sorting keeps the line stable between runs.
            var layers = board.Tracks
                .Select(t => t.Layer)
                .Distinct()
                .OrderBy(l => l)
                .ToList();
            sb.AppendLine($"Copper layers used for tracks: {string.Join(", ", layers)}");

            return sb.ToString();
        }
    }
}
