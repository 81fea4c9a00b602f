namespace TorlaVo.KiCad.Core;

/// <summary>
/// Which projects a where-used search covers: the whole organization or the selected project.
/// </summary>
public enum ComponentUsageScope
{
    Organization,
    Project
}

/// <summary>
/// The saved source a usage row was indexed from: the project's current source, a named
/// reference or an archived historical source.
/// </summary>
public enum ComponentUsageSourceKind
{
    Current,
    Reference,
    Historical
}

/// <summary>
/// How an occurrence maps to a library revision; the cloud mirror of
/// LocalComponentUsageMappingStatus, with Exact as the zero value.
/// </summary>
public enum ComponentUsageMappingStatus
{
    Exact,
    Modified,
    Unverified,
    Ambiguous,
    Unmapped
}
