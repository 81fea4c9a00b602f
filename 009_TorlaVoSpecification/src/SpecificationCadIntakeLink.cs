using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// An accepted intent linked to the CAD observation that motivated it: the review and suggestion
/// index, the accepted object, its wording and the model's rationale, the original source and
/// observation, the object's current node, whether the source changed or is gone since, whether
/// the object changed since acceptance, and the traced pin context the discussion used.
/// </summary>
public sealed record SpecificationCadIntakeLink(
    string ReviewPath,
    int Index,
    StableDesignId ObjectId,
    string Text,
    string Rationale,
    SpecificationCadSource Source,
    SpecificationCadObservation Observation,
    SpecificationNode? Node,
    bool SourceStale,
    bool ChangedSinceAcceptance,
    SpecificationCadTraceContext? Trace);
