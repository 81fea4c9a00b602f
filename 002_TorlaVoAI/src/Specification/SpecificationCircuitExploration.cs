using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// One circuit conversation turn's outcome for a frozen plan: the assistant's explanation and
/// questions, the reviewed setup proposal when one was made, every library and document fact read,
/// the model exchanges, and the research map; plus the saved record's schema, the retained drawings,
/// the origin and the chapter it continues.
/// </summary>
public sealed record SpecificationCircuitExploration(
    SpecificationRunPlanIdentity Plan,
    string Message,
    IReadOnlyList<string> Questions,
    SpecificationCircuitProposal? Proposal,
    IReadOnlyList<SpecificationCircuitFact> Facts,
    IReadOnlyList<SpecificationCircuitExchange> Exchanges,
    SpecificationCircuitResearch? Research)
{
    public string? RecordSchema { get; init; }
    public IReadOnlyList<SpecificationCircuitVisual>? Visuals { get; init; }
    public SpecificationCircuitOrigin? Origin { get; init; }
    public SpecificationCircuitChapter? Chapter { get; init; }
}

/// <summary>
/// A complete circuit setup the assistant proposes: the board family, power source and assembly
/// style agreed, the parts with their inspected symbols and footprints, the nets by pin, and the
/// assumptions left open.
/// </summary>
public sealed record SpecificationCircuitSetup(
    string BoardFamily,
    string PowerSource,
    string AssemblyStyle,
    IReadOnlyList<SynthesisPart> Parts,
    IReadOnlyList<SynthesisNet> Nets,
    IReadOnlyList<string> Assumptions);
