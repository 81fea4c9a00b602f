using TorlaVo.Core.Power.Requirements;

namespace TorlaVo.AI.Power;

/// <summary>One provenance line of a prefill: the item (<c>source</c>, <c>rail:+3V3</c>, <c>load:U1</c>...), its source and a note.</summary>
public sealed record PrefillProvenanceEntry(string Id, PrefillSource Source, string Detail);

/// <summary>A prefilled requirements draft and how each of its items was found.</summary>
public sealed record PowerRequirementsPrefillResult(PowerRequirements Requirements, IReadOnlyList<PrefillProvenanceEntry> Provenance);
