namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>One scalar measurement of an <see cref="ExampleRecord"/>, paired with a feature by name.</summary>
public sealed record FeatureValue;

/// <summary>A conjunction feature an example declares partly present, as listed in its <c>Partial</c> marker list.</summary>
public sealed record PartialFeature;

/// <summary>The <c>builtFrom</c> provenance of an <see cref="ExamplesDocument"/>.</summary>
public sealed record BuiltFrom;

/// <summary>One feature of an <see cref="ExamplesDocument"/>'s feature tuple.</summary>
public sealed record FeatureDefinition;
