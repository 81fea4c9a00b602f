/*
 * Defines two immutable records that System.Text.Json reads and writes with the camelCase names in
 * their JsonPropertyName attributes, so a renamed C# property keeps its JSON key. One record holds
 * integer limits and a match mode. The other holds component and revision identifiers, version
 * counters, part details and a list of candidates.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Record equality compares CandidateReadVersions by list reference rather than by its contents, so
/// two records holding equal but separate lists are unequal.
/// </summary>
public sealed record LibraryLifecycleBindingCandidateCapabilities(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("candidateReadVersions")]
    IReadOnlyList<int> CandidateReadVersions,
    [property: JsonPropertyName("matchMode")]
    string MatchMode,
    [property: JsonPropertyName("maximumCandidates")]
    int MaximumCandidates,
    [property: JsonPropertyName("maximumOrderingCodeLength")]
    int MaximumOrderingCodeLength);

/// <summary>
/// ComponentVersion and BindingVersion are 64-bit values. Candidates is a read-only list, and the
/// same reference-based equality applies to it.
/// </summary>
public sealed record LibraryLifecycleBindingCandidatesResponse(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("componentId")]
    Guid ComponentId,
    [property: JsonPropertyName("revisionId")]
    Guid RevisionId,
    [property: JsonPropertyName("componentVersion")]
    long ComponentVersion,
    [property: JsonPropertyName("bindingVersion")]
    long BindingVersion,
    [property: JsonPropertyName("manufacturer")]
    string Manufacturer,
    [property: JsonPropertyName("manufacturerPartNumber")]
    string ManufacturerPartNumber,
    [property: JsonPropertyName("requestedOrderingCode")]
    string RequestedOrderingCode,
    [property: JsonPropertyName("candidates")]
    IReadOnlyList<LibraryLifecycleBindingCandidate> Candidates);
