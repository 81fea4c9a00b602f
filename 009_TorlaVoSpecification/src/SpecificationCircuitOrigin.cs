namespace TorlaVo.Specification;

/// <summary>
/// Where carried research came from: the plan it was captured under, its evidence record hash,
/// the captured source hash and the source baseline's revision hash.
/// </summary>
public sealed record SpecificationCircuitOrigin(
    SpecificationRunPlanIdentity Plan,
    string EvidenceHash,
    string SourceHash,
    string RevisionHash)
{
    /// <summary>
    /// Finds the captured research in the plan's frozen baseline and checks that it is the same
    /// capture: made under the origin plan, with the same source bytes, against the source revision.
    /// </summary>
    public SpecificationSavedCircuit Resolve(SpecificationRunPlanView plan)
    {
        var capture = SpecificationCircuitCarryReview.RequireCaptured(plan, EvidenceHash);
        if (capture.Record!.Plan != Plan
            || capture.Evidence.Source.ContentHash.ToString() != SourceHash
            || capture.Record.Exchanges.Any(exchange => exchange.Request.RevisionHash.ToString() != RevisionHash))
            throw new InvalidDataException("The carried research differs from its recorded origin.");
        return capture;
    }
}
