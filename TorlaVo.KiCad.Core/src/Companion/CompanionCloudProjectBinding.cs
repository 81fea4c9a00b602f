namespace TorlaVo.KiCad.Core.Companion;

using System;

/// <summary>
/// The unsigned plugin scope proposal retained at the local restore/cloud setup boundary.
/// </summary>
/// <param name="SchemaVersion">The local binding schema version.</param>
/// <param name="TaskId">The server-issued setup task identifier.</param>
/// <param name="Endpoint">The exact HTTPS API endpoint.</param>
/// <param name="RepositoryPath">The accepted cloud KiCad repository path.</param>
/// <param name="WorkspacePath">The normalized cloud Git workspace root path.</param>
/// <param name="ProjectFile">The normalized KiCad project-root-relative file path.</param>
/// <param name="BaseCommit">The selected add-only base commit.</param>
/// <param name="Source">The redaction-safe source identity for this exact cloud project file.</param>
public sealed record CompanionCloudProjectBinding(
    int SchemaVersion,
    Guid TaskId,
    string Endpoint,
    string RepositoryPath,
    string WorkspacePath,
    string ProjectFile,
    string BaseCommit,
    LibraryProjectSourceIdentity Source);

/// <summary>
/// A captured local binding plus its lowercase SHA-256 hash for later signature preflight.
/// </summary>
/// <param name="Binding">The cloud project scope associated with an ordinary restore tasks file.</param>
/// <param name="BindingSha256">The lowercase SHA-256 of the exact RFC 8785 binding payload.</param>
public sealed record CompanionCloudBindingProposal(
    CompanionCloudProjectBinding Binding,
    string BindingSha256);
