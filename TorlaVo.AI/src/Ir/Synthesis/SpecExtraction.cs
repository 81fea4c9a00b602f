namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>A decoupling capacitor bound to the part that owns it, from a typed relationship requirement.</summary>
public sealed record SynthesisDecouplingOwnerAssignment(string CapacitorRefDes, DecouplingOwnerBinding Binding);

/// <summary>What a spec's directives declare: parts, nets, block requests, decoupling owners and rails.</summary>
public sealed record SpecExtraction(
    IReadOnlyList<SynthesisPart> Parts,
    IReadOnlyList<SynthesisNet> Nets,
    IReadOnlyList<SynthesisBlockRequest> Blocks,
    IReadOnlyList<SynthesisDecouplingOwnerAssignment> DecouplingOwners,
    IReadOnlyList<SynthesisRail> Rails);
