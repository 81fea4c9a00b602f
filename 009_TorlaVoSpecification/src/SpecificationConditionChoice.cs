namespace TorlaVo.Specification;

/// <summary>One selectable condition kind or comparison: the stored key and the label shown for it.</summary>
public sealed record SpecificationConditionChoice(string Key, string Label);
