/*
 * Contracts for reserving LLM budget and caching judgments by render hash.
 */
namespace TorlaVo.AI.Acceptance.Review;

public interface ILlmBudget
{
    bool TryReserve();
}

public interface IRenderCache
{
    bool TryGet(string renderHash, out SchematicReviewJudgment judgment);

    void Put(string renderHash, SchematicReviewJudgment judgment);
}
