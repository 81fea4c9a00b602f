/*
 * Groups a transaction's identifiers, paths, endpoint, library context, and old and new placement
 * packages into one immutable value.
 */
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// As a record, two instances are equal only when all eleven constructor members are equal.
/// </summary>
internal sealed record CompanionRevisionRecoveryRecord(
    int SchemaVersion,
    Guid TransactionId,
    Guid TaskId,
    string WorkspacePath,
    string ProjectPath,
    string Endpoint,
    LibraryContext Context,
    LibraryPlacementPackage OldPackage,
    LibraryPlacementPackage NewPackage,
    string TargetBindingSha256,
    bool AiRequested);
