/*
 * Immutable records for library table entries and prepared table content with hashes.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Description defaults to an empty string when omitted.
/// </summary>
public sealed record ProjectLibraryTableEntry(
    string Alias,
    string ProjectRelativePath,
    string Description = "");

public sealed record PreparedProjectLibraryTable(
    string FileName,
    string ExpectedSha256,
    byte[] Content,
    string Sha256,
    bool Changed);
