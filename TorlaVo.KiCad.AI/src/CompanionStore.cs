/*
 * Defines two records: a stored design proposal bound to a workspace and access grant, and an
 * index that splits proposal ids into active and retired under one epoch.
 */
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Pairs the pending design with the access revision and mode, the workspace, repository, branch
/// and project file it targets, and an expected fingerprint, epoch, creation time and sequence
/// number.
/// </summary>
internal sealed record StoredCompanionProposal(
    int SchemaVersion,
    Guid Id,
    Guid TaskId,
    long AccessRevision,
    CompanionAccessMode AccessMode,
    string WorkspacePath,
    string RepositoryPath,
    string Branch,
    string ProjectFile,
    string ExpectedFingerprint,
    Guid Epoch,
    DateTimeOffset CreatedAt,
    long Sequence,
    PendingDesignProposal Design);

/// <summary>
/// The two id arrays are independent, so the record itself does not stop an id from appearing in
/// both.
/// </summary>
internal sealed record PendingProposalIndex(
    int SchemaVersion,
    Guid Epoch,
    Guid[] ActiveIds,
    Guid[] RetiredIds);
