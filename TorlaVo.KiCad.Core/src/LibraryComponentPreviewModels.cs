namespace TorlaVo.KiCad.Core;

/// <summary>
/// Metadata extracted from distributed backend discovery sidecars.
/// </summary>
/// <param name="Identity">Canonical identity associated with the metadata.</param>
/// <param name="Categories">Optional category paths.</param>
/// <param name="Packages">Optional package names or footprint identifiers.</param>
/// <param name="Parameters">Typed parameters extracted from the discovery sidecar.</param>
/// <param name="Documents">Linked documents extracted from the discovery sidecar.</param>
public sealed record LibraryDiscoveryMetadata(
    LibraryDiscoveryIdentity Identity,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Packages,
    IReadOnlyList<LibraryDiscoveryParameter> Parameters,
    IReadOnlyList<LibraryDiscoveryDocument> Documents);

/// <summary>
/// Typed parameter extracted from backend discovery sidecars.
/// </summary>
/// <param name="Symbol">Parameter symbol identifier.</param>
/// <param name="SpecificationClass">Specification class (e.g., interface, processor).</param>
/// <param name="ValueType">Value type (Number, Text, Enum, Boolean, Range).</param>
/// <param name="ValueState">Value state (Set, Unset, Reserved, OneOf, Default).</param>
/// <param name="Unit">Unit of measurement (e.g., mm, V, ohm).</param>
/// <param name="Min">Minimum value for range parameters.</param>
/// <param name="Typical">Typical value, or the scalar value for Number.</param>
/// <param name="Max">Maximum value for range parameters.</param>
/// <param name="EnumValue">Enum variant value for Enum type.</param>
/// <param name="BoolValue">Boolean value for Boolean type.</param>
/// <param name="Qualifier">Human-readable qualifier (e.g., "Typical range").</param>
/// <param name="Conditions">Semicolon-separated condition expressions.</param>
/// <param name="Applicability">How the parameter applies (Standard, Variant).</param>
/// <param name="ObservedAtUtc">Timestamp when the value was observed.</param>
/// <param name="Source">Document or file where the value was sourced.</param>
/// <param name="DocumentPublicId">Optional public ID of the linked source document.</param>
public sealed record LibraryDiscoveryParameter(
    string Symbol,
    string SpecificationClass,
    string ValueType,
    string ValueState,
    string Unit,
    decimal? Min,
    decimal? Typical,
    decimal? Max,
    string? EnumValue,
    bool? BoolValue,
    string? Qualifier,
    string Conditions,
    string Applicability,
    DateTime ObservedAtUtc,
    string Source,
    Guid? DocumentPublicId);

/// <summary>
/// Document linked to a distributed component revision.
/// </summary>
/// <param name="PublicId">Public document identifier.</param>
/// <param name="Title">Document title.</param>
/// <param name="Number">Document number.</param>
/// <param name="Revision">Document revision.</param>
/// <param name="SourceUrl">Remote source URL for the document.</param>
public sealed record LibraryDiscoveryDocument(
    Guid PublicId,
    string Title,
    string Number,
    string Revision,
    string SourceUrl);

/// <summary>
/// Detail response for a library component.
/// </summary>
/// <param name="Revision">Component revision identity and package metadata.</param>
/// <param name="Metadata">Discovery sidecar metadata.</param>
/// <param name="SchemaVersion">Server response schema version.</param>
public sealed record LibraryComponentDetailResponse(
    int SchemaVersion,
    CloudComponentRevisionResponse Revision,
    LibraryDiscoveryMetadata Metadata);
