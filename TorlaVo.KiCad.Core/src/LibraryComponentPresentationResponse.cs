using System;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Public response for the active native CAD presentation attached to one
/// immutable revision.
/// </summary>
public sealed record LibraryComponentPresentationResponse(
    int SchemaVersion,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    string State,
    Guid? MaterializationId,
    string PresentationSha256,
    LibraryCadPresentationDocument Presentation,
    Guid? JobId,
    string FailureCode);
