using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A function a pin supports according to the device documentation: its name, direction and signal
/// type, and, where the device multiplexes it, the peripheral resource, mode and signal.
/// </summary>
public sealed record SpecificationPinFunction(
    string Function,
    string Direction,
    string SignalType,
    string? Resource = null,
    string? Mode = null,
    string? Signal = null);

/// <summary>One retained pin's documented functions, where the documentation states them, and whether it may be left open.</summary>
public sealed record SpecificationPinCapability(
    DesignPinId PinId,
    string Locator,
    bool MayLeaveOpen,
    IReadOnlyList<SpecificationPinFunction> Functions);

/// <summary>A model's suggested functions for one pin, with the place in the document it read them from.</summary>
public sealed record SpecificationPinDraftSuggestion(
    DesignPinId PinId,
    string Locator,
    IReadOnlyList<SpecificationPinFunction> Functions,
    bool MayLeaveOpen);

/// <summary>The pins of one draft whose suggestions the user placed in the review.</summary>
public sealed record SpecificationPinDraftUse(SpecificationPinCapabilityDraft Draft, IReadOnlyList<DesignPinId> Pins);

/// <summary>What the user asks a pin draft for: the device, the question, and one to four pages of a readable document.</summary>
public sealed record SpecificationPinDraftQuery(
    DesignPartId PartId,
    string Device,
    string Question,
    string EvidenceHash,
    SpecificationDocumentSource Document,
    IReadOnlyList<int> Pages);

/// <summary>A physical pin a draft is asked about, by id and pin key.</summary>
public sealed record SpecificationPinDraftTarget(DesignPinId PinId, string Number);

/// <summary>
/// Everything a pin draft was made from: the revision and device basis, the part's policy, the
/// question, the captured source and readable document, the target pins and the pages read.
/// </summary>
public sealed record SpecificationPinDraftInput(
    PackageId PackageId,
    DesignRevisionHash RevisionHash,
    DesignPartId PartId,
    StateHash DeviceBasis,
    string BindingPolicy,
    string? ManufacturerPartNumber,
    string? GenericPolicy,
    string Device,
    string Question,
    string EvidenceHash,
    ArtifactRef Source,
    SpecificationDocumentSource Document,
    IReadOnlyList<SpecificationPinDraftTarget> Pins,
    IReadOnlyList<SpecificationCircuitFact> Pages);
