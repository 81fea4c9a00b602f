/*
 * Contract for a schematic review judge: identity, availability and asynchronous review.
 */
namespace TorlaVo.AI.Acceptance.Review;

public interface ISchematicReviewJudge
{
    string JudgeId { get; }
    bool IsAvailable { get; }
    Task<SchematicReviewJudgment> ReviewAsync(SchematicReviewRequest request, CancellationToken ct);
}
