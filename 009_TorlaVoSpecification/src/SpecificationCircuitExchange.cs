namespace TorlaVo.Specification;

/// <summary>One model call of a circuit conversation and the reply it returned.</summary>
public sealed record SpecificationCircuitExchange(SpecificationIntakeRequest Request, SpecificationModelResponse Response);
