/*
 * Records for choosing a component usage source, which defaults to Current with every filter
 * unset, and for the reported schema versions and capabilities.
 */
namespace TorlaVo.KiCad.Core;

public sealed record ComponentUsageSelection(
    ComponentUsageSourceKind SourceKind = ComponentUsageSourceKind.Current,
    string? SourceReference = null,
    string? SourceCommitSha = null,
    bool ArchivedOnly = false,
    string? RootSchematicPath = null);

public sealed record ComponentUsageCapabilitiesResponse(
    int SchemaVersion,
    IReadOnlyList<int> SupportedVersions,
    bool ExactRootSelection,
    bool ArchivedViews);
