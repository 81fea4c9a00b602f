/*
 * Immutable positional records carry part lifecycle data: a response pairs one evidence entry with
 * a list of further observations, and a binding snapshot pairs a version number with the part
 * identity it was confirmed for.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryLifecycleEvidence(
    LibraryLifecycleStatus Status,
    string SourceStatus,
    DateTime? ObservedAtUtc,
    string Source,
    DateOnly? LastTimeBuyDate,
    string SourceUrl,
    Guid? DocumentPublicId,
    Guid? CorpusPartPublicId,
    string ExactOrderingCode,
    bool HasVerifiedVariant);

/// <summary>
/// Record equality compares Observations by list reference rather than by element.
/// </summary>
public sealed record LibraryLifecycleResponse(
    int SchemaVersion,
    Guid ComponentId,
    Guid RevisionId,
    long? BindingVersion,
    LibraryLifecycleEvidence Evidence,
    IReadOnlyList<LibraryLifecycleEvidence> Observations,
    bool MorePermittedObservations);

public sealed record LibraryLifecycleBindingQuery(
    Guid CorpusPartPublicId,
    string CorpusManufacturerSlug,
    string ExactManufacturer,
    string ExactManufacturerPartNumber,
    string OrderingVariant);

/// <summary>
/// Version is required here, while BindingVersion on the response may be null.
/// </summary>
public sealed record LibraryLifecycleBindingSnapshot(
    long Version,
    LibraryLifecycleBindingQuery Identity,
    string ConfirmedByDisplayName,
    DateTime ConfirmedAtUtc);
