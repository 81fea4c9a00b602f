using System.Text.Json;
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

    /// <summary>The current schema of a saved circuit record, which the record converter reads.</summary>
    internal const string CurrentRecordSchema = "torlavo.specification.circuit-exploration.v13";

    // Camel case, as the assistant's options that read the configuration back on restore.
    private static readonly JsonSerializerOptions ConfigurationOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The saved record of this outcome with the conversation given: the setup's configuration and
    /// its connection review, every fact, exchange, research map and drawing as they stand.
    /// </summary>
    internal SpecificationCircuitRecord ToRecord(IReadOnlyList<SpecificationConversationMessage> conversation) =>
        new(CurrentRecordSchema, Plan, Message, Questions,
            Proposal is null ? null : JsonSerializer.SerializeToElement(Proposal.CreateWorkflow().Spec, ConfigurationOptions),
            Proposal?.Review, Facts, Exchanges, conversation, Research)
        {
            Visuals = Visuals,
            Origin = Origin,
            Chapter = Chapter
        };

    /// <summary>The canonical bytes of the saved record (SpecificationCircuitRecord.Read gives it back).</summary>
    public byte[] ExportEvidence(IReadOnlyList<SpecificationConversationMessage> conversation) => ToRecord(conversation).Export();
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
